using System;
using System.Collections;
using System.Windows.Forms;
namespace Itunes2 {
	/// <summary>
	/// Summary description for SortWrapper
	/// </summary>
	public class SortWrapper {
		// ListView item on wihch we are sorting
		internal ListViewItem sortItem;

		// The column on which the sorting is based
		internal int sortColumn;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="Item">ListView item on wihch we are sorting</param>
		/// <param name="iColumn">The column on which the sorting is based</param>
		public SortWrapper(ListViewItem Item,int iColumn) { 
			sortItem = Item;
			sortColumn = iColumn;
		} 
		
		// For passing the text to compare
		public string Text { get { return sortItem.SubItems[sortColumn].Text; } }

		/// <summary>
		/// Nested class to provide the sort comparison method 
		/// </summary>
		public class SortComparer : IComparer {
			private bool ascending;
			public SortComparer(bool asc) { ascending = asc; } 

			/// <summary>
			/// Compares the chosen column's text with string.CompareTo, so durations and ratings
			/// sort as text, not numbers: "10:00" comes before "9:00".
			/// </summary>
			public int Compare(object x,object y) { 
				SortWrapper lviX = (SortWrapper) x;
				SortWrapper lviY = (SortWrapper) y;

				string strX = lviX.sortItem.SubItems[lviX.sortColumn].Text;
				string strY = lviY.sortItem.SubItems[lviY.sortColumn].Text;
				
				// Multiplying by -1 reverses the order for a descending sort.
				return (strX.CompareTo(strY) * ((ascending) ? 1 : -1));
			} 	 
		}
	}
}
