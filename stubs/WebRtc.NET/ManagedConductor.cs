// Stands in for WebRtc.NET's ManagedConductor (a native WebRTC library, served by no registry), with only
// the members IxleTec calls. There is no ICE, DTLS or SCTP: the data channels ride one plain TCP link to
// the peer that the answer and candidate name. Every conductor set up with InitializePC(main.cd) shares
// the main conductor's link. On the link each message is
//   [2 bytes channel number][1 byte label length][label][4 bytes length][payload]   (big-endian)
// the channel number telling apart two channels of the same label on different conductors.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace WebRtc.NET
{
    public class ManagedConductor
    {
        public event Action<string> OnSuccessOffer;
        public event Action<string> OnSuccessAnswer;
        public event Action<string, int, string> OnIceCandidate;
        public event Action<string> OnIceConnectionChange;
        public event Action<byte[]> OnDataMessage;
        public event Action<string> OnFailure;
        public event Action OnError;

        // What InitializePC shares: the link of the main conductor.
        public object cd => _link;

        private Link _link = new Link();
        private readonly List<string> _servers = new List<string>();
        private string _label;
        private ushort _channel;

        public static void InitializeSSL() { }

        public void InitializePC(object cd)
        {
            _link = (Link)cd;
            _link.Join(this);
        }

        // STUN/TURN servers are kept but not used: the link is direct.
        public void AddServerConfig(string uri, string username, string password) => _servers.Add(uri);

        public bool InitializePeerConnection()
        {
            _link.Join(this);
            return true;
        }

        public void CreateDataChannel(string label)
        {
            _label = label;
            _channel = _link.Open();
        }

        // The offer describes this end of the link: its address once the link is up, else 127.0.0.1
        // with the discard port 9 of an active TCP candidate.
        public void CreateOffer()
        {
            string addr = _link.LocalAddress ?? "127.0.0.1";
            int port = _link.LocalPort ?? 9;
            string candidate = "candidate:1 1 tcp 2122260223 " + addr + " " + port + " typ host tcptype active";
            OnSuccessOffer?.Invoke(string.Join("\r\n", "v=0", "o=- " + DateTime.Now.Ticks + " 2 IN IP4 127.0.0.1", "s=-", "t=0 0",
                "m=application " + port + " TCP/DTLS/SCTP webrtc-datachannel", "c=IN IP4 " + addr, "a=" + candidate,
                "a=mid:data", "a=sctp-port:5000", ""));
            OnIceCandidate?.Invoke("data", 0, candidate);
        }

        public void OnOfferReply(string type, string sdp)
        {
            OnSuccessAnswer?.Invoke(sdp);
            foreach (string line in sdp.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (line.StartsWith("a=candidate:"))
                    _link.Connect(line.Substring(2));
        }

        public void AddIceCandidate(string sdp_mid, int sdp_mline_index, string candidate) => _link.Connect(candidate);

        // Waits up to ms; false once the link has broken.
        public bool ProcessMessages(int ms) => !_link.Broken.WaitOne(ms);

        public bool DataChannelSendText(IntPtr data, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            return _label != null && _link.Send(_channel, _label, bytes);
        }

        internal void Deliver(ushort channel, byte[] payload)
        {
            if (channel == _channel && _label != null)
                OnDataMessage?.Invoke(payload);
        }

        internal void StateChanged(string state)
        {
            OnIceConnectionChange?.Invoke(state);
            if (state == "Failed")
                OnFailure?.Invoke("no link to the peer");
        }

        // One TCP link to the peer, shared by the conductors that joined it.
        private class Link
        {
            public readonly ManualResetEvent Broken = new ManualResetEvent(false);
            private readonly List<ManagedConductor> _members = new List<ManagedConductor>();
            private readonly object _sendLock = new object();
            private ushort _nextChannel = 1;
            private TcpClient _tcp;
            private NetworkStream _stream;

            public string LocalAddress => (_tcp?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Address.ToString();
            public int? LocalPort => (_tcp?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Port;

            public void Join(ManagedConductor mc) { lock (_members) if (!_members.Contains(mc)) _members.Add(mc); }

            public ushort Open() { lock (_members) return _nextChannel++; }

            // candidate: "candidate:<foundation> <component> <protocol> <priority> <address> <port> typ ..."
            public void Connect(string candidate)
            {
                string[] f = candidate.Split(' ');
                lock (_members)
                {
                    if (_tcp != null || f.Length < 6)
                        return;
                    _tcp = new TcpClient();
                }
                new Thread(() => Run(f[4], int.Parse(f[5]))) { IsBackground = true }.Start();
            }

            private void Run(string host, int port)
            {
                try { _tcp.Connect(host, port); _stream = _tcp.GetStream(); }
                catch (Exception) { Tell("Failed"); Broken.Set(); return; }
                Tell("Connected");
                try
                {
                    byte[] head = new byte[3];
                    while (true)
                    {
                        Read(head, 3);
                        ushort channel = (ushort)(head[0] << 8 | head[1]);
                        byte[] label = new byte[head[2] + 4];
                        Read(label, label.Length);
                        int n = label[head[2]] << 24 | label[head[2] + 1] << 16 | label[head[2] + 2] << 8 | label[head[2] + 3];
                        byte[] payload = new byte[n];
                        Read(payload, n);
                        foreach (ManagedConductor mc in Members())
                            mc.Deliver(channel, payload);
                    }
                }
                catch (Exception) { }
                _tcp.Close();
                Broken.Set();
                Tell("Disconnected");
            }

            private void Read(byte[] buffer, int count)
            {
                for (int got = 0, n; got < count; got += n)
                    if ((n = _stream.Read(buffer, got, count - got)) <= 0)
                        throw new SocketException((int)SocketError.ConnectionReset);
            }

            private ManagedConductor[] Members() { lock (_members) return _members.ToArray(); }

            private void Tell(string state)
            {
                foreach (ManagedConductor mc in Members())
                    mc.StateChanged(state);
            }

            public bool Send(ushort channel, string label, byte[] payload)
            {
                byte[] name = Encoding.UTF8.GetBytes(label);
                byte[] message = new byte[3 + name.Length + 4 + payload.Length];
                message[0] = (byte)(channel >> 8); message[1] = (byte)channel; message[2] = (byte)name.Length;
                name.CopyTo(message, 3);
                int at = 3 + name.Length;
                for (int i = 0; i < 4; i++)
                    message[at + i] = (byte)(payload.Length >> (24 - 8 * i));
                payload.CopyTo(message, at + 4);
                try
                {
                    lock (_sendLock)
                    {
                        if (_stream == null || Broken.WaitOne(0))
                            return false;
                        _stream.Write(message, 0, message.Length);
                    }
                    return true;
                }
                catch (Exception) { return false; }
            }
        }
    }
}
