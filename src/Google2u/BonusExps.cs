/*
 * Holds the BonusExps sheet rows, one experience amount each, in one shared instance built by the
 * nested holder; a missing sheet leaves Rows empty.
 */
using System.Collections.Generic;

namespace Google2u
{
	public class BonusExpsRow : IGoogle2uRow
	{
		public int _Experience;
	}

	public sealed class BonusExps : IGoogle2uDB
	{
		public List<BonusExpsRow> Rows = SheetFile.Rows<List<BonusExpsRow>>("BonusExps");

		public static BonusExps Instance
		{
			get { return NestedBonusExps.instance; }
		}

		private class NestedBonusExps
		{
			internal static readonly BonusExps instance = new BonusExps();
		}
	}
}
