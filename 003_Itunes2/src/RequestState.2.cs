using System.Net.Sockets;
using System.Net;
using WiFiTunes;
using System.IO;

namespace Itunes2
{
	/// <summary>
	/// Summary description for RequestState.
	/// </summary>
	public class RequestState
	{
		// This class stores the State of the request.
		private const int BufferSize = 1024;
		public byte[] RequestData;
		public byte[] BufferRead;
		public int RequestIndex = 0;
		public Socket sock;
		public WebRequest req;
		public long  ContentLength;
		public bool started;
		public bool abortRequest;
		public bool error;
		public Itunes45Track track;
		public FileStream filestream;

		// fires once a track has began playing
		public event ReadyToPlay ReadyToPlay;

		public event FinishedDownloading FinishedDownloading;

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

		public void Finished()
		{
			if(FinishedDownloading != null)
				FinishedDownloading(this);
		}
	}
}
