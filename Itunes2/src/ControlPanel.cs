/*
 * Draws a transport bar of rewind, play/pause and fast-forward image buttons over a background
 * bitmap, all loaded from embedded PNG resources. Clicks call the Controller's Prev, Play or
 * Pause, and Next. The Controller's play and pause events swap the middle button between play and
 * pause artwork. That artwork then decides whether the next click plays or pauses.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Reflection;
using System.Collections;
using System.Windows.Forms;
namespace Itunes2
{
	public class ControlPanel : System.Windows.Forms.Panel
	{
		private Bitmap buffer;
		private Controller controller;
		/// <summary>
		/// Each name maps to the embedded resource Itunes2.ControlImages.&lt;name&gt;.png.
		/// setImages relies on every button name also having _pressed and _disabled entries, and
		/// back is the background.
		/// </summary>
		private string[] images = {"play", "play_pressed", "play_disabled", "fastforward", "fastforward_pressed", "fastforward_disabled", "rewind", "rewind_pressed", "rewind_disabled", "pause", "pause_pressed", "pause_disabled", "back"};
		private Hashtable imageTable;
		public ImageButton rewindButton;
		public ImageButton playButton;
		public ImageButton fastforwardButton;
		/// <summary>
		/// Only this 320x40 pixel region of the back image is drawn, stretched to the panel size
		/// held in destRect.
		/// </summary>
		Rectangle srcRect = new Rectangle(0, 0, 320, 40);
		Rectangle destRect = new Rectangle(Point.Empty, new Size(ControllerApp.width, ControllerApp.height));
		public ControlPanel(Controller controller)
		{
			this.controller = controller;
			controller.OnPlay += new Controller.PlayEventHandler(controller_OnPlay);
			controller.OnPause += new Controller.PauseEventHandler(controller_OnPause);
			// This must run before setImages, which reads its bitmaps from imageTable.
			loadImages();
			rewindButton = new ImageButton();
			setImages(rewindButton, "rewind");
			rewindButton.Click += new EventHandler(rewindButton_Click);
			playButton = new ImageButton();
			setImages(playButton, "play");
			playButton.Click += new EventHandler(playButton_Click);
			fastforwardButton = new ImageButton();
			setImages(fastforwardButton, "fastforward");
			fastforwardButton.Click += new EventHandler(fastforwardButton_Click);
			// The three buttons side by side in the middle of the panel.
			int x = (ControllerApp.width - 3 * playButton.Width) / 2;
			// The row is centred using playButton's size for all three buttons; for example, a
			// 240-pixel-wide panel with 40-pixel buttons gives x = (240 - 120) / 2 = 60.
			int y = (ControllerApp.height - playButton.Height) / 2;
			rewindButton.Location = new Point(x, y);
			playButton.Location = new Point(x + playButton.Width, y);
			fastforwardButton.Location = new Point(x + 2 * playButton.Width, y);
			Controls.Add(rewindButton);
			Controls.Add(playButton);
			Controls.Add(fastforwardButton);
			Size = new Size(ControllerApp.width, ControllerApp.height);
		}
		private void setImages(ImageButton but, string s)
		{
			// The Hashtable indexer returns null for a missing key, so a misspelt name leaves the
			// button without that image instead of throwing.
			but.Image = (Bitmap)imageTable[s];
			but.PushedImage = (Bitmap)imageTable[s + "_pressed"];
			but.DisabledImage = (Bitmap)imageTable[s + "_disabled"];
			but.SetSize();
		}
		private void loadImages()
		{
			imageTable = new Hashtable();
			foreach(string s in images)
			{
				// GetManifestResourceStream returns null when no resource has this name, and
				// constructing the Bitmap then fails.
				imageTable[s] = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Itunes2.ControlImages." + s + ".png"));
			}
		}
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			e.Graphics.DrawImage((Bitmap)imageTable["back"], destRect, srcRect, GraphicsUnit.Pixel);
		}
		private void controller_OnPlay(object sender, CancelEventArgs e)
		{
			// The handlers of OnPlay share one CancelEventArgs, so a handler that ran earlier can
			// set Cancel and keep the play artwork shown.
			if(e.Cancel)
				return;
			playButton.Image = (Bitmap)imageTable["pause"];
			playButton.PushedImage = (Bitmap)imageTable["pause_pressed"];
		}
		private void controller_OnPause(object sender, EventArgs e)
		{
			playButton.Image = (Bitmap)imageTable["play"];
			playButton.PushedImage = (Bitmap)imageTable["play_pressed"];
			fastforwardButton.Enabled = false;
			rewindButton.Enabled = false;
		}
		private void rewindButton_Click(object sender, EventArgs e)
		{
			controller.Prev();
		}
		private void fastforwardButton_Click(object sender, EventArgs e)
		{
			controller.Next();
		}
		private void playButton_Click(object sender, System.EventArgs e)
		{
			// The button's Image is the same Bitmap instance stored in imageTable, and Bitmap
			// equality is reference equality, so this tests which artwork is showing; the artwork
			// itself only changes when the Controller raises OnPlay or OnPause.
			if(playButton.Image.Equals(imageTable["play"]))
			{
				controller.Play();
			}
			else
			{
				controller.Pause();
			}
		}
	}
}
