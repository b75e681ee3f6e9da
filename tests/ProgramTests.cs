/*
 * Builds the program's forms and drives them by control name, as a user would. One test checks the
 * main window's resources. Another checks that a login confirmed with OK comes back in a new
 * dialog and is stored without the password. The last runs a whole session in a separate AppDomain
 * on an STA thread, where a WinForms timer plays the user and reports back through AppDomain data.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PocketLastFM.NET;
using Xunit;

namespace PocketLastFM.Tests
{
	[Collection("Radio")]
	public class ProgramTests
	{
		/// <summary>
		/// Looks the button up by name among the form's direct controls; the cast throws if that
		/// control is not a Button.
		/// </summary>
		private static void Click(Form form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
		}

		[Fact]
		public void TheMainWindowIsCreatedWithItsResources()
		{
			using (FormMain form = new FormMain())
			{
				Assert.NotNull(form.Icon);
				Assert.Equal(128, ((PictureBox)form.Controls["pictureBox_AlbumImage"]).Image.Width);
			}
		}

		[Fact]
		public void TheLoginConfirmedWithOkIsInTheNextLoginDialog()
		{
			using (FormLogin formLogin = new FormLogin())
			{
				// The fields are filled once the dialog is showing, because ShowDialog blocks
				// until the OK click closes it.
				formLogin.Shown += delegate
				{
					formLogin.Controls["textBox_Username"].Text = "carol";
					formLogin.Controls["textBox_Password"].Text = "singer";
					Click(formLogin, "buttonOK");
				};
				Assert.Equal(DialogResult.OK, formLogin.ShowDialog());
			}

			using (FormLogin formLogin = new FormLogin())
			{
				Assert.Equal("carol", formLogin.Username);
				Assert.Equal("singer", formLogin.Password);
			}
			// The file lies under the folder the fixture set as XDG_CONFIG_HOME.
			string stored = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "PocketLastFM", "login.txt"));
			Assert.Contains("carol", stored);
			Assert.DoesNotContain("singer", stored);
		}

		[Fact]
		public void AStationPlayedToItsEndOffersTheStationDialogAgain()
		{
			// a program run of its own: closing FormMain ends LastFMAsync for good
			AppDomain program = AppDomain.CreateDomain("PocketLastFM", null, AppDomain.CurrentDomain.SetupInformation);
			// The callback runs inside the new domain, so its results come back only through the
			// domain's data slots.
			program.DoCallBack(PlayAStationToItsEnd);
			// Two dialogs: the first is confirmed and starts the station, the second follows the
			// station's end and is cancelled.
			Assert.Equal(2, program.GetData("stationDialogs"));
			Assert.Equal(true, program.GetData("closed"));
			AppDomain.Unload(program);
		}

		// Logs in, plays a station of one track to its end and cancels the station dialog that follows.
		private static void PlayAStationToItsEnd()
		{
			// WinForms needs an STA thread with its own message loop, and Application.Run blocks
			// until formMain closes.
			Thread ui = new Thread(() =>
				{
					FormMain formMain = new FormMain();
					int stationDialogs = 0;
					System.Windows.Forms.Timer user = new System.Windows.Forms.Timer();
					user.Interval = 200;
					user.Tick += delegate
						{
							// The last entry in OpenForms is taken as the form the user would be
							// facing.
							Form top = Application.OpenForms[Application.OpenForms.Count - 1];
							if (top is FormLogin)
							{
								top.Controls["textBox_Username"].Text = "alice";
								top.Controls["textBox_Password"].Text = "wonderland";
								Click(top, "buttonOK");
							}
							else if (top is FormChangeStation)
							{
								top.Controls["textBox_ArtistTagName"].Text = "Dial Tone";
								Click(top, ++stationDialogs == 1 ? "buttonOK" : "buttonCancel");
								AppDomain.CurrentDomain.SetData("stationDialogs", stationDialogs);
							}
							else if (top != formMain)
							{
								// the message that the station has no more tracks
								top.Close();
							}
							else if (stationDialogs == 2)
							{
								// Closing the main window ends Application.Run and so lets the
								// thread finish.
								formMain.Close();
							}
						};
					user.Start();
					Application.Run(formMain);
				});
			ui.SetApartmentState(ApartmentState.STA);
			// As a background thread, a hung UI does not keep the process alive.
			ui.IsBackground = true;
			ui.Start();
			// Join returns false if the thread has not ended within 30 seconds, and that result
			// becomes "closed".
			AppDomain.CurrentDomain.SetData("closed", ui.Join(30000));
		}
	}
}
