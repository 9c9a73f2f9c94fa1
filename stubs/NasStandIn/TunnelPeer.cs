// Part of the NAS stand-in (see Program.cs): the NAS end of IxleTec's tunnel. It takes the TCP link of the
// WebRtc.NET stand-in (stubs/WebRtc.NET: messages [2 channel][1 label length][label][4 length][payload]),
// and on each "tunnel-<port>" channel reads the 8-byte frames of RTC_Session (session id, payload size,
// window; big-endian): a new session id opens a connection to 127.0.0.1:<port>, payloads are relayed both
// ways, a positive window is send credit, -1 is a close, answered by a close.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NasStandIn
{
    public partial class StandIn
    {
        private const int TunnelWindow = 8388608;
        private TcpListener _tunnelPeer;
        private readonly List<TcpClient> _tunnelLinks = new List<TcpClient>();

        public int TunnelPort => ((IPEndPoint)_tunnelPeer.LocalEndpoint).Port;

        private void StartTunnelPeer()
        {
            _tunnelPeer = new TcpListener(IPAddress.Loopback, 0);
            _tunnelPeer.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient link;
                    try { link = await _tunnelPeer.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    lock (_tunnelLinks) _tunnelLinks.Add(link);
                    new Thread(() => ServeLink(link)) { IsBackground = true }.Start();
                }
            });
        }

        private void StopTunnelPeer()
        {
            _tunnelPeer?.Stop();
            lock (_tunnelLinks) _tunnelLinks.ForEach(l => l.Close());
        }

        private static void ServeLink(TcpClient link)
        {
            var channels = new Dictionary<ushort, TunnelChannel>();
            var stream = link.GetStream();
            var reader = new BinaryReader(stream);
            try
            {
                while (true)
                {
                    ushort number = (ushort)(reader.ReadByte() << 8 | reader.ReadByte());
                    string label = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
                    byte[] payload = reader.ReadBytes(BigEndian(reader.ReadBytes(4), 0, 4));
                    if (!channels.TryGetValue(number, out var channel))
                        channels[number] = channel = new TunnelChannel(stream, number, label);
                    channel.Take(payload);
                }
            }
            catch (Exception) { }
            link.Close();
            foreach (var channel in channels.Values)
                channel.CloseAll();
        }

        private static int BigEndian(byte[] b, int at, int size)
        {
            if (b.Length < at + size)
                throw new EndOfStreamException();
            int v = 0;
            for (int i = 0; i < size; i++)
                v = v << 8 | b[at + i];
            return v;
        }

        private class TunnelChannel
        {
            private readonly Stream _link;
            private readonly byte[] _head;
            private readonly int _port;
            private readonly List<byte> _pending = new List<byte>();
            private readonly Dictionary<ushort, TunnelSession> _sessions = new Dictionary<ushort, TunnelSession>();

            public TunnelChannel(Stream link, ushort number, string label)
            {
                _link = link;
                byte[] name = Encoding.UTF8.GetBytes(label);
                _head = new byte[] { (byte)(number >> 8), (byte)number, (byte)name.Length }.Concat(name);
                _port = label.StartsWith("tunnel-") ? int.Parse(label.Substring(7)) : 0;
            }

            // Frames may be split across messages or share one: the bytes are gathered until a whole frame is in.
            public void Take(byte[] data)
            {
                _pending.AddRange(data);
                while (_pending.Count >= 8)
                {
                    byte[] head = _pending.GetRange(0, 8).ToArray();
                    int size = BigEndian(head, 2, 2);
                    if (_pending.Count < 8 + size)
                        return;
                    byte[] payload = _pending.GetRange(8, size).ToArray();
                    _pending.RemoveRange(0, 8 + size);
                    Frame((ushort)BigEndian(head, 0, 2), BigEndian(head, 4, 4), payload);
                }
            }

            private void Frame(ushort sid, int window, byte[] payload)
            {
                TunnelSession session;
                lock (_sessions)
                {
                    if (!_sessions.TryGetValue(sid, out session))
                    {
                        if (window < 0)
                            return;
                        _sessions[sid] = session = new TunnelSession(this, sid);
                        session.Open(_port, window);
                        return;
                    }
                }
                session.Take(window, payload);
            }

            public void Remove(ushort sid) { lock (_sessions) _sessions.Remove(sid); }

            public void CloseAll()
            {
                lock (_sessions)
                    foreach (var s in new List<TunnelSession>(_sessions.Values))
                        s.Take(-1, new byte[0]);
            }

            public void Send(ushort sid, int window, byte[] payload, int count)
            {
                byte[] frame = new byte[8 + count];
                frame[0] = (byte)(sid >> 8); frame[1] = (byte)sid; frame[2] = (byte)(count >> 8); frame[3] = (byte)count;
                for (int i = 0; i < 4; i++)
                    frame[4 + i] = (byte)(window >> (24 - 8 * i));
                Array.Copy(payload ?? frame, 0, frame, 8, count);
                byte[] length = BitConverter.GetBytes(frame.Length);
                Array.Reverse(length);
                byte[] message = _head.Concat(length).Concat(frame);
                try { lock (_link) _link.Write(message, 0, message.Length); }
                catch (Exception) { }
            }
        }

        // One session: the connection to 127.0.0.1:<port>; credit is what IxleTec lets it send, received what
        // it has taken since its last window report.
        private class TunnelSession
        {
            private readonly TunnelChannel _channel;
            private readonly ushort _sid;
            private TcpClient _target;
            private int _credit, _received;
            private bool _closed;

            public TunnelSession(TunnelChannel channel, ushort sid) { _channel = channel; _sid = sid; }

            public void Open(int port, int window)
            {
                _credit = window;
                try
                {
                    _target = new TcpClient();
                    _target.Connect(IPAddress.Loopback, port);
                }
                catch (Exception) { CloseLocal(); return; }
                _channel.Send(_sid, TunnelWindow, null, 0);
                new Thread(Pump) { IsBackground = true }.Start();
            }

            public void Take(int window, byte[] payload)
            {
                if (window == -1)
                {
                    CloseLocal();
                    _channel.Remove(_sid);
                    return;
                }
                lock (this)
                {
                    if (window > 0)
                    {
                        _credit += window;
                        Monitor.PulseAll(this);
                    }
                    if (payload.Length == 0 || _closed)
                        return;
                    _received += payload.Length;
                }
                try { _target.GetStream().Write(payload, 0, payload.Length); }
                catch (Exception) { CloseLocal(); return; }
                lock (this)
                    if (_received > TunnelWindow / 16)
                        Report(null, 0);
            }

            // Sends a frame with the window taken so far, under the session's lock.
            private void Report(byte[] payload, int count)
            {
                _channel.Send(_sid, _received, payload, count);
                _received = 0;
            }

            private void Pump()
            {
                byte[] buffer = new byte[65535];
                try
                {
                    while (true)
                    {
                        int room;
                        lock (this)
                        {
                            while (_credit <= 0 && !_closed)
                                Monitor.Wait(this);
                            if (_closed)
                                return;
                            room = Math.Min(_credit, buffer.Length);
                        }
                        int n = _target.GetStream().Read(buffer, 0, room);
                        if (n <= 0)
                            break;
                        lock (this)
                        {
                            if (_closed)
                                return;
                            Report(buffer, n);
                            _credit -= n;
                        }
                    }
                }
                catch (Exception) { }
                CloseLocal();
            }

            // This end is closed: the connection is shut and IxleTec is told once with a window of -1.
            private void CloseLocal()
            {
                lock (this)
                {
                    if (_closed)
                        return;
                    _closed = true;
                    Monitor.PulseAll(this);
                    _target?.Close();
                    _channel.Send(_sid, -1, null, 0);
                }
            }
        }
    }

    internal static class ByteArrays
    {
        public static byte[] Concat(this byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }
    }
}
