/*
 * A fixed-size dialog with no control box that shows the program name and the running assembly's
 * version. Its only button closes it with DialogResult.OK when it is shown modally.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PocketLastFM.NET
{
	public class FormAbout : Form
	{
		public FormAbout()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();

			// The version is read from the executing assembly's metadata, so it follows whatever
			// version the build stamps in.
			label_Version.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
		}

		#region InitializeComponent
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.label_Name = new System.Windows.Forms.Label();
			this.label_Version = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label_Name
			// 
			this.label_Name.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.label_Name.ForeColor = System.Drawing.Color.Yellow;
			this.label_Name.Location = new System.Drawing.Point(13, 30);
			this.label_Name.Name = "label_Name";
			this.label_Name.Size = new System.Drawing.Size(215, 20);
			this.label_Name.Text = "PocketLastFM";
			this.label_Name.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label_Version
			// 
			this.label_Version.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_Version.ForeColor = System.Drawing.Color.Yellow;
			this.label_Version.Location = new System.Drawing.Point(13, 56);
			this.label_Version.Name = "label_Version";
			this.label_Version.Size = new System.Drawing.Size(215, 16);
			this.label_Version.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// buttonOK
			// 
			this.buttonOK.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.buttonOK.ForeColor = System.Drawing.Color.Gainsboro;
			this.buttonOK.Location = new System.Drawing.Point(84, 100);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 20);
			this.buttonOK.TabIndex = 0;
			this.buttonOK.Text = "OK";
			// 
			// FormAbout
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.ClientSize = new System.Drawing.Size(240, 140);
			this.ControlBox = false;
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.label_Version);
			this.Controls.Add(this.label_Name);
			this.ForeColor = System.Drawing.Color.Lime;
			this.Name = "FormAbout";
			this.Text = "About";
			this.ResumeLayout(false);

		}
		#endregion

		#region Fields
		private Label				label_Name;
		private Label				label_Version;
		private Button				buttonOK;
		#endregion
	}
}
