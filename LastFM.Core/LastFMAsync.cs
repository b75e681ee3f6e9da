/*
 * Runs a LastFMClient's blocking calls (login, channel change, playback streaming and album image
 * download) on background threads behind one shared singleton, reporting each outcome through
 * events raised on those worker threads. Every Begin method starts a thread only if its previous
 * one has ended, and its End method waits for it. The playback thread pulls playlists from the
 * client, removes tracks one at a time and streams each in 2 KB chunks through StreamingEvent.
 * Other threads steer it only through the quit, stopPlaying and skipTrack flags and the shared
 * playlist field, which a channel change clears.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace LastFM.Core
{
	public class LastFMAsync
	{
		public class ConnectedEventArgs : EventArgs
		{
			public readonly bool Success;
			public readonly string Message;

			public ConnectedEventArgs(bool success, string message)
			{
				this.Success = success;
				this.Message = message;
			}
		}

		public class StreamingEventArgs : EventArgs
		{
			public readonly bool Success;
			public readonly string Message;

			public readonly byte[] Buffer;
			public readonly int Size;

			public StreamingEventArgs(bool success, string message, byte[] buffer, int size)
			{
				this.Success = success;
				this.Message = message;

				this.Buffer = buffer;
				this.Size = size;
			}
		}

		public class ChannelChangedEventArgs : EventArgs
		{
			public readonly bool Success;
			public readonly string Message;

			public ChannelChangedEventArgs(bool success, string message)
			{
				this.Success = success;
				this.Message = message;
			}
		}

		public class TrackInfoEventArgs : EventArgs
		{
			public readonly Track Track;
			public readonly string Channel;
			public readonly int TrackSize;

			public TrackInfoEventArgs(Track track, string channel, int trackSize)
			{
				this.Track = track;
				this.Channel = channel;
				this.TrackSize = trackSize;
			}
		}

		public class AlbumImageEventArgs : EventArgs
		{
			public readonly byte[] ImageData;
			public readonly string Message;

			public AlbumImageEventArgs(byte[] imageData, string message)
			{
				this.ImageData = imageData;
				this.Message = message;
			}
		}

		private static LastFMAsync instance = new LastFMAsync();
		public static LastFMAsync Instance { get { return instance; } }

		private LastFMAsync()
		{
		}

		private LastFMClient lastFM = new LastFMClient();
		private PlayList playlist;

		private Thread connectThread;
		private Thread changingChannelThread;
		private Thread commandThread;
		private Thread playerThread;
		private Thread imageDownloaderThread;

		private bool quit;
		private bool stopPlaying;
		private bool skipTrack;

		private string username = String.Empty;
		private string password = String.Empty;

		private bool isArtist = true;
		private string channel = String.Empty;

		private byte[] streamBuffer = new byte[2*1024];
		private string albumImageUrl = String.Empty;
		private byte[] albumImageData = new byte[100*1024];

		public bool BeginConnect(string username, string password)
		{
			// Join(1) waits at most one millisecond, so a connect still in progress makes this
			// call return false instead of starting a second one.
			if (connectThread != null && !connectThread.Join(1))
				return false;

			// The worker uses the captured parameters; these fields only keep a copy of the last
			// credentials.
			this.username = username;
			this.password = password;

			connectThread = new Thread(() =>
				{
					try
					{
						if (!lastFM.Connect(username, password))
							throw new InvalidOperationException("last.fm could not log you in.");

						OnConnected(true, "OK");
					}
					catch (Exception e)
					{
						OnConnected(false, e.Message);
					}
				});

			connectThread.Start();
			return true;
		}

		public bool EndConnect(int timeout)
		{
			if (connectThread == null) return true;

			// A positive timeout returns whether the thread ended in time; zero or less waits
			// without limit. A null thread means no connect was ever started, which counts as
			// done.
			if (timeout > 0)
				return connectThread.Join(timeout);

			connectThread.Join();
			return true;
		}

		public bool BeginPlaying()
		{
			if (playerThread != null && !playerThread.Join(1))
				return false;

			Thread thread = new Thread(PlayingThread);
			playerThread = thread;
			// Cleared before Start so a stop request left from an earlier run does not end the new
			// thread at once; quit is not cleared, so after Quit a new player thread exits
			// immediately.
			stopPlaying = false;
			thread.Start();
			return true;
		}

		public void StopPlaying()
		{
			// Only raises the flag; the player checks it before each track and each chunk read, so
			// use EndPlaying to wait for it to finish.
			stopPlaying = true;
		}

		public bool EndPlaying(int timeout)
		{
			if (playerThread == null) return true;

			if (timeout > 0)
				return playerThread.Join(timeout);

			playerThread.Join();
			return true;
		}

		public bool BeginChangeChannel(bool isArtist, string channel)
		{
			if (changingChannelThread != null && !changingChannelThread.Join(1))
				return false;

			this.isArtist = isArtist;
			this.channel = channel;

			Thread thread = new Thread(() =>
				{
					try
					{
						// Clearing the playlist makes the player's current == playlist check fail
						// once the current track ends, so it fetches a fresh playlist for the new
						// channel.
						playlist = null;

						if (!lastFM.ChangeChannel(isArtist, channel))
							throw new InvalidOperationException("Invalid server response.");

						OnChannelChanged(true, "OK");
					}
					catch(Exception e)
					{
						OnChannelChanged(false, e.Message);
					}
				});

			changingChannelThread = thread;
			thread.Start();
			return true;
		}

		public bool EndChangeChannel(int timeout)
		{
			if (changingChannelThread == null) return true;

			if (timeout > 0)
				return changingChannelThread.Join(timeout);

			changingChannelThread.Join();
			return true;
		}

		public void SkipTrack()
		{
			// The player resets this flag before each track starts, so a skip requested between
			// tracks is lost.
			skipTrack = true;
		}

		public void Quit()
		{
			// Setting quit also silences every event, because each On method checks it.
			quit = true;
			StopPlaying();
		}

		public bool BeginDownloadAlbumImage(string url)
		{
			if (imageDownloaderThread != null && !imageDownloaderThread.Join(1))
				return false;

			albumImageUrl = url;
			// The lambda reads the shared albumImageUrl and albumImageData fields; the handler
			// receives a copy sized to the count.
			imageDownloaderThread = new Thread(() =>
				{
					try
					{
						// GetData fills the shared 100 KB buffer and returns a byte count; zero or
						// less is reported as a failure with null ImageData.
						int count = lastFM.GetData(albumImageUrl, albumImageData);

						if (count <= 0)
							throw new InvalidOperationException("No image data arrived.");

						byte[] imageData = new byte[count];
						Array.Copy(albumImageData, imageData, count);
						OnAlbumImage(imageData, "OK");
					}
					catch (Exception e)
					{
						OnAlbumImage(null, e.Message);
					}
				});

			imageDownloaderThread.Start();
			return true;
		}

		private void PlayingThread()
		{
			try
			{
				while (!quit && !stopPlaying)
				{
					// Refills when the playlist is empty; an empty or null reply ends playback
					// with a successful "No more tracks" event. A channel change may drop the
					// field at any time, so this pass plays from its own reference.
					PlayList current = playlist;
					while (current == null || current.Tracks.Count == 0)
					{
						// Stored in both places so the inner loop's current == playlist test holds
						// until a channel change clears the field.
						playlist = current = lastFM.GetPlaylist();
						if (current == null || current.Tracks.Count == 0)
						{
							OnStreaming(true, "No more tracks", null, 0);
							return;
						}
					}

					while (current == playlist && current.Tracks.Count > 0)
					{
						if (quit || stopPlaying)
							return;

						Track track = current.Tracks[0];
						// Removed before streaming, so a track that fails is not retried.
						current.Tracks.RemoveAt(0);

						int trackSize = lastFM.StartStreaming(track.Location);
						// A zero size ends the whole playback thread without raising an event; the
						// finally block still stops streaming.
						if(trackSize == 0)
							return;

						// The playlist title is passed as the channel name.
						OnTrackInfo(track, current.Title, trackSize);

						skipTrack = false;
						int totalSize = 0;
						// Ends when the byte count reaches the reported track size, a skip is
						// requested or the server closes the stream (GetStream returns zero).
						while (totalSize < trackSize && !skipTrack)
						{
							if (quit || stopPlaying)
								return;

							// StreamingEventArgs.Buffer is this shared buffer, which the next read
							// overwrites, so handlers must copy the first Size bytes before
							// returning.
							int count = lastFM.GetStream(streamBuffer, streamBuffer.Length);
							if (count == 0)
								break;
							// With trackSize 5000 and reads of 2048, 2048 and 904 bytes, totalSize
							// reaches 5000 and the loop ends.
							totalSize += count;

							if (count > 0)
								OnStreaming(true, "OK", streamBuffer, count);
						}

						// Called after every track, and again in finally, so the stream is closed
						// on each exit path.
						lastFM.StopStreaming();
					}
				}
			}
			catch (Exception e)
			{
				// Failures carry Size -1, unlike the "No more tracks" end event, which has Success
				// true and Size 0.
				OnStreaming(false, e.Message, null, -1);
			}
			finally
			{
				lastFM.StopStreaming();
			}
		}

		public event EventHandler<ConnectedEventArgs> ConnectedEvent;
		/// <summary>
		/// Handlers run on the worker thread, not the caller's; any exception they throw is
		/// swallowed so it cannot end the worker, and nothing is raised after Quit.
		/// </summary>
		private void OnConnected(bool success, string message)
		{
			if (ConnectedEvent != null && !quit)
				try
				{
					ConnectedEvent(this, new ConnectedEventArgs(success, message));
				}
				catch
				{
				}
		}

		public event EventHandler<StreamingEventArgs> StreamingEvent;
		/// <summary>
		/// Raised for every chunk, so handlers should return quickly or they slow the download.
		/// </summary>
		private void OnStreaming(bool success, string message, byte[] buffer, int size)
		{
			if (StreamingEvent != null && !quit)
				try
				{
					StreamingEvent(this, new StreamingEventArgs(success, message, buffer, size));
				}
				catch
				{
				}
		}

		public event EventHandler<ChannelChangedEventArgs> ChannelChangedEvent;
		private void OnChannelChanged(bool success, string message)
		{
			if (ChannelChangedEvent != null && !quit)
				try
				{
					ChannelChangedEvent(this, new ChannelChangedEventArgs(success, message));
				}
				catch
				{
				}
		}

		public event EventHandler<TrackInfoEventArgs> TrackInfoEvent;
		private void OnTrackInfo(Track track, string channel, int trackSize)
		{
			if (TrackInfoEvent != null && !quit)
				try
				{
					TrackInfoEvent(this, new TrackInfoEventArgs(track, channel, trackSize));
				}
				catch
				{
				}
		}

		public event EventHandler<AlbumImageEventArgs> AlbumImageEvent;
		/// <summary>
		/// On failure imageData is null and Message holds the exception text.
		/// </summary>
		private void OnAlbumImage(byte[] imageData, string message)
		{
			if (AlbumImageEvent != null && !quit)
				try
				{
					AlbumImageEvent(this, new AlbumImageEventArgs(imageData, message));
				}
				catch
				{
				}
		}
	}
}
