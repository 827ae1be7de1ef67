/*
 * Shows the now-playing strip: a 240 by 54 panel that paints an embedded background image with
 * centered title and artist lines, and holds a TrackProgressBar and labels for elapsed and
 * remaining time. Callers set song length and progress in milliseconds. Each change goes to the
 * bar and recomputes the labels, using Invoke when the caller is not on the thread that built the
 * panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;

namespace Itunes2 {
	/// <summary>
	/// Summary description for TrackPanel.
	/// </summary>
	public class TrackPanel : Panel {
		// colors here, for use in Deviceform too
		public static Color Color1 = Color.FromArgb(172,176,152);
		public static Color Color2 = Color.FromArgb(214,219,191);
		public static Color Color3 = Color.FromArgb(233,236,221);
		Bitmap buffer;
		private Font font = new Font("Arial",8,FontStyle.Regular);
		private SolidBrush blackBrush = new SolidBrush(Color.Black);

		string topText = "WiFiTunes v0.5.1";
		string bottomText = "by Lanrolia Software";

		public TrackProgressBar bar;
		private Label timeLabel;
		private Label timeRemainingLabel;
		/// <summary>
		/// Thread that created the panel; CustomInvokeRequired compares the caller's thread with
		/// it.
		/// </summary>
		readonly Thread FormThread = Thread.CurrentThread;
		/// <summary>
		/// Kept here because the bar's SongLength has no getter, and updateLabels needs it for the
		/// remaining time.
		/// </summary>
		int songLength = 0;
		public TrackPanel() {
			Width = 240;
			Height = 54;
			
			bar = new TrackProgressBar();
			bar.Size = new Size(122,10);
			bar.Location = new Point(58,37);
			this.Controls.Add(bar);

			timeLabel = new Label();
			timeLabel.Size = new Size(40,12);
			timeLabel.Location = new Point(15,35);
			timeLabel.BackColor = Color2;
			timeLabel.Font = font;
			timeLabel.Text = "           ";
			timeLabel.TextAlign = ContentAlignment.TopRight;
			this.Controls.Add(timeLabel);

			timeRemainingLabel = new Label();
			timeRemainingLabel.Size = new Size(40,12);
			timeRemainingLabel.Location = new Point(182,35);
			timeRemainingLabel.BackColor = Color2;
			timeRemainingLabel.Font = font;
			timeRemainingLabel.Text = "           ";
			this.Controls.Add(timeRemainingLabel);
		}

		public void SetSongProgress(int x) {
			// Progress is set to x, then the labels refresh on the panel's thread.
			bar.SongProgress = x;
			if(CustomInvokeRequired()) 
				this.Invoke(new EventHandler(updateLabels));
			else
				updateLabels(null,null);
		}

		public void IncSongProgress(int x) {
			bar.SongProgress += x;
			// Unlike SetSongProgress, this always goes through Invoke, whatever thread calls it.
			this.Invoke(new EventHandler(updateLabels));
		}

		private void updateLabels(Object obj, EventArgs ar) { 
			int time_total = bar.SongProgress / 1000;
			int time_min = time_total / 60;
			int time_sec = time_total % 60;
			timeLabel.Text = time_min + ":" + String.Format("{0:00}",time_sec);
			// Example: length 215000 and progress 60000 leave 155 seconds, shown as -2:35.
			time_total = (this.songLength - bar.SongProgress) / 1000;
			time_min = time_total / 60;
			time_sec = time_total % 60;
			timeRemainingLabel.Text = "-" + time_min + ":" +String.Format("{0:00}",time_sec);
		}

		public void SetSongLength(int x) {
			this.songLength = x;
			bar.SongLength = x;
			if(CustomInvokeRequired()) 
				this.Invoke(new EventHandler(updateLabels));
			else
				updateLabels(null,null);
		}

		protected override void OnPaintBackground(PaintEventArgs e) {
			if(buffer == null) {
				// Loaded from the embedded resource on the first paint only, then reused.
				buffer = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Itunes2.trackinfo.png"));
			}
			e.Graphics.DrawImage(buffer,0,0);
			
			string text = topText;
			// x centers the text in the panel's width; the title line sits at y 6 and the artist
			// line at y 20.
			e.Graphics.DrawString(text,font,blackBrush,(Width - e.Graphics.MeasureString(text,font).Width) / 2,6);

			text = bottomText;
			e.Graphics.DrawString(text,font,blackBrush,(Width - e.Graphics.MeasureString(text,font).Width) / 2,20);
		}

		public void SetTitle(string s) { 
			topText = s;
			// Invalidate triggers a repaint, so OnPaintBackground draws the new title.
			Invalidate();
		}

		public void SetArtist(string s) { 
			bottomText = s;
			Invalidate();
		}

		private bool CustomInvokeRequired() { 
			//if your thread is the one which created the element you are invoking needed for .NET CF aparently
			if (FormThread.Equals(Thread.CurrentThread)) 
				return false;
			return true;
		}
	}
}
