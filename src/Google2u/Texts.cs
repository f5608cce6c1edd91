/*
 * Holds one shared table of TextsRow entries and looks rows up either by a rowIds value or by that
 * value's name. The enum's integer value is used directly as the list index, so the order of Rows
 * must match rowIds. Unknown names are logged and yield null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Google2u
	{
		public sealed partial class Texts : IGoogle2uDB
		{

			/// <summary>
			/// Position i holds the row for the rowIds member whose value is i.
			/// </summary>
			public List<TextsRow> Rows;

			public static Texts Instance
			{
				get { return NestedTexts.instance; }
			}

			/// <summary>
			/// The runtime's type initialisation creates the single instance without explicit
			/// locking.
			/// </summary>
			private class NestedTexts
			{
				internal static readonly Texts instance = new Texts();
			}	

			public IGoogle2uRow GetGenRow(string in_RowString)
			{					
				IGoogle2uRow row = null;
				try
				{			
					// Enum.Parse matches names case-sensitively and also accepts numeric strings
					// such as "0".
					row = Rows[((int)System.Enum.Parse(typeof(rowIds), in_RowString))];
				}
				catch (System.ArgumentException)
				{
					Debug.LogError(in_RowString + " is not a member of the rowIds enumeration.");	
				}
				
				return row;
			}	
		
			public IGoogle2uRow GetGenRow(rowIds in_RowID)
			{					
				IGoogle2uRow row = null;

				try
				{
					row = Rows[(int)in_RowID];
				}
				catch (System.Collections.Generic.KeyNotFoundException exception)
				{
					Debug.LogError(in_RowID + " not found: " + exception.Message);
				}
				return row;
			}			
			
			public TextsRow GetRow(rowIds in_RowID)
			{					
				TextsRow row = null;

				try
				{
					row = Rows[(int)in_RowID];
				}
				catch (System.Collections.Generic.KeyNotFoundException exception)
				{
					Debug.LogError(in_RowID + " not found: " + exception.Message);
				}
				return row;
			}

			/// <summary>
			/// Same lookup as the string GetGenRow, but typed as TextsRow.
			/// </summary>
			public TextsRow GetRow(string in_RowString)
			{					
				TextsRow row = null;
				try
				{			
					row = Rows[((int)System.Enum.Parse(typeof(rowIds), in_RowString))];
				}
				catch (System.ArgumentException)
				{
					Debug.LogError(in_RowString + " is not a member of the rowIds enumeration.");	
				}
				
				return row;
			}	
	
		}
		
	}
