// Stand-in for the last.fm radio server, which no longer answers: the handshake, stations, XSPF
// playlists, track streams, album covers and commands over HTTP/1.0, served from the users and tracks
// in data/ beside it. Usage: mono RadioServer.exe PORT (it listens on the loopback address).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RadioServer
{
	public static class Program
	{
		private class TrackData
		{
			public string File, Artist, Title, Album, Duration, Cover;
			public string[] Tags;
		}

		private class Session
		{
			public string Station = string.Empty;
			public List<TrackData> StationTracks = new List<TrackData>();
			public HashSet<TrackData> HandedOut = new HashSet<TrackData>();
		}

		// how many tracks one playlist hands out
		private const int playlistSize = 2;

		private static string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
		private static Dictionary<string, string> users = new Dictionary<string, string>();
		private static List<TrackData> tracks = new List<TrackData>();
		private static Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		private static int port;

		public static void Main(string[] args)
		{
			Start(int.Parse(args[0]));
			Console.WriteLine("Radio server stand-in listening on port {0}", port);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(int listenPort)
		{
			foreach (string line in DataLines("users.txt"))
			{
				string[] user = line.Split(' ');
				users[user[0]] = user[1];
			}
			foreach (string line in DataLines("tracks.txt"))
			{
				string[] t = line.Split('\t');
				tracks.Add(new TrackData { File = t[0], Artist = t[1], Title = t[2], Album = t[3], Duration = t[4], Tags = t[5].Split(','), Cover = t[6] });
			}

			port = listenPort;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread acceptThread = new Thread(() =>
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				});
			acceptThread.IsBackground = true;
			acceptThread.Start();
		}

		private static IEnumerable<string> DataLines(string file)
		{
			return File.ReadAllLines(Path.Combine(dataPath, file)).Where(line => line.Length > 0 && !line.StartsWith("#"));
		}

		private static void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					string[] request = reader.ReadLine().Split(' ');
					string host = "localhost";
					string header;
					while (!string.IsNullOrEmpty(header = reader.ReadLine()))
					{
						if (header.StartsWith("Host:"))
						{
							host = header.Substring(5).Trim().Split(':')[0];
						}
					}
					Respond(stream, request[1], host);
				}
				catch (IOException)
				{
					// the client hung up, e.g. on a skipped track
				}
			}
		}

		private static void Respond(Stream stream, string target, string host)
		{
			string[] pathAndQuery = target.Split(new char[] { '?' }, 2);
			string path = pathAndQuery[0];
			Dictionary<string, string> query = new Dictionary<string, string>();
			foreach (string pair in (pathAndQuery.Length > 1 ? pathAndQuery[1] : string.Empty).Split('&'))
			{
				string[] nameValue = pair.Split(new char[] { '=' }, 2);
				query[nameValue[0]] = nameValue.Length > 1 ? Uri.UnescapeDataString(nameValue[1]) : string.Empty;
			}
			Session session;
			string sessionId;
			lock (sessions)
			{
				sessions.TryGetValue(query.TryGetValue("session", out sessionId) || query.TryGetValue("sk", out sessionId) ? sessionId : string.Empty, out session);
			}
			string baseUrl = string.Format("http://{0}:{1}", host, port);

			switch (path)
			{
				case "/radio/handshake.php":
					string password;
					if (users.TryGetValue(Value(query, "username"), out password) && Md5(password) == Value(query, "passwordmd5"))
					{
						sessionId = Guid.NewGuid().ToString("N");
						lock (sessions)
						{
							sessions[sessionId] = new Session();
						}
						SendText(stream, "session=" + sessionId, "stream_url=" + baseUrl + "/stream", "base_url=" + host, "base_path=/radio");
					}
					else
					{
						SendText(stream, "session=FAILED");
					}
					return;

				case "/radio/adjust.php":
					SendText(stream, "response=" + (session != null && Tune(session, Value(query, "url")) ? "OK" : "FAILED"));
					return;

				case "/radio/control.php":
					// Commands are only checked by name and change nothing in the session, so a
					// skip does not move to another track, unlike the radio server this imitates.
					bool known = new string[] { "love", "ban", "skip" }.Contains(Value(query, "command"));
					SendText(stream, "response=" + (session != null && known ? "OK" : "FAILED"));
					return;

				case "/radio/xspf.php":
					if (session != null)
					{
						SendText(stream, Playlist(session, baseUrl));
						return;
					}
					break;

				default:
					TrackData track = tracks.Find(t => path == "/stream/" + t.File || path == "/cover/" + t.Cover);
					if (track != null)
					{
						byte[] data = File.ReadAllBytes(Path.Combine(dataPath, path.Substring(path.LastIndexOf('/') + 1)));
						Send(stream, string.Format("HTTP/1.0 200 OK\r\nContent-Length: {0}\r\n\r\n", data.Length), data);
						return;
					}
					break;
			}
			Send(stream, "HTTP/1.0 404 Not Found\r\n\r\n", new byte[0]);
		}

		private static string Value(Dictionary<string, string> query, string name)
		{
			string value;
			return query.TryGetValue(name, out value) ? value : string.Empty;
		}

		// lastfm://artist/<name>/similarartists: the artist and the artists that share a tag with it;
		// lastfm://globaltags/<tag>: the tracks with that tag.
		private static bool Tune(Session session, string url)
		{
			const string artistPrefix = "lastfm://artist/", artistSuffix = "/similarartists", tagPrefix = "lastfm://globaltags/";
			List<TrackData> stationTracks = new List<TrackData>();
			string station = string.Empty;
			if (url.StartsWith(artistPrefix) && url.EndsWith(artistSuffix))
			{
				string artist = url.Substring(artistPrefix.Length, url.Length - artistPrefix.Length - artistSuffix.Length);
				string[] tags = tracks.Where(t => Same(t.Artist, artist)).SelectMany(t => t.Tags).ToArray();
				stationTracks = tracks.Where(t => Same(t.Artist, artist) || t.Tags.Intersect(tags).Any()).ToList();
				station = artist + " Similar Artists";
			}
			else if (url.StartsWith(tagPrefix))
			{
				string tag = url.Substring(tagPrefix.Length);
				stationTracks = tracks.Where(t => t.Tags.Any(trackTag => Same(trackTag, tag))).ToList();
				station = tag + " Tag Radio";
			}
			if (stationTracks.Count == 0)
			{
				return false;
			}
			lock (session)
			{
				session.Station = station;
				session.StationTracks = stationTracks;
			}
			return true;
		}

		private static bool Same(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		// The client adds the XML declaration and stops reading at the first empty line, so neither is sent.
		private static string[] Playlist(Session session, string baseUrl)
		{
			List<string> xspf = new List<string>();
			xspf.Add("<playlist version=\"1\" xmlns=\"http://xspf.org/ns/0/\">");
			lock (session)
			{
				xspf.Add("<title>" + SecurityElement.Escape(session.Station.Replace(' ', '+')) + "</title>");
				xspf.Add("<trackList>");
				foreach (TrackData track in session.StationTracks.Where(t => !session.HandedOut.Contains(t)).Take(playlistSize).ToList())
				{
					session.HandedOut.Add(track);
					xspf.Add("<track>");
					xspf.Add("<location>" + SecurityElement.Escape(baseUrl + "/stream/" + track.File) + "</location>");
					xspf.Add("<title>" + SecurityElement.Escape(track.Title) + "</title>");
					xspf.Add("<creator>" + SecurityElement.Escape(track.Artist) + "</creator>");
					xspf.Add("<album>" + SecurityElement.Escape(track.Album) + "</album>");
					xspf.Add("<duration>" + track.Duration + "</duration>");
					if (track.Cover.Length > 0)
					{
						xspf.Add("<image>" + SecurityElement.Escape(baseUrl + "/cover/" + track.Cover) + "</image>");
					}
					xspf.Add("</track>");
				}
			}
			xspf.Add("</trackList>");
			xspf.Add("</playlist>");
			return xspf.ToArray();
		}

		private static string Md5(string text)
		{
			return string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}

		private static void SendText(Stream stream, params string[] lines)
		{
			Send(stream, "HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\n\r\n", Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
		}

		private static void Send(Stream stream, string header, byte[] body)
		{
			byte[] head = Encoding.ASCII.GetBytes(header);
			stream.Write(head, 0, head.Length);
			stream.Write(body, 0, body.Length);
		}
	}
}
