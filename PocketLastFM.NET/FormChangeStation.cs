/*
 * A modal dialog that asks for a new station. Two radio buttons choose between an artist's
 * similar-artists station and a tag station, and a text box takes the name. OK and Cancel close it
 * through their DialogResult values, and the caller then reads IsArtist and ArtistTagName.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PocketLastFM.NET
{
	public class FormChangeStation : Form
	{
		public FormChangeStation()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}

		#region InitializeComponent
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.radioButton_Artist = new System.Windows.Forms.RadioButton();
			this.radioButton_Tag = new System.Windows.Forms.RadioButton();
			this.label_ArtistTagName = new System.Windows.Forms.Label();
			this.textBox_ArtistTagName = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// radioButton_Artist
			// 
			this.radioButton_Artist.Checked = true;
			this.radioButton_Artist.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.radioButton_Artist.ForeColor = System.Drawing.Color.Yellow;
			this.radioButton_Artist.Location = new System.Drawing.Point(13, 20);
			this.radioButton_Artist.Name = "radioButton_Artist";
			this.radioButton_Artist.Size = new System.Drawing.Size(215, 20);
			this.radioButton_Artist.TabIndex = 0;
			this.radioButton_Artist.Text = "Similar artists";
			// 
			// radioButton_Tag
			// 
			this.radioButton_Tag.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.radioButton_Tag.ForeColor = System.Drawing.Color.Yellow;
			this.radioButton_Tag.Location = new System.Drawing.Point(13, 42);
			this.radioButton_Tag.Name = "radioButton_Tag";
			this.radioButton_Tag.Size = new System.Drawing.Size(215, 20);
			this.radioButton_Tag.TabIndex = 1;
			this.radioButton_Tag.Text = "Tag";
			// 
			// label_ArtistTagName
			// 
			this.label_ArtistTagName.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_ArtistTagName.ForeColor = System.Drawing.Color.Yellow;
			this.label_ArtistTagName.Location = new System.Drawing.Point(13, 70);
			this.label_ArtistTagName.Name = "label_ArtistTagName";
			this.label_ArtistTagName.Size = new System.Drawing.Size(215, 16);
			this.label_ArtistTagName.Text = "Artist or tag:";
			// 
			// textBox_ArtistTagName
			// 
			this.textBox_ArtistTagName.Location = new System.Drawing.Point(13, 88);
			this.textBox_ArtistTagName.Name = "textBox_ArtistTagName";
			this.textBox_ArtistTagName.Size = new System.Drawing.Size(215, 21);
			this.textBox_ArtistTagName.TabIndex = 2;
			// 
			// buttonOK
			// 
			this.buttonOK.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.buttonOK.ForeColor = System.Drawing.Color.Gainsboro;
			this.buttonOK.Location = new System.Drawing.Point(13, 124);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 20);
			this.buttonOK.TabIndex = 3;
			this.buttonOK.Text = "OK";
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
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormChangeStation
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.ClientSize = new System.Drawing.Size(240, 160);
			this.ControlBox = false;
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBox_ArtistTagName);
			this.Controls.Add(this.label_ArtistTagName);
			this.Controls.Add(this.radioButton_Tag);
			this.Controls.Add(this.radioButton_Artist);
			this.ForeColor = System.Drawing.Color.Lime;
			this.Name = "FormChangeStation";
			this.Text = "Change station";
			this.ResumeLayout(false);

		}
		#endregion

		#region Properties
		// The similar artists station of an artist, else the station of a tag
		public bool IsArtist
		{
			// Both radio buttons sit in the same container, so unchecking Artist means Tag is
			// checked.
			get { return radioButton_Artist.Checked; }
		}

		public string ArtistTagName
		{
			// The text is returned as typed, untrimmed and possibly empty.
			get { return textBox_ArtistTagName.Text; }
		}
		#endregion

		#region Fields
		private RadioButton			radioButton_Artist;
		private RadioButton			radioButton_Tag;
		private Label				label_ArtistTagName;
		private TextBox				textBox_ArtistTagName;
		private Button				buttonOK;
		private Button				buttonCancel;
		#endregion
	}
}
