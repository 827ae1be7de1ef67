using System.Windows.Forms;

namespace Itunes2 {
	/// <summary>
	/// Summary description for StringListItem.
	/// </summary>
	public class StringListItem : ListViewItem {
		public string text;

		public StringListItem(string text) : base (text) {
			this.text = text;
		}

		// Evaluiate if two menu items are equal
		public override bool Equals(object obj) { 
			// Equal when the stored text matches, whatever the object identity.
			return (obj is StringListItem && this.text == ((StringListItem)obj).text);
		}
	}
}
