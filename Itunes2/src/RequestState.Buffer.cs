using System.Net.Sockets;
using System.Net;
using WiFiTunes;
using System.IO;

namespace Itunes2
{
	/// <summary>
	/// Summary description for RequestState.
	/// </summary>
	public partial class RequestState
	{
		// This class stores the State of the request.
		private const int BufferSize = 1024;
		public byte[] BufferRead;
		public Socket sock;

		/// <summary>
		/// Default constructor
		/// </summary>
		public RequestState()
		{
			// The read buffer is allocated once per request, at a fixed 1024 bytes.
			BufferRead = new byte[BufferSize];
			abortRequest = false;
			started = false;
		}

		/// <summary>
		/// Sets started before raising ReadyToPlay, so handlers already see the request as started.
		/// With no handler attached, only the flag changes.
		/// </summary>
		public void StartPlaying()
		{
			started = true;
			if(ReadyToPlay != null)
				ReadyToPlay(this);
		}
	}
}
