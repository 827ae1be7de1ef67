using System.Windows.Forms;
using System.Drawing;

namespace Itunes2 {
	/// <summary>
	/// Panel that tracks the song and download progress.
	/// </summary>
	public class TrackProgressBar : Panel {
		Bitmap buffer;
		
		// border 1 pixel for good measure
		Rectangle rect = new Rectangle(1,1,118,8);
		Pen pen = new Pen(Color.Black);
		SolidBrush brush = new SolidBrush(TrackPanel.Color2);
		SolidBrush blackBrush = new SolidBrush(Color.Black);
		Pen darkPen = new Pen(TrackPanel.Color1);

		long downloadProgress = 0;
		long max = 0;
		
		int progress = 0;
		int songLength = 0;

		public TrackProgressBar() {}

		/// <summary>
		/// Left empty, so the base class does no background fill.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
		}

		/// <summary>
		/// Draws the downloaded part in Color2 and the part played in black, each as a share of
		/// its whole, inside a black border; drawn to buffer first so the bar does not flicker.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) {
			if(buffer == null)
				buffer = new Bitmap(Width, Height);
			Graphics g = Graphics.FromImage(buffer);
			g.Clear(TrackPanel.Color3);
			if(max > 0) {
				int downloaded = (int)(rect.Width * System.Math.Min(downloadProgress, max) / max);
				g.FillRectangle(brush, rect.X, rect.Y, downloaded, rect.Height);
				g.DrawLine(darkPen, rect.X + downloaded, rect.Y, rect.X + downloaded, rect.Bottom);
			}
			if(songLength > 0) {
				int played = rect.Width * System.Math.Min(progress, songLength) / songLength;
				g.FillRectangle(blackBrush, rect.X, rect.Y + 2, played, rect.Height - 4);
			}
			g.DrawRectangle(pen, rect);
			g.Dispose();
			e.Graphics.DrawImage(buffer, 0, 0);
		}

		public long DownloadProgress {
			set { 
				downloadProgress = value;
				this.Invalidate();
			}
		}

		/// <summary>
		/// Max and SongLength only store their value without repainting, while DownloadProgress and
		/// SongProgress repaint at once.
		/// </summary>
		public long Max {
			set { 
				max = value;
			}
		}

		public int SongProgress {
			set { 
				progress = value;
				this.Invalidate();
			}
			get { 
				return progress;
			}
		}

		public int SongLength {
			set { 
				songLength = value;
			}
		}
	}
}
