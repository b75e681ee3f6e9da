/*
 * Main window of a streaming radio client. It drives the LastFMAsync singleton for login, station
 * change, streaming, track info and cover download, and feeds the received audio bytes into the
 * MpaPlayerWrapper singleton. Control runs from Load to the login dialog and BeginConnect;
 * ConnectCallback opens the station dialog, ChannelChangedCallback starts BeginPlaying and the
 * player, StreamingCallback enqueues each chunk, and TrackInfoCallback resets the labels and
 * requests the cover that AlbumImageCallback shows. Callbacks raised on other threads run their
 * work on the UI thread through Invoke or BeginInvoke, and the quit, playing and connected flags
 * decide what each one still does.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;
using LastFM.Core;


namespace PocketLastFM.NET
{
	public class FormMain : Form
	{
		public FormMain ()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			// Mono takes the menu out of the client area set above and then scrolls the status bar out of
			// sight: the form keeps the client area of the device's screen, which it fits, with no scrolling
			AutoScroll = false;
			ClientSize = new Size(240, 268);
		}


#region Destructors
		/// <summary>
		/// Designer components are disposed only on an explicit Dispose, not from the finalizer;
		/// Form then releases the window itself.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) {
					components.Dispose();
				}
			}
			
			base.Dispose(disposing);
		}
#endregion

		#region InitializeComponent
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItem_File = new System.Windows.Forms.MenuItem();
			this.menuItem_SwitchUser = new System.Windows.Forms.MenuItem();
			this.menuItem_Separator = new System.Windows.Forms.MenuItem();
			this.menuItem_Exit = new System.Windows.Forms.MenuItem();
			this.menuItem_Help = new System.Windows.Forms.MenuItem();
			this.menuItem_About = new System.Windows.Forms.MenuItem();
			this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
			this.label_Channel = new System.Windows.Forms.Label();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.buttonSkip = new System.Windows.Forms.Button();
			this.buttonStop = new System.Windows.Forms.Button();
			this.trackBarVolume = new System.Windows.Forms.TrackBar();
			this.label_Artist = new System.Windows.Forms.Label();
			this.label_TrackTitle = new System.Windows.Forms.Label();
			this.label_Album = new System.Windows.Forms.Label();
			this.pictureBox_AlbumImage = new System.Windows.Forms.PictureBox();
			this.progressBar_BufferLoad = new System.Windows.Forms.ProgressBar();
			this.timer_PlayerStatus = new System.Windows.Forms.Timer();
			this.progressBar_TrackProgress = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.menuItem_File);
			this.mainMenu.MenuItems.Add(this.menuItem_Help);
			// 
			// menuItem_File
			// 
			this.menuItem_File.MenuItems.Add(this.menuItem_SwitchUser);
			this.menuItem_File.MenuItems.Add(this.menuItem_Separator);
			this.menuItem_File.MenuItems.Add(this.menuItem_Exit);
			this.menuItem_File.Text = "File";
			// 
			// menuItem_SwitchUser
			// 
			this.menuItem_SwitchUser.Text = "Switch user";
			this.menuItem_SwitchUser.Click += new System.EventHandler(this.menuItem_SwitchUser_Click);
			// 
			// menuItem_Separator
			// 
			this.menuItem_Separator.Enabled = false;
			this.menuItem_Separator.Text = "-";
			// 
			// menuItem_Exit
			// 
			this.menuItem_Exit.Text = "Exit";
			this.menuItem_Exit.Click += new System.EventHandler(this.menuItem_Exit_Click);
			// 
			// menuItem_Help
			// 
			this.menuItem_Help.MenuItems.Add(this.menuItem_About);
			this.menuItem_Help.Text = "Help";
			// 
			// menuItem_About
			// 
			this.menuItem_About.Text = "About";
			this.menuItem_About.Click += new System.EventHandler(this.menuItem_About_Click);
			// 
			// label_Channel
			// 
			this.label_Channel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_Channel.ForeColor = System.Drawing.Color.Yellow;
			this.label_Channel.Location = new System.Drawing.Point(14, 10);
			this.label_Channel.Name = "label_Channel";
			this.label_Channel.Size = new System.Drawing.Size(215, 16);
			this.label_Channel.Text = "Unknown radio";
			this.label_Channel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// statusBar
			// 
			this.statusBar.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.statusBar.Location = new System.Drawing.Point(0, 248);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(240, 20);
			this.statusBar.Text = "Disconnected.";
			// 
			// buttonSkip
			// 
			this.buttonSkip.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.buttonSkip.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.buttonSkip.ForeColor = System.Drawing.Color.Gainsboro;
			this.buttonSkip.Location = new System.Drawing.Point(13, 70);
			this.buttonSkip.Name = "buttonSkip";
			this.buttonSkip.Size = new System.Drawing.Size(32, 20);
			this.buttonSkip.TabIndex = 24;
			this.buttonSkip.Text = ">>|";
			this.buttonSkip.Click += new System.EventHandler(this.buttonSkip_Click);
			// 
			// buttonStop
			// 
			this.buttonStop.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.buttonStop.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.buttonStop.ForeColor = System.Drawing.Color.Gainsboro;
			this.buttonStop.Location = new System.Drawing.Point(13, 178);
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.Size = new System.Drawing.Size(32, 20);
			this.buttonStop.TabIndex = 25;
			this.buttonStop.Text = "#";
			this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
			// 
			// trackBarVolume
			// 
			this.trackBarVolume.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.trackBarVolume.Location = new System.Drawing.Point(201, 70);
			this.trackBarVolume.Maximum = 255;
			this.trackBarVolume.Name = "trackBarVolume";
			this.trackBarVolume.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.trackBarVolume.Size = new System.Drawing.Size(27, 128);
			this.trackBarVolume.SmallChange = 10;
			this.trackBarVolume.TabIndex = 32;
			this.trackBarVolume.TickFrequency = 20;
			this.trackBarVolume.TickStyle = System.Windows.Forms.TickStyle.Both;
			this.trackBarVolume.Value = 255;
			this.trackBarVolume.ValueChanged += new System.EventHandler(this.trackBarVolume_ValueChanged);
			// 
			// label_Artist
			// 
			this.label_Artist.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_Artist.ForeColor = System.Drawing.Color.Yellow;
			this.label_Artist.Location = new System.Drawing.Point(13, 35);
			this.label_Artist.Name = "label_Artist";
			this.label_Artist.Size = new System.Drawing.Size(215, 16);
			this.label_Artist.Text = "Unknwn artist";
			this.label_Artist.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label_TrackTitle
			// 
			this.label_TrackTitle.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_TrackTitle.ForeColor = System.Drawing.Color.Yellow;
			this.label_TrackTitle.Location = new System.Drawing.Point(13, 51);
			this.label_TrackTitle.Name = "label_TrackTitle";
			this.label_TrackTitle.Size = new System.Drawing.Size(215, 16);
			this.label_TrackTitle.Text = "Unknown track";
			this.label_TrackTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label_Album
			// 
			this.label_Album.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label_Album.ForeColor = System.Drawing.Color.Yellow;
			this.label_Album.Location = new System.Drawing.Point(13, 201);
			this.label_Album.Name = "label_Album";
			this.label_Album.Size = new System.Drawing.Size(215, 16);
			this.label_Album.Text = "Unknown album";
			this.label_Album.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// pictureBox_AlbumImage
			// 
			this.pictureBox_AlbumImage.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox_AlbumImage.Image")));
			this.pictureBox_AlbumImage.Location = new System.Drawing.Point(56, 70);
			this.pictureBox_AlbumImage.Name = "pictureBox_AlbumImage";
			this.pictureBox_AlbumImage.Size = new System.Drawing.Size(128, 128);
			this.pictureBox_AlbumImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// progressBar_BufferLoad
			// 
			this.progressBar_BufferLoad.Location = new System.Drawing.Point(13, 232);
			this.progressBar_BufferLoad.Name = "progressBar_BufferLoad";
			this.progressBar_BufferLoad.Size = new System.Drawing.Size(46, 10);
			// 
			// timer_PlayerStatus
			// 
			this.timer_PlayerStatus.Enabled = true;
			this.timer_PlayerStatus.Tick += new System.EventHandler(this.timer_PlayerStatus_Tick);
			// 
			// progressBar_TrackProgress
			// 
			this.progressBar_TrackProgress.Location = new System.Drawing.Point(13, 216);
			this.progressBar_TrackProgress.Name = "progressBar_TrackProgress";
			this.progressBar_TrackProgress.Size = new System.Drawing.Size(218, 11);
			// 
			// FormMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(0)), ((byte)(64)));
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.ControlBox = false;
			this.Controls.Add(this.progressBar_TrackProgress);
			this.Controls.Add(this.progressBar_BufferLoad);
			this.Controls.Add(this.pictureBox_AlbumImage);
			this.Controls.Add(this.label_Album);
			this.Controls.Add(this.label_TrackTitle);
			this.Controls.Add(this.label_Artist);
			this.Controls.Add(this.trackBarVolume);
			this.Controls.Add(this.buttonStop);
			this.Controls.Add(this.buttonSkip);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.label_Channel);
			this.ForeColor = System.Drawing.Color.Lime;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu;
			this.Name = "FormMain";
			this.Text = "PocketLastFM";
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormMain_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		#region Defines
		/// <summary>
		/// Texts ResetDisplay puts on the labels while no track info is known; they replace the
		/// designer's initial texts on Load.
		/// </summary>
		private const string		defaultAlbum		= "Unknown Album";
		private const string		defaultArtist		= "Unknown Artist";
		private const string		defaultTrack		= "Unknown Track";
		private const string		defaultChannel		= "Unknown Channel";
		
		/// <summary>
		/// Status bar texts; each asynchronous step sets one when it begins and its callback sets
		/// the next.
		/// </summary>
		private const string		statusDisconnected	= "Disconnected.";
		private const string		statusConnecting	= "Connecting...";
		private const string		statusConnected		= "Connected.";
		private const string		statusChangingChannel = "Changing channel...";
		private const string		statusStartStreaming  = "Start streaming...";
		private const string		statusBuffering		= "Buffering...";
		private const string		statusPlaying		= "Playing...";

		/// <summary>
		/// Value handed to MpaPlayerWrapper.Init when the form loads.
		/// </summary>
		private const int			streamEnqueueSize	= 2048;
		#endregion
		
		#region EventHandler
		/// <summary>
		/// The player is initialised before any event is subscribed, so a failed Init closes the
		/// form with no handlers attached.
		/// </summary>
		private void FormMain_Load(object sender, EventArgs e)
		{
			statusBar.Text = statusDisconnected;
			
			ResetDisplay();
			
			if(!MpaPlayerWrapper.Instance.Init(streamEnqueueSize))
			{
				MessageBox.Show("Could not init the mpeg audio player!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				Close();
				return;
			}
			
			// Matches the track bar's initial Value of 255, which is also its Maximum, so slider
			// and player start at the same volume.
			MpaPlayerWrapper.Instance.Volume(255);
			
			// Subscribed before the login dialog opens, so the ConnectedEvent that follows
			// BeginConnect has a handler.
			LastFMAsync.Instance.ConnectedEvent += new EventHandler<LastFM.Core.LastFMAsync.ConnectedEventArgs>(ConnectCallback);
			LastFMAsync.Instance.StreamingEvent += new EventHandler<LastFM.Core.LastFMAsync.StreamingEventArgs>(StreamingCallback);
			LastFMAsync.Instance.ChannelChangedEvent += new EventHandler<LastFM.Core.LastFMAsync.ChannelChangedEventArgs>(ChannelChangedCallback);
			LastFMAsync.Instance.TrackInfoEvent += new EventHandler<LastFM.Core.LastFMAsync.TrackInfoEventArgs>(TrackInfoCallback);
			LastFMAsync.Instance.AlbumImageEvent += new EventHandler<LastFM.Core.LastFMAsync.AlbumImageEventArgs>(AlbumImageCallback);
			
			// Opens the login dialog at once; firstLogin is still true here, so cancelling it
			// closes the application.
			menuItem_SwitchUser_Click(this, new EventArgs());
		}
		
		private void FormMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Set first so callbacks raised on other threads from now on return without invoking
			// into the closing form.
			quit = true;
			// Mono gives the menu to the window after Load, even when Load closed the form
			Menu = null;
			
			// Removing a newly built delegate works because delegates to the same method and
			// target compare equal.
			LastFMAsync.Instance.ConnectedEvent -= new EventHandler<LastFM.Core.LastFMAsync.ConnectedEventArgs>(ConnectCallback);
			LastFMAsync.Instance.StreamingEvent -= new EventHandler<LastFM.Core.LastFMAsync.StreamingEventArgs>(StreamingCallback);
			LastFMAsync.Instance.ChannelChangedEvent -= new EventHandler<LastFM.Core.LastFMAsync.ChannelChangedEventArgs>(ChannelChangedCallback);
			LastFMAsync.Instance.TrackInfoEvent -= new EventHandler<LastFM.Core.LastFMAsync.TrackInfoEventArgs>(TrackInfoCallback);
			LastFMAsync.Instance.AlbumImageEvent -= new EventHandler<LastFM.Core.LastFMAsync.AlbumImageEventArgs>(AlbumImageCallback);
			
			// LastFMAsync is told to quit before StopPlaying waits for its playback to end.
			LastFMAsync.Instance.Quit();
			StopPlaying();
		}
		
		private void menuItem_About_Click(object sender, System.EventArgs e)
		{
			using (FormAbout formAbout = new FormAbout())
			{
				formAbout.ShowDialog();
			}
		}
		
		/// <summary>
		/// Stops playback, locks Skip, Stop and Switch user, and starts an asynchronous connect
		/// whose ConnectCallback unlocks them; a failed start or a cancel unlocks them here
		/// instead.
		/// </summary>
		private void menuItem_SwitchUser_Click(object sender, System.EventArgs e)
		{
			StopPlaying();
			
			buttonSkip.Enabled = false;
			buttonStop.Enabled = false;
			menuItem_SwitchUser.Enabled = false;
			
			using (FormLogin formLogin = new FormLogin())
			{
				if (formLogin.ShowDialog() == DialogResult.OK)
				{
					if (LastFMAsync.Instance.BeginConnect(formLogin.Username, formLogin.Password))
					{
						statusBar.Text = statusConnecting;
					}
					else
					{
						statusBar.Text = statusDisconnected;
						menuItem_SwitchUser.Enabled = true;
						
						MessageBox.Show("Failed to begin connecting!");
					}
				}
				else
				{
					// Only the start-up login, called from Load, closes the form on cancel; later
					// cancels restore the state held in connected.
					if (firstLogin)
					{
						Close();
					}
					else
					{
						statusBar.Text = connected ? statusConnected : statusDisconnected;
						
						menuItem_SwitchUser.Enabled = true;
						buttonStop.Enabled = connected;
					}
				}
				
				// Cleared after the first dialog whatever its result.
				firstLogin = false;
			}
		}
		
		private void menuItem_Exit_Click(object sender, System.EventArgs e)
		{
			Close();
		}
		
		/// <summary>
		/// Stops the player, asks LastFMAsync for the next track and restarts the player, which
		/// then waits for new chunks from StreamingCallback; if the restart fails playback is torn
		/// down and Skip is disabled.
		/// </summary>
		private void buttonSkip_Click(object sender, System.EventArgs e)
		{
			MpaPlayerWrapper.Instance.Stop();
			LastFMAsync.Instance.SkipTrack();
			
			if (!MpaPlayerWrapper.Instance.Start())
			{
				StopPlaying();
				statusBar.Text = statusConnected;
				ResetDisplay();
				
				buttonSkip.Enabled = false;
				
				MessageBox.Show("Could not start the mp3 playback!");
			}
		}
		
		/// <summary>
		/// Doubles as the station picker and is also called by ConnectCallback after login and by
		/// StreamingCallback at the end of a station. It stops playback, resets the display and
		/// opens FormChangeStation; on OK ChannelChangedCallback answers the change, while on
		/// failure or cancel Stop and Switch user come back but Skip stays off, as nothing plays.
		/// </summary>
		private void buttonStop_Click(object sender, System.EventArgs e)
		{
			StopPlaying();
			statusBar.Text = statusConnected;
			
			ResetDisplay();
			
			buttonSkip.Enabled = false;
			buttonStop.Enabled = false;
			menuItem_SwitchUser.Enabled = false;
            
			using (FormChangeStation formChangeStation = new FormChangeStation())
			{
				if (formChangeStation.ShowDialog() == DialogResult.OK)
				{
					if (LastFMAsync.Instance.BeginChangeChannel(formChangeStation.IsArtist, formChangeStation.ArtistTagName))
					{
						statusBar.Text = statusChangingChannel;
					}
					else
					{
						buttonStop.Enabled = true;
						menuItem_SwitchUser.Enabled = true;
						
						MessageBox.Show("Failed to begin changing station!");
					}
				}
				else
				{
					buttonStop.Enabled = true;
					menuItem_SwitchUser.Enabled = true;
				}
			}
		}
		
		private void trackBarVolume_ValueChanged(object sender, System.EventArgs e)
		{
			// The track bar range 0..255 is passed through unchanged.
			MpaPlayerWrapper.Instance.Volume(trackBarVolume.Value);
		}
		
		private void timer_PlayerStatus_Tick(object sender, System.EventArgs e)
		{
			// The percentage goes to a bar with the default 0..100 range.
			progressBar_BufferLoad.Value = MpaPlayerWrapper.Instance.GetLoadPercentage();
		}

		private void ConnectCallback(object sender, LastFMAsync.ConnectedEventArgs args)
		{
			// Runs on the thread that raised the event; after quit it returns instead of invoking
			// into the closing form.
			if (quit)
			{
				return;
			}
			
			this.Invoke(new VoidDelegate(delegate
			                             {
			                             	// Stored before branching so a later cancelled login
			                             	// dialog can restore the matching status and Stop
			                             	// button.
			                             	connected = args.Success;
			                             	// Exceptions inside the delegate are swallowed here,
			                             	// so none of them is rethrown by Invoke on the raising
			                             	// thread.
			                             	try
			                             	{
			                             		if (args.Success)
			                             		{
			                             			// A successful login goes straight on to the station
			                             			// dialog.
			                             			buttonStop_Click(this, new EventArgs());
			                             		}
			                             		else
			                             		{
			                             			statusBar.Text = statusDisconnected;
			                             			
			                             			// Only Switch user is re-enabled, so the next step
			                             			// has to be a new login.
			                             			menuItem_SwitchUser.Enabled = true;
			                             			
			                             			MessageBox.Show(string.Format("Failed to connect!\nReason:\n{0}", args.Message));
			                             		}
			                             	}
			                             	catch
			                             	{
			                             	}
			                             }));
		}
		
		/// <summary>
		/// Each event carries an audio chunk in Buffer and Size, an end-of-station notice (Success
		/// with a null Buffer and a Message) or an error (Success false).
		/// </summary>
		private void StreamingCallback(object sender, LastFMAsync.StreamingEventArgs args)
		{
			if (quit)
			{
				return;
			}
			
			VoidDelegate streamingDelegate = new VoidDelegate(delegate
			                             {
			                             	// drop what was on its way when playing stopped
			                             	if (!playing)
			                             	{
			                             		return;
			                             	}
			                             	
			                             	try
			                             	{
			                             		if (args.Success)
			                             		{
			                             			if (args.Buffer != null)
			                             			{
			                             				// Called for each chunk, so the device's idle timer
			                             				// is reset while audio is streaming.
			                             				Helper.SystemIdleTimerReset();
			                             				// Enqueue the given data to the MPA buffer
			                             				int offset = 0;
			                             				
			                             				// Enqueue may take only part of the chunk: with Size
			                             				// 4096 and 2048 accepted, offset becomes 2048 and
			                             				// the next call offers the other 2048. A result of 0
			                             				// means nothing was taken, so the loop sleeps 5 ms
			                             				// and retries; a negative result or quit drops the
			                             				// rest.
			                             				while (offset < args.Size)
			                             				{
			                             					int enqueued = MpaPlayerWrapper.Instance.Enqueue(args.Buffer, offset, args.Size - offset);
			                             					
			                             					if (enqueued < 0 || quit)
			                             					{
			                             						return;
			                             					}
			                             					else if (enqueued == 0)
			                             					{
			                             						System.Threading.Thread.Sleep(5);
			                             					}
			                             					else
			                             					{
			                             						offset += enqueued;
			                             					}
			                             				}
			                             				
			                             				// The bar's Maximum is the track size set by
			                             				// TrackInfoCallback, so the bar counts the bytes
			                             				// received for this track.
			                             				progressBar_TrackProgress.Value += args.Size;
			                             				
			                             				// Start was already called in
			                             				// ChannelChangedCallback; this check tells the
			                             				// Playing and Buffering states apart for the status
			                             				// bar.
			                             				if (MpaPlayerWrapper.Instance.IsPlaying())
			                             				{
			                             					statusBar.Text = statusPlaying;
			                             				}
			                             				else
			                             				{
			                             					statusBar.Text = statusBuffering;
			                             				}
			                             			}
			                             			else
			                             			{
			                             				// End of the station: its message is shown and the
			                             				// user goes back to the station dialog.
			                             				MessageBox.Show(args.Message);
			                             				buttonStop_Click(this, new EventArgs());
			                             			}
			                             		}
			                             		else
			                             		{
			                             			// On a streaming error Stop stays enabled to choose
			                             			// another station and Switch user to log in again,
			                             			// while Skip is disabled.
			                             			StopPlaying();
			                             			
			                             			ResetDisplay();
			                             			
			                             			buttonSkip.Enabled = false;
			                             			buttonStop.Enabled = true;
			                             			menuItem_SwitchUser.Enabled = true;
			                             			
			                             			statusBar.Text = statusDisconnected;
			                             			
			                             			MessageBox.Show(string.Format("Error during streaming!\nReason:\n{0}", args.Message));
			                             		}
			                             	}
			                             	catch
			                             	{
			                             	}
			                             });
			
			// The end of the station and an error are the player thread's last event; their handling
			// joins that thread (StopPlaying), so the thread must not wait for it.
			if (args.Buffer == null)
			{
				this.BeginInvoke(streamingDelegate);
			}
			else
			{
				// Invoke blocks the streaming thread until the chunk is enqueued, so chunks are
				// handled in order and the thread waits while the player buffer is full.
				this.Invoke(streamingDelegate);
			}
		}
		
		/// <summary>
		/// On success it begins LastFMAsync playback and sets playing before starting the player,
		/// so StreamingCallback accepts chunks. Both failure paths leave Skip off, and every path
		/// re-enables Stop and Switch user, undoing buttonStop_Click.
		/// </summary>
		private void ChannelChangedCallback(object sender, LastFMAsync.ChannelChangedEventArgs args)
		{
			if (quit)
			{
				return;
			}
			
			this.Invoke(new VoidDelegate(delegate
			                             {
			                             	try
			                             	{
			                             		if (args.Success)
			                             		{
			                             			if (LastFMAsync.Instance.BeginPlaying())
			                             			{
			                             				playing = true;
			                             				
			                             				statusBar.Text = statusBuffering;
			                             				
			                             				buttonSkip.Enabled = true;
			                             				
			                             				// Just start, the player only plays when there is some data
			                             				// in the buffer.
			                             				MpaPlayerWrapper.Instance.Start();
			                             			}
			                             			else
			                             			{
			                             				statusBar.Text = statusConnected;
			                             				
			                             				buttonSkip.Enabled = false;
			                             				
			                             				MessageBox.Show("Could not begin playing!");
			                             			}
			                             		}
			                             		else
			                             		{
			                             			statusBar.Text = statusConnected;
			                             			
			                             			buttonSkip.Enabled = false;
			                             			
			                             			MessageBox.Show(string.Format("Could not change channel!\nReason:\n{0}", args.Message));
			                             		}
			                             		
			                             		buttonStop.Enabled = true;
			                             		menuItem_SwitchUser.Enabled = true;
			                             	}
			                             	catch
			                             	{
			                             	}
			                             }));
		}
		
		private void TrackInfoCallback(object sender, LastFMAsync.TrackInfoEventArgs args)
		{
			if (quit)
			{
				return;
			}
						
			this.Invoke(new VoidDelegate(delegate
			                             {
			                             	try
			                             	{
			                             		// Each + in the channel name is shown as a space.
			                             		label_Channel.Text = args.Channel.Replace("+", " ");
			                             		
			                             		label_Artist.Text = args.Track.Creator;
			                             		label_Album.Text = args.Track.Album;
			                             		label_TrackTitle.Text = args.Track.Title;
			                             		
			                             		// Maximum is set before Value is cleared to 0;
			                             		// StreamingCallback then adds each chunk's size for
			                             		// this track.
			                             		progressBar_TrackProgress.Maximum = args.TrackSize;
			                             		progressBar_TrackProgress.Value = 0;
			                             		
			                             		// A new copy of the default cover is loaded from
			                             		// resources and the old image disposed, so each
			                             		// track shows the default picture until its own
			                             		// cover arrives.
			                             		Image previous = pictureBox_AlbumImage.Image;
			                             		pictureBox_AlbumImage.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox_AlbumImage.Image")));
			                             		previous.Dispose();
			                             		
			                             		// only download the cover if the track has one
			                             		if (args.Track.Image != null && args.Track.Image.Length > 0)
			                             		{
			                             			// The downloaded cover comes back through
			                             			// AlbumImageEvent to AlbumImageCallback.
			                             			LastFMAsync.Instance.BeginDownloadAlbumImage(args.Track.Image);
			                             		}
			                             	}
			                             	catch
			                             	{
			                             	}
			                             }));
		}

		private void AlbumImageCallback(object sender, LastFMAsync.AlbumImageEventArgs args)
		{
			if (quit)
			{
				return;
			}

			this.Invoke(new VoidDelegate(delegate
			                             {
			                             	try
			                             	{
			                             		if (args.ImageData != null)
			                             		{
			                             			// If the bytes are not a readable image, the Bitmap
			                             			// constructor throws and the catch leaves the
			                             			// current picture in place.
			                             			using (System.IO.MemoryStream memStream = new System.IO.MemoryStream(args.ImageData))
			                             			{
			                             				Image img = new Bitmap(memStream);
			                             				Image previous = pictureBox_AlbumImage.Image;
			                             				pictureBox_AlbumImage.Image = img;
			                             				// The old image is disposed only after the box shows
			                             				// the new one, so the control never paints a
			                             				// disposed image.
			                             				previous.Dispose();
			                             			}
			                             		}
			                             	}
			                             	catch
			                             	{
			                             	}
			                             }));
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Restores the default labels, a new copy of the default cover and an empty track bar;
		/// used on load, on stop, after a failed skip restart and after a streaming error.
		/// </summary>
		private void ResetDisplay()
		{
			label_Channel.Text = defaultChannel;
			
			label_Artist.Text = defaultArtist;
			label_Album.Text = defaultAlbum;
			label_TrackTitle.Text = defaultTrack;
			
			// Same swap as in TrackInfoCallback: load the new image, assign it, then dispose the
			// previous one.
			Image previous = pictureBox_AlbumImage.Image;
			pictureBox_AlbumImage.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox_AlbumImage.Image")));
			previous.Dispose();
			
			progressBar_TrackProgress.Value = 0;
		}
		
		private void StopPlaying()
		{
			// Cleared first, so StreamingCallback delegates that are still queued drop their
			// chunks instead of enqueuing them.
			playing = false;
			LastFMAsync.Instance.StopPlaying();
			// the player thread may be waiting in Invoke for this thread: let its calls through until it ends
			while (!LastFMAsync.Instance.EndPlaying(10))
			{
				Application.DoEvents();
			}

			// The player is stopped only after LastFMAsync reports that playback has ended, so no
			// more chunks reach it.
			MpaPlayerWrapper.Instance.Stop();
		}
		#endregion

		#region Fields
		// Controls
		private System.ComponentModel.IContainer	components;
		private MainMenu			mainMenu;
		private MenuItem			menuItem_File;
		private MenuItem			menuItem_SwitchUser;
		private MenuItem			menuItem_Exit;
		private MenuItem			menuItem_Help;
		private MenuItem			menuItem_About;
		private InputPanel			inputPanel;
		private Label				label_Channel;
		private StatusBar			statusBar;
		private MenuItem			menuItem_Separator;
		private Button				buttonSkip;
		private Button				buttonStop;
		private TrackBar			trackBarVolume;
		private Label				label_Artist;
		private Label				label_TrackTitle;
		private Label				label_Album;
		private PictureBox			pictureBox_AlbumImage;
		private ProgressBar			progressBar_BufferLoad;
		private Timer				timer_PlayerStatus;
		
		// Other
		private bool				firstLogin = true;
		
		// Private data
		private bool				quit;
		/// <summary>
		/// True from a successful BeginPlaying until StopPlaying; streamed chunks are enqueued only
		/// while it is set.
		/// </summary>
		private bool				playing;
		/// <summary>
		/// Result of the last connect attempt, used when a later login dialog is cancelled.
		/// </summary>
		private bool				connected;
		
		private ProgressBar progressBar_TrackProgress;
		
		/// <summary>
		/// A separate resource manager, kept for the form's lifetime, that reloads the default
		/// cover each time the picture is reset.
		/// </summary>
		private System.ComponentModel.ComponentResourceManager	resources	= new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
		#endregion
	}
}
