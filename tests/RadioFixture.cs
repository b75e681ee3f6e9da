using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace PocketLastFM.Tests
{
	/// <summary>
	/// The radio server stand-in on the loopback port that the test run's config names for LastFMClient,
	/// and the program's settings and sound in a folder of the test run's own.
	/// </summary>
	public class RadioFixture
	{
		public static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

		public RadioFixture()
		{
			int port = int.Parse(ConfigurationManager.AppSettings["LastFM.Port"]);
			RadioServer.Program.Start(port);

			string settings = Path.Combine(Path.GetTempPath(), "PocketLastFM.Tests." + port);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
			Environment.SetEnvironmentVariable("POCKETLASTFM_WAVE_FILE", Path.Combine(settings, "heard.wav"));
			Directory.CreateDirectory(settings);
		}
	}

	[CollectionDefinition("Radio")]
	public class RadioCollection : ICollectionFixture<RadioFixture>
	{
	}
}
