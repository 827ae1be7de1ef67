/*
 * Every test builds a fresh Form1 after pointing RENDEZVOUS_DIR at a folder of its own, so
 * libraries it finds or shares stay apart from other tests. A WinForms timer keeps watching the
 * open forms: message boxes are recognised by a private msgbox_text field, their text is recorded
 * in messages and they are closed, while any other dialog is handed the next action queued with
 * Answer. Tests reach private state through reflection helpers (Field, Click) and wait with Until,
 * which pumps messages so the timer and the form's own events keep running. OpenLibrary starts a
 * stub ItunesServer on a free loopback port, and Dispose stops it and resets the static Settings
 * the tests change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Itunes2;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives Form1 as a user does: through its menus and controls, each test with its own
    /// window and its own Rendezvous folder, pumping the window's messages while it waits.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        protected Form1 form;
        /// <summary>
        /// A Guid makes the folder name unique to each test instance.
        /// </summary>
        protected string rendezvous = Path.Combine(Path.GetTempPath(), "rendezvous-" + Guid.NewGuid());
        /// <summary>
        /// Text of each message box the timer has seen, in the order they appeared; tests compare
        /// it whole or with Single.
        /// </summary>
        protected List<string> messages = new List<string>();
        /// <summary>
        /// Filled by Answer and consumed first in, first out by the timer; if a non-message-box
        /// dialog appears with nothing queued, Dequeue throws inside the Tick handler.
        /// </summary>
        private Queue<Action<Form>> answers = new Queue<Action<Form>>();
        /// <summary>
        /// Dialogs already handled, so a dialog that stays open across several ticks is answered
        /// only once.
        /// </summary>
        private List<Form> seen = new List<Form>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread whenever messages are pumped, including inside a
        /// modal dialog's own loop, which is what lets it answer dialogs opened with ShowDialog.
        /// </summary>
        private System.Windows.Forms.Timer dialogs = new System.Windows.Forms.Timer();

        /// <summary>
        /// A static constructor runs once, before the first instance, so the variable is in place
        /// before any form or Settings access in the process.
        /// </summary>
        static ProgramTests()
        {
            // The settings go to a registry of the tests' own, not the machine's.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid()));
        }

        public ProgramTests()
        {
            // Set before Form1 is constructed, so anything the form reads from it while being
            // built already sees this test's folder.
            Environment.SetEnvironmentVariable("RENDEZVOUS_DIR", rendezvous);
            form = new Form1();
            // Show rather than ShowDialog, so the constructor returns and the test thread keeps
            // control, pumping messages itself through Until.
            form.Show();
            // Message boxes are read and closed; other dialogs get the answers queued for them.
            dialogs.Interval = 100;
            dialogs.Tick += delegate
            {
                // ToList takes a snapshot, because answering or closing dialogs changes
                // Application.OpenForms while the loop runs.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form && !seen.Contains(f)).ToList())
                {
                    seen.Add(f);
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                        messages.Add((string)text.GetValue(f));
                    // Message boxes are simply closed; every other dialog gets the queued answer.
                    Action<Form> answer = text == null ? answers.Dequeue() : (Action<Form>)(d => d.Close());
                    // BeginInvoke posts the answer instead of running it here, so it runs after
                    // this Tick handler has returned, inside the dialog's message loop.
                    f.BeginInvoke(answer, f);
                }
            };
            dialogs.Start();
        }

        protected ItunesServer server;
        /// <summary>
        /// The test assembly's folder; SettingsDefaults expects it as the default DownloadPath and
        /// the cache test expects library caches there.
        /// </summary>
        protected static string bin = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location);
        protected static string sample = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/ItunesServer/library"));

        public void Dispose()
        {
            // Skipped when the window is already hidden, as after the Exit test; playback is
            // paused through the private controller before the window closes.
            if (form.Visible)
            {
                ((Controller)Field(form, "controller")).Pause();
                form.Close();
            }
            dialogs.Dispose();
            if (server != null)
                server.Stop();
            // Settings are static and kept in the process's registry, so values changed by a test
            // are put back to the defaults SettingsDefaults checks.
            Settings.Download = false;
            Settings.CacheLibraries = true;
        }

        /// <summary>
        /// Shares the sample library (or the folder given), waits for it in the Libraries menu and opens it.
        /// </summary>
        protected void OpenLibrary(int maxUsers = 5, string folder = null)
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped after its
            // port is read so the server can bind that port.
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            server = new ItunesServer(folder ?? sample, ((System.Net.IPEndPoint)free.LocalEndpoint).Port, maxUsers);
            free.Stop();
            // Counted before the server starts, so the new library becomes the item at index
            // count.
            int count = Menu("Libraries").MenuItems.Count;
            server.Start();
            Assert.True(Until(() => Menu("Libraries").MenuItems.Count == count + 1));
            Menu("Libraries").MenuItems[count].PerformClick();
        }

        protected void ChoosePlaylist(string name)
        {
            ComboBox playlists = Find<ComboBox>();
            // A name not in the list gives IndexOf -1, which leaves the ComboBox with no
            // selection.
            playlists.SelectedIndex = playlists.Items.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(name);
        }

        protected string[] Column(int column)
        {
            // Each row's text in one column, top to bottom, from the first ListView placed
            // directly on the form.
            return Find<ListView>().Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();
        }

        protected string Title
        {
            // TrackPanel's private topText, the upper line of text it shows.
            get { return (string)Field(Find<TrackPanel>(), "topText"); }
        }

        protected void Playing()
        {
            // Progress above zero is taken to mean the current song has started.
            Assert.True(Until(() => Find<TrackPanel>().bar.SongProgress > 0));
        }

        protected bool Shows(string picture)
        {
            // Compares by reference the play button's image with the image stored under that key
            // in ControlPanel's private imageTable, for example "pause" while a song plays.
            return Find<ControlPanel>().playButton.Image == ((System.Collections.Hashtable)Field(Find<ControlPanel>(), "imageTable"))[picture];
        }

        protected static bool Until(Func<bool> condition, int ms = 15000)
        {
            // Checks every 20 ms for at most ms/20 rounds (750 for the default 15000 ms), pumping
            // messages between checks so timers, events and the dialog handler keep running.
            for (int i = 0; i < ms / 20 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One last check gives the result, so a condition that came true during the final
            // sleep still counts.
            return condition();
        }

        protected void Answer(Action<Form> answer)
        {
            // Must be queued before the action that opens the dialog, because a modal dialog holds
            // the test thread until it closes.
            answers.Enqueue(answer);
        }

        protected MenuItem Menu(params string[] path)
        {
            Menu menu = form.Menu;
            // Walks down by menu text; First throws if any step is missing.
            foreach (string text in path)
                menu = menu.MenuItems.Cast<MenuItem>().First(m => m.Text == text);
            return (MenuItem)menu;
        }

        protected T Find<T>(Control parent = null) where T : Control
        {
            // Searches only the direct children of parent or of the form, and throws if there is
            // none.
            return (parent ?? form).Controls.OfType<T>().First();
        }

        protected static object Field(object o, string name)
        {
            // Finds only private or protected instance fields declared on the object's runtime
            // type itself.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        protected static void Click(Control c)
        {
            // Calls the protected Control.OnClick so the control raises Click as if clicked, which
            // works on controls that have no public PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void StartOpensTheMainWindow()
        {
            Assert.Equal(new[] { "Tools", "Libraries" }, form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
            Assert.Equal("WiFiTunes v0.5.1", Field(Find<TrackPanel>(), "topText"));
            ControlPanel panel = Find<ControlPanel>();
            Assert.Equal(new Control[] { panel.rewindButton, panel.playButton, panel.fastforwardButton }, panel.Controls.Cast<Control>());
            Assert.Equal(96, Find<ComboBox>().Top);
            Assert.Equal(new[] { "Name", "Artist", "Time", "Album", "Genre", "Rating" },
                Find<ListView>().Columns.Cast<ColumnHeader>().Select(c => c.Text));
        }

        [Fact]
        public void FoundLibrariesAreAddedOnceLeavingOutItself()
        {
            // Writes a service entry the way RendezvousTests does; after the first item appears,
            // the extra half second and the message pump give any duplicate time to show up before
            // the exact check.
            File.WriteAllText(Path.Combine(rendezvous, "_daap._tcp", "Shared"), "192.168.7.1:3689\n");
            Assert.True(Until(() => Menu("Libraries").MenuItems.Count == 1));
            Thread.Sleep(500);
            Application.DoEvents();
            Assert.Equal(new[] { "Shared" }, Menu("Libraries").MenuItems.Cast<MenuItem>().Select(m => m.Text));
        }

        [Fact]
        public void AddLibraryByIPAddsItAtPort3689()
        {
            // The dialog's first TextBox gets the address, then closing it adds the library.
            Answer(d => { Find<TextBox>(d).Text = "192.168.7.2"; d.Close(); });
            Menu("Tools", "Add Library By IP").PerformClick();
            PeerMenuItem peer = Menu("Libraries").MenuItems.Cast<PeerMenuItem>().Single();
            Assert.Equal("192.168.7.2 192.168.7.2:3689", peer.serv.ToString());
        }

        [Fact]
        public void ChooseSaveDirectoryRefusesAPathThatIsNotAFolder()
        {
            // The trailing slash is trimmed so dir + "/missing" has a single slash and
            // DownloadPath compares equal to dir.
            string dir = Path.GetTempPath().TrimEnd('/');
            Answer(d =>
            {
                TextBox path = Find<TextBox>(d);
                path.Text = dir + "/missing";
                Assert.Equal("Invalid", d.Controls.OfType<Label>().First().Text);
                d.Close();
                // Closing while the path is invalid leaves the dialog open; across the whole
                // exchange exactly one message box is expected.
                Assert.True(d.Visible);
                Find<Button>(d).PerformClick();
                Assert.Equal("OK", d.Controls.OfType<Label>().First().Text);
                path.Text = dir;
                d.Close();
            });
            Menu("Tools", "Choose save directory...").PerformClick();
            Assert.Equal(new[] { "Sorry that path is invalid, please type a valid path, e.g. \\" }, messages);
            Assert.Equal(dir, Settings.DownloadPath);
        }

        [Fact]
        public void FontSizeSetsTheListFontAndChecksOneItem()
        {
            Menu("Tools", "Font Size", "Small").PerformClick();
            // Small gives a 7 point font and only the third item is checked.
            Assert.Equal(7, Find<ListView>().Font.Size);
            Assert.Equal(new[] { false, false, true }, Menu("Tools", "Font Size").MenuItems.Cast<MenuItem>().Select(m => m.Checked));
        }

        [Fact]
        public void AboutShowsTheAboutMessage()
        {
            Menu("Tools", "About").PerformClick();
            Assert.Equal(new[] { "WiFiTunes\r\nv0.5.1\r\nLanrolia Software" }, messages);
        }
    
        [Fact]
        public void OpenLibraryFillsPlaylistsAndShowsTheFirst()
        {
            OpenLibrary();
            Assert.Equal("Library ready", Title);
            ComboBox playlists = Find<ComboBox>();
            // Names are sorted before the check so the server's playlist order does not matter.
            Assert.Equal(new[] { "Favourites", "Sample Library", "Short" }, playlists.Items.Cast<object>().Select(o => o.ToString()).OrderBy(n => n));
            Assert.Equal(0, playlists.SelectedIndex);
            Assert.NotEmpty(Column(0));
            // A second library replaces the first one's songs.
            string other = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(other);
            File.Copy(Path.Combine(sample, "sine-440.mp3"), Path.Combine(other, "sine-440.mp3"));
            // index.txt names the library on its first line and lists a single song after it.
            File.WriteAllText(Path.Combine(other, "index.txt"), "Other Library\nsine-440.mp3\tLone Tone\tSomeone\tAlbum\tGenre\t3000\t50\t\n");
            // Kept because OpenLibrary replaces server, and Dispose stops only the last one.
            ItunesServer first = server;
            OpenLibrary(5, other);
            first.Stop();
            Assert.Equal(new[] { "Lone Tone" }, Column(0));
        }

        [Fact]
        public void LibraryThatRefusesTheLoginShowsTooManyConnections()
        {
            // With no users allowed, the stub refuses the login.
            OpenLibrary(0);
            Assert.StartsWith("Itunes is not accepting any more connections.", messages.Single());
            Assert.Equal("Error connecting", Title);
        }

        [Fact]
        public void PlaylistShowsItsSongsLeavingOutM4a()
        {
            OpenLibrary();
            ChoosePlaylist("Favourites");
            Assert.Equal(new[] { "A Clear Tone", "Oscillators", "0:03", "Test Signals", "Electronic", "80" },
                Enumerable.Range(0, 6).Select(c => Column(c)[0]));
            Assert.Equal(new[] { "A Clear Tone", "Buzzing Square" }, Column(0));
        }

        [Fact]
        public void ColumnClickSortsAscendingThenDescending()
        {
            OpenLibrary();
            ChoosePlaylist("Sample Library");
            // OnColumnClick is protected, so it is invoked by reflection to raise ColumnClick for
            // column 1 (Artist); a second click on the same column reverses the order.
            MethodInfo click = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            click.Invoke(Find<ListView>(), new object[] { new ColumnClickEventArgs(1) });
            Assert.Equal(new[] { "Bleep Band", "Noise Makers", "Oscillators", "Oscillators" }, Column(1));
            click.Invoke(Find<ListView>(), new object[] { new ColumnClickEventArgs(1) });
            Assert.Equal(new[] { "Oscillators", "Oscillators", "Noise Makers", "Bleep Band" }, Column(1));
        }

        [Fact]
        public void PlayPlaysTheFirstSongAndGoesOnToTheNextAtItsEnd()
        {
            OpenLibrary();
            ChoosePlaylist("Short");
            ControlPanel panel = Find<ControlPanel>();
            Click(panel.playButton);
            Assert.Equal("A Clear Tone", Title);
            Assert.Equal("Oscillators", Field(Find<TrackPanel>(), "bottomText"));
            Assert.True(Shows("pause"));
            Assert.True(Until(() => Find<TrackPanel>().bar.SongProgress >= 2000));
            // The song is 3000 ms long and its whole file has been downloaded.
            Assert.Equal(3000, Field(Find<TrackPanel>().bar, "songLength"));
            Assert.Equal(new FileInfo(Path.Combine(sample, "sine-440.mp3")).Length, Field(Find<TrackPanel>().bar, "downloadProgress"));
            // On the first song of the playlist rewind is disabled.
            Assert.False(panel.rewindButton.Enabled);
            Assert.True(panel.fastforwardButton.Enabled);
            // When the first song ends the next one in the playlist plays, and after that the
            // button goes back to play.
            Assert.True(Until(() => Title == "Pink Rain"));
            Assert.True(Until(() => Shows("play")));
        }

        [Fact]
        public void PauseStopsAndResetsProgress()
        {
            OpenLibrary();
            Click(Find<ControlPanel>().playButton);
            Assert.True(Until(() => Find<TrackPanel>().bar.SongProgress >= 1000));
            // A second click on the same button pauses.
            Click(Find<ControlPanel>().playButton);
            Assert.True(Shows("play"));
            Assert.Equal(0, Find<TrackPanel>().bar.SongProgress);
            Assert.True(((RequestState)Field(form, "rs")).abortRequest);
            // After waiting and pumping, progress is still zero, so nothing left over from the
            // aborted request moves the bar.
            Thread.Sleep(1500);
            Application.DoEvents();
            Assert.Equal(0, Find<TrackPanel>().bar.SongProgress);
        }

        [Fact]
        public void NextAndPreviousAndTheSameSongAgainAfterFiveSeconds()
        {
            OpenLibrary();
            ChoosePlaylist("Sample Library");
            string[] names = Column(0);
            ControlPanel panel = Find<ControlPanel>();
            // Each click waits, as a user does, until the song before it plays.
            Click(panel.playButton);
            Playing();
            Click(panel.fastforwardButton);
            Assert.Equal(names[1], Title);
            Assert.True(panel.rewindButton.Enabled);
            Playing();
            Click(panel.rewindButton);
            Assert.Equal(names[0], Title);
            Playing();
            Click(panel.fastforwardButton);
            Playing();
            // 6000 ms is past five seconds, so rewind now replays the current song instead of
            // going back one.
            Find<TrackPanel>().bar.SongProgress = 6000;
            Click(panel.rewindButton);
            Assert.Equal(names[1], Title);
            Playing();
            // The selected row follows the song that is playing.
            Assert.Equal(1, Find<ListView>().SelectedIndices[0]);
        }

        [Fact]
        public void SaveWhenDownloadingSavesThePlayedSong()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Settings.DownloadPath = dir;
            // The item turns Download on; Dispose turns it off again.
            Menu("Tools", "Save when downloading").PerformClick();
            Assert.True(Settings.Download);
            OpenLibrary();
            ChoosePlaylist("Short");
            Click(Find<ControlPanel>().playButton);
            Playing();
            // Saved files are named "Artist - Title.mp3" in DownloadPath.
            string saved = Path.Combine(dir, "Oscillators - A Clear Tone.mp3");
            Assert.True(Until(() => File.Exists(saved) && new FileInfo(saved).Length == new FileInfo(Path.Combine(sample, "sine-440.mp3")).Length));
            // A folder that does not exist, so saving the next song fails with one message box.
            Settings.DownloadPath = dir + "/missing";
            Click(Find<ControlPanel>().fastforwardButton);
            Assert.StartsWith("Could not save file " + dir + "/missing\\Noise Makers - Pink Rain.mp3", messages.Single());
        }

        [Fact]
        public void CachedLibraryIsSavedAndClearedAndCanBeTurnedOff()
        {
            string cache = Path.Combine(bin, "Sample Library.cache");
            OpenLibrary();
            Assert.True(File.Exists(cache));
            Menu("Tools", "Clear library cache").PerformClick();
            Assert.False(File.Exists(cache));
            Assert.StartsWith("All library cache files have been deleted.", messages.Single());
            // Turns caching off, so opening the library again must not write the cache.
            Menu("Tools", "Cache libraries").PerformClick();
            Assert.False(Settings.CacheLibraries);
            Menu("Libraries").MenuItems[0].PerformClick();
            Assert.False(File.Exists(cache));
        }

        [Fact]
        public void ExitLogsOutOfTheOpenLibrary()
        {
            // One user allowed: the fresh connection made below with the port from the server's
            // rendezvous entry ("address:port") is expected to work, which needs the form's
            // session to have ended at Exit.
            OpenLibrary(1);
            Menu("Tools", "Exit").PerformClick();
            Assert.False(form.Visible);
            new WiFiTunes.Itunes45Connection("127.0.0.1", int.Parse(File.ReadAllText(Path.Combine(rendezvous, "_daap._tcp", server.Name)).Trim().Split(':')[1]), "x", "", false).connect();
        }

        [Fact]
        public void SettingsDefaults()
        {
            // false stops the call throwing when the key is missing; with the key gone, every
            // getter below returns its default.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\WiFiTunes", false);
            Assert.False(Settings.Download);
            Assert.True(Settings.CacheLibraries);
            Assert.Equal(bin, Settings.DownloadPath);
        }
    }
}
