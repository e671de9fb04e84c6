/*
 * Wraps a TcpClient, optionally over TLS, with a background thread that polls the socket every 20
 * ms and raises DataAvailable with raw byte chunks or deserialized objects. Connect resolves the
 * host and connects. When a Username is set, it also runs a line-based login over an SslStream
 * while holding receiveLock, so the read thread cannot take the replies. The read thread, the stop
 * logic and the login share receiveLock and abortEvent. GetStream prefers the TLS stream, so Send
 * and reads go through it. The read thread raises Disconnected itself only when abortEvent was not
 * signalled; otherwise Disconnect reports it.
 */
#define DEBUG

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;

namespace MineRia.Net
{
    public class DisconnectedEventArgs : EventArgs
    {
        public BLTcpClient Client { get; set; }
    }

    public class DataAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// Raw reads set Data to a private copy of the bytes and leave Object null; in object mode
        /// only Object is set.
        /// </summary>
        public byte[] Data { get; set; }
        public Object Object { get; set; }
    }

    public class BLTcpClient : BLClient
    {
        private Thread readThread;
        /// <summary>
        /// Signalled to end ReadDataStream; its WaitOne timeout also serves as the 20 ms pause
        /// between polls, and OnReadCompletion closes and nulls it.
        /// </summary>
        private ManualResetEvent abortEvent;
        /// <summary>
        /// Non-null only after a login exchange in Connect; while set, GetStream returns it instead
        /// of the network stream.
        /// </summary>
        private SslStream sslStream;
        /// <summary>
        /// Guards the read loop body, the login exchange and the abortEvent handoff between
        /// StopReadThread and OnReadCompletion.
        /// </summary>
        private object receiveLock = new object();
        /// <summary>
        /// Reused by every raw read; each event gets its own copy, so handlers may keep the array
        /// they receive.
        /// </summary>
        private byte[] buffer = new byte[2048];
        private int sleepInterval = 20;

        /// <summary>
        /// Constructor that creates a client without connecting to a server-
        /// </summary>
        public BLTcpClient()
        {
            this.ReceiveBinaryDataObjects = false;
        }

        /// <summary>
        /// Constructor that accepts a hostname and port for a server and connects to that server.
        /// </summary>
        /// <param name="hostName">Server IP address or DNS name</param>
        /// <param name="port">Server port</param>
        public BLTcpClient(string hostName, int port) : base(hostName, port)
        {
            this.ReceiveBinaryDataObjects = false;
        }
        
        /// <summary>
        /// Constructor built with existing TcpClient for a BLTcpServer
        /// </summary>
        /// <param name="client"></param>
        public BLTcpClient(TcpClient client)
        {
            // Used for sockets the server accepted: the socket is already connected, so the
            // timeouts are applied and the read thread starts at once instead of waiting for
            // Connect.
            this.Client = client;
            this.Client.SendTimeout = this.SendTimeout;
            this.Client.ReceiveTimeout = this.ReceiveTimeout;
            // Host gets the peer's address without port, or an empty string if the socket has no
            // remote end point.
            this.Host = this.RemoteEndPoint;
            this.ReceiveBinaryDataObjects = false;

            this.StartReadThread();
        }

        #region Thread control
        /// <summary>
        /// Creates the base TcpClient class
        /// </summary>
        private void CreateNewClient()
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.CreateNewClient", "Function called.");
            this.Client = new TcpClient();
            this.Client.SendTimeout = this.SendTimeout;
            this.Client.ReceiveTimeout = this.ReceiveTimeout;
            // Disables Nagle batching so small writes go out immediately.
            this.Client.NoDelay = true;

            // The read thread starts before any connection exists; its loop does nothing while
            // Connected is false and begins reading once Connect succeeds.
            this.StartReadThread();
        }

        public override void Dispose()
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Dispose", "Function called.");
            // Disconnect stops the thread only while connected; the following StopReadThread also
            // covers a client whose connection is already gone. The finalizer runs this same path.
            this.Disconnect();
            this.StopReadThread();
        }
        ~BLTcpClient()
        {
            this.Dispose();
        }

        /// <summary>
        /// Starts the thread used to read data from the connection
        /// </summary>
        private void StartReadThread()
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.StartReadThread", "Function called.");
            // Any earlier read thread is stopped and joined first, so at most one thread reads
            // this client.
            this.StopReadThread();
            this.abortEvent = new ManualResetEvent(false);
            this.readThread = new Thread(this.ReadDataStream);
            this.readThread.IsBackground = true;
            this.readThread.Start();
        }

        private void StopReadThread()
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.StopReadThread", "Function called.");
            var thread = this.readThread;
            if (thread != null)
            {
                // The event is set under receiveLock so OnReadCompletion cannot close it between
                // the null check and Set.
                lock (this.receiveLock)
                {
                    if (this.abortEvent != null)
                        this.abortEvent.Set();
                }
                // When called on the read thread itself, for example from a Disconnected handler
                // that disposes the client, joining would wait on itself forever, so the join and
                // cleanup are left to that thread's finally block.
                if (thread != Thread.CurrentThread)
                {
                    thread.Join();
                    OnReadCompletion();
                }
            }
        }

        private void OnReadCompletion()
        {
            // Runs either after a join or at the end of the read thread itself; the null check
            // lets it run twice without closing the event twice.
            lock (this.receiveLock)
            {
                this.readThread = null;
                if (this.abortEvent != null)
                {
                    this.abortEvent.Close();
                    this.abortEvent = null;
                }
            }
        }
        #endregion

        public event EventHandler<DataAvailableEventArgs> DataAvailable;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        /// <summary>
        /// Chooses how ReadDataStream consumes incoming bytes: false delivers raw chunks, true
        /// deserializes one BinaryFormatter object per event; sender and receiver must agree.
        /// </summary>
        public bool ReceiveBinaryDataObjects { get; set; }

        #region Properties
        public override int SendTimeout {
            get
            {
                return base.SendTimeout;
            }
            set
            {
                // The value is kept in the base class and pushed to the live TcpClient;
                // CreateNewClient copies the stored values into each new one.
                base.SendTimeout = value;
                if (this.Client != null)
                {
                    this.Client.SendTimeout = value;
                }
            }
        }

        public override int ReceiveTimeout
        {
            get
            {
                return base.ReceiveTimeout;
            }
            set
            {
                base.ReceiveTimeout = value;
                if (this.Client != null)
                {
                    this.Client.ReceiveTimeout = value;
                }
            }
        }

        public override bool IsConnected
        {
            get
            {
                // TcpClient.Connected reports the state as of the last socket operation, so a peer
                // that vanished silently still reads as connected until I/O or the read thread's
                // poll notices.
                return this.Client != null && this.Client.Connected;
            }
        }
        #endregion

        public override void Flush()
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Flush", "Function called.");
            if (this.Client != null)
            {
                try
                {
                    // Flushes whichever stream GetStream returns; failures only set LastError.
                    var nStream = GetStream();
                    nStream.Flush();
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                }
            }
        }

        public override void Disconnect(bool notify = true)
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Disconnect", "Function called.");
            try
            {
                // Does nothing when the socket is already gone; a drop found by the read thread is
                // reported from that thread instead.
                if (this.Client != null && this.Client.Connected)
                {
                    ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Disconnect", "Disconnecting from server.");
                    // Stopping sets abortEvent first, which keeps the read thread's finally block
                    // from raising Disconnected as well.
                    StopReadThread();
                    // notify false lets a caller, such as the server during Stop, drop a client
                    // without any event.
                    if (notify && Disconnected != null)
                    {
                        ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Disconnect", "Notifying client!");
                        Disconnected(this, new DisconnectedEventArgs { Client = this });
                    }
                }
            }
            catch (Exception e)
            {
				LastError = e.Message;
				ErrorLog.Log("BLTcpClient.Disconnect", e);
            }
        }

        public static string ResolveHost(string hostName)
        {
            // Returns the first IPv4 address as text, or the name unchanged when the lookup has no
            // IPv4 entry; Dns.GetHostEntry throws for a name it cannot resolve.
            string realHost = hostName;

            IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
            if (hostEntry != null)
            {
                IPAddress ip = hostEntry.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                if (ip != null)
                {
                    realHost = ip.ToString();
                }
            }
            return realHost;
        }

        public override bool Connect(string hostName, int port)
        {
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.Connect", "Function called.");
            this.LastError = "";
            var previous = this.Client; // its read thread closes a dropped client; wait for that
            // Once that thread has finished, Client is null, so the next check builds a new
            // TcpClient and a new read thread.
            if (previous != null && previous.Client?.Connected != true)
                StopReadThread();
            if (this.Client == null)
                CreateNewClient();

            if (this.Client != null)
            {
                try
                {
                    ResolveHost(hostName); // an unknown host throws here
                    IPAddress ipAddress;
                    // A literal address is used directly; otherwise the first IPv4 address from
                    // DNS is taken and IPv6 entries are skipped.
                    if (!IPAddress.TryParse(hostName, out ipAddress))
                    {
                        IPAddress[] addresses = Dns.GetHostAddresses(hostName);
                        if (addresses != null)
                        {
                            foreach (var addr in addresses)
                            {
                                if (addr.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ipAddress = addr;
                                    break;
                                }
                            }
                        }
                    }
                    // If DNS gave only IPv6 addresses, ipAddress stays null, no connect is tried,
                    // Connected stays false and the method returns false.
                    if (ipAddress != null)
                    {
                        IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);
		                this.Client.Connect(remoteEP);
                    }

                    if (this.Client.Connected)
                    {
                        // Without a Username the plain socket is used, and any SslStream from an
                        // earlier login is disposed so GetStream falls back to the network stream.
                        if (String.IsNullOrEmpty(Username))
                        {
                            if (sslStream != null)
                            {
                                sslStream.Dispose();
                                sslStream = null;
                            }
                        }
                        else
                        {
                            // The read thread waits on receiveLock until the login exchange is done.
                            lock (this.receiveLock)
                            {
                                // The TLS handshake validates the server certificate against
                                // hostName, so the name passed in must match the certificate.
                                sslStream = new SslStream(this.Client.GetStream());
                                sslStream.AuthenticateAsClient(hostName);
                                // Each reply is read with one Read into this local buffer and
                                // written only to debug output; the replies are not inspected.
                                byte[] buffer = new byte[2048];
                                // Read Welcome
                                var n = sslStream.Read(buffer, 0, buffer.Length);
                                Debug.WriteLine(System.Text.Encoding.ASCII.GetString(buffer, 0, n));
                                // User
                                sslStream.Write(System.Text.Encoding.ASCII.GetBytes(String.Format("USER {0}\r\n", Username)));
                                // Read User Response
                                n = sslStream.Read(buffer, 0, buffer.Length);
                                Debug.WriteLine(System.Text.Encoding.ASCII.GetString(buffer, 0, n));
                                // Password
                                sslStream.Write(System.Text.Encoding.ASCII.GetBytes(String.Format("PASS {0}\r\n", Password)));
                                // Read Password Response
                                n = sslStream.Read(buffer, 0, buffer.Length);
                                Debug.WriteLine(System.Text.Encoding.ASCII.GetString(buffer, 0, n));
                            }
                        }

                        // Host and Port are recorded only on success, so after a failed Connect
                        // they keep their earlier values.
                        this.Host = hostName;
                        this.Port = port;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // Any failure in resolving, connecting, the TLS handshake or the login I/O
                    // returns false with the message in LastError.
                    this.LastError = "Connect failed - " + e.Message;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// The user name for SSL connections
        /// </summary>
        public String Username { get; set; }
        /// <summary>
        /// The password for SSL connections
        /// </summary>
        public String Password { get; set; }

        /// <summary>
        /// Send data to the server.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override bool Send(byte[] data)
        {
            try
            {
                this.LastError = "";
                // Returns false without writing when not connected; Stream.Write either writes
                // every byte or throws, and a throw ends up in LastError.
                if (this.IsConnected)
                {
                    this.GetStream().Write(data, 0, data.Length);
                    return true;
                }
            }
            catch (Exception e)
            {
                this.LastError = "Send failed - " + e.Message;
            }
            return false;
        }

        public bool Send(String data, Encoding encoding)
        {
            // Encodes with the caller's encoding and sends the bytes without framing, so the
            // receiver sees them as raw chunks.
            return Send(encoding.GetBytes(data));
        }

        public bool SerializeToStream(Object data)
        {
            try
            {
                this.LastError = "";
                if (this.IsConnected)
                {
                    // Writes one BinaryFormatter object into the stream; the peer can only read it
                    // as an object when its ReceiveBinaryDataObjects is true.
                    BinaryFormatter formatter = new BinaryFormatter();
                    if (formatter != null)
                    {
                        formatter.Serialize(GetStream(), data);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                this.LastError = "Send failed - " + e.Message;
            }
            return false;
        }

        public string RemoteEndPoint
        {
            get {
                if (this.Client != null && this.Client.Client != null)
                {
                    IPEndPoint endPoint = (IPEndPoint)this.Client.Client.RemoteEndPoint;
                    if (endPoint != null)
                    {
                        return endPoint.Address.ToString();
                    }
                }
                return String.Empty;
            }
        }

        private void ReadDataStream()
        {
            // Body of the read thread: each pass holds receiveLock, so it never overlaps the login
            // exchange in Connect or the abort handoff in StopReadThread.
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.ReadDataStream", "Function called.");
            try
            {
                do
                {
                    lock (this.receiveLock)
                    {
                        var tcpClient = this.Client;
                        // Poll in read mode returns true either when data is waiting or when the
                        // peer has closed; with nothing Available it means the connection ended,
                        // so the loop stops and the finally block reports it.
                        if (tcpClient != null && tcpClient.Connected && tcpClient.Client.Poll(1, SelectMode.SelectRead) && tcpClient.Client.Available == 0)
                        {
                            break;
                        }

                        // A socket that is not connected yet, as right after CreateNewClient,
                        // falls through, and the thread just waits for the next pass.
                        if (tcpClient != null && tcpClient.Connected && tcpClient.Client.Available > 0)
                        {
                            var nStream = this.GetStream();
                            // With no DataAvailable handler the bytes stay unread in the socket
                            // until one subscribes.
                            if (DataAvailable != null)
                            {
                                if (ReceiveBinaryDataObjects)
                                {
                                    BinaryFormatter formatter = new BinaryFormatter();
                                    if (formatter != null)
                                    {
                                        // Deserialize reads exactly one object, waiting for the
                                        // rest of it if only part has arrived.
                                        var result = formatter.Deserialize(nStream);
                                        if (result != null)
                                        {
                                            this.DataAvailable(this, new DataAvailableEventArgs { Object = result });
                                        }
                                    }
                                }
                                else
                                {
                                    // Reads at most 2048 bytes, so a larger message arrives over
                                    // several events, and two sends may arrive in one, since TCP
                                    // keeps no message boundaries.
                                    int n = nStream.Read(buffer, 0, buffer.Length);
                                    if (n > 0)
                                    {
                                        var data = new byte[n];
                                        Array.Copy(buffer, data, n);
                                        this.DataAvailable(this, new DataAvailableEventArgs { Data = data });
                                    }
                                }
                            }
                        }
                    }
                }
                while (!this.abortEvent.WaitOne(this.sleepInterval));
            }
            catch (Exception e)
			{
				ErrorLog.Log("BLTcpClient.ReadDataStream", e);
            }
            finally
            {
                // Disconnected is raised only when the loop ended by itself, through a remote
                // close or an exception; a stop through abortEvent raises nothing here.
                if (!this.abortEvent.WaitOne(0) && this.Disconnected != null)
                    this.Disconnected(this, new DisconnectedEventArgs { Client = this });

                // The socket is closed and Client set to null here, so IsConnected turns false and
                // the next Connect builds a fresh TcpClient.
                if (this.Client != null)
                {
                    try
                    {
                        // Errors from closing the stream are ignored so that the TcpClient itself
                        // still gets closed.
                        var nStream = this.Client.GetStream();
                        if (nStream != null)
                            nStream.Close();
                    }
                    catch
                    {
                    }
                    this.Client.Close();
                    this.Client = null;
                    this.OnReadCompletion();
                }
            }
            ErrorLog.Log(ErrorLogType.eDebug, "BLTcpClient.ReadDataStream", "Function complete.");
        }


        #region Socket Methods
        /// <summary>
        /// Replaced whenever a new socket is made, and set to null by the read thread when the
        /// connection ends.
        /// </summary>
        public TcpClient Client { get; private set; }

        public Stream GetStream()
        { 
            // Returns the TLS stream after a login, the raw network stream otherwise, and null
            // when there is no socket.
            if (this.sslStream != null)
                return this.sslStream;
            else if (this.Client != null)
                return Client.GetStream();
            return null;
        }
        #endregion
    }
}
