/*
 * Exercises the shared MpaPlayerWrapper singleton against the fixture's tone file. The constructor
 * initialises it with a 2048 size and starts it before each test, and Dispose stops it and
 * restores volume 255, so every test begins from the same state. PlayFor feeds the tone, waits for
 * playback, plays and stops. Heard then reads back what was written to the wave file named by the
 * fixture's environment variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PocketLastFM.NET;
using Xunit;

namespace PocketLastFM.Tests
{
	[Collection("Radio")]
	public class MpaPlayerWrapperTests : IDisposable
	{
		private MpaPlayerWrapper player = MpaPlayerWrapper.Instance;
		private byte[] mp3 = File.ReadAllBytes(Path.Combine(RadioFixture.DataPath, "t440.mp3"));

		public MpaPlayerWrapperTests()
		{
			Assert.True(player.Init(2048));
			Assert.True(player.Start());
		}

		public void Dispose()
		{
			player.Stop();
			player.Volume(255);
		}

		// as FormMain enqueues a chunk
		private void Enqueue(byte[] data, int size)
		{
			for (int offset = 0; offset < size; )
			{
				// Enqueue can take fewer bytes than offered, so the offset advances only by what
				// was taken. A result of 0 makes the loop retry after the sleep, and a negative
				// result fails the test.
				int enqueued = player.Enqueue(data, offset, Math.Min(2048, size - offset));
				Assert.True(enqueued >= 0);
				offset += enqueued;
				Thread.Sleep(5);
			}
		}

		private void PlayFor(int milliseconds)
		{
			// 1.5 seconds of the tone
			Enqueue(mp3, 12288);
			// Polls at most 100 times at 50 ms each, which gives playback up to five seconds to
			// start.
			for (int i = 0; i < 100 && !player.IsPlaying(); i++)
			{
				Thread.Sleep(50);
			}
			Assert.True(player.IsPlaying());
			Thread.Sleep(milliseconds);
			player.Stop();
		}

		// what the device stand-in played: 16-bit mono samples behind the 44 bytes of the WAV header
		private static short[] Heard()
		{
			// FileShare.ReadWrite lets the file be opened even while it is still open for writing
			// elsewhere.
			using (FileStream wave = new FileStream(Environment.GetEnvironmentVariable("POCKETLASTFM_WAVE_FILE"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				byte[] data = new byte[wave.Length];
				wave.Read(data, 0, data.Length);
				short[] samples = new short[(data.Length - 44) / 2];
				Buffer.BlockCopy(data, 44, samples, 0, samples.Length * 2);
				return samples;
			}
		}

		[Fact]
		public void EnqueuedMp3IsHeardAsTheToneOfItsFile()
		{
			PlayFor(1000);

			// Skipping 4410 samples drops the first tenth of a second at 44100 Hz.
			short[] heard = Heard().Skip(4410).ToArray();
			Assert.True(heard.Length > 22050);
			// Each step from negative to non-negative is one cycle, so cycles times 44100 over the
			// sample count is the pitch in Hz. For example, 440 rises in 44100 samples gives 440.
			int rises = Enumerable.Range(1, heard.Length - 1).Count(i => heard[i - 1] < 0 && heard[i] >= 0);
			Assert.InRange(rises * 44100.0 / heard.Length, 430, 450);
			Assert.InRange(heard.Max(), 10000, 20000);
		}

		[Fact]
		public void VolumeZeroIsSilence()
		{
			player.Volume(0);
			PlayFor(500);

			short[] heard = Heard();
			Assert.True(heard.Length > 4410);
			Assert.All(heard, sample => Assert.Equal(0, sample));
		}

		[Fact]
		public void AFullBufferTakesNothingAndStopEmptiesIt()
		{
			int enqueued = 1;
			for (int i = 0; i < 100 && enqueued > 0; i++)
			{
				// Offers the same 2048 bytes up to 100 times, until a 0 shows the buffer is full.
				enqueued = player.Enqueue(mp3, 0, 2048);
			}
			Assert.Equal(0, enqueued);
			Assert.True(player.GetLoadPercentage() > 50);

			player.Stop();
			Assert.Equal(0, player.GetLoadPercentage());
			Assert.False(player.IsPlaying());
			// Once stopped, Enqueue returns -1, which tells a stopped player apart from a full
			// buffer (0).
			Assert.Equal(-1, player.Enqueue(mp3, 0, 2048));
		}
	}
}
