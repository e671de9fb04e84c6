using System;

namespace MineRia.Net
{
    /// <summary>
    /// Abstract base of the MineRia.Net clients (BLTcpClient, BLUdpClient).
    /// </summary>
    public abstract class BLClient : IDisposable
    {
        /// <summary>
        /// Constructor that creates a client without connecting to a server.
        /// </summary>
        protected BLClient()
        {
        }

        /// <summary>
        /// Constructor that stores a hostname and port for a server and connects to that server.
        /// </summary>
        /// <param name="hostName">Server IP address or DNS name</param>
        /// <param name="port">Server port</param>
        protected BLClient(string hostName, int port)
        {
            this.Host = hostName;
            this.Port = port;
            this.Connect(hostName, port);
        }

        public string Host { get; protected set; }
        public int Port { get; protected set; }
        public string LastError { get; protected set; }

        public virtual int SendTimeout { get; set; }
        public virtual int ReceiveTimeout { get; set; }

        public abstract bool IsConnected { get; }
        public abstract bool Connect(string hostName, int port);
        public abstract void Disconnect(bool notify = true);
        public abstract void Flush();
        public abstract bool Send(byte[] data);
        public abstract void Dispose();
    }
}
