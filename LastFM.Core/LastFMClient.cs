/*
 * Drives a radio session against the host and port from the app settings, defaulting to
 * ws.audioscrobbler.com on port 80. Connect sends a handshake with the password's MD5 and stores
 * the session id, stream URL, base host and base path that later requests are built from.
 * GetPlaylist, ChangeChannel and Command each open a fresh HttpClient to the base host.
 * StartStreaming instead keeps one HttpClient open, so GetStream can pull audio bytes until
 * StopStreaming or Disconnect. GetData needs no session and works on any URL.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;

namespace LastFM.Core
{
    public class LastFMClient : IDisposable
    {
        /// <summary>
        /// Read once when the type is first used; a missing setting falls back to the literal
        /// default.
        /// </summary>
        private static readonly string host = ConfigurationManager.AppSettings["LastFM.Host"] ?? "ws.audioscrobbler.com";
        /// <summary>
        /// A non-numeric LastFM.Port setting makes the static initializer throw, so the type
        /// becomes unusable.
        /// </summary>
        private static readonly int port = int.Parse(ConfigurationManager.AppSettings["LastFM.Port"] ?? "80");
        private const string version = "0.0.1";
        private const string platform = "windowsce"; 

        /// <summary>
        /// Non-null only between a successful StartStreaming and StopStreaming; it is the only
        /// connection kept open across calls.
        /// </summary>
        private HttpClient streamingHttpClient;
        private bool disposed;
        private object lockObject = new object();
        private string username = string.Empty;
        private string password = string.Empty;
        /// <summary>
        /// The session fields are filled by a successful Connect and blanked by Disconnect; an
        /// empty baseUrl is what the other methods take to mean not connected.
        /// </summary>
        private string session = string.Empty;
        private string streamUrl = string.Empty;
        private string baseUrl = string.Empty;
        private string basePath = string.Empty;

        public LastFMClient()
        {
        }

        /* Possible responses:
         * session ID – The id to use in the next urls when requesting to start playing tracks.
         * stream_url – The base url of the playing stream.
         * base_url – The base url of the request connection.
         * base_path – The base path of the request connection.
         */
        public bool Connect(string username, string password)
        {
            lock (lockObject)
            {
                // Only an open stream blocks this; repeating Connect after a finished handshake
                // overwrites the session fields.
                if (streamingHttpClient != null)
                {
                    throw new InvalidOperationException("Already connected to last.fm!");
                }

                using(HttpClient httpClient = new HttpClient(host, port))
                {
                    // The password is sent only as its 32-character MD5 hex digest.
                    string request = string.Format("/radio/handshake.php?version={0}&platform={1}&username={2}&passwordmd5={3}",
                        version, platform, username, Helper.CalculateMD5(password));

                    httpClient.HttpReqest(request);

                    // A non-200 status throws, while a 200 reply with missing fields returns
                    // false, so callers must handle both outcomes.
                    if (httpClient.StatusCode != 200)
                    {
                        throw new InvalidOperationException("Could not log in!");
                    }

                    Dictionary<string, string> parsedResponse = httpClient.ParseResponse(httpClient.GetResponse());

                    if (!parsedResponse.ContainsKey("session"))
                    {
                        return false;
                    }

                    this.session = parsedResponse["session"];
                    // A session value of FAILED counts as a rejected login even though the status
                    // was 200.
                    if (this.session == "FAILED")
                    {
                        // baseUrl is not touched on this path, so after a failed first attempt the
                        // other methods still throw.
                        return false;
                    }

                    // get the rest of the info, i.e. stream url, base url and base path,
                    // for easier url construction
                    if (!parsedResponse.ContainsKey("stream_url") ||
                        !parsedResponse.ContainsKey("base_url") ||
                        !parsedResponse.ContainsKey("base_path"))
                    {
                        // All three values are needed because every later request uses them; a
                        // partial reply leaves baseUrl unchanged.
                        return false;
                    }
                    this.streamUrl = parsedResponse["stream_url"];
                    this.baseUrl = parsedResponse["base_url"];
                    this.basePath = parsedResponse["base_path"];
                    return true;
                }
            }
        }

        /// <summary>
        /// Closes any open stream first, then blanks the fields so the baseUrl checks fail until
        /// the next Connect.
        /// </summary>
        public void Disconnect()
        {
            lock (lockObject)
            {
                StopStreaming();
                session = string.Empty;
                streamUrl = string.Empty;
                baseUrl = string.Empty;
                basePath = string.Empty;
            }
        }

        public PlayList GetPlaylist()
        {
            lock (lockObject)
            {
                // sanity check
                if (this.baseUrl == string.Empty)
                {
                    throw new InvalidOperationException("Not connected to last.fm!");
                }
                PlayList playList;
                // base_url is used as the host name with the configured port, and base_path
                // prefixes each path, e.g. base_path "/p" gives "/p/xspf.php?sk=...".
                using (HttpClient httpClient = new HttpClient(this.baseUrl, port))
                {
                    httpClient.HttpReqest(string.Format("{0}/xspf.php?sk={1}&discovery=0&desktop={2}", 
                        this.basePath, this.session, version));
                    if (httpClient.StatusCode != 200)
                    {
                        throw new InvalidOperationException("Could not retrieve playlist!");
                    }
                    List<string> response = httpClient.GetResponse();
                    // assumming response is xspf doc
                    StringBuilder xspf = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
                    foreach (string responseLine in response)
                    {
                        xspf.Append(string.Format("{0}\n", responseLine));
                    }
                    // ParseXSPF returns null on any parse failure, so this method can return null
                    // with a 200 status.
                    playList = PlayList.ParseXSPF(xspf.ToString());
                }
                return playList;
            }
        }

        public bool ChangeChannel(bool isArtist, string artistTagName)
        {
            lock (lockObject)
            {
                // sanity check
                if (this.baseUrl == string.Empty)
                {
                    throw new InvalidOperationException("Not connected to last.fm!");
                }
                // The current stream is closed before switching, so the caller must call
                // StartStreaming again afterwards.
                StopStreaming();
                artistTagName = artistTagName.Replace(" ", "%20");
                using (HttpClient httpClient = new HttpClient(this.baseUrl, port))
                {
                    string url;
                    if (isArtist)
                    {
                        url = string.Format("lastfm://artist/{0}/similarartists&lang=en", artistTagName);
                    }
                    else
                    {
                        url = string.Format("lastfm://globaltags/{0}&lang=en", artistTagName);
                    }
                    // to control stations directly the path /<the_path>/adjust.php?session=<session_ID>&url=<url> has to be used
                    httpClient.HttpReqest(string.Format("{0}/adjust.php?session={1}&url={2}", this.basePath, this.session, url));
                    if (httpClient.StatusCode != 200)
                    {
                        throw new InvalidOperationException("Could not change channel!");
                    }
                    // get response
                    Dictionary<string, string> parsedResponse = httpClient.ParseResponse(httpClient.GetResponse());
                    // True only if the body has a response=OK line; any other value, or no
                    // response key at all, gives false.
                    return (parsedResponse.ContainsKey("response") && (parsedResponse["response"] == "OK"));
                }
            }
        }

        public bool Command(string command)
        {
            lock (lockObject)
            {
                // sanity check
                if (this.baseUrl == string.Empty)
                {
                    throw new InvalidOperationException("Not connected to last.fm!");
                }
                using (HttpClient httpClient = new HttpClient(this.baseUrl, port))
                {
                    // command is placed into the query string verbatim.
                    httpClient.HttpReqest(string.Format("{0}/control.php?command={1}&session={2}", this.basePath, command, this.session));
                    if (httpClient.StatusCode != 200)
                    {
                        throw new InvalidOperationException("Could not perform command!");
                    }
                    // get response
                    Dictionary<string, string> parsedResponse = httpClient.ParseResponse(httpClient.GetResponse());
                    return (parsedResponse.ContainsKey("response") && (parsedResponse["response"] == "OK"));
                }
            }
        }

        /// <summary>
        /// Opens a dedicated connection to the URL's host and port and returns the Content-Length
        /// header value, or 0 when there is none; the body is then pulled with GetStream.
        /// </summary>
        public int StartStreaming(string url)
        {
            lock (lockObject)
            {
                // sanity check
                if (this.streamingHttpClient != null)
                {
                    throw new InvalidOperationException("Streaming from last.fm has already been started!");
                }
                // get output stream to parse remote host
                Uri uri = new Uri(url);
                this.streamingHttpClient = new HttpClient(uri.Host, uri.Port);
                this.streamingHttpClient.HttpReqest(uri.PathAndQuery);
                if (this.streamingHttpClient.StatusCode != 200)
                {
                    // StopStreaming disposes the failed client and clears the field, so a later
                    // StartStreaming is not blocked by the guard above.
                    StopStreaming();
                    throw new InvalidOperationException("Could not start streaming!");
                }
                // parse header information and retrieve Content-Size
                List<string> header = this.streamingHttpClient.Header;
                foreach (string s in header)
                {
                    // "Content-Length: 5000" splits into ["Content-Length", " 5000"], and
                    // int.Parse accepts the leading space; the name comparison is case-sensitive.
                    string[] cl = s.Split(new char[] {':'});
                    if (cl[0] == "Content-Length")
                    {
                        return int.Parse(cl[1]);
                    }
                }
                return 0;
            }
        }

        public void StopStreaming()
        {
            lock (lockObject)
            {
                if (this.streamingHttpClient != null)
                {
                    this.streamingHttpClient.Dispose();
                }
                this.streamingHttpClient = null;
            }
        }

        /// <summary>
        /// Returns the number of bytes received from the open stream, possibly fewer than size;
        /// zero marks the end of the stream.
        /// </summary>
        public int GetStream(byte[] buffer, int size)
        {
            lock (lockObject)
            {
                // sanity check
                if (this.streamingHttpClient == null)
                {
                    throw new InvalidOperationException("Streaming from last.fm hasn't started yet!");
                }
                return this.streamingHttpClient.GetStream(buffer, size);
            }
        }

        /// <summary>
        /// Fetches a whole resource into buffer in one go and returns how many bytes arrived, e.g.
        /// Content-Length 4000 into a 65536-byte buffer returns 4000.
        /// </summary>
        public int GetData(string url, byte[] buffer)
        {
            Uri uri = new Uri(url);
            using (HttpClient httpClient = new HttpClient(uri.Host, uri.Port))
            {
                // send request
                httpClient.HttpReqest(uri.PathAndQuery);
                if (httpClient.StatusCode != 200)
                {
                    throw new InvalidOperationException("Could not get data!");
                }

                // parse header information and retrieve Content-Size
                List<string> header = httpClient.Header;
                int dataSize = 0;
                foreach (string s in header)
                {
                    string[] cl = s.Split(new char[] {':'});
                    if (cl[0] == "Content-Length")
                    {
                        // If Content-Length appears more than once, the last one wins.
                        dataSize = int.Parse(cl[1]);
                    }
                }
                // A missing header leaves dataSize at 0 and throws, as does a body larger than
                // buffer, so the reads below stay inside buffer.
                if ((dataSize <= 0) || (dataSize > buffer.Length))
                {
                    throw new InvalidOperationException("Invalid data size!");
                }

                // get the data
                int offset = 0; 
                // Each read may return fewer bytes than asked, e.g. reads of 1460 and then 2540
                // bring offset to 4000; a zero read ends early, and the shorter count is returned.
                while (offset < dataSize)
                {
                    int read = httpClient.GetStream(buffer, offset, dataSize - offset);
                    if (read == 0)
                    {
                        // end of stream
                        break;
                    }
                    offset += read;
                }
                return offset;
            }
        }

        #region IDisposable Members

        private void Dispose(bool disposing)
        {
            // Disconnect takes the lock itself, so this path needs none; a second Dispose does
            // nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // clean up managed resources
                    Disconnect();
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
