/*
 * Runs a pocket music player for shared DAAP libraries. It browses for library services on the
 * network and adds each one found to the Libraries menu. Choosing a library connects to it and
 * loads its playlists into a combo box; the tracks of the chosen playlist then fill the song list.
 * Play, pause, next and previous events from the Controller drive PlaySelectedSong. That method
 * downloads the selected track asynchronously into one pinned byte buffer, which FMOD streams from
 * while the download continues. A one-second timer advances the progress display, and FMOD's
 * end-of-stream callback moves on to the next row.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;
using System.IO;
using WiFiTunes;
using Rendezvous;

namespace Itunes2
{
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Size of each chunk read from the HTTP response before it is copied into the track buffer
		/// and the optional save file.
		/// </summary>
		private const int BUFFER_SIZE = 50000;
		private const int LVS_EX_GRADIENT = 0x20000000;
		/// <summary>
		/// Sent to the list view's native window by SetGradient to set the extended style
		/// LVS_EX_GRADIENT.
		/// </summary>
		private const int LVM_SETEXTENDEDLISTVIEWSTYLE = 0x1036;
		
		
		private MenuItem toolsMenuItem;
		private MenuItem exitMenuItem;
		private MainMenu mainMenu1;
		private TrackPanel trackPanel;
		private System.Windows.Forms.ComboBox playlistComboBox;
		private System.Windows.Forms.ListView songListView;
		private ControlPanel controlPanel;
		private MenuItem peersMenuItem;
		private RendezvousController rendezvousListener;
		private ControlInvoker invoker;
		private System.Threading.Timer timer;
		
		[DllImport("coredll.dll")]
		public static extern IntPtr GetCapture();
		
		[DllImport("coredll.dll")]
		private static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
		
		
		/// <summary>
		/// Directory of the running module; library cache files named "&lt;library name&gt;.cache"
		/// live here and clearCacheMenuItem_Click deletes them from here.
		/// </summary>
		private string currDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
		Object locker = new Object();
		private WiFiTunes.FSOUND_Stream soundstream;
		bool browsing = true;
		private WiFiTunes.Track[] activeTracklist;
		/// <summary>
		/// Every track of the connected library keyed by TrackId; playlist entries are resolved
		/// against it by PlaylistItemId, and it is rebuilt on each connect.
		/// </summary>
		private Hashtable alltracks = new Hashtable();
		private bool playing = false;
		bool finished = true;
		public bool FUCKINGDIE = false;
		private MenuItem aboutMenuItem;
		private MenuItem separatorMenuItem;
		private Controller controller;
		private MenuItem largeMenuItem;
		private MenuItem mediumMenuItem;
		private MenuItem smallMenuItem;
		private MenuItem sizeMenuItem;

		private MenuItem addMenuItem;
		private MenuItem saveWhenDownloadingMenuItem;
		private MenuItem chooseSaveDirMenuItem;
		private MenuItem cacheLibrariesMenuItem;
		private MenuItem clearCacheMenuItem;

		private FMOD fmod;
		private byte[] data;
		private Thread playThread;
		private WiFiTunes.Itunes45Connection conn;
		private SongListItem currentPlayItem;
		private RequestState rs;
		/// <summary>
		/// While true, controller_OnPlay returns at once; next and previous set it around their own
		/// selection change and PlaySelectedSong call.
		/// </summary>
		private bool ignoreNextEvent = false;
		/// <summary>
		/// Index of the playlist currently shown; reset to -1 on connect so that selecting index 0
		/// is not skipped as "unchanged".
		/// </summary>
		private int lastplaylistindex = -1;
		private bool browseStopDetectingSelects = false;
		bool ignoreplaylistcombo = false;
		/// <summary>
		/// Thread that constructed the form, compared against the current thread by
		/// CustomInvokeRequired.
		/// </summary>
		private readonly Thread FormThread = Thread.CurrentThread;

		public Form1()
		{
			controller = new Controller();
			controller.OnPlay+=new Controller.PlayEventHandler(controller_OnPlay);
			controller.OnPause+=new Controller.PauseEventHandler(controller_OnPause);
			controller.OnNext+=new Controller.NextEventHandler(controller_OnNext);
			controller.OnPrev+=new Controller.PrevEventHandler(controller_OnPrev);
			invoker = new ControlInvoker(this);
			fmod = new WiFiTunes.FMOD();
			fmod.StreamEnded+=new WiFiTunes.StreamEnded(fmod_StreamEnded);
			soundstream = new WiFiTunes.FSOUND_Stream();
			InitializeComponent();
			
			trackPanel = new TrackPanel();
			Controls.Add(trackPanel);
			
			controlPanel = new ControlPanel(controller);
			// Panels stack from the top: trackPanel, then controlPanel below it, then the playlist
			// combo box below that.
			controlPanel.Location = new Point( 0, trackPanel.Height );
			Controls.Add(controlPanel);
			
			playlistComboBox.Location = new Point(0, controlPanel.Location.Y+controlPanel.Height);
			
			songListView.Columns.Add(new ColHeader("Name", 110, HorizontalAlignment.Left, false));
			songListView.Columns.Add(new ColHeader("Artist", 90, HorizontalAlignment.Left, false));
			songListView.Columns.Add(new ColHeader("Time", 70, HorizontalAlignment.Left, false));
			songListView.Columns.Add(new ColHeader("Album", 110, HorizontalAlignment.Left, false));
			songListView.Columns.Add(new ColHeader("Genre", 50, HorizontalAlignment.Left, false));
			songListView.Columns.Add(new ColHeader("Rating", 70, HorizontalAlignment.Left, false));

			// Browses for "_daap._tcp" services; resolved entries become Libraries menu items. The
			// name given here is the prefix that rendezvousListener_RendezvousResolve filters out.
			rendezvousListener = new RendezvousController("_daap._tcp", "WiFiTunes", 0);
			rendezvousListener.RendezvousRemove+=new RendezvousRemove(rendezvousListener_RendezvousRemove);
			rendezvousListener.RendezvousResolve+=new RendezvousResolve(rendezvousListener_RendezvousResolve);

			
			// Created dormant (infinite due time); rs_ReadyToPlay starts it with Change(0, 1000),
			// and pause or a new song stops it again.
			timer = new System.Threading.Timer(new TimerCallback(onTick), null, Timeout.Infinite, 1000);
			
			// Starts in the paused state; controller_OnPause copes with rs being null and nothing
			// playing.
			controller.Pause();

			
			songListView.Font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular);
			mediumMenuItem.Checked=true;

			saveWhenDownloadingMenuItem.Checked=Settings.Download;
			cacheLibrariesMenuItem.Checked=Settings.CacheLibraries;
		}
		
		/// <summary>
		/// Timer callback on a pool thread: each tick adds 1000 to the song progress, which
		/// controller_OnPrev compares against 5000.
		/// </summary>
		private void onTick(object obj) {
			trackPanel.IncSongProgress(1000);
			Helpers.PokeDeviceToKeepAwake(null);
		}
		
		protected override void OnLoad(EventArgs e)
		{
			// Browsing begins only once the form has loaded, so the resolve callbacks have a form
			// to add menu items to.
			rendezvousListener.Start();
			base.OnLoad (e);
		}

		private void SetGradient(ListView listView)
		{
			// Capturing the mouse makes GetCapture return the list view's native window, which
			// receives the style message before capture is released.
			listView.Capture = true;
			IntPtr hLV = GetCapture();
			SendMessage(hLV, LVM_SETEXTENDEDLISTVIEWSTYLE, 0, LVS_EX_GRADIENT);
			listView.Capture = false;
			listView.Refresh();
		}
		public void ClearAllLists() {
			songListView.Items.Clear();
		}
		public void BeginListUpdates() {
			songListView.BeginUpdate();
		}
		public void EndListUpdates() {
			songListView.EndUpdate();
		}
		

	

		protected override void Dispose(bool disposing) {
			base.Dispose (disposing);
		}

		private void InitializeComponent()
		{
			mainMenu1 = new MainMenu();
			toolsMenuItem = new MenuItem();
			aboutMenuItem = new MenuItem();
			separatorMenuItem = new MenuItem();
			saveWhenDownloadingMenuItem = new MenuItem();
			chooseSaveDirMenuItem = new MenuItem();
			cacheLibrariesMenuItem = new MenuItem();
			sizeMenuItem = new MenuItem();
			largeMenuItem = new MenuItem();
			mediumMenuItem = new MenuItem();
			smallMenuItem = new MenuItem();
			addMenuItem = new MenuItem();
			exitMenuItem = new MenuItem();
			peersMenuItem = new MenuItem();
			playlistComboBox = new System.Windows.Forms.ComboBox();
			songListView = new System.Windows.Forms.ListView();
			clearCacheMenuItem = new MenuItem();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.toolsMenuItem);
			this.mainMenu1.MenuItems.Add(this.peersMenuItem);
			// 
			// toolsMenuItem
			// 
			this.toolsMenuItem.MenuItems.Add(this.aboutMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.separatorMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.saveWhenDownloadingMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.chooseSaveDirMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.cacheLibrariesMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.clearCacheMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.sizeMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.addMenuItem);
			this.toolsMenuItem.MenuItems.Add(this.exitMenuItem);
			this.toolsMenuItem.Text = "Tools";
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Text = "About";
			this.aboutMenuItem.Click+=new EventHandler(aboutMenuItem_Click);
			// 
			// separatorMenuItem
			// 
			this.separatorMenuItem.Text = "-";
			// 
			this.saveWhenDownloadingMenuItem.Text = "Save when downloading";
			this.saveWhenDownloadingMenuItem.Click+=new EventHandler(saveWhenDownloadingMenuItem_Click);
			//
			//chooseSaveDirMenuItem
			//
			this.chooseSaveDirMenuItem.Text = "Choose save directory...";
			this.chooseSaveDirMenuItem.Click+=new EventHandler(chooseSaveDirMenuItem_Click);
			//
			//cacheLibrariesMenuItem
			//
			this.cacheLibrariesMenuItem.Text = "Cache libraries";
			this.cacheLibrariesMenuItem.Click+=new EventHandler(cacheLibrariesMenuItem_Click);
			// 
			// sizeMenuItem
			// 
			this.sizeMenuItem.MenuItems.Add(this.largeMenuItem);
			this.sizeMenuItem.MenuItems.Add(this.mediumMenuItem);
			this.sizeMenuItem.MenuItems.Add(this.smallMenuItem);
			this.sizeMenuItem.Text = "Font Size";
			// 
			// largeMenuItem
			// 
			this.largeMenuItem.Text = "Large";
			this.largeMenuItem.Click+=new EventHandler(sizeMenuItem_clicked);
			// 
			// mediumMenuItem
			// 
			this.mediumMenuItem.Text = "Medium";
			this.mediumMenuItem.Click+=new EventHandler(sizeMenuItem_clicked);
			// 
			// smallMenuItem
			// 
			this.smallMenuItem.Text = "Small";
			this.smallMenuItem.Click+=new EventHandler(sizeMenuItem_clicked);
			// 
			// addMenuItem
			// 
			this.addMenuItem.Text = "Add Library By IP";
			this.addMenuItem.Click+=new EventHandler(addMenuItem_Click);

			// exitMenuItem
			// 
			this.exitMenuItem.Text = "Exit";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 	Peers
			//
			this.peersMenuItem.Text = "Libraries";
			//
			//playlistComboBox
			//
			this.playlistComboBox.Location = new System.Drawing.Point(0, 96);
			this.playlistComboBox.Size = new System.Drawing.Size(240, 22);
			this.playlistComboBox.SelectedIndexChanged+=new EventHandler(playlistComboBox_SelectedIndexChanged);
			
			// 
			// songListView
			// 

			songListView.FullRowSelect=true;			
			this.songListView.Location = new System.Drawing.Point(-1, 127);
			this.songListView.Size = new System.Drawing.Size(242, 142);
			this.songListView.View = System.Windows.Forms.View.Details;
			this.songListView.SelectedIndexChanged+=new EventHandler(songListView_SelectedIndexChanged);
			this.songListView.ColumnClick+=new ColumnClickEventHandler(songListView_ColumnClick);
			clearCacheMenuItem.Text="Clear library cache";
			clearCacheMenuItem.Click+=new EventHandler(clearCacheMenuItem_Click);
			// 
			// Form1
			// 

			
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.songListView);
			this.Controls.Add(this.playlistComboBox);
			this.Menu = this.mainMenu1;
			this.Text = "WiFiTunes";
			this.Load += new System.EventHandler(this.Form1_Load);

		}

		static void Main()
		{
			Application.Run(new Form1());
		}

		protected override void OnClosed(EventArgs e)
		{
			if(conn!=null) {
				trackPanel.SetArtist("Might take a moment...");
				trackPanel.SetTitle("Logging out of itunes");
				// Pumps messages so the status text is drawn before the possibly slow disconnect.
				Application.DoEvents();
				conn.disconnect();
			}
			timer.Dispose();
			base.OnClosed (e);
		}
	

		private void exitMenuItem_Click(object sender, System.EventArgs e)
		{
			Close();
		}



		private void rendezvousListener_RendezvousRemove(RendezvousService service)
		{
		
		}
		private void rendezvousListener_RendezvousResolve(RendezvousService entry)
		{
			
			// Services whose name starts with the prefix this program registers under are skipped.
			if(entry.name.StartsWith("WiFiTunes")) return; //ignore ourselves
			PeerMenuItem peerMenu = new PeerMenuItem(entry);

			if(!peersMenuItem.MenuItems.Contains(peerMenu)) {
				peerMenu.Click+=new EventHandler(peersMenuItem_Click);
				// The menu is changed through invoker, which runs AddPeerToMenu with the given
				// argument array.
				invoker.Invoke(new MethodCallInvoker(AddPeerToMenu), new object[]{peerMenu});
			}
		}
		
		public void AddPeerToMenu(object[] args) {
			PeerMenuItem peerMenu = (PeerMenuItem)args[0];
			peersMenuItem.MenuItems.Add(peerMenu);
		}
		
		private void peersMenuItem_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			RendezvousService serv = ((PeerMenuItem)sender).serv;
			// The status text only reports which path the connection will take; the cache file
			// itself is read by Itunes45Connection.
			if(File.Exists(currDir+"\\"+serv.name+".cache")) {
				trackPanel.SetTitle("Loading cached library...");
			} else {
				trackPanel.SetTitle("Downloading library...");
			}
			trackPanel.SetArtist("");
			Application.DoEvents();
			// Any previous connection is dropped first, and errors while disconnecting are
			// ignored.
			if(conn!=null) {
				try {
					conn.disconnect();
				} catch  {}
			}

			conn = new WiFiTunes.Itunes45Connection(serv.address, serv.port, serv.name, currDir, Settings.CacheLibraries);
				
			try {
				conn.connect();
			} catch(ItunesException ) {
				Cursor.Current = Cursors.Default;
				MessageBox.Show("Itunes is not accepting any more connections.\r\nYou could try looking in itunes in Edit->Preferences->Sharing and see how many users are connected. If its more than 5 then you will need to close and reopen itunes.");
				trackPanel.SetTitle("Error connecting");
				return;
			}
			// The combo box is refilled with its change handler suppressed, so the clearing and
			// adding trigger no list reloads.
			ignoreplaylistcombo = true;
			playlistComboBox.Items.Clear();
			lastplaylistindex = -1;
			Hashtable playlists = conn.Playlists;
			IDictionaryEnumerator enume = playlists.GetEnumerator();
			while(enume.MoveNext()) {
				playlistComboBox.Items.Add(new PlaylistComboBoxItem((string)enume.Key, (WiFiTunes.PlaylistItem[])enume.Value));
			}
			ignoreplaylistcombo = false;
			
			// Only the first database's tracks are loaded into alltracks.
			WiFiTunes.Track[] tl = conn.getTracklist(conn.Databases[0].getId());

			alltracks.Clear();
			
			foreach(WiFiTunes.Track t in tl) {
				alltracks[t.TrackId] = t;
			}
			// Selecting index 0 runs playlistComboBox_SelectedIndexChanged, which fills the song
			// list; lastplaylistindex is -1, so the change is not ignored.
			playlistComboBox.SelectedIndex=0;
			trackPanel.SetTitle("Library ready");
			trackPanel.SetArtist("");
			
			Cursor.Current = Cursors.Default;
		}
		

		public void FillActiveList(WiFiTunes.Track[] tracklist) {
			browseStopDetectingSelects=true;
			BeginListUpdates();
			ClearAllLists();
			// m4a and m4p tracks are skipped, so a list row index need not equal the tracklist
			// index.
			for(int i=0; i<tracklist.Length; i++) {
				//ignore these weird audio formats
				if(tracklist[i].Format=="m4a" || tracklist[i].Format=="m4p")
					continue;
				songListView.Items.Add( new SongListItem(tracklist[i]));
			}
			EndListUpdates();
			
			browseStopDetectingSelects=false;
		}
		


		private void songListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Completion callback of BeginGetResponse. It allocates a buffer for the whole track,
		/// copies each chunk into it and into the optional save file, and starts playback partway
		/// through the download.
		/// </summary>
		private void OnReceivedContentWeb(IAsyncResult ar) {
			RequestState state = (RequestState)ar.AsyncState;
			
			WebResponse resp = null;
			try {
				resp = state.req.EndGetResponse(ar);	
			} catch (Exception we) {
				trackPanel.SetTitle(we.Message.Replace("System.Net.WebException:",""));
				trackPanel.SetArtist("");
				return;
			}
			try {
				// The whole track is held in memory; if this allocation fails, the request is
				// aborted, the end-of-stream handling runs and any partial save file is deleted.
				state.RequestData = new byte[resp.ContentLength];
			} catch  {
				trackPanel.SetTitle("Not enough memory for this track");
				trackPanel.SetArtist("");
				resp.Close();
				state.req.Abort();
				fmod_StreamEnded();
				if(state.filestream!=null) {
					state.filestream.Close();
					File.Delete(state.filestream.Name);
				}
				return;
			}
			state.ContentLength = resp.ContentLength;
			trackPanel.bar.Max = state.ContentLength;
			trackPanel.bar.DownloadProgress=0;
			trackPanel.SetSongLength(state.track.Length);

			Stream str = resp.GetResponseStream();
			byte[] buffer = new byte[BUFFER_SIZE];
			int ret = 0;
			try {
				while((ret=str.Read(buffer, 0, buffer.Length)) > 0) {
					// Set by PlaySelectedSong, pause or previous when another action takes over;
					// the loop stops copying into a buffer that may already be released.
					if(state.abortRequest)
						break;
					Array.Copy(buffer, 0, state.RequestData, state.RequestIndex, ret);
					state.RequestIndex+=ret;
					trackPanel.bar.DownloadProgress = state.RequestIndex;
					
					if(state.filestream!=null) {
						state.filestream.Write(buffer, 0, ret);
					}
					// Playback starts once more than 100000 bytes are buffered; with full
					// 50000-byte reads that is after the third read (150000), since 100000 is not
					// greater than 100000.
					if(!state.started && state.RequestIndex > 100000) {
						state.StartPlaying();
					}
				}
				// Tracks shorter than the threshold start here, after the whole file has arrived,
				// unless aborted or the stream failed to open.
				if(!state.started && !state.abortRequest && !state.error)
					state.StartPlaying();
				
				state.Finished();
				
				
				str.Close();
				

				resp.Close();
				if(state.filestream!=null) {
					state.filestream.Close();
				}
			} catch {
				str.Close();
				resp.Close();
				if(state.filestream!=null) {
					state.filestream.Close();
				}
			}
		}
		/// <summary>
		/// Stops the current stream and download, then starts an asynchronous download of the
		/// selected row. At least one row must be selected.
		/// </summary>
		private void PlaySelectedSong() {
			if(playing) {
				fmod.Stream_Stop(soundstream);
			}
			if(rs!=null) {
				rs.abortRequest = true;
				try {
					rs.req.Abort();
				} catch (Exception) {
				}
				// Frees the previous pinned buffer and drops it before collecting, so the old
				// track's memory can be reclaimed before the next allocation.
				if(rs.pin.IsAllocated)
					rs.pin.Free();
				rs.RequestData=null;
				GC.Collect();
			}

			currentPlayItem = (SongListItem)songListView.Items[songListView.SelectedIndices[0]];

			// checkButtons touches controls, so off the form thread it is run through Invoke.
			if(CustomInvokeRequired()) {
				Invoke(new EventHandler(checkButtons));
			} else {
				checkButtons(null, null);
			}
			
			// Progress stays frozen at zero until rs_ReadyToPlay restarts the timer for the new
			// stream.
			timer.Change(Timeout.Infinite, 1000);
			
			trackPanel.SetSongProgress(0);
			

			if(currentPlayItem!=null) {
				trackPanel.SetTitle(currentPlayItem.track.TrackName);
				trackPanel.SetArtist(currentPlayItem.track.ArtistName);
				rs = new RequestState();
				WebRequest req = currentPlayItem.track.TrackWebRequest;
				rs.req = req;
				rs.track = currentPlayItem.track;
				rs.ReadyToPlay+=new ReadyToPlay(rs_ReadyToPlay);
				rs.FinishedDownloading+=new FinishedDownloading(rs_FinishedDownloading);
				if(Settings.Download) {
					// Saved as "<artist> - <title>.<format>" in the download folder, with path
					// separator and colon characters made safe by FileNamePart.
					string savefile = Settings.DownloadPath+"\\"+FileNamePart(rs.track.ArtistName)+" - "+FileNamePart(rs.track.TrackName)+"."+FileNamePart(rs.track.Format);
					try {
						rs.filestream = new FileStream(savefile, FileMode.Create);
					} catch(Exception ) {
						MessageBox.Show("Could not save file "+savefile+" please check the download path.");
						rs.filestream=null;
					}
				}

				req.BeginGetResponse(new AsyncCallback(OnReceivedContentWeb), rs);
			}
		}
		
		private void rs_FinishedDownloading(RequestState rs) {
		}

		/// <summary>
		/// Replaces backslash, slash and colon with underscores, e.g. "AC/DC: Live" becomes "AC_DC_
		/// Live"; null is returned unchanged.
		/// </summary>
		private static string FileNamePart(string s) {
			if(s==null) return s;
			return s.Replace('\\', '_').Replace('/', '_').Replace(':', '_');
		}
		
		private  void rs_ReadyToPlay(RequestState rs) {
			unsafe {
				fixed (byte* p=&rs.RequestData[0]) {
					// The stream reads the data while it plays and downloads, so it stays pinned until the next song.
					rs.pin = GCHandle.Alloc(rs.RequestData, GCHandleType.Pinned);
					// The stream is opened over the full ContentLength, although only the bytes
					// received so far have been written into the buffer.
					soundstream.Open(new System.IntPtr(p), 32768, 0, (int)rs.ContentLength);
					
					fmod.SetCallback(soundstream);

					// A zero stream pointer marks the request as errored, which stops
					// fmod_StreamEnded from advancing and stops the late start in
					// OnReceivedContentWeb.
					if(soundstream.Ptr!=IntPtr.Zero) {
						rs.started = true;
						playing = true;
						fmod.Stream_Play(0, soundstream);
						timer.Change(0, 1000);
					} else {
						rs.error=true;
					}
				}
			}
			
		}

		private void fmod_StreamEnded() {
			playing = false;
			
			
			// Auto-advance runs on the form thread through Invoke; it is skipped after a stream
			// that failed to open.
			if(!rs.error) {
				Invoke(new EventHandler(controller_OnNext));
			}
		}
		
		private void playlistComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(playlistComboBox.SelectedIndex == lastplaylistindex) return;
			// Set while peersMenuItem_Click repopulates the combo box.
			if(ignoreplaylistcombo) return;
			PlaylistComboBoxItem pl = (PlaylistComboBoxItem)playlistComboBox.Items[playlistComboBox.SelectedIndex];
			ArrayList list = new ArrayList();
			
			for(int i=0;i<pl.data.Length;i++) {
				// Playlist entries with no matching track in alltracks are dropped.
				Track t = (Track)alltracks[pl.data[i].PlaylistItemId];
				if(t!=null)
					list.Add(t);
			}
			activeTracklist = (Track[])list.ToArray(typeof(Track));
			FillActiveList(activeTracklist);
			lastplaylistindex = playlistComboBox.SelectedIndex;
		}
		
		private void controller_OnPlay(object sender, CancelEventArgs e)
		{
			if(ignoreNextEvent) {
				return;
			}
			// With nothing selected, the first row is used; an empty list cancels the play event.
			if(songListView.SelectedIndices.Count==0) {
				if(songListView.Items.Count==0) {
					e.Cancel=true;
					return;
				}
				songListView.Items[0].Selected=true;
			}
			
			songListView.Focus();	

			checkButtons(null, null);
				

			// Lets the selection and focus changes paint before the blocking PlaySelectedSong
			// call.
			Application.DoEvents();
			PlaySelectedSong();
		}
		private bool CustomInvokeRequired() {
			if(FormThread.Equals(Thread.CurrentThread)) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Enables rewind except on the first row and fast-forward except on the last; e.g. with 5
		/// rows and row 4 selected, only rewind is enabled.
		/// </summary>
		private void checkButtons(object obj, EventArgs e) {
			if(songListView.SelectedIndices.Count==0) {
				return;
			}
			
			if(songListView.SelectedIndices[0] > 0) {
				controlPanel.rewindButton.Enabled=true;
			} else {
				controlPanel.rewindButton.Enabled=false;
			}
			if(songListView.SelectedIndices[0] < songListView.Items.Count-1) {
				controlPanel.fastforwardButton.Enabled=true;
			} else {
				controlPanel.fastforwardButton.Enabled=false;
			}
		}
		
		/// <summary>
		/// Stops playback and the download but keeps the pinned buffer; it is freed when the next
		/// song starts.
		/// </summary>
		private void controller_OnPause(object sender, EventArgs e)
		{
			if(playing) {
				fmod.Stream_Stop(soundstream);
			}
			if(rs!=null) {
				rs.abortRequest=true;
				try {
					//This just dissapears when it doesnt work so whatever
					rs.req.Abort();
				} catch (Exception a ) {
					Console.WriteLine(a.Message);
				}
			}
			timer.Change(Timeout.Infinite, 1000);
			trackPanel.SetSongProgress(0);
			trackPanel.bar.DownloadProgress=0;
		}
		
		private void controller_OnNext(object sender, EventArgs e)
		{
			// Position is found from currentPlayItem, so sorting keeps it, but reloading a
			// playlist creates new items and yields -1.
			int newindex = songListView.Items.IndexOf(currentPlayItem);
			
			if(newindex < 0) {
				controller.Pause();
				trackPanel.SetArtist("");
				trackPanel.SetTitle("");
			} else if(newindex < songListView.Items.Count-1) {
				ignoreNextEvent=true;
				songListView.Items[newindex].Selected=false; //just to make sure
				songListView.Items[newindex+1].Selected=true;
				songListView.EnsureVisible(newindex+1);
				songListView.Focus();	
				Application.DoEvents();
				PlaySelectedSong();
				ignoreNextEvent=false;
			} else {
				controller.Pause();
			}
		}
		
		private void controller_OnPrev(object sender, EventArgs e)
		{
			//if song has played for longer than 5 seconds just restart playing this song
			if(playing) {
				fmod.Stream_Stop(soundstream);
			}
			if(rs!=null) {
				rs.abortRequest=true;
				try {
					//This just dissapears when it doesnt work so whatever
					rs.req.Abort();
				} catch (Exception a) {
					Console.WriteLine(a.Message);
				}
			}
			int newindex = songListView.Items.IndexOf(currentPlayItem);
			// Progress grows 1000 per tick, so after six ticks (6000) previous restarts the
			// selected row instead of moving back.
			if(trackPanel.bar.SongProgress > 5000) {
				ignoreNextEvent=true;
				songListView.Focus();	
				Application.DoEvents();
				PlaySelectedSong();
				ignoreNextEvent=false;
				return;
			}
			if(newindex < 0) {
				controller.Pause();
				trackPanel.SetArtist("");
				trackPanel.SetTitle("");
			} else	if(newindex-1 >= 0) {
				ignoreNextEvent=true;
				songListView.Items[newindex].Selected=false; //just to make sure
				songListView.Items[newindex-1].Selected=true;
				songListView.EnsureVisible(newindex-1);
				songListView.Focus();	
				Application.DoEvents();
				PlaySelectedSong();
				ignoreNextEvent=false;
			} else {
				controller.Pause();
			}
		}

		private void aboutMenuItem_Click(object sender, System.EventArgs e) {
			MessageBox.Show("WiFiTunes\r\nv0.5.1\r\nLanrolia Software");
		}
		/// <summary>
		/// Each click toggles that column's direction before sorting, so the first click uses the
		/// opposite of the header's initial flag.
		/// </summary>
		private void songListView_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			ColHeader ch = ((ColHeader)songListView.Columns[e.Column]);
			ch.ascending = !ch.ascending;
			SortListView(songListView, ch.ascending, e.Column);
			Cursor.Current=Cursors.Default;
		}
		

		/// <summary>
		/// Sorts by wrapping every item, sorting the wrappers and re-adding the same item objects
		/// in the new order.
		/// </summary>
		public void SortListView(ListView lv, bool ascending, int columnid)
		{
			int len = lv.Items.Count;
			
			lv.BeginUpdate();
			ArrayList sortable = new ArrayList();
			for(int i=0;i<len;i++) {
				sortable.Add( new SortWrapper( lv.Items[i], columnid));
			}
			sortable.Sort(0, sortable.Count, new SortWrapper.SortComparer(ascending));
			lv.Items.Clear();
			for(int i=0;i<len; i++) {
				lv.Items.Add(((SortWrapper)sortable[i]).sortItem);
			}
			lv.EndUpdate();

		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// Unchecks all sizes, then checks the clicked one; a sender other than small or medium is
		/// treated as large (9 pt).
		/// </summary>
		private void sizeMenuItem_clicked(object sender, EventArgs e) {
			foreach(MenuItem mi in sizeMenuItem.MenuItems) {
				mi.Checked=false;
			}
			if(sender==smallMenuItem) {
				songListView.Font = new Font("Microsoft Sans Serif", 7, FontStyle.Regular);
				smallMenuItem.Checked=true;
			} else if(sender==mediumMenuItem) {
				songListView.Font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular);
				mediumMenuItem.Checked=true;
			} else {
				songListView.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Regular);
				largeMenuItem.Checked=true;
			}
		}

		private void addMenuItem_Click(object sender, EventArgs e) {
			
			LibraryForm lf = new LibraryForm();
			lf.ShowDialog();
			// An empty IP cancels; otherwise the IP doubles as the library name, so its cache file
			// is named after the IP.
			if(lf.IP=="")
				return;
			RendezvousService entry = new RendezvousService();
			entry.address = lf.IP;
			// Manually added libraries always use port 3689.
			entry.port = 3689;
			entry.name = lf.IP;	
			
			PeerMenuItem tempPeer = new PeerMenuItem(entry);

			if(!peersMenuItem.MenuItems.Contains(tempPeer)) {
				tempPeer.Click+=new EventHandler(peersMenuItem_Click);
				invoker.Invoke(new MethodCallInvoker(AddPeerToMenu), new object[]{tempPeer});
			}
		}

		private void chooseSaveDirMenuItem_Click(object sender, EventArgs e) {
		
			ChooseFolderForm f = new ChooseFolderForm();
			f.DownloadPath = Settings.DownloadPath;
			f.ShowDialog();
			// The dialog's path is copied back however the dialog was closed.
			Settings.DownloadPath = f.DownloadPath;
		}

		private void saveWhenDownloadingMenuItem_Click(object sender, EventArgs e) {
		
			saveWhenDownloadingMenuItem.Checked=!saveWhenDownloadingMenuItem.Checked;
			Settings.Download = saveWhenDownloadingMenuItem.Checked;
		}

		private void cacheLibrariesMenuItem_Click(object sender, EventArgs e) {
		
			cacheLibrariesMenuItem.Checked = !cacheLibrariesMenuItem.Checked;
			Settings.CacheLibraries = cacheLibrariesMenuItem.Checked;
		}

		private void clearCacheMenuItem_Click(object sender, EventArgs e) {
			DirectoryInfo dir = new DirectoryInfo(currDir);
			FileInfo[] files = dir.GetFiles();
			foreach(FileInfo f in files) {
				// Every ".cache" file in the program directory is deleted; the success message is
				// shown even when some deletions failed.
				if(f.Name.EndsWith(".cache")) {
					try{
						f.Delete();
					} catch(Exception ) {
						MessageBox.Show("Could not delete "+f.FullName);
					}
				}
			}
			MessageBox.Show("All library cache files have been deleted. The next time you connect to a library it will download the latest playlists.", "Success");
		}

		public static ManualResetEvent allDone = new ManualResetEvent(false);
	}

}
