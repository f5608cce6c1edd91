/*
 * Holds the LevelExps sheet rows, one experience amount each, in one shared instance built by the
 * nested holder; a missing sheet leaves Rows empty.
 */
using System.Collections.Generic;

namespace Google2u
{
	public class LevelExpsRow : IGoogle2uRow
	{
		public int _Experience;
	}

	public sealed class LevelExps : IGoogle2uDB
	{
		public List<LevelExpsRow> Rows = SheetFile.Rows<List<LevelExpsRow>>("LevelExps");

		public static LevelExps Instance
		{
			get { return NestedLevelExps.instance; }
		}

		private class NestedLevelExps
		{
			internal static readonly LevelExps instance = new LevelExps();
		}
	}
}
