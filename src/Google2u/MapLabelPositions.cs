/*
 * Holds the MapLabelPositions sheet rows, each a level name with an X and a Y position, in one
 * shared instance built by the nested holder; a missing sheet leaves Rows empty.
 */
using System.Collections.Generic;

namespace Google2u
{
	public class MapLabelPositionsRow : IGoogle2uRow
	{
		public string _Level;
		public float _PosX;
		public float _PosY;
	}

	public sealed class MapLabelPositions : IGoogle2uDB
	{
		public List<MapLabelPositionsRow> Rows = SheetFile.Rows<List<MapLabelPositionsRow>>("MapLabelPositions");

		public static MapLabelPositions Instance
		{
			get { return NestedMapLabelPositions.instance; }
		}

		private class NestedMapLabelPositions
		{
			internal static readonly MapLabelPositions instance = new MapLabelPositions();
		}
	}
}
