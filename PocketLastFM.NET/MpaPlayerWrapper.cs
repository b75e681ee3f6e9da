using System;
using System.IO;
using System.Threading;

using LastFM.Core;
using NLayer;
using WaveOut;

namespace PocketLastFM.NET
{
	/// <summary>
	/// The mpeg audio player: enqueued MP3 data waits in a ring buffer, the player's own thread decodes
	/// it and sends the samples to the wave output device.
	/// </summary>
	public class MpaPlayerWrapper
	{
		private static MpaPlayerWrapper instance = new MpaPlayerWrapper();
		public static MpaPlayerWrapper Instance { get { return instance; } }

		// how many enqueued chunks the buffer holds
		private const int bufferChunks = 8;

		private RingBuffer buffer;
		private WaveOutDevice device;
		private Thread playerThread;
		private volatile bool running;
		private volatile bool playing;
		private volatile int volume = 255;

		private MpaPlayerWrapper()
		{
		}

		public bool Init(int enqueueSize)
		{
			buffer = new RingBuffer(enqueueSize * bufferChunks);
			try
			{
				device = new WaveOutDevice();
			}
			catch
			{
				return false;
			}
			return true;
		}

		// Plays what is enqueued from now on, as soon as there is some.
		public bool Start()
		{
			if (device == null)
			{
				return false;
			}
			if (!running)
			{
				running = true;
				playerThread = new Thread(PlayingThread);
				playerThread.IsBackground = true;
				playerThread.Start();
			}
			return true;
		}

		// Ends playback and drops what is buffered.
		public void Stop()
		{
			running = false;
			if (playerThread != null)
			{
				playerThread.Join();
				playerThread = null;
			}
			buffer.Clear();
		}

		// Returns how many bytes the buffer took: 0 when it is full, -1 when the player is not running.
		public int Enqueue(byte[] data, int offset, int size)
		{
			if (!running)
			{
				return -1;
			}
			int count = Math.Min(size, buffer.FreeSpace);
			if (count > 0)
			{
				buffer.Put(data, offset, count, 0);
			}
			return count;
		}

		public bool IsPlaying()
		{
			return playing;
		}

		public int GetLoadPercentage()
		{
			return buffer.LoadPercentage;
		}

		// 0 (silence) to 255 (full)
		public void Volume(int volume)
		{
			this.volume = volume;
		}

		private void PlayingThread()
		{
			try
			{
				using (MpegFile mpegFile = new MpegFile(new BufferStream(this)))
				{
					int sampleRate = mpegFile.SampleRate;
					int channels = mpegFile.Channels;
					float[] samples = new float[1152 * 2];
					byte[] pcm = new byte[samples.Length * 2];
					int count;
					while (running && (count = mpegFile.ReadSamples(samples, 0, samples.Length)) > 0)
					{
						float scale = 32767f * volume / 255;
						for (int i = 0; i < count; i++)
						{
							short sample = (short)(Math.Max(-1f, Math.Min(1f, samples[i])) * scale);
							pcm[2 * i] = (byte)sample;
							pcm[2 * i + 1] = (byte)(sample >> 8);
						}
						playing = true;
						device.Write(pcm, count * 2, sampleRate, channels);
					}
				}
			}
			catch (Exception)
			{
				// stopped before the first frame or inside one
			}
			playing = false;
		}

		/// <summary>
		/// The buffer as the decoder reads it: a read waits for data while the player runs, and ends the
		/// stream once it is stopped.
		/// </summary>
		private class BufferStream : Stream
		{
			private MpaPlayerWrapper player;
			private long position;

			public BufferStream(MpaPlayerWrapper player)
			{
				this.player = player;
			}

			public override int Read(byte[] data, int offset, int count)
			{
				int read;
				while ((read = player.buffer.Get(data, offset, count)) == 0 && player.running)
				{
					// buffering
					player.playing = false;
					Thread.Sleep(10);
				}
				position += read;
				return read;
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position
			{
				get { return position; }
				set { throw new NotSupportedException(); }
			}
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
			public override void Write(byte[] data, int offset, int count) { throw new NotSupportedException(); }
		}
	}
}
