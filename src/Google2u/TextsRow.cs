/*
 * TextsRow maps column ids to strings. The Texts constructor fills one row per rowIds value from
 * the Texts sheet, which is a dictionary of rows keyed by the enum names.
 */
using System.Collections.Generic;

namespace Google2u
{
	public class TextsRow : IGoogle2uRow
	{
		public Dictionary<string, string> Columns = new Dictionary<string, string>();

		public string GetStringData(string colID)
		{
			string value;
			// A null id, an absent column or a null value all give an empty string, never null.
			return colID != null && Columns.TryGetValue(colID, out value) && value != null ? value : string.Empty;
		}
	}

	public sealed partial class Texts
	{
		// One row per rowIds value (GetRow indexes Rows by it); rows missing from the sheet stay empty.
		private Texts()
		{
			Dictionary<string, Dictionary<string, string>> sheet = SheetFile.Rows<Dictionary<string, Dictionary<string, string>>>("Texts");
			Rows = new List<TextsRow>();
			foreach (rowIds id in System.Enum.GetValues(typeof(rowIds)))
			{
				Dictionary<string, string> columns;
				TextsRow row = new TextsRow();
				if (sheet.TryGetValue(id.ToString(), out columns))
				{
					row.Columns = columns;
				}
				Rows.Add(row);
			}
		}
	}
}
