/*
 * Provides a UDP counterpart to the TCP client. UDPClientImpl extends UdpClient to expose its
 * socket, clamp timeouts and add a send-then-receive call. BLUdpClient wraps one instance behind
 * the BLClient interface. Connect resolves the host, builds the endpoint and sets it as the
 * default remote, after which Send writes datagrams to it. There is no read thread or event, and
 * Disconnect and Dispose close the socket and null the field, so the next Connect creates a new
 * one.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MineRia.Net
{
    /// <summary>
    /// An UdpClient that expose the underlying Socket
    /// </summary>
    internal class UDPClientImpl:UdpClient
    {
        public UDPClientImpl()
            : base()
        {
        }
        public UDPClientImpl(Int32 nPort)
            : base(nPort)
        {
        }
        public UDPClientImpl(String strHostname, Int32 nPort)
            : base(strHostname, nPort)
        {
        }
        public UDPClientImpl(IPEndPoint localEP)
            : base(localEP)
        {
        }

        /// <summary>
        /// Sends a datagram and receives the response.
        /// </summary>
        /// <param name="dgram">data to send; must not be null</param>
        /// <param name="destEP">server end point to send to; must not be null</param>
        /// <param name="remoteEP">an IPEndPoint that represents the host and port
        /// of the remote host that sent the response.</param>
        /// <returns>the data received from the host</returns>
        public Byte[] SendReceive(Byte[] dgram, IPEndPoint destEP, ref IPEndPoint remoteEP)
        {
            // Returns null without sending when either argument is null; otherwise Receive blocks
            // until a datagram arrives from any sender, or throws once ReceiveTimeout expires, and
            // remoteEP is set to that sender.
            if ((dgram == null) || (destEP == null)) return null;
            // Send datagram
            Send(dgram, dgram.Length, destEP);
            // Receive datagram
            return Receive(ref remoteEP);
        }

        public Boolean ReuseAddress
        {
            get
            {
                // The option comes back as an int, nonzero meaning enabled, and is set as 1 or 0.
                return Convert.ToBoolean(Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress));
            }
            set
            {
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress,
                    Convert.ToInt32(value));
            }
        }

        public Int32 ReceiveTimeout
        {
            get
            {
                return (Int32)Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
            }
            set
            {
                // Negative values are clamped to 0, which the socket treats as no timeout, so -5
                // becomes an unbounded wait.
                if (value < 0)
                    value = 0;
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, value);
            }
        }

        public Int32 SendTimeout
        {
            get
            {
                return (Int32)Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
            }
            set
            {
                if (value < 0)
                    value = 0;
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, value);
            }
        }

        /// <summary>
        /// Gives access to UdpClient's protected Client socket; setting null throws.
        /// </summary>
        public Socket Socket
        {
            get
            {
                return Client;
            }
            set
            {
                if (value == null)
                    throw new System.ArgumentNullException("Socket", "Socket is null.");
                Client = value;
            }
        }

        public Boolean Connected
        {
            get
            {
                // True once UdpClient.Connect has set a default remote, even though UDP exchanges
                // no handshake.
                return Socket.Connected;
            }
        }

        public Boolean IsActive
        {
            get
            {
                // Active is protected in UdpClient and is exposed read-only here.
                return this.Active;
            }
        }

        public IPEndPoint RemoteIPEndPoint
        {
            get
            {
                return (IPEndPoint)Socket.RemoteEndPoint;
            }
        }

        public IPEndPoint LocalIPEndPoint
        {
            get
            {
                return (IPEndPoint)Socket.LocalEndPoint;
            }
        }
    }

    /// <summary>
    /// Basic UDP Client class for MineRia.Net API low-level network communication
    /// </summary>
    internal class BLUdpClient : BLClient
    {
        /// <summary>
        /// Created by Connect when null, and set to null by Disconnect or Dispose.
        /// </summary>
        private UDPClientImpl udpClient;
        /// <summary>
        /// Default destination built by Connect from the resolved address and port.
        /// </summary>
        private IPEndPoint endpoint;
        private object receiveLock = new object();

        public BLUdpClient()
            : base()
        {
            // A plain UDPClientImpl with no remote; Connect sets the destination later.
            this.udpClient = new UDPClientImpl();
            this.udpClient.SendTimeout = this.SendTimeout;
            this.udpClient.ReceiveTimeout = this.ReceiveTimeout;
        }
        public BLUdpClient(string hostName, int port)
            : base(hostName, port)
        {
            // Keeps a udpClient that already exists at this point; otherwise creates one with Host
            // and Port as its default remote.
            if (this.udpClient == null)
                this.udpClient = new UDPClientImpl(this.Host, this.Port);
            this.udpClient.SendTimeout = this.SendTimeout;
            this.udpClient.ReceiveTimeout = this.ReceiveTimeout;
        }

        public override void Dispose()
        {
            if (this.udpClient != null)
            {
                this.udpClient.Close();
                this.udpClient = null;
            }
        }
        ~BLUdpClient()
        {
            Dispose();
        }

        #region Properties
        public override int SendTimeout
        {
            get
            {
                return base.SendTimeout;
            }
            set
            {
                // The value is kept in the base class and forwarded to the socket, where negative
                // values become 0.
                base.SendTimeout = value;
                if (this.udpClient != null)
                {
                    this.udpClient.SendTimeout = value;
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
                if (this.udpClient != null)
                {
                    this.udpClient.ReceiveTimeout = value;
                }
            }
        }

        public override bool IsConnected
        {
            get { return this.udpClient != null && this.udpClient.Connected; }
        }
        #endregion

        /// <summary>
        /// Each Send call hands a whole datagram to the socket, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override void Disconnect(bool notify = true)
        {
            if (this.udpClient != null)
            {
                this.Flush();
                try
                {
                    if (this.udpClient != null)
                        this.udpClient.Close();
                }
                catch (Exception e)
                {
                    this.LastError = e.Message;
                }
                // Nulling the field makes IsConnected false, and the next Connect makes a new
                // socket.
                this.udpClient = null;
            }
        }

        public override bool Connect(string hostName, int port)
        {
            this.LastError = "";
            if (this.udpClient == null)
                this.udpClient = new UDPClientImpl();
            if (this.udpClient != null)
            {
                try
                {
                    IPAddress ipAddress;
                    // Unlike the TCP client, a host name takes the first address DNS returns, of
                    // any family, not only IPv4.
                    if (!IPAddress.TryParse(hostName, out ipAddress))
                    {
                        IPHostEntry ipHostInfo = Dns.GetHostEntry(hostName);
                        if (ipHostInfo != null)
                        {
                            ipAddress = ipHostInfo.AddressList[0];
                        }
                    }
                    if (ipAddress != null)
                    {
                        // Endpoint for sending data
                        this.endpoint = new IPEndPoint(ipAddress, port);
                    }

                    // Sets the default remote for later sends; for UDP this contacts no peer, so
                    // Connected turns true even if nothing listens there.
                    this.udpClient.Connect(this.endpoint);
                    if (this.udpClient.Connected)
                    {
                        this.Host = hostName;
                        this.Port = port;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    this.LastError = "Connect failed - " + e.Message;
                    return false;
                }
            }
            return false;
        }

        public override bool Send(byte[] data)
        {
            try
            {
                this.LastError = "";
                if (this.IsConnected)
                {
                    // Sends the whole array as one datagram to the connected remote; the result is
                    // true only when all bytes were written, such as 512 of 512.
                    int bytesWritten = this.udpClient.Send(data, data.Length);
                    if (bytesWritten == data.Length)
                    {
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
    }
}
