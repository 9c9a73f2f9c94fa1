/*
 * Drives IxleTec.exe as a child process under mono, writing "code , text" commands to its input
 * and matching the "code , text" status lines it prints. A StandIn on free ports acts as the
 * signaling end and loopback echo servers act as tunnel targets. Session tests follow the order
 * the process needs: status 7, command 1 to bind the register port, command 2 to connect, then
 * traffic, then command 6 or closed input. The Peer tests run the tunnel client in-process over
 * one loopback link and speak its framing directly.
 */
using IxleTec;
using NasStandIn;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebRtc.NET;
using Xunit;

namespace BackEnd.Tests
{
    public class IxleTecTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port; the listener is stopped right away,
        /// so only the number is kept for the process or config to bind later.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Arguments are joined with single spaces, so none may contain a space; input and output
        /// are redirected because every test talks to the process through them.
        /// </summary>
        private static Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "IxleTec.exe " + string.Join(" ", args))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            // Mono's path mapping setting, which lets Windows-style paths in the program resolve
            // case-insensitively and with backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static void End(Process p)
        {
            if (!p.HasExited)
                p.Kill();
            p.Dispose();
        }

        // Lines up to the first that starts with the prefix; fails after 20 s.
        private static string Expect(Process p, string prefix)
        {
            // Reading runs on a task so the 20 s limit applies; earlier lines are consumed and
            // dropped, and end of output yields null, which fails the NotNull check.
            var line = Task.Run(() => { string l; while ((l = p.StandardOutput.ReadLine()) != null && !l.StartsWith(prefix)) { } return l; });
            Assert.True(line.Wait(20000), "no line " + prefix);
            Assert.NotNull(line.Result);
            return line.Result;
        }

        // A server on a free port that echoes each connection's bytes back and counts them.
        private static TcpListener EchoServer(Action<int> received)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The accept loop ends when Stop makes AcceptTcpClientAsync throw; each connection is
            // served on its own task so several tunnels can be open at once.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await l.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    _ = Task.Run(() =>
                    {
                        using (c)
                        {
                            var s = c.GetStream();
                            byte[] b = new byte[65536];
                            int n;
                            // The count is reported per read, before the echo; Read returns 0 when
                            // the client closes, and an IOException from a reset connection just
                            // ends that connection.
                            try { while ((n = s.Read(b, 0, b.Length)) > 0) { received(n); s.Write(b, 0, n); } } catch (IOException) { }
                        }
                    });
                }
            });
            return l;
        }

        private static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

        private static NasConfig FreeConfig()
        {
            var config = NasConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nas.json"));
            // All four ports are replaced with free ones so the StandIn does not bind the ports
            // fixed in nas.json.
            config.http_port = FreePort(); config.printer_port = FreePort(); config.signaling_port = FreePort(); config.discovery_port = FreePort();
            return config;
        }

        // IxleTec's log lines of a failed accept (its log is shared by every IxleTec on this machine)
        private static int AcceptErrors()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALTANIA", "AEasyConnectClient", "Log", "Log.txt");
            // The file is opened with ReadWrite and Delete sharing so it can be read while a
            // running IxleTec still holds it open for writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd().Split('\n').Count(l => l.Contains("Accept Tcp client ex"));
        }

        private static void RoundTrip(int port, byte[] data)
        {
            // The whole buffer is written before reading, and the echo must return exactly the
            // same bytes; the 10 s receive timeout turns a stall into a failure.
            using (var c = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 })
            {
                var s = c.GetStream();
                s.Write(data, 0, data.Length);
                Assert.Equal(data, ReadExactly(s, data.Length));
            }
        }

        private static byte[] ReadExactly(Stream s, int count)
        {
            byte[] b = new byte[count];
            // Read may return fewer bytes than asked, so this loops; for count 11 a read of 6 then
            // one of 5 finishes, while 0 means the stream closed early.
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(b, got, count - got)) <= 0)
                    throw new EndOfStreamException();
            return b;
        }

        [Theory]
        [InlineData("1 2 3", "-1 , The parameters error1.")]
        [InlineData("1 2 3 ws://127.0.0.1:9/{0} 1", "-1 , The parameters error3.")]
        public void Wrong_parameter_count_is_reported(string args, string status)
        {
            using (var p = Start(args))
            {
                Assert.Equal("0 , Client process start", p.StandardOutput.ReadLine());
                Assert.Equal(status, p.StandardOutput.ReadLine());
                Assert.True(p.WaitForExit(10000));
            }
        }

        [Fact]
        public void Session_registers_tunnels_both_ways_maps_a_port_and_shuts_down()
        {
            var config = FreeConfig();
            int received = 0;
            var main = EchoServer(n => Interlocked.Add(ref received, n));
            var register = EchoServer(n => { });
            var added = EchoServer(n => { });
            int local = FreePort(), localRegister = FreePort(), localAdded = FreePort();
            using (var nas = new StandIn(config))
            {
                nas.Start();
                Process p = Start(local.ToString(), "s1", Port(main).ToString(), "ws://127.0.0.1:" + config.signaling_port + "/signaling?id={0}", "0");
                try
                {
                    Expect(p, "7 , Register To NAS");
                    p.StandardInput.WriteLine("1 , " + localRegister + " , " + Port(register));
                    Expect(p, "8 , Bind register port success");
                    p.StandardInput.WriteLine("2 , ok");
                    Expect(p, "9 , Connect success!");

                    // 300000 bytes from a fixed seed need many reads, and received checks that
                    // every one of them reached the main echo server.
                    byte[] data = new byte[300000];
                    new Random(5).NextBytes(data);
                    RoundTrip(local, data);
                    Assert.Equal(data.Length, received);
                    RoundTrip(localRegister, Encoding.ASCII.GetBytes("register"));

                    p.StandardInput.WriteLine("0 , hi");
                    Assert.Equal("15 , hi", Expect(p, "15 ,"));
                    p.StandardInput.WriteLine("4 , " + localAdded + " , " + Port(added));
                    Assert.Equal("16 , Add map port " + localAdded + " to " + Port(added) + " success!", Expect(p, "16 ,"));
                    RoundTrip(localAdded, Encoding.ASCII.GetBytes("added"));
                    p.StandardInput.WriteLine("5 , " + localAdded);
                    Assert.Equal("17 , Delete mapped port " + localAdded + " success!", Expect(p, "17 ,"));
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", localAdded));   // no longer listening
                    // Any accept loop still running on the closed listener would add failure lines
                    // to the shared log within the 300 ms.
                    int errors = AcceptErrors();
                    Thread.Sleep(300);
                    Assert.Equal(errors, AcceptErrors());   // and its accept loop has ended
                    // Deleting the same mapping twice and mapping a non-numeric port both report
                    // status 3.
                    p.StandardInput.WriteLine("5 , " + localAdded);
                    Assert.Equal("3 , Delete mapping port error", Expect(p, "3 ,"));
                    p.StandardInput.WriteLine("4 , x , " + Port(added));
                    Assert.Equal("3 , Add mapping port error", Expect(p, "3 ,"));

                    p.StandardInput.WriteLine("6 , bye");
                    Expect(p, "12 , Stop connection success");
                    Assert.True(p.WaitForExit(10000));
                }
                finally
                {
                    End(p);
                    main.Stop(); register.Stop(); added.Stop();
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void End_of_input_stops_the_client(bool bConnected)
        {
            var config = FreeConfig();
            var main = EchoServer(n => { });
            using (var nas = new StandIn(config))
            {
                nas.Start();
                Process p = Start(FreePort().ToString(), "s1", Port(main).ToString(), "ws://127.0.0.1:" + config.signaling_port + "/signaling?id={0}", "0");
                try
                {
                    Expect(p, "7 , Register To NAS");
                    p.StandardInput.WriteLine("1 , " + FreePort() + " , " + Port(main));
                    Expect(p, "8 , Bind register port success");
                    if (bConnected)
                    {
                        p.StandardInput.WriteLine("2 , ok");
                        Expect(p, "9 , Connect success!");
                    }
                    // Closing input is the process's end of file; when connected it first prints a
                    // status 4 line, and in both cases status 12 and exit follow.
                    p.StandardInput.Close();
                    if (bConnected)
                        Expect(p, "4 , ");
                    Expect(p, "12 , Stop connection success");
                    Assert.True(p.WaitForExit(10000));
                }
                finally
                {
                    End(p);
                    main.Stop();
                }
            }
        }

        [Fact]
        public void Unreachable_signaling_server_is_reported()
        {
            // Nothing listens on the signaling port, so the WebSocket connect fails and the
            // process exits.
            Process p = Start(FreePort().ToString(), "s1", "22", "ws://127.0.0.1:" + FreePort() + "/signaling?id={0}", "0");
            try
            {
                Assert.Equal("2 , 0 , Web Socket connect fail", Expect(p, "2 ,"));
                Assert.True(p.WaitForExit(10000));
            }
            finally { End(p); }
        }

        // The NAS end played by the test: the link of the WebRtc.NET stand-in, one tunnel on channel 1.
        private sealed class Peer : IDisposable
        {
            public readonly Daltania_RTC_Client Client = new Daltania_RTC_Client();
            public readonly int LocalPort = FreePort();
            private readonly TcpClient _link;
            private readonly NetworkStream _stream;

            /// <summary>
            /// A listener on a free port is offered to ManagedConductor as a TCP ICE candidate, so
            /// the conductor connects back to it; that accepted link carries all messages, and the
            /// listener is stopped after the one accept.
            /// </summary>
            public Peer()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var main = new ManagedConductor();
                main.InitializePeerConnection();
                main.AddIceCandidate("data", 0, "candidate:1 1 tcp 1 127.0.0.1 " + Port(listener) + " typ host");
                _link = listener.AcceptTcpClient();
                listener.Stop();
                _link.ReceiveTimeout = 5000;
                _stream = _link.GetStream();
                Thread.Sleep(200);   // the conductor's "Connected"
                // The client listens on LocalPort and is connected through the conductor; Open
                // connects there to start session 0.
                Client.SetServerSocket((ushort)LocalPort, "9");
                Client.ConnectNAS(main, false);
            }

            /// <summary>
            /// The 8-byte header is session (2), text length (2), window (4), each reversed from
            /// BitConverter's order into big-endian on a little-endian machine; Frame(0, 0, "hello
            /// ") is 00 00 00 06 00 00 00 00 followed by the 6 text bytes.
            /// </summary>
            public static byte[] Frame(ushort sid, int window, string text = "")
            {
                byte[] head = BitConverter.GetBytes(sid).Reverse().Concat(BitConverter.GetBytes((ushort)text.Length).Reverse())
                    .Concat(BitConverter.GetBytes(window).Reverse()).ToArray();
                return head.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
            }

            public void Send(byte[] message)
            {
                // Wraps a message as two fixed bytes, the label length 6, the label "tunnel", a
                // 4-byte big-endian message length, then the message.
                byte[] head = { 0, 1, 6 };
                byte[] whole = head.Concat(Encoding.ASCII.GetBytes("tunnel")).Concat(BitConverter.GetBytes(message.Length).Reverse()).Concat(message).ToArray();
                _stream.Write(whole, 0, whole.Length);
            }

            // The next frame from IxleTec (one frame a message): (session, window, payload text).
            public Tuple<int, int, string> Receive()
            {
                byte[] head = ReadExactly(_stream, 3);
                // head[2] is the label length, so this reads the label plus the 4 length bytes,
                // and the message length is taken from just after the label.
                byte[] rest = ReadExactly(_stream, head[2] + 4);
                byte[] frame = ReadExactly(_stream, BitConverter.ToInt32(rest.Skip(head[2]).Reverse().ToArray(), 0));
                // Session comes from bytes 0-1, window from bytes 4-7 and text from byte 8 on; the
                // length field in bytes 2-3 is not read, as one frame fills the message.
                return Tuple.Create(frame[0] << 8 | frame[1], BitConverter.ToInt32(frame.Skip(4).Take(4).Reverse().ToArray(), 0), Encoding.ASCII.GetString(frame, 8, frame.Length - 8));
            }

            public TcpClient Open()
            {
                var c = new TcpClient("127.0.0.1", LocalPort) { ReceiveTimeout = 5000 };
                // A new local connection first announces session 0 with a window of 8388608 (8 ×
                // 1024 × 1024) and no text.
                Assert.Equal(Tuple.Create(0, 8388608, ""), Receive());
                return c;
            }

            public void Dispose() => _link.Close();
        }

        [Fact]
        public void Frames_split_across_messages_reach_the_local_client_whole()
        {
            using (var peer = new Peer())
            using (var local = peer.Open())
            {
                // The frames are 14 and 13 bytes; the cuts at 3 and 11 split the first header and
                // then its text after "hel", so reassembly must span all three messages.
                byte[] both = Peer.Frame(0, 0, "hello ").Concat(Peer.Frame(0, 0, "world")).ToArray();
                peer.Send(both.Take(3).ToArray());
                peer.Send(both.Skip(3).Take(8).ToArray());
                peer.Send(both.Skip(11).ToArray());
                Assert.Equal("hello world", Encoding.ASCII.GetString(ReadExactly(local.GetStream(), 11)));
            }
        }

        [Fact]
        public void Window_credit_holds_the_sender_back_until_it_covers_the_data()
        {
            using (var peer = new Peer())
            using (var local = peer.Open())
            {
                // Three bytes wait locally while the credit of 2 is too small, so nothing may
                // arrive within 500 ms; the credit of 10 releases them in one frame with window 0.
                local.GetStream().Write(Encoding.ASCII.GetBytes("abc"), 0, 3);
                peer.Send(Peer.Frame(0, 2));
                var early = Task.Run(() => peer.Receive());
                Assert.False(early.Wait(500));
                peer.Send(Peer.Frame(0, 10));
                Assert.True(early.Wait(5000));
                Assert.Equal(Tuple.Create(0, 0, "abc"), early.Result);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_close_from_either_side_closes_both_and_ends_the_session(bool localFirst)
        {
            using (var peer = new Peer())
            using (var local = peer.Open())
            {
                // A window of -1 is the close signal: either the local side half-closes, IxleTec
                // sends -1 and the peer replies -1, or the peer sends -1 and IxleTec answers -1.
                if (localFirst)
                    local.Client.Shutdown(SocketShutdown.Send);
                else
                    peer.Send(Peer.Frame(0, -1));
                Assert.Equal(Tuple.Create(0, -1, ""), peer.Receive());
                if (localFirst)
                    peer.Send(Peer.Frame(0, -1));
                // Read returning 0 shows the local connection was closed; after 200 ms the session
                // must also be gone from dictSessions.
                Assert.Equal(0, local.GetStream().Read(new byte[1], 0, 1));
                Thread.Sleep(200);
                Assert.Empty(peer.Client.dictSessions);
            }
        }
    }
}
