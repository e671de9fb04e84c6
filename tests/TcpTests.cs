/*
 * Drives BLTcpServer, BLTcpClient and BLUdpClient over loopback sockets. BlockingCollection queues
 * and reset events carry data from event threads to the test thread, each with a five-second
 * timeout. Each TCP test takes a free port and starts the server, then connects through Connect,
 * which waits for the server's Connected event so the server-side client object is known before
 * anything is sent. Cases cover text and object exchange, the framed format used when SendRawData
 * is off, disconnect events, restarting on a new port, client churn during broadcasts, UDP
 * reconnects and a TLS login.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MineRia;
using MineRia.Net;
using Xunit;

namespace Tests
{
    public class TcpTests
    {
        [Serializable]
        public class Note
        {
            public string Text;
            public int Number;
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port; the listener is stopped at once so the
        /// test can bind that port itself.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to five seconds and otherwise fails with "nothing arrived", so a lost event
        /// cannot hang the run.
        /// </summary>
        static T Take<T>(BlockingCollection<T> queue)
        {
            T item;
            Assert.True(queue.TryTake(out item, 5000), "nothing arrived");
            return item;
        }

        /// <summary>
        /// Starts a server and connects a client to it; returns the server's side of the client.
        /// </summary>
        static BLTcpClient Connect(BLTcpServer server, out BLTcpClient client, int port, string host = "localhost")
        {
            var accepted = new BlockingCollection<BLTcpClient>();
            // The handler is attached before the client connects so the event can't be missed, and
            // removed afterwards so later connections don't feed this queue.
            EventHandler<ConnectedEventArgs> onConnected = (s, e) => accepted.Add(e.Client);
            server.Connected += onConnected;
            client = new BLTcpClient(host, port);
            Assert.True(client.IsConnected, client.LastError);
            var serverSide = Take(accepted);
            server.Connected -= onConnected;
            return serverSide;
        }

        [Fact]
        public void TextGoesBothWays()
        {
            TestLog.UseNewFolder(ErrorLogType.eError);
            int port = FreePort();
            using (var server = new BLTcpServer(port))
            {
                Assert.True(server.Start());
                var atServer = new BlockingCollection<string>();
                server.DataAvailable += (s, e) => atServer.Add(Encoding.UTF8.GetString(e.Data));
                BLTcpClient client;
                var serverSide = Connect(server, out client, port);
                var atClient = new BlockingCollection<string>();
                client.DataAvailable += (s, e) => atClient.Add(Encoding.UTF8.GetString(e.Data));

                Assert.True(client.Send("hello server", Encoding.UTF8));
                Assert.Equal("hello server", Take(atServer));
                Assert.True(server.Send(serverSide, "hello client", Encoding.UTF8));
                Assert.Equal("hello client", Take(atClient));
                // The server side reports the peer address; here "localhost" resolved to IPv4
                // loopback.
                Assert.Equal("127.0.0.1", serverSide.Host);
            }
        }

        [Fact]
        public void SerializedObjectsGoBothWays()
        {
            int port = FreePort();
            // With ReceiveBinaryDataObjects on, received bytes are delivered as a deserialized
            // e.Object instead of raw Data; both ends enable it.
            using (var server = new BLTcpServer(port) { ReceiveBinaryDataObjects = true })
            {
                Assert.True(server.Start());
                var atServer = new BlockingCollection<object>();
                server.DataAvailable += (s, e) => atServer.Add(e.Object);
                BLTcpClient client;
                var serverSide = Connect(server, out client, port, "127.0.0.1");
                client.ReceiveBinaryDataObjects = true;
                var atClient = new BlockingCollection<object>();
                client.DataAvailable += (s, e) => atClient.Add(e.Object);

                Assert.True(client.SerializeToStream(new Note { Text = "up", Number = 1 }));
                Assert.Equal("up", ((Note)Take(atServer)).Text);
                // SendAll goes to every connected client, and only one is connected here.
                Assert.True(server.SendAll(new Note { Text = "down", Number = 2 }));
                Assert.Equal(2, ((Note)Take(atClient)).Number);
            }
        }

        [Fact]
        public void SendAllWithoutRawDataPutsHeaderAndLengthFirst()
        {
            int port = FreePort();
            // A plain TcpClient reads the bytes exactly as sent, so the framing can be checked
            // byte for byte.
            using (var server = new BLTcpServer(port) { SendRawData = false })
            {
                var connected = new ManualResetEvent(false);
                server.Connected += (s, e) => connected.Set();
                Assert.True(server.Start());
                using (var raw = new TcpClient("127.0.0.1", port))
                {
                    Assert.True(connected.WaitOne(5000));
                    // The three overloads (a string, bytes from an offset, bytes with an offset
                    // and a count) all pick out the same payload "abc".
                    Assert.True(server.SendAll("abc", Encoding.UTF8));
                    Assert.True(server.SendAll(Encoding.UTF8.GetBytes("xabc"), 1));
                    Assert.True(server.SendAll(Encoding.UTF8.GetBytes("abcd"), 0, 3));
                    // Each frame is 21 bytes: the 10-byte header, the payload length as an 8-byte
                    // long in BitConverter's byte order, then the 3 payload bytes, so 10 + 8 + 3 =
                    // 21.
                    var expected = new byte[3 * 21];
                    for (int i = 0; i < expected.Length; i += 21)
                    {
                        Encoding.UTF8.GetBytes("<SelveTra>").CopyTo(expected, i);
                        BitConverter.GetBytes(3L).CopyTo(expected, i + 10);
                        Encoding.UTF8.GetBytes("abc").CopyTo(expected, i + 18);
                    }

                    var got = new byte[expected.Length];
                    var stream = raw.GetStream();
                    stream.ReadTimeout = 5000;
                    // Read may return fewer bytes than asked, so this loops until all 63 have
                    // arrived; ReadTimeout stops a stall.
                    for (int n = 0; n < got.Length;)
                        n += stream.Read(got, n, got.Length - n);
                    Assert.Equal(expected, got);
                }
            }
        }

        [Fact]
        public void ADisconnectIsSeenOnceByTheOtherSide()
        {
            int port = FreePort();
            using (var server = new BLTcpServer(port))
            {
                int serverSaw = 0;
                server.Disconnected += (s, e) => Interlocked.Increment(ref serverSaw);
                Assert.True(server.Start());
                BLTcpClient client;
                Connect(server, out client, port);
                client.Disconnect();
                // Polls up to five seconds for the first event, then waits a little longer so a
                // duplicate event would also be counted.
                for (int i = 0; i < 50 && serverSaw == 0; i++) Thread.Sleep(100);
                Thread.Sleep(300);
                Assert.Equal(1, serverSaw);

                int clientSaw = 0;
                BLTcpClient second;
                Connect(server, out second, port);
                second.Disconnected += (s, e) => Interlocked.Increment(ref clientSaw);
                // Stopping the server drops its clients; the second client sees Disconnected
                // exactly once and no longer reports a connection.
                Assert.True(server.Stop());
                for (int i = 0; i < 50 && clientSaw == 0; i++) Thread.Sleep(100);
                Thread.Sleep(300);
                Assert.Equal(1, clientSaw);
                Assert.False(second.IsConnected);
            }
        }

        [Fact]
        public void StopThenStartOnAnotherPortAndTheClientConnectsAgain()
        {
            int first = FreePort(), second = FreePort();
            using (var server = new BLTcpServer(first))
            {
                // A hundred start/stop cycles on one port show that the listening socket is
                // released every time.
                for (int i = 0; i < 100; i++)
                {
                    Assert.True(server.Start());
                    Assert.True(server.Stop());
                }
                Assert.True(server.Start());
                BLTcpClient client;
                Connect(server, out client, first);
                var dropped = new ManualResetEvent(false);
                client.Disconnected += (s, e) => dropped.Set();

                Assert.True(server.Stop());
                Assert.False(server.IsRunning);
                Assert.True(dropped.WaitOne(5000));
                // Stop on a server that is not running returns false.
                Assert.False(server.Stop());

                var accepted = new ManualResetEvent(false);
                server.Connected += (s, e) => accepted.Set();
                // Start(int) changes the listening port, and the dropped client object can Connect
                // again.
                Assert.True(server.Start(second));
                Assert.Equal(second, server.Port);
                Assert.True(client.Connect("localhost", second), client.LastError);
                Assert.True(accepted.WaitOne(5000));
                Assert.Equal(second, client.Port);
            }
        }

        [Fact]
        public void ConnectToAClosedPortFailsWithLastError()
        {
            // Both a refused loopback port and an unresolvable .invalid host make Connect return
            // false with the same LastError prefix.
            var client = new BLTcpClient();
            Assert.False(client.Connect("127.0.0.1", FreePort()));
            Assert.StartsWith("Connect failed - ", client.LastError);
            Assert.False(client.IsConnected);
            Assert.False(client.Connect("no-such-host.invalid", 80));
            Assert.StartsWith("Connect failed - ", client.LastError);
        }

        [Fact]
        public void ClientsComeAndGoWhileTheServerSendsToAll()
        {
            int port = FreePort();
            using (var server = new BLTcpServer(port))
            {
                Assert.True(server.Start());
                // Another thread opens and closes a hundred raw connections while this thread
                // broadcasts, so the client list changes during SendAll; the test passes if
                // nothing throws or hangs. A refused connection simply ends the churn.
                var churn = new Thread(() =>
                {
                    try
                    {
                        for (int i = 0; i < 100; i++)
                            using (new TcpClient("127.0.0.1", port)) Thread.Sleep(2);
                    }
                    catch (SocketException) { }
                });
                churn.Start();
                while (churn.IsAlive)
                    server.SendAll("ping", Encoding.UTF8);
            }
        }

        [Fact]
        public void UdpClientSendsAndConnectsAgainAfterDisconnect()
        {
            // A plain UdpClient on an OS-chosen loopback port receives what BLUdpClient sends; the
            // receive timeout keeps a lost datagram from blocking.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                server.Client.ReceiveTimeout = 5000;
                var client = new BLUdpClient();
                // Two rounds show that Connect works again after Disconnect; the second byte tags
                // the round.
                for (byte i = 0; i < 2; i++)
                {
                    Assert.True(client.Connect("127.0.0.1", port), client.LastError);
                    Assert.True(client.Send(new byte[] { 7, i }), client.LastError);
                    IPEndPoint from = null;
                    Assert.Equal(new byte[] { 7, i }, server.Receive(ref from));
                    client.Disconnect();
                    Assert.False(client.IsConnected);
                }
            }
        }

        /// <summary>
        /// Runs the openssl tool in dir and, on a non-zero exit code, fails the test with its
        /// combined output.
        /// </summary>
        static string OpenSsl(string dir, string args)
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output);
            return output.Trim();
        }

        [Fact]
        public void LoginOverTlsToAServerWhoseCertificateNamesTheHost()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // A throwaway key and a self-signed certificate for CN=localhost, the host name the
            // client connects to.
            OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost");
            // Packs key and certificate into a PKCS#12 file with an empty password so
            // X509Certificate2 can load both.
            OpenSsl(dir, "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            var cert = new X509Certificate2(Path.Combine(dir, "cert.pfx"), "");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var login = new BlockingCollection<string>();
            // Plays an FTP-style login over TLS: it sends a greeting, then records each line the
            // client writes and replies with the next code; the final empty reply ends the
            // exchange. An IOException ends the thread quietly.
            var server = new Thread(() =>
            {
                try
                {
                    using (var tcp = listener.AcceptTcpClient())
                    using (var ssl = new SslStream(tcp.GetStream()))
                    {
                        ssl.AuthenticateAsServer(cert);
                        var reader = new StreamReader(ssl, Encoding.ASCII);
                        ssl.Write(Encoding.ASCII.GetBytes("220 welcome\r\n"));
                        foreach (var answer in new[] { "331 user ok\r\n", "230 logged in\r\n", "" })
                        {
                            login.Add(reader.ReadLine());
                            ssl.Write(Encoding.ASCII.GetBytes(answer));
                        }
                    }
                }
                catch (IOException) { }
            });
            // As a background thread, it cannot keep the test process alive if the exchange
            // stalls.
            server.IsBackground = true;
            server.Start();

            // The certificate is self-signed: Mono trusts it for this test only, by its subject hash.
            var hash = OpenSsl(dir, "x509 -hash -noout -in cert.pem");
            // The Trust directory is created if it is missing; the copied file is deleted in
            // finally so the trust does not outlast the test.
            var trust = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust")).FullName;
            var trusted = Path.Combine(trust, hash + ".0");
            File.Copy(Path.Combine(dir, "cert.pem"), trusted, true);
            try
            {
                var client = new BLTcpClient { Username = "flow", Password = "secret" };
                client.DataAvailable += (s, e) => { };
                // With Username and Password set, Connect sends USER and PASS lines, as the
                // recorded login shows.
                Assert.True(client.Connect("localhost", port), client.LastError);
                Assert.True(client.Send("bye\r\n", Encoding.ASCII));
                // Lines arrive in order: USER, then PASS, then the text sent after login.
                Assert.Equal(new[] { "USER flow", "PASS secret", "bye" }, new[] { Take(login), Take(login), Take(login) });
            }
            finally
            {
                File.Delete(trusted);
                listener.Stop();
            }
        }
    }
}
