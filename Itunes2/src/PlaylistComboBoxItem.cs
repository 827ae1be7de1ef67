using System.Windows.Forms;
using WiFiTunes;

namespace Itunes2 {
	/// <summary>
	/// Summary description for PlaylistComboBoxItem.
	/// </summary>
	public class PlaylistComboBoxItem {

		/// <summary>
		/// Contents of this playlist
		/// </summary>
		public PlaylistItem[] data;

		/// <summary>
		/// Name of the playlis
		/// </summary>
		public string name;

		/// <summary>
		/// Keeps the array as passed, so later changes to its elements show through this item.
		/// </summary>
		public PlaylistComboBoxItem (string name, PlaylistItem[] data) {
			this.data = data;
			this.name = name;
		}

		/// <summary>
		/// Tell self to the ComboBox control the text to show
		/// </summary>
		/// <returns> Name of this playlist </returns>
		public override string ToString() {
			return name;
		}
	}
}
