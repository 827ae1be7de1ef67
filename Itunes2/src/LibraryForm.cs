/*
 * A dialog with one prompt and a text box; IP gives back the box's text exactly as typed, with no
 * check that it is an address.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Itunes2
{
	/// <summary>
	/// Asks for the address of a library that was not found on the network.
	/// </summary>
	public class LibraryForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox ipTextBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.MainMenu mainMenu1;

		public LibraryForm()
		{
			InitializeComponent();
		}

		public string IP
		{
			get { return ipTextBox.Text; }
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.ipTextBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			// 
			// ipTextBox
			// 
			this.ipTextBox.Location = new System.Drawing.Point(3, 73);
			this.ipTextBox.Size = new System.Drawing.Size(234, 21);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(3, 9);
			this.label1.Size = new System.Drawing.Size(234, 41);
			this.label1.Text = "Type the IP address of the computer that shares the library.";
			// 
			// LibraryForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.ipTextBox);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "Add library";
		}
	}
}
