/*
 * Holds the SpecialFloorNames sheet rows, each pairing a level and a floor number with a name key,
 * in one shared instance built by the nested holder; a missing sheet leaves Rows empty.
 */
using System.Collections.Generic;

namespace Google2u
{
	public class SpecialFloorNamesRow : IGoogle2uRow
	{
		public string _Level;
		public int _Floor;
		public string _NameKey;
	}

	public sealed class SpecialFloorNames : IGoogle2uDB
	{
		public List<SpecialFloorNamesRow> Rows = SheetFile.Rows<List<SpecialFloorNamesRow>>("SpecialFloorNames");

		public static SpecialFloorNames Instance
		{
			get { return NestedSpecialFloorNames.instance; }
		}

		private class NestedSpecialFloorNames
		{
			internal static readonly SpecialFloorNames instance = new SpecialFloorNames();
		}
	}
}
