/*
 * Holds the state of one track download request, such as the web request, the file stream and the
 * received bytes, and calls FinishedDownloading handlers when Finished runs.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;


namespace Itunes2
{
	public partial class RequestState
	{
		public bool abortRequest;
		public FileStream filestream;
		public WiFiTunes.Track track;
		public System.Net.WebRequest req;
		// Received data
		public byte[] RequestData;
		public System.Runtime.InteropServices.GCHandle pin;
		public int RequestIndex;
		public long ContentLength;
		public event ReadyToPlay ReadyToPlay;
		public event FinishedDownloading FinishedDownloading;
		public bool started = false;
		public bool error = false;
		public void Finished() {
			// With no handlers the event is null, and calling it would throw.
			if(FinishedDownloading!=null) {
				FinishedDownloading(this);
			}
		}
	}
}
