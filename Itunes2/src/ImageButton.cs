/*
 * Draws a control entirely from three pictures: the pushed picture between mouse down and mouse
 * up, and the disabled picture whenever Enabled is false. Each change of picture or state calls
 * Invalidate, so OnPaint redraws with the current picture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Itunes2
{
	/// <summary>
	/// A button drawn from pictures: Image, PushedImage while pressed, DisabledImage when disabled.
	/// </summary>
	public class ImageButton : System.Windows.Forms.Control
	{
		private Image image;
		private Image pushedImage;
		private Image disabledImage;
		private bool pushed = false;

		public Image Image
		{
			get { return image; }
			set { image = value; Invalidate(); }
		}

		public Image PushedImage
		{
			get { return pushedImage; }
			set { pushedImage = value; Invalidate(); }
		}

		public Image DisabledImage
		{
			get { return disabledImage; }
			set { disabledImage = value; Invalidate(); }
		}

		/// <summary>
		/// Image must be set before this call. The control takes the size of the normal picture
		/// only, so pushed or disabled pictures larger than it are clipped.
		/// </summary>
		public void SetSize()
		{
			Size = image.Size;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Disabled wins over pushed. If the picture for the current state is missing, the
			// control is left unpainted rather than falling back to Image.
			Image current = !Enabled ? disabledImage : (pushed ? pushedImage : image);
			if(current != null)
				e.Graphics.DrawImage(current, 0, 0);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			pushed = true;
			Invalidate();
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			pushed = false;
			Invalidate();
			base.OnMouseUp(e);
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			Invalidate();
			base.OnEnabledChanged(e);
		}
	}
}
