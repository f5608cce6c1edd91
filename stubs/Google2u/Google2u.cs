// Stand-in for Google2u (Google Sheets to Unity): the interfaces its generated tables implement.
namespace Google2u
{
	public interface IGoogle2uDB
	{
	}

	public interface IGoogle2uRow
	{
	}
}
