/*
 * A login dialog that fills its boxes from the last saved login when it is constructed. On OK it
 * saves what was typed and then closes with DialogResult.OK, while Cancel closes without saving.
 * The caller reads Username and Password after the dialog returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PocketLastFM.NET
{
	public class FormLogin : Form
	{
		public FormLogin()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();

			// This has to run after InitializeComponent, because it writes into the text boxes
			// that call creates.
			LoadLogin();
		}

		#region InitializeComponent
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.label_Username = new System.Windows.Forms.Label();
			this.textBox_Username = new System.Windows.Forms.TextBox();
			this.label_Password = new System.Windows.Forms.Label();
			this.textBox_Password = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label_Username
			// 
			this.label_Username.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_Username.ForeColor = System.Drawing.Color.Yellow;
			this.label_Username.Location = new System.Drawing.Point(13, 20);
			this.label_Username.Name = "label_Username";
			this.label_Username.Size = new System.Drawing.Size(215, 16);
			this.label_Username.Text = "Username:";
			// 
			// textBox_Username
			// 
			this.textBox_Username.Location = new System.Drawing.Point(13, 38);
			this.textBox_Username.Name = "textBox_Username";
			this.textBox_Username.Size = new System.Drawing.Size(215, 21);
			this.textBox_Username.TabIndex = 0;
			// 
			// label_Password
			// 
			this.label_Password.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_Password.ForeColor = System.Drawing.Color.Yellow;
			this.label_Password.Location = new System.Drawing.Point(13, 70);
			this.label_Password.Name = "label_Password";
			this.label_Password.Size = new System.Drawing.Size(215, 16);
			this.label_Password.Text = "Password:";
			// 
			// textBox_Password
			// 
			this.textBox_Password.Location = new System.Drawing.Point(13, 88);
			this.textBox_Password.Name = "textBox_Password";
			this.textBox_Password.PasswordChar = '*';
			this.textBox_Password.Size = new System.Drawing.Size(215, 21);
			this.textBox_Password.TabIndex = 1;
			// 
			// buttonOK
			// 
			this.buttonOK.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.buttonOK.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.buttonOK.ForeColor = System.Drawing.Color.Gainsboro;
			this.buttonOK.Location = new System.Drawing.Point(13, 124);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 20);
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.buttonCancel.ForeColor = System.Drawing.Color.Gainsboro;
			this.buttonCancel.Location = new System.Drawing.Point(156, 124);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(72, 20);
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormLogin
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.ClientSize = new System.Drawing.Size(240, 160);
			this.ControlBox = false;
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBox_Password);
			this.Controls.Add(this.label_Password);
			this.Controls.Add(this.textBox_Username);
			this.Controls.Add(this.label_Username);
			this.ForeColor = System.Drawing.Color.Lime;
			this.Name = "FormLogin";
			this.Text = "Login";
			this.ResumeLayout(false);

		}
		#endregion

		#region Properties
		public string Username
		{
			get { return textBox_Username.Text; }
		}

		public string Password
		{
			get { return textBox_Password.Text; }
		}
		#endregion

		#region EventHandler
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// Saving comes before the result is set, so if the write throws, DialogResult.OK is
			// never set.
			SaveLogin();

			DialogResult = DialogResult.OK;
		}
		#endregion

		#region Private methods
		// The last confirmed login: the username, then the password as Helper.Encrypt gives it.
		private static string LoginFile
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PocketLastFM", "login.txt"); }
		}

		private void LoadLogin()
		{
			if (File.Exists(LoginFile))
			{
				// The file is expected to hold the two lines SaveLogin writes: the username, then
				// the encrypted password.
				string[] login = File.ReadAllLines(LoginFile);

				textBox_Username.Text = login[0];
				textBox_Password.Text = Helper.Decrypt(login[1]);
			}
		}

		private void SaveLogin()
		{
			// The PocketLastFM folder is created first because WriteAllLines does not create
			// missing directories; a folder that already exists is left as it is.
			Directory.CreateDirectory(Path.GetDirectoryName(LoginFile));
			File.WriteAllLines(LoginFile, new string[] { Username, Helper.Encrypt(Password) });
		}
		#endregion

		#region Fields
		private Label				label_Username;
		private TextBox				textBox_Username;
		private Label				label_Password;
		private TextBox				textBox_Password;
		private Button				buttonOK;
		private Button				buttonCancel;
		#endregion
	}
}
