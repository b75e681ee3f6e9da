/*
 * Wraps one TCP socket to a named host, with a timeout on every operation. Connect uses the first
 * resolved address that accepts within 30 s, and sends and receives are capped at 20 s by waiting
 * on Begin calls. ReadLine reads one byte at a time into a 256-byte buffer on a helper thread,
 * drops CR, stops at LF and decodes UTF-8. Read and Send pass straight to the socket. Every public
 * operation except Dispose takes one lock, so calls from different threads do not interleave.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LastFM.Core
{
    internal class SocketConnection : IDisposable
    {
        // constants
        private const int connectTimeout = 30000;
        private const int sendTimeout = 20000;
        private const int receiveTimeout = 20000;

        // attributes
        private Socket s;
        private string server;
        private int port;
        private int lineBufferLoad;
        /// <summary>
        /// Holds one line; a line longer than 256 bytes comes back from successive ReadLine calls
        /// in 256-byte pieces.
        /// </summary>
        private byte[] lineBuffer = new byte[256];
        private bool disposed;

        private object lockObject = new object();

        public SocketConnection(string server, int port)
        {
            this.server = server;
            this.port = port;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // Dispose closes the socket but, unlike Close, leaves s set.
            if (!disposed && this.s != null)
            {
                s.Close();
            }
            disposed = true;
        }

        #endregion

        #region public API

        public void Connect()
        {
            lock (lockObject)
            {
                // sanity check
                if (s != null)
                {
                    throw new InvalidOperationException("Socket is already connected!");
                }
                // get host by name
                IPHostEntry hostEntry = Dns.GetHostEntry(server);
                Exception connectException = null;
                // Finds a valid host name
                foreach (IPAddress addr in hostEntry.AddressList)
                {
                    IPEndPoint ipe = new IPEndPoint(addr, port);
                    Socket socket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        SafeConnect(socket, ipe);
                    }
                    catch (Exception e)
                    {
                        connectException = e;
                    }

                    if (socket.Connected)
                    {
                        s = socket;
                        break;
                    }
                    socket.Close();
                }
                // no address took the connection: report why the last one failed
                if (s == null && connectException != null)
                {
                    throw connectException;
                }
            }
        }

        public void Close()
        {
            lock (lockObject)
            {
                // sanity check
                if (s != null)
                {
                    s.Close();
                }
                s = null;
            }
        }

        // May throw SocketException
        public string ReadLine()
        {
            lock (lockObject)
            {
                // sanity check
                if ((s == null) || !s.Connected)
                {
                    throw new InvalidOperationException("Socket is not connected!");
                }

                Exception readLineException = null;
                // The read runs on its own thread so a stalled Receive can be cut off by
                // receiveTimeout; that thread and the caller share lineBuffer, lineBufferLoad and
                // readLineException.
                Thread readLineThread = new Thread(delegate()
                {
                    try
                    {
                        int lineBufferSize = lineBuffer.Length;
                        lineBufferLoad = 0;
                        while (lineBufferLoad < lineBufferSize)
                        {
                            // One byte per Receive, so nothing past the LF is consumed and the
                            // body stays in the socket for the next ReadLine or Read.
                            int received = s.Receive(lineBuffer, lineBufferLoad, 1, SocketFlags.None);

                            // no received data (end of stream) or received LF
                            if (received == 0 || lineBuffer[lineBufferLoad] == 10) 
                            {
                                break;
                            }
                            // we received CR - just skip it
                            if (lineBuffer[lineBufferLoad] != 13)
                            {
                                lineBufferLoad++;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        readLineException = e;
                    }
                });

                readLineThread.Start();
                // A false Join after 20 s means the line is still incomplete; the thread is
                // aborted and the caller gets a TimeoutException.
                if (!readLineThread.Join(receiveTimeout))
                {
                    readLineThread.Abort();
                    throw new TimeoutException("Network readline timeout!");
                }

                if (readLineException != null)
                {
                    // An exception from Receive is rethrown on the caller's thread.
                    throw readLineException;
                }

                // End of stream before any byte gives an empty string, the same as a blank line.
                return Encoding.UTF8.GetString(lineBuffer, 0, lineBufferLoad);
            }
        }

        // Returns number of bytes read (data size)
        public int Read(byte[] buffer, int size)
        {
            lock (lockObject)
            {
                // Uses s directly, so a successful Connect must come first.
                return SafeReceive(s, buffer, 0, size);
            }
        }
        
        // Returns number of bytes read (data size)
        public int Read(byte[] buffer, int offset, int size)
        {
            lock (lockObject)
            {
                return SafeReceive(s, buffer, offset, size);
            }
        }

        // May throw SocketException
        public void Send(string data)
        {
            lock (lockObject)
            {
                byte[] b = Encoding.UTF8.GetBytes(data);
                SafeSend(s, b, 0, b.Length);
            }
        }

        // May throw SocketException
        public void Send(byte[] data)
        {
            lock (lockObject)
            {
                SafeSend(s, data, 0, data.Length);
            }
        }
        #endregion

        private void SafeConnect(Socket s, IPEndPoint ipe)
        {
            IAsyncResult iar = s.BeginConnect(ipe, null, null);
            // A false return means the attempt has not finished within 30 s; Connect catches the
            // TimeoutException, sees the socket unconnected and closes it.
            bool success = iar.AsyncWaitHandle.WaitOne(connectTimeout, false);
            if (!success)
            {
                throw new TimeoutException("Network connect timeout!");
            }
            s.EndConnect(iar);
        }

        private int SafeSend(Socket s, byte[] buffer, int offset, int size)
        {
            IAsyncResult iar = s.BeginSend(buffer, offset, size, SocketFlags.None, null, null);
            bool success = iar.AsyncWaitHandle.WaitOne(sendTimeout, false);
            if (!success)
            {
                throw new TimeoutException("Network send timeout!");
            }
            // EndSend returns the number of bytes sent and rethrows any socket error from the
            // operation.
            return s.EndSend(iar);
        }

        private int SafeReceive(Socket s, byte[] buffer, int offset, int size)
        {
            IAsyncResult iar = s.BeginReceive(buffer, offset, size, SocketFlags.None, null, null);
            bool success = iar.AsyncWaitHandle.WaitOne(receiveTimeout, false);
            if (!success)
            {
                throw new TimeoutException("Network receive timeout!");
            }
            // A result of zero means the peer closed the connection.
            return s.EndReceive(iar);
        }
    }
}
