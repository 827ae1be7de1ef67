using System.Windows.Forms;
namespace Itunes2 {
	/// <summary>
	/// Class for a list view column header that can be sorted asc/desc
	/// </summary>
	public class ColHeader : ColumnHeader {
		// Asc represents the sorting state of the column
		public bool ascending;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="text"> Column Heading </param>
		/// <param name="width"> Column Width </param>
		/// <param name="align"> Text alignment </param>
		/// <param name="asc"> Intial value of ascending </param>
		public ColHeader(string text,int width,HorizontalAlignment align,bool asc) : base() { 
			// Fills the base header's text, width and alignment. The ascending field holds this
			// column's sort direction, starting from asc.
			Text = text;
			Width = width;
			TextAlign = align;
			ascending = asc;
		}
	}
}
