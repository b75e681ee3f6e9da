// Stand-in for the Pocket PC's wave output device, which has no counterpart here. It takes 16-bit PCM,
// takes as long as those samples last, and writes what it played to the WAV file that the environment
// variable POCKETLASTFM_WAVE_FILE names, when a run names one.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WaveOut
{
	public class WaveOutDevice
	{
		private const int headerSize = 44;

		private FileStream wave;
		private int dataSize;
		private Stopwatch clock = Stopwatch.StartNew();
		private TimeSpan playedUntil;

		// Throws when the device cannot be opened.
		public WaveOutDevice()
		{
			string path = Environment.GetEnvironmentVariable("POCKETLASTFM_WAVE_FILE");
			if (!string.IsNullOrEmpty(path))
			{
				wave = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			}
		}

		// Plays count bytes of 16-bit PCM and returns when they have been heard.
		public void Write(byte[] pcm, int count, int sampleRate, int channels)
		{
			if (wave != null)
			{
				BinaryWriter writer = new BinaryWriter(wave);
				if (dataSize == 0)
				{
					// the format of the first samples stands for the whole file
					writer.Write(new char[] { 'R', 'I', 'F', 'F' });
					writer.Write(0);
					writer.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
					writer.Write(16);
					writer.Write((short)1);
					writer.Write((short)channels);
					writer.Write(sampleRate);
					writer.Write(sampleRate * channels * 2);
					writer.Write((short)(channels * 2));
					writer.Write((short)16);
					writer.Write(new char[] { 'd', 'a', 't', 'a' });
					writer.Write(0);
				}
				wave.Seek(0, SeekOrigin.End);
				writer.Write(pcm, 0, count);
				dataSize += count;
				wave.Seek(4, SeekOrigin.Begin);
				writer.Write(headerSize - 8 + dataSize);
				wave.Seek(headerSize - 4, SeekOrigin.Begin);
				writer.Write(dataSize);
				writer.Flush();
			}

			// the device plays one buffer after the other, each as long as its samples last
			TimeSpan now = clock.Elapsed;
			if (playedUntil < now)
			{
				playedUntil = now;
			}
			playedUntil += TimeSpan.FromSeconds((double)count / (2 * channels * sampleRate));
			Thread.Sleep(playedUntil - now);
		}
	}
}
