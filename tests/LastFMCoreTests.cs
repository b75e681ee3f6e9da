/*
 * xUnit tests that drive LastFM.Core against the local radio server of the "Radio" collection,
 * whose data folder is RadioFixture.DataPath, and in one case against a hand-written server.
 * LastFMAsyncTests subscribes to every LastFMAsync event and queues the arguments, so a test
 * starts an operation with a Begin call and then waits for the matching event through Next.
 * LastFMAsync is a shared singleton, so Dispose stops playback and unsubscribes after each test,
 * and the cut-track test runs in an AppDomain of its own with its own config. LastFMClientTests
 * exercise the client, the ring buffer and the response parsing directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LastFM.Core;
using Xunit;

namespace PocketLastFM.Tests
{
	[Collection("Radio")]
	public class LastFMAsyncTests : IDisposable
	{
		/// <summary>
		/// Add fills this from whatever thread raises the events; BlockingCollection lets Next wait
		/// on it from the test thread.
		/// </summary>
		private BlockingCollection<EventArgs> events = new BlockingCollection<EventArgs>();

		public LastFMAsyncTests()
		{
			// xUnit makes a new instance for each test, so these handlers are added per test and
			// must all be removed in Dispose; otherwise the singleton would keep feeding a
			// finished test's queue.
			LastFMAsync.Instance.ConnectedEvent += Add;
			LastFMAsync.Instance.ChannelChangedEvent += Add;
			LastFMAsync.Instance.TrackInfoEvent += Add;
			LastFMAsync.Instance.StreamingEvent += Add;
			LastFMAsync.Instance.AlbumImageEvent += Add;
		}

		public void Dispose()
		{
			LastFMAsync.Instance.StopPlaying();
			LastFMAsync.Instance.EndPlaying(0);
			LastFMAsync.Instance.ConnectedEvent -= Add;
			LastFMAsync.Instance.ChannelChangedEvent -= Add;
			LastFMAsync.Instance.TrackInfoEvent -= Add;
			LastFMAsync.Instance.StreamingEvent -= Add;
			LastFMAsync.Instance.AlbumImageEvent -= Add;
		}

		private void Add(object sender, EventArgs args)
		{
			events.Add(args);
		}

		/// <summary>
		/// Events of other types are taken and thrown away, not put back, until one of type T
		/// arrives. Each wait lasts up to 20 seconds, so a missing event fails the test with a
		/// TimeoutException instead of hanging it.
		/// </summary>
		private T Next<T>() where T : EventArgs
		{
			EventArgs args;
			while (events.TryTake(out args, 20000))
			{
				if (args is T)
				{
					return (T)args;
				}
			}
			throw new TimeoutException("No " + typeof(T).Name);
		}

		private bool Connect(string password)
		{
			LastFMAsync.Instance.EndConnect(20000);
			// BeginConnect must return true; the outcome of the login arrives later as the Success
			// of the next ConnectedEventArgs.
			Assert.True(LastFMAsync.Instance.BeginConnect("alice", password));
			return Next<LastFMAsync.ConnectedEventArgs>().Success;
		}

		private bool ChangeChannel(bool isArtist, string artistTagName)
		{
			LastFMAsync.Instance.EndChangeChannel(20000);
			Assert.True(LastFMAsync.Instance.BeginChangeChannel(isArtist, artistTagName));
			return Next<LastFMAsync.ChannelChangedEventArgs>().Success;
		}

		[Fact]
		public void LogsInAndRefusesAWrongPassword()
		{
			// The server compares MD5 hashes of the password, so the same user is let in with one
			// password and refused with the other.
			Assert.True(Connect("wonderland"));
			Assert.False(Connect("rabbit"));
		}

		[Fact]
		public void ChangesToAnArtistStationButNotToAnUnknownName()
		{
			Assert.True(Connect("wonderland"));
			Assert.True(ChangeChannel(true, "The Sine Waves"));
			// The server answers FAILED when no track carries the tag, which the event reports as
			// Success false.
			Assert.False(ChangeChannel(false, "polka"));
		}

		[Fact]
		public void PlaysEveryTrackOfTheStationWholeThenSaysNoMoreTracks()
		{
			Assert.True(Connect("wonderland"));
			Assert.True(ChangeChannel(false, "classical"));
			Assert.True(LastFMAsync.Instance.BeginPlaying());

			List<string> titles = new List<string>();
			// The classical station has two tracks, and the server hands out two per playlist and
			// never repeats one, so the next playlist after these is empty.
			for (int i = 0; i < 2; i++)
			{
				LastFMAsync.TrackInfoEventArgs info = Next<LastFMAsync.TrackInfoEventArgs>();
				// The server turns the spaces of the station name into plus signs: "classical Tag
				// Radio" becomes classical+Tag+Radio.
				Assert.Equal("classical+Tag+Radio", info.Channel);
				Assert.Equal("Tuning Forks", info.Track.Creator);
				titles.Add(info.Track.Title);
				Assert.Equal(new FileInfo(Path.Combine(RadioFixture.DataPath, Path.GetFileName(info.Track.Location))).Length, info.TrackSize);

				int streamed = 0;
				// Chunks are summed until they cover the announced size; an extra chunk would
				// break the equality checked after the loop.
				while (streamed < info.TrackSize)
				{
					LastFMAsync.StreamingEventArgs chunk = Next<LastFMAsync.StreamingEventArgs>();
					Assert.True(chunk.Success);
					streamed += chunk.Size;
				}
				Assert.Equal(info.TrackSize, streamed);
			}
			Assert.Equal(new string[] { "Concert Pitch", "Fifty Five" }, titles);

			// The empty third playlist ends the station. This shows up as one more streaming event
			// with a null Buffer, which is not a failure.
			LastFMAsync.StreamingEventArgs end = Next<LastFMAsync.StreamingEventArgs>();
			Assert.True(end.Success);
			Assert.Null(end.Buffer);
			Assert.Equal("No more tracks", end.Message);
		}

		[Fact]
		public void AStationChangedBetweenTwoTracksPlaysOnWithTheNewOne()
		{
			Assert.True(Connect("wonderland"));
			Assert.True(ChangeChannel(false, "classical"));
			// left starts at -1 so that trackStarts records only the first track's size; later
			// TrackInfoEvents leave it unchanged.
			int left = -1;
			EventHandler<LastFMAsync.TrackInfoEventArgs> trackStarts = (sender, args) => left = left < 0 ? args.TrackSize : left;
			// the caller changes the station when the first track has arrived whole
			EventHandler<LastFMAsync.StreamingEventArgs> changeAtTheEnd = (sender, args) =>
				{
					// Counts the first track's bytes down and changes the station from inside the
					// handler when they reach exactly 0. Afterwards left only goes further below
					// 0, so the change happens once.
					if ((left -= args.Size) == 0)
					{
						LastFMAsync.Instance.BeginChangeChannel(false, "minimal");
						LastFMAsync.Instance.EndChangeChannel(0);
					}
				};
			LastFMAsync.Instance.TrackInfoEvent += trackStarts;
			LastFMAsync.Instance.StreamingEvent += changeAtTheEnd;
			try
			{
				Assert.True(LastFMAsync.Instance.BeginPlaying());
				Assert.Equal("classical+Tag+Radio", Next<LastFMAsync.TrackInfoEventArgs>().Channel);
				// Classical has two tracks, so this shows that the second classical track is not
				// played once the station has changed.
				Assert.Equal("minimal+Tag+Radio", Next<LastFMAsync.TrackInfoEventArgs>().Channel);
			}
			finally
			{
				LastFMAsync.Instance.TrackInfoEvent -= trackStarts;
				LastFMAsync.Instance.StreamingEvent -= changeAtTheEnd;
			}
		}

		[Fact]
		public void DownloadsAnAlbumCover()
		{
			Assert.True(Connect("wonderland"));
			Assert.True(ChangeChannel(true, "Dial Tone"));
			Assert.True(LastFMAsync.Instance.BeginPlaying());
			Track track = Next<LastFMAsync.TrackInfoEventArgs>().Track;

			Assert.True(LastFMAsync.Instance.BeginDownloadAlbumImage(track.Image));
			LastFMAsync.AlbumImageEventArgs cover = Next<LastFMAsync.AlbumImageEventArgs>();
			Assert.Equal("OK", cover.Message);
			// The downloaded bytes must decode as an image 64 pixels wide.
			using (Bitmap image = new Bitmap(new MemoryStream(cover.ImageData)))
			{
				Assert.Equal(64, image.Width);
			}
		}

		[Fact]
		public void ATrackThatTheServerCutsShortEndsAndTheNextPlaylistIsAsked()
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			TcpListener radio = new TcpListener(IPAddress.Loopback, 0);
			radio.Start();
			new Thread(() => ServeACutTrack(radio)) { IsBackground = true }.Start();

			// a run of its own, whose config points LastFMClient at that radio
			AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
			// The config is copied with the radio port replaced by this listener's port. The
			// replace works on the text, so it changes every occurrence of that number in the
			// file.
			string config = File.ReadAllText(setup.ConfigurationFile).Replace(ConfigurationManager.AppSettings["LastFM.Port"], ((IPEndPoint)radio.LocalEndpoint).Port.ToString());
			setup.ConfigurationFile = Path.Combine(Path.GetTempPath(), "PocketLastFM.Tests.cut.config");
			File.WriteAllText(setup.ConfigurationFile, config);
			// The new AppDomain gets its own static LastFMAsync and reads the rewritten config,
			// leaving the singleton of this domain untouched.
			AppDomain run = AppDomain.CreateDomain("LastFM.Core", null, setup);
			run.DoCallBack(PlayTheCutTrack);
			// The message crosses the domain boundary through SetData and GetData; it is null if
			// no end arrived within the 10 seconds PlayTheCutTrack waits.
			Assert.Equal("No more tracks", run.GetData("end"));
			AppDomain.Unload(run);
		}

		// Announces more bytes of its one track than it sends before it hangs up; its second playlist is empty.
		private static void ServeACutTrack(TcpListener radio)
		{
			// Serves one connection at a time for the rest of the process. playlists counts the
			// xspf requests, so only the first one gets the track.
			for (int playlists = 0; ; )
			{
				using (TcpClient client = radio.AcceptTcpClient())
				{
					StreamReader reader = new StreamReader(client.GetStream());
					string path = reader.ReadLine().Split(' ')[1];
					while (reader.ReadLine().Length > 0)
					{
					}
					// Only the track response claims 100000 bytes, but it sends just the short
					// text body, so the connection closes before the announced length is reached.
					string header = path == "/cut.mp3" ? "Content-Length: 100000\r\n" : "";
					// A single body answers the handshake, adjust and control requests alike,
					// because it carries both the session keys and the response key.
					string body = "session=1\nstream_url=-\nbase_url=localhost\nbase_path=/radio\nresponse=OK\n";
					if (path.StartsWith("/radio/xspf.php"))
					{
						string track = "<track><location>http://localhost:" + ((IPEndPoint)radio.LocalEndpoint).Port + "/cut.mp3</location></track>";
						body = "<playlist><trackList>" + (playlists++ == 0 ? track : "") + "</trackList></playlist>\n";
					}
					byte[] response = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n" + header + "\r\n" + body);
					client.GetStream().Write(response, 0, response.Length);
				}
			}
		}

		private static void PlayTheCutTrack()
		{
			BlockingCollection<string> ends = new BlockingCollection<string>();
			// Only the end event, the one with a null Buffer, is kept, together with its message.
			LastFMAsync.Instance.StreamingEvent += (sender, args) => { if (args.Buffer == null) ends.Add(args.Message); };
			LastFMAsync.Instance.BeginConnect("alice", "wonderland");
			LastFMAsync.Instance.EndConnect(0);
			LastFMAsync.Instance.BeginChangeChannel(true, "Cut");
			LastFMAsync.Instance.EndChangeChannel(0);
			LastFMAsync.Instance.BeginPlaying();
			string end;
			// Waits up to 10 seconds; if none arrives, end stays null.
			ends.TryTake(out end, 10000);
			AppDomain.CurrentDomain.SetData("end", end);
			LastFMAsync.Instance.StopPlaying();
			LastFMAsync.Instance.EndPlaying(0);
		}
	}

	[Collection("Radio")]
	public class LastFMClientTests
	{
		[Fact]
		public void CommandsAreTakenForALiveSessionOnlyAndWhatIsNotThereIsRefused()
		{
			string radio = "http://localhost:" + ConfigurationManager.AppSettings["LastFM.Port"];
			using (LastFMClient client = new LastFMClient())
			{
				// Before Connect there is no session, so Command throws instead of answering
				// false.
				Assert.Throws<InvalidOperationException>(() => client.Command("love"));
				Assert.True(client.Connect("bob", "builder"));
				Assert.True(client.Command("love"));
				// The server refuses any command other than love, ban and skip, and Command
				// reports that refusal as false.
				Assert.False(client.Command("dance"));
				Assert.Throws<InvalidOperationException>(() => client.GetData(radio + "/cover/missing.png", new byte[100]));
				// a refused stream leaves the client free to stream the next
				Assert.Throws<InvalidOperationException>(() => client.StartStreaming(radio + "/stream/missing.mp3"));
				// StartStreaming returns the announced length of the stream, here the size of
				// t440.mp3 in the data folder.
				Assert.Equal(new FileInfo(Path.Combine(RadioFixture.DataPath, "t440.mp3")).Length, client.StartStreaming(radio + "/stream/t440.mp3"));
			}
		}

		[Fact]
		public void RingBufferKeepsTheOrderAcrossItsEndAndRefusesWhatDoesNotFit()
		{
			RingBuffer buffer = new RingBuffer(8);
			byte[] data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
			byte[] read = new byte[8];
			Assert.True(buffer.Put(data, 0, 6, 0));
			Assert.Equal(6, buffer.Get(read, 0, 6));
			// After 6 bytes have gone in and out, these 8 bytes (values 3 to 10) have to wrap past
			// the end of the 8-byte store and still come out in order.
			Assert.True(buffer.Put(data, 2, 8, 0));
			Assert.Equal(100, buffer.LoadPercentage);
			// A full buffer refuses even a single byte and returns false instead of overwriting.
			Assert.False(buffer.Put(data, 0, 1, 50));
			Assert.Equal(8, buffer.Get(read, 0, 8));
			Assert.Equal(new byte[] { 3, 4, 5, 6, 7, 8, 9, 10 }, read);
		}

		[Fact]
		public void ResponsesKeepValuesWithAnEqualsSignAndPlaylistsMustBeXspf()
		{
			// Each value is split off at its first equals sign only, and for a repeated key such
			// as session the first occurrence is kept.
			Dictionary<string, string> parsed = new HttpClient("localhost", 80).ParseResponse(new List<string> { "session=FAILED", "url=a?b=c", "session=OK", "stream=s?a=1&b=2" });
			Assert.Equal("FAILED", parsed["session"]);
			Assert.Equal("a?b=c", parsed["url"]);
			Assert.Equal("s?a=1&b=2", parsed["stream"]);
			// This input has an XML declaration and no closing playlist tag, and it gives null
			// instead of throwing.
			Assert.Null(PlayList.ParseXSPF("<?xml version=\"1.0\"?>\n<playlist><title>x</title>"));
		}
	}
}
