using System.Windows.Forms;
using Rendezvous;

namespace Itunes2 {
	/// <summary>
	/// Summary description for PeerMenuItem.
	/// </summary>
	public class PeerMenuItem : MenuItem {
		// serv contains information about the peer that hosts the library
		public RendezvousService serv;

		public PeerMenuItem(RendezvousService service) : base() {
			// Set up this instance's RendezvousService member
			serv = service;
			this.Text = service.name;
		}

		// Evaluiate if two menu items are equal
		public override bool Equals(object obj) { 
			// Two items count as equal when both the service name and its address match, even if
			// they are distinct menu item objects.
			PeerMenuItem otherPeerMenuItem = obj as PeerMenuItem;
			return (otherPeerMenuItem != null && otherPeerMenuItem.serv.name == serv.name && otherPeerMenuItem.serv.address == serv.address);
		}

		public override int GetHashCode() { 
			return (serv.name + serv.address).GetHashCode ();
		}
	}
}
