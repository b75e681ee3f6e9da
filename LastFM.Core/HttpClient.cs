/*
 * Performs one HTTP/1.0 GET over a SocketConnection and exposes the parsed status line, the raw
 * header lines and the body. A caller first calls HttpReqest, which connects, sends the request
 * and reads the status line and headers. The caller then reads the body either as text lines with
 * GetResponse or as raw bytes with GetStream, and finally disposes the object to close the socket.
 * Every member that touches the connection or the parsed status shares one lock. Only Dispose
 * clears the socket, so each instance serves a single request.
 */
using System;
using System.Collections.Generic;

namespace LastFM.Core
{
    public class HttpClient : IDisposable
    {
        private int port;
        private string host = string.Empty;
        private SocketConnection socket;
        private string statusLine;
        private int statusCode;
        private string statusMessage;
        /// <summary>
        /// Header lines without their line endings; null from the start of a request until its
        /// status line has been read.
        /// </summary>
        private List<string> header;
        
        private bool disposed;
        
        private object lockObject = new object();

        public HttpClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public void HttpReqest(string request)
        {
            lock (lockObject)
            {
                // sanity check
                if (socket != null)
                {
                    throw new InvalidOperationException("Http request failed - already requesting!");
                }
                header = null;
                // connect
                socket = new SocketConnection(host, port);
                socket.Connect();
                // send request
                socket.Send(string.Format("GET {0} HTTP/1.0\r\nHost: {1}\r\n\r\n", request, host));
                statusLine = socket.ReadLine();
                ParseStatusLine(statusLine);
                // receive header
                header = new List<string>();
                // At most 100 header lines are read; any further header lines are left in the
                // socket and come back as body lines.
                for (int i = 0; i < 100; i++)
                {
                    string line = socket.ReadLine();
                    // line length is 0 if request is finished
                    if (line.Length == 0)
                    {
                        break;
                    }
                    header.Add(line);
                }
            }
        }

        public int StatusCode
        {
            get
            {
                lock (lockObject)
                {
                    return statusCode;
                }
            }
        }

        public string StatusMessage
        {
            get
            {
                lock (lockObject)
                {
                    return statusMessage;
                }
            }
        }

        public List<string> Header
        {
            get
            {
                lock (lockObject)
                {
                    return header;
                }
            }
        }

        public List<string> GetResponse()
        {
            lock (lockObject)
            {
                // sanity check
                if (socket == null)
                {
                    throw new InvalidOperationException("Http request - getting response without request!");
                }
                List<string> response = new List<string>();
                // read data from server
                while (true)
                {
                    // Reading stops at the first empty line, which is also what ReadLine returns
                    // at end of stream, so lines after a blank line are not read.
                    string line = socket.ReadLine();
                    // line length is 0 if request is finished
                    if (line.Length == 0)
                    {
                        break;
                    }
                    // add it to response list
                    response.Add(line);
                }
                return response;
            }
        }

        /// <summary>
        /// Returns the number of raw body bytes received, which may be fewer than size; zero means
        /// the server closed the connection.
        /// </summary>
        public int GetStream(byte[] buffer, int size)
        {
            lock (lockObject)
            {
                return socket.Read(buffer, size);
            }
        }

        public int GetStream(byte[] buffer, int offset, int size)
        {
            lock (lockObject)
            {
                return socket.Read(buffer, offset, size);
            }
        }

        /// <summary>
        /// Turns key=value lines into a dictionary: the first occurrence of a key wins, and lines
        /// without '=' are skipped.
        /// </summary>
        public Dictionary<string, string> ParseResponse(List<string> responseList)
        {
            char[] splitter = ("=").ToCharArray();
            Dictionary<string, string> parsedData = new Dictionary<string, string>();
            foreach (string responseLine in responseList)
            {
                string[] d = responseLine.Split(splitter);
                if ((d.Length >= 2) && (!parsedData.ContainsKey(d[0])))
                {
                    if (d.Length > 2)
                    {
                        // Rejoins every piece after the key, e.g. "url=a=b" splits into
                        // ["url","a","b"] and yields the value "a=b".
                        d[1] = string.Join("=", d, 1, d.Length - 1);
                    }
                    parsedData.Add(d[0], d[1]);
                }
            }
            return parsedData;
        }

        private void ParseStatusLine(string statusLine)
        {
            try
            {
                int firstSpace = statusLine.IndexOf(' ');
                int secondSpace = statusLine.IndexOf(' ', firstSpace + 1);
                // For "HTTP/1.0 200 OK", firstSpace is 8 and secondSpace is 12, so code is " 200",
                // which int.Parse accepts despite the leading space, and the message is "OK".
                string code = statusLine.Substring(firstSpace, secondSpace - firstSpace);
                statusCode = int.Parse(code);
                statusMessage = statusLine.Substring(secondSpace + 1);
            }
            catch
            {
                // Any malformed line lands here, e.g. "HTTP/1.0 200" has no second space, so the
                // Substring length is negative and throws, and StatusCode becomes 0.
                statusCode = 0;
                statusMessage = string.Empty;
            }
        }

        #region IDisposable Members

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // clean up managed resources
                    if (socket != null)
                    {
                        socket.Close();
                        socket.Dispose();
                        socket = null;
                    }
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            lock (lockObject)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
