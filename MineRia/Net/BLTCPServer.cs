/*
 * Accepts TCP connections on a background thread, wraps each accepted socket in a BLTcpClient and
 * relays its DataAvailable and Disconnected events as the server's own. The connections list holds
 * the live clients. It is locked for every change and copied before sends, so disconnect handlers
 * running on client threads can remove entries during a broadcast. Start launches Listen and waits
 * for it to report that the listener is up. Stop drops all clients without events, signals
 * abortEvent and joins the thread. Sends go straight to each client's TcpClient stream, optionally
 * framed with Header and an 8-byte length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace MineRia.Net
{
    public class ConnectedEventArgs : EventArgs
    {
        public BLTcpClient Client { get; set; }
    }
    
    public class BLTcpServer : IDisposable
    {
        private Thread mthrServer;
        /// <summary>
        /// Created by Start and cleared by CleanupThread; set and closed only under the
        /// hListenStarted lock, which doubles as its guard.
        /// </summary>
        private EventWaitHandle abortEvent;

        public event EventHandler<ConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<DataAvailableEventArgs> DataAvailable;
        
        /// <summary>
        /// True if the server has been started
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Read-only property that returns the port number that is currently in use.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Set to true if you will be sending raw data to your recipients other than as
        /// BLTcpClients.  If you are using the BLTcpClient on the receipient end, you should
        /// leave as false.
        /// </summary>
        public bool SendRawData { get; set; }

        /// <summary>
        /// When this flag is set, received objects from the tcp client are expected to
        /// be serialized Object/BinaryFormatter objects.  Setting this flag here
        /// will set all new tcp clients accordingly.
        /// </summary>
        public bool ReceiveBinaryDataObjects { get; set; }

        /// <summary>
        /// Get/set the data that will be prepended before each send command. Useful when
        /// using the client that is getting data to receive multiple writes in a stream.
        /// </summary>
        public Byte[] Header { get; set; }

        /// <summary>
        /// Live clients in accept order; an entry is removed when its client disconnects or when
        /// Stop runs.
        /// </summary>
        private List<BLTcpClient> connections = new List<BLTcpClient>();
        
        /// <summary>
        /// Set by Listen once the listener has started, or when starting fails, so Start stops
        /// waiting either way.
        /// </summary>
        ManualResetEvent hListenStarted = new ManualResetEvent(false);

        /// <summary>
        /// Constructor, sets up a TCP server to listen on a specific port number.
        /// Parameter is optional and can be set here or when Start() is called.
        /// </summary>
        /// <param name="port"></param>
        public BLTcpServer(int port = 0)
        {
            this.Port = port;
            // Header is written only when SendRawData is false, so with the default of true set
            // here it is unused until a caller changes that.
            this.Header = Encoding.UTF8.GetBytes("<SelveTra>");
            this.SendRawData = true;
            this.ReceiveBinaryDataObjects = false;
        }

        ~BLTcpServer()
        {
            Dispose();
        }
        
        public void Dispose()
        {
            this.Stop();
        }
        
        /// <summary>
        /// Starts the server listening on the current port (if port is not supplied here)
        /// or on a new port (if port is supplied here).
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool Start(int? port = null)
        {
            // Any running server is stopped first, so calling Start again restarts the listener
            // and drops all clients.
            Stop();
            if (port != null)
            {
                this.Port = (int)port;
            }
            if (this.mthrServer == null)
            {
                this.hListenStarted.Reset();
                this.abortEvent = new ManualResetEvent(false);
                this.mthrServer = new Thread(Listen);
                this.mthrServer.IsBackground = true;
                this.mthrServer.Start();
                // Waits up to 5 seconds for Listen; on a bind failure Listen still sets the handle
                // but IsRunning stays false, so the return value is false.
                if (!this.hListenStarted.WaitOne(5000))
                {
                    ErrorLog.Log(ErrorLogType.eError, "Could not start listening thread!");
                    return false;
                }
                return IsRunning;
            }
            return true;
        }

        /// <summary>
        /// Stops the server from listening on its current port.
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            List<BLTcpClient> clients;
            // Clients are taken out under the lock but disconnected outside it: a client's read
            // thread may be inside the handler from ConnectClient waiting for this lock, and
            // Disconnect joins that thread.
            lock (this.connections)
            {
                clients = this.connections.ToList();
                this.connections.Clear();
            }
            clients.ForEach(x =>
            {
                // Disconnect(false) suppresses the client's event, and the entry is already gone
                // from the list, so the server raises no Disconnected for clients dropped by Stop.
                if (x.IsConnected)
                    x.Disconnect(false);
            });

            var thread = this.mthrServer;
            // Returns false when no listen thread exists, but the clients above are dropped either
            // way.
            if (thread == null)
                return false;

            // abortEvent is set under the lock so CleanupThread, run by Listen's finally, cannot
            // close it between the check and Set.
            lock (this.hListenStarted)
            {
                if (this.abortEvent != null)
                    this.abortEvent.Set();
            }
            thread.Join();
            // Listen's finally has already run CleanupThread by the time Join returns; this second
            // call finds the fields cleared.
            this.CleanupThread();
            return true;
        }

        private void CleanupThread()
        {
            lock (this.hListenStarted)
            {
                this.mthrServer = null;
                if (this.abortEvent != null)
                {
                    this.abortEvent.Close();
                    this.abortEvent = null;
                }
            }
        }

        #region Sending Data
        private List<BLTcpClient> Snapshot()
        {
            // Copies under the lock so sends run without holding it and are not disturbed by
            // clients removed meanwhile.
            lock (this.connections)
                return this.connections.ToList();
        }

        /// <summary>
        /// Sends data to all connected clients.  This method uses the UTF8 text encoding
        /// to convert the data string to byte array as well as to prefix it with the
        /// identifier string specified in the Header property.
        /// </summary>
        /// <param name="data">String to send.</param>
        /// <returns>True if successful for all.</returns>
        public bool SendAll(String data, Encoding encoding)
        {
            bool result = true;
            foreach (var c in Snapshot())
            {
                // The non-short-circuit & sends to every client even after one fails; the result
                // is true only if all succeed, and true for an empty list.
                result = Send(c, data, encoding) & result;
            }
            return result;
        }

        /// <summary>
        /// Sends data to all connected clients.  This method uses the UTF8 text encoding
        /// to convert the data string to byte array as well as to prefix it with the
        /// identifier string specified in the Header property.
        /// </summary>
        /// <param name="data">Binary data to send as byte[]</param>
        /// <param name="offset">The offset into the byte[] that the data should start</param>
        /// <param name="length">The number of bytes to send, or -1 to send all</param>
        /// <returns>True if successful for all.</returns>
        public bool SendAll(Byte[] data, int offset = 0, int length = -1)
        {
            bool result = true;
            foreach (var c in Snapshot())
            {
                // For example, three clients where the second fails give true & false & true =
                // false, and the third is still sent to.
                result = Send(c, data, offset, length) & result;
            }
            return result;
        }

        /// <summary>
        /// Sends serialized data to all connected clients.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendAll(Object data)
        {
            bool result = true;
            foreach (BLTcpClient c in Snapshot())
            {
                result = Send(c, data) & result;
            }
            return result;
        }

        /// <summary>
        /// Sends data to a specific client.  This method uses the UTF8 text encoding
        /// to convert the data string to byte array as well as to prefix it with the
        /// identifier string specified in the Header property.
        /// </summary>
        /// <param name="tcpClient">BLTcpClient object returned when the connection was received.</param>
        /// <param name="data">Data to send as a string.</param>
        /// <param name="encoding">The Encoding object to use for conversion</param>
        /// <returns>True if successful.</returns>
        public bool Send(BLTcpClient tcpClient, String data, Encoding encoding)
        {
            if (tcpClient != null)
                return Send(tcpClient.Client, data, encoding);
            return false;
        }

        /// <summary>
        /// Sends data to a specific client.  This method uses the UTF8 text encoding
        /// to convert the data string to byte array as well as to prefix it with the
        /// identifier string specified in the Header property.
        /// </summary>
        /// <param name="tcpClient">TcpClient object returned when the connection was received.</param>
        /// <param name="data">Data to send as a string.</param>
        /// <param name="encoding">The Encoding object to use for conversion</param>
        /// <returns>True if successful.</returns>
        public bool Send(TcpClient tcpClient, String data, Encoding encoding)
        {
            // The whole encoded string is sent (offset 0, length -1), framed by the same
            // SendRawData rule as byte data.
            return Send(tcpClient, encoding.GetBytes(data), 0, -1);
        }

        /// <summary>
        /// Sends data to a specific client.  
        /// </summary>
        /// <param name="tcpClient">BLTcpClient object returned when the connection was received.</param>
        /// <param name="data">Binary data to send as byte[]</param>
        /// <param name="offset">Offset to start the data segment</param>
        /// <param name="length">Number of bytes to send, or -1 for all</param>
        /// <returns>True if successful.</returns>
        public bool Send(BLTcpClient tcpClient, Byte[] data, int offset = 0, int length = -1)
        {
            if (tcpClient != null)
                return Send(tcpClient.Client, data, offset, length);
            return false;
        }

        /// <summary>
        /// Sends serialized data to a specific client.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Send(BLTcpClient tcpClient, Object data)
        {
            if (tcpClient != null)
                return Send(tcpClient.Client, data);
            return false;
        }

        /// <summary>
        /// Sends data to a specific client.
        /// </summary>
        /// <param name="tcpClient">TcpClient object returned when the connection was received.</param>
        /// <param name="data">Binary data to send as byte[]</param>
        /// <param name="offset">Offset to start the data segment</param>
        /// <param name="length">Number of bytes to send, or -1 for all</param>
        /// <returns>True if successful.</returns>
        public bool Send(TcpClient tcpClient, Byte[] data, int offset = 0, int length = -1)
        {
            bool result = false;
            // Returns false without writing when the socket is null or reports that it is not
            // connected.
            if (tcpClient != null && tcpClient.Connected)
            {
                try
                {
                    NetworkStream nStream = tcpClient.GetStream();
                    // A length of -1 sends everything after offset: 100 bytes with offset 20 give
                    // count 80, bytes 20 to 99.
                    int count = length < 0 ? data.Length - offset : length;
                    if (nStream != null && nStream.CanWrite)
                    {
                        // With SendRawData false, each message is framed as the Header bytes, then
                        // count as an 8-byte Int64 in machine byte order, then the data; the
                        // default 10-byte Header with 80 data bytes puts 98 bytes on the wire.
                        if (!this.SendRawData)
                        {
                            if (Header != null && Header.Length != 0)
                            {
                                nStream.Write(Header, 0, Header.Length);
                            }
                            nStream.Write(BitConverter.GetBytes((Int64)count), 0, 8);
                        }
                        // Stream.Write sends all count bytes or throws; exceptions are logged and
                        // the method returns false.
                        nStream.Write(data, offset, count);
                        result = true;
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.Log("BLTcpServer.Send", e);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends serialized data to a specific client.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Send(TcpClient tcpClient, Object data)
        {
            bool result = false;
            if (tcpClient != null && tcpClient.Connected)
            {
                try
                {
                    NetworkStream nStream = tcpClient.GetStream();
                    if (nStream != null && nStream.CanWrite)
                    {
                        // No header or length prefix is added; the BinaryFormatter stream carries
                        // its own structure, so the reader deserializes directly.
                        BinaryFormatter formatter = new BinaryFormatter();
                        if (formatter != null)
                        {
                            formatter.Serialize(nStream, data);
                            result = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.Log("BLTcpServer.Send", e);
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Object that listens for TcpClients that want to connect
        /// </summary>
        private void Listen()
        {
            TcpListener listener = null;
            try
            {
                // Binds on all local interfaces at Port; with port 0 the system picks a free port.
                listener = new TcpListener(IPAddress.Any, Port);
                listener.Server.NoDelay = true; // disable Nagle's Algorithm to improve performance.
                listener.Start();
                this.IsRunning = true;
                this.hListenStarted.Set();
                while (true)
                {
                    // The 20 ms wait serves both as the abort check and as the polling delay.
                    if (this.abortEvent.WaitOne(20))
                    {
                        break;
                    }

                    // Pending is checked first so AcceptTcpClient does not block, which keeps the
                    // loop able to see abortEvent.
                    if (listener.Pending())
                    {   // new client connection!
                        TcpClient tcpClient = listener.AcceptTcpClient();
                        // set up new BLTcpClient object and invoke the connection event
                        this.ConnectClient(tcpClient);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.Log("BLTcpServer.Listen", e);
                // Releases Start even when the listener failed to start; IsRunning is still false
                // then.
                this.hListenStarted.Set();
            }
            finally
            {
                // Runs on every exit path, so after a stop or a failure the listener is closed and
                // the thread fields are cleared.
                this.IsRunning = false;
                if (listener != null)
                    listener.Stop();
                this.CleanupThread();
            }
        }

        private BLTcpClient ConnectClient(TcpClient client)
        {
            BLTcpClient c = null;
            if (null != client)
            {
                // The client's read thread starts inside this constructor, before the handlers
                // below are attached.
                c = new BLTcpClient(client);
                c.ReceiveBinaryDataObjects = this.ReceiveBinaryDataObjects;
                c.DataAvailable += HandleClientData;
                c.Disconnected += delegate(object s, DisconnectedEventArgs e)
                {
                    ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Disconnected event called!");
                    BLTcpClient r;
                    lock (connections)
                    {
                        // Matches on the underlying TcpClient, which the client's read thread
                        // still holds when it raises Disconnected. Because removal happens under
                        // the lock, only the first caller finds the entry, so the server event and
                        // Dispose happen once per client.
                        r = connections.FirstOrDefault(x => x.Client == c.Client);
                        if (r != null)
                            connections.Remove(r);
                    }
                    if (r != null)
                    {
                        if (Disconnected != null)
                            Disconnected(this, new DisconnectedEventArgs { Client = c });
                        // Dispose runs on the client's own read thread here, which is why
                        // StopReadThread skips the join in that case.
                        r.Dispose();
                    }
                };
                lock (connections)
                    connections.Add(c);

                // Connected is raised after the client is listed, so a handler can already reach
                // it through SendAll.
                if (Connected != null)
                {
                    Connected(this, new ConnectedEventArgs { Client = c });
                }
            }
            return c;
        }

        private void HandleClientData(object sender, DataAvailableEventArgs e)
        {
            if (this.DataAvailable != null)
            {
                // Forwards the originating BLTcpClient as sender, so server handlers can tell
                // clients apart.
                this.DataAvailable(sender, e);
            }
        }
    }
}
