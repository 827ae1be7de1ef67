using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Itunes2;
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
        protected string rendezvous = Path.Combine(Path.GetTempPath(), "rendezvous-" + Guid.NewGuid());
        protected List<string> messages = new List<string>();
        private Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private List<Form> seen = new List<Form>();
        private System.Windows.Forms.Timer dialogs = new System.Windows.Forms.Timer();

        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("RENDEZVOUS_DIR", rendezvous);
            form = new Form1();
            form.Show();
            // Message boxes are read and closed; other dialogs get the answers queued for them.
            dialogs.Interval = 100;
            dialogs.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form && !seen.Contains(f)).ToList())
                {
                    seen.Add(f);
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                        messages.Add((string)text.GetValue(f));
                    Action<Form> answer = text == null ? answers.Dequeue() : (Action<Form>)(d => d.Close());
                    f.BeginInvoke(answer, f);
                }
            };
            dialogs.Start();
        }

        public void Dispose()
        {
            if (form.Visible)
                form.Close();
            dialogs.Dispose();
        }

        protected static bool Until(Func<bool> condition, int ms = 15000)
        {
            for (int i = 0; i < ms / 20 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        protected void Answer(Action<Form> answer)
        {
            answers.Enqueue(answer);
        }

        protected MenuItem Menu(params string[] path)
        {
            Menu menu = form.Menu;
            foreach (string text in path)
                menu = menu.MenuItems.Cast<MenuItem>().First(m => m.Text == text);
            return (MenuItem)menu;
        }

        protected T Find<T>(Control parent = null) where T : Control
        {
            return (parent ?? form).Controls.OfType<T>().First();
        }

        protected static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        protected static void Click(Control c)
        {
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
            File.WriteAllText(Path.Combine(rendezvous, "_daap._tcp", "Shared"), "192.168.7.1:3689\n");
            Assert.True(Until(() => Menu("Libraries").MenuItems.Count == 1));
            Thread.Sleep(500);
            Application.DoEvents();
            Assert.Equal(new[] { "Shared" }, Menu("Libraries").MenuItems.Cast<MenuItem>().Select(m => m.Text));
        }

        [Fact]
        public void AddLibraryByIPAddsItAtPort3689()
        {
            Answer(d => { Find<TextBox>(d).Text = "192.168.7.2"; d.Close(); });
            Menu("Tools", "Add Library By IP").PerformClick();
            PeerMenuItem peer = Menu("Libraries").MenuItems.Cast<PeerMenuItem>().Single();
            Assert.Equal("192.168.7.2 192.168.7.2:3689", peer.serv.ToString());
        }

        [Fact]
        public void ChooseSaveDirectoryRefusesAPathThatIsNotAFolder()
        {
            string dir = Path.GetTempPath().TrimEnd('/');
            Answer(d =>
            {
                TextBox path = Find<TextBox>(d);
                path.Text = dir + "/missing";
                Assert.Equal("Invalid", d.Controls.OfType<Label>().First().Text);
                d.Close();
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
            Assert.Equal(7, Find<ListView>().Font.Size);
            Assert.Equal(new[] { false, false, true }, Menu("Tools", "Font Size").MenuItems.Cast<MenuItem>().Select(m => m.Checked));
        }

        [Fact]
        public void AboutShowsTheAboutMessage()
        {
            Menu("Tools", "About").PerformClick();
            Assert.Equal(new[] { "WiFiTunes\r\nv0.5.1\r\nLanrolia Software" }, messages);
        }
    }
}
