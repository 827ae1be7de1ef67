using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace Itunes2
{
	/// <summary>
	/// Dialog that collects a folder path; statusLabel shows OK or Invalid as the text changes, and
	/// closing is refused until the typed folder exists.
	/// </summary>
	public class ChooseFolderForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox pathTextBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button defaultButton;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.MainMenu mainMenu1;

		public ChooseFolderForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
		
		protected override void OnClosing(CancelEventArgs e)
		{
			// Cancelling keeps the dialog open until the text names an existing folder;
			// Directory.Exists returns false, not an exception, for empty or malformed paths.
			if (!System.IO.Directory.Exists(pathTextBox.Text))
			{
				e.Cancel = true;
				System.Windows.Forms.MessageBox.Show("Sorry that path is invalid, please type a valid path, e.g. \\");
			}
			base.OnClosing (e);
		}

		public string DownloadPath
		{
			get 
			{ 
				return pathTextBox.Text; 
			}
			set 
			{ 
					pathTextBox.Text = value;
					// Called directly because TextChanged does not fire when the new value equals
					// the current text.
					checkPath();
			}
		}

		/// <summary>
		/// The TextChanged handler is attached after the initial text is assigned, so statusLabel
		/// stays blank until the text changes or DownloadPath is set.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.pathTextBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.defaultButton = new System.Windows.Forms.Button();
			this.statusLabel = new System.Windows.Forms.Label();
			// 
			// pathTextBox
			// 
			this.pathTextBox.Location = new System.Drawing.Point(3, 73);
			this.pathTextBox.Size = new System.Drawing.Size(234, 21);
			this.pathTextBox.Text = "textBox1";
			this.pathTextBox.TextChanged += new System.EventHandler(this.pathTextBox_TextChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(3, 9);
			this.label1.Size = new System.Drawing.Size(234, 41);
			this.label1.Text = "Type the path to the folder where you wish the downloaded songs to be saved.";
			// 
			// defaultButton
			// 
			this.defaultButton.Location = new System.Drawing.Point(70, 136);
			this.defaultButton.Size = new System.Drawing.Size(91, 22);
			this.defaultButton.Text = "Use Default";
			this.defaultButton.Click += new System.EventHandler(this.defaultButton_Click);
			// 
			// statusLabel
			// 
			this.statusLabel.Location = new System.Drawing.Point(185, 97);
			this.statusLabel.Size = new System.Drawing.Size(52, 20);
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// ChooseFolderForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.defaultButton);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pathTextBox);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = "Choose folder";
		}

		/// <summary>
		/// GetModules()[0] is the executing assembly's main module, whose FullyQualifiedName is a
		/// file path, so GetDirectoryName yields the folder holding the program.
		/// </summary>
		private void defaultButton_Click(object sender, System.EventArgs e)
		{
			// Setting Text raises TextChanged, which refreshes the status label.
			pathTextBox.Text = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
		}

		private void pathTextBox_TextChanged(object sender, System.EventArgs e)
		{
			checkPath();
		}

		/// <summary>
		/// Uses the same existence test as OnClosing, so "OK" means the dialog will be allowed to
		/// close.
		/// </summary>
		private void checkPath()
		{
			if (System.IO.Directory.Exists(pathTextBox.Text))
			{
				statusLabel.Text = "OK";
			}
			else
			{
				statusLabel.Text = "Invalid";
			}
			
		}
	}
}
