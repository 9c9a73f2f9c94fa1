/*
 * Bridges local TCP clients to a WebRTC data channel by carrying each accepted connection as a
 * numbered session. SetRTCData must run before Run, because it creates the loopback listener that
 * Run accepts on. SetRTCData also queues incoming channel messages from the event handler and
 * drains them on one long-running task that feeds ParseTunnelData. Run gives each client a free
 * session ID, stores it in the client's dictSessions and starts a reader task that forwards local
 * bytes only while the peer's credit in sendBuffSize covers them. ParseTunnelData splits the
 * channel stream into 8-byte headers and payloads and hands each piece to its session.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WebRtc.NET;

namespace IxleTec
{
    public class ServerSocket
    {
        private Daltania_RTC_Client rtc;
        private int port;
        private TcpListener listener;
        /// <summary>
        /// Written by Close and read by the accept task, so volatile keeps the accept loop from
        /// missing the change.
        /// </summary>
        private volatile bool bClosed;
        /// <summary>
        /// Signals the drain task that msgQueue has data; it is set and reset only while msgLock is
        /// held.
        /// </summary>
        public ManualResetEvent channelEvent = new ManualResetEvent(false);
        public readonly object msgLock = new object();
        private ConcurrentQueue<byte[]> msgQueue = new ConcurrentQueue<byte[]>();
        private ushort nextSessionID;
        /// <summary>
        /// Counts header bytes gathered so far; it persists across calls because a channel message
        /// may end partway through a header.
        /// </summary>
        private int iHeaderLeng;
        private ushort headerSID;
        private ushort headerPayloadSize;
        private int headerRecvBufferSize;
        private byte[] byteHeader = new byte[8];
        private Class_LogMessage LogMessage = new Class_LogMessage("AEasyConnectClient");

        public ServerSocket(Daltania_RTC_Client _client, int _port)
        {
            rtc = _client;
            port = _port;
        }

        public void SetRTCData()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            rtc.WebRtc.OnDataMessage += delegate (byte[] data)
            {
                // Enqueue and Set share the lock with the drain task's Reset, so a signal cannot
                // be cleared after new data was queued but before that data was taken.
                lock (msgLock)
                {
                    msgQueue.Enqueue(data);
                    channelEvent.Set();
                }
            };
            Task.Factory.StartNew(delegate
            {
                ConcurrentQueue<byte[]> pending = new ConcurrentQueue<byte[]>();
                do
                {
                    Thread.Sleep(1);
                    // Blocks until the handler signals; the event stays set until the queue is
                    // seen non-empty under the lock.
                    channelEvent.WaitOne();
                    lock (msgLock)
                    {
                        if (msgQueue.Count > 0)
                        {
                            pending = msgQueue;
                            msgQueue = pending;
                            channelEvent.Reset();
                        }
                    }
                    // Only this task calls ParseTunnelData, so the header fields it keeps between
                    // calls are not locked.
                    while (pending.TryDequeue(out var data))
                    {
                        ParseTunnelData(data);
                    }
                }
                while (true);
            }, TaskCreationOptions.LongRunning);
        }

        public void Close()
        {
            try
            {
                if (listener != null)
                {
                    // bClosed is set before Stop so that the exception Stop causes in
                    // AcceptTcpClient ends the accept loop instead of being logged.
                    bClosed = true;
                    listener.Stop();
                }
            }
            catch
            {
            }
        }

        private ushort GetNewSessionID()
        {
            // Skips IDs still in use; the ushort wraps from 65535 to 0. For example, with
            // nextSessionID 3 and IDs 3 and 4 taken, it returns 5 and leaves nextSessionID at 6.
            while (rtc.dictSessions.ContainsKey(nextSessionID))
            {
                nextSessionID++;
                Thread.Sleep(1);
            }
            return nextSessionID++;
        }

        public void Run()
        {
            Task.Factory.StartNew(delegate
            {
                while (true)
                {
                    try
                    {
                        TcpClient tcpClient = listener.AcceptTcpClient();
                        ushort newSid = GetNewSessionID();
                        RTC_Session newSession = new RTC_Session(tcpClient, rtc, newSid);
                        if (!rtc.dictSessions.TryAdd(newSid, newSession))
                        {
                            continue;
                        }
                        // The first packet announces the session with the starting window of 8 MB (8388608),
                        // because recvBuffSize has not been reset yet. It goes once the session is in the
                        // dictionary, so that the peer's first answer (its credit) is not dropped.
                        lock (newSession.sessionLock)
                        {
                            newSession.SendPacket(null, 0, 0);
                        }
                        Task.Factory.StartNew(delegate
                        {
                            Stream stream = newSession.frontEndStream;
                            byte[] buffer = new byte[65535];
                            // Either field at -1 means that direction has closed, so reading stops
                            // once the peer or the local side has finished.
                            while (newSession.sendBuffSize != -1 && newSession.recvBuffSize != -1)
                            {
                                try
                                {
                                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                                    if (bytesRead > 0)
                                    {
                                        while (true)
                                        {
                                            // The peer's credit must cover the whole read before
                                            // it is sent; otherwise the task waits on sendBSEvent.
                                            if (newSession.sendBuffSize >= bytesRead)
                                            {
                                                lock (newSession.sessionLock)
                                                {
                                                    // The credit is checked again under the lock,
                                                    // because the channel side can change it between the
                                                    // first test and taking the lock.
                                                    if (newSession.sendBuffSize == -1 || newSession.recvBuffSize == -1)
                                                    {
                                                        break;
                                                    }
                                                    if (newSession.sendBuffSize < bytesRead)
                                                    {
                                                        newSession.sendBSEvent.Reset();
                                                    }
                                                    else
                                                    {
                                                        newSession.SendPacket(buffer, 0, (ushort)bytesRead);
                                                        // Spends the credit. For example, 10000 bytes of
                                                        // credit and a 4000-byte read leave 6000; at exactly
                                                        // 0 the event is reset so the next read waits.
                                                        newSession.sendBuffSize -= bytesRead;
                                                        if (newSession.sendBuffSize == 0)
                                                        {
                                                            newSession.sendBSEvent.Reset();
                                                        }
                                                        break;
                                                    }
                                                }
                                                Thread.Sleep(1);
                                                continue;
                                            }
                                            newSession.sendBSEvent.WaitOne();
                                        }
                                        continue;
                                    }
                                    // A zero-byte read means the local client closed. -1 marks
                                    // this direction closed, the socket is closed, and an empty packet
                                    // tells the peer. The session is removed only once both directions are -1.
                                    lock (newSession.sessionLock)
                                    {
                                        if (newSession.recvBuffSize != -1)
                                        {
                                            newSession.frontEndSocket.Close();
                                            newSession.recvBuffSize = -1;
                                            newSession.SendPacket(null, 0, 0);
                                            if (newSession.sendBuffSize == -1)
                                            {
                                                rtc.dictSessions.TryRemove(newSid, out var _);
                                            }
                                        }
                                    }
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    LogMessage.WriteErrLog("client stream read ex: " + ex.Message);
                                    // A failed read marks the local side closed; the loop
                                    // condition then decides whether reading continues.
                                    newSession.SetLocalClosed();
                                    Thread.Sleep(10);
                                }
                            }
                        }, TaskCreationOptions.LongRunning);
                    }
                    catch (Exception ex)
                    {
                        // After Close, the accept exception is expected, so the loop exits
                        // quietly.
                        if (bClosed)
                            break;
                        LogMessage.WriteErrLog("Accept Tcp client ex: " + ex.Message);
                        Thread.Sleep(10);
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        private void ParseTunnelData(byte[] data)
        {
            int offset = 0;
            int count;
            RTC_Session session;
            while (data.Length - offset > 0)
            {
                // A header is parsed only once all 8 bytes are present. For example, a 5-byte
                // message stores 5 bytes and returns, and the next message supplies the remaining
                // 3.
                if (iHeaderLeng < 8)
                {
                    count = Math.Min(8 - iHeaderLeng, data.Length - offset);
                    Buffer.BlockCopy(data, offset, byteHeader, iHeaderLeng, count);
                    iHeaderLeng += count;
                    offset += count;
                    if (iHeaderLeng != 8)
                    {
                        break;
                    }
                    // Each field is byte-reversed so that BitConverter on a little-endian host
                    // reads it as big-endian: bytes 0-1 are the session ID, 2-3 the payload length
                    // and 4-7 the receive-window credit.
                    Array.Reverse(byteHeader, 0, 2);
                    Array.Reverse(byteHeader, 2, 2);
                    Array.Reverse(byteHeader, 4, 4);
                    headerSID = BitConverter.ToUInt16(byteHeader, 0);
                    headerPayloadSize = BitConverter.ToUInt16(byteHeader, 2);
                    headerRecvBufferSize = BitConverter.ToInt32(byteHeader, 4);
                }
                // Payload may span messages. For example, a 100-byte payload with 60 bytes left in
                // this message delivers 60 now and leaves headerPayloadSize at 40 for the next
                // call. A header with zero payload still reaches HandlePacket with its credit.
                count = Math.Min(headerPayloadSize, data.Length - offset);
                if (rtc.dictSessions.TryGetValue(headerSID, out session))
                {
                    session.HandlePacket(headerRecvBufferSize, data, offset, (ushort)count);
                }
                headerPayloadSize -= (ushort)count;
                offset += count;
                // The credit is cleared so that it is applied only with the first piece of a
                // payload that is split across messages.
                headerRecvBufferSize = 0;
                if (headerPayloadSize == 0)
                {
                    // Only when the payload is complete does the next byte count as the start of a
                    // new header.
                    iHeaderLeng = 0;
                }
                Thread.Sleep(1);
            }
        }
    }
}
