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
