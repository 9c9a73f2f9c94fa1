/*
 * Carries one accepted local TCP connection as a session of a Daltania_RTC_Client data channel,
 * identified by sessionID. Data from the channel goes to HandlePacket, which writes it to the
 * local socket. SendPacket sends through the client's DataChannelSendPacket with the current
 * receive count as the window. Two counters, guarded by sessionLock, carry both flow control and
 * close state, and -1 in either one marks that direction closed. Once both directions are closed,
 * the session removes itself from the client's dictSessions.
 */
using System;
using System.Net.Sockets;
using IO = System.IO;
using System.Threading;

namespace IxleTec
{
    public class RTC_Session
    {
        public TcpClient frontEndSocket;
        public NetworkStream frontEndStream;
        public IO.BufferedStream frontEndBuffStream;

        private Daltania_RTC_Client rtc;
        public ushort sessionID;
        /// <summary>
        /// Send credit granted by the far side. It grows with each positive window header, and -1
        /// means the remote side closed.
        /// </summary>
        public int sendBuffSize = 0;
        /// <summary>
        /// Bytes received since the last window report. It starts at 8388608, above the 524288
        /// threshold, so the first data packet triggers a report at once. It is -1 once the local
        /// side is closed.
        /// </summary>
        public int recvBuffSize = 8388608;
        /// <summary>
        /// Set when credit arrives while none was left, and also on remote close, so a waiter wakes
        /// in both cases.
        /// </summary>
        public ManualResetEvent sendBSEvent = new ManualResetEvent(false);
        public readonly Object sessionLock = new Object();

        public RTC_Session(TcpClient _client, Daltania_RTC_Client _rtc_pc, ushort _dc_sid)
        {
            this.frontEndSocket = _client;
            this.rtc = _rtc_pc;
            this.sessionID = _dc_sid;

            this.frontEndStream = this.frontEndSocket.GetStream();
            // The buffer is 8388608 / 16 = 524288 bytes, the same figure HandlePacket uses as its
            // report threshold.
            this.frontEndBuffStream = new System.IO.BufferedStream(this.frontEndStream, 8388608 / 16);
        }

        public void SetLocalClosed()
        {
            lock (sessionLock)
            {
                // This guard sends the close message only once. Because recvBuffSize is already
                // -1, SendPacket puts -1 in the window field.
                if (recvBuffSize != -1)
                {
                    frontEndSocket.Close();
                    recvBuffSize = -1;

                    // send close message to nas
                    SendPacket(null, 0, 0);
                }

                // The session leaves the dictionary only after both sides have closed.
                // SetRemoteClosed sets sendBuffSize before calling here, so a remote close always
                // ends in removal.
                if (this.sendBuffSize == -1)
                {
                    RTC_Session tmp_RTC;
                    rtc.dictSessions.TryRemove(sessionID, out tmp_RTC);
                }
            }
        }

        public void SetRemoteClosed()
        {
            lock (sessionLock)
            {
                sendBuffSize = -1;
                // Setting the event wakes anything waiting for credit, which then sees -1.
                // SetLocalClosed takes the same lock again, and C# lock allows that on the same
                // thread.
                sendBSEvent.Set();
                SetLocalClosed();
            }
        }

        public void HandlePacket(int rbsHeader, byte[] payloadData, int dataOffset, ushort dataSize)
        {
            lock (sessionLock)
            {

                // After a remote close, any further packet for this session is ignored.
                if (sendBuffSize == -1)
                {
                    return;
                }

                if (rbsHeader == -1)
                {
                    SetRemoteClosed();
                }
                else if (rbsHeader > 0)
                {
                    // Example: with sendBuffSize at 0, a header of 4096 makes it 4096, which
                    // equals the header, so the event is set. Starting from 100, it becomes 4196
                    // and the event is not set.
                    sendBuffSize += rbsHeader;

                    if (sendBuffSize == rbsHeader)
                    {
                        sendBSEvent.Set();
                    }
                }

                if (recvBuffSize == -1)
                {
                    return;
                }

                if (dataSize == 0)
                {
                    // No need force data, return now
                    return;
                }

                recvBuffSize += dataSize;

                // Once more than 524288 bytes have arrived since the last report, an empty packet
                // carries the count as the new window, and SendPacket resets the count to 0.
                if (recvBuffSize > (8388608 / 16))
                {
                    SendPacket(null, 0, 0);
                }
            }

            // The write and flush run outside the lock, so other calls that take sessionLock are
            // not held up by the local socket. A failed write closes the local side.
            try
            {
                frontEndBuffStream.Write(payloadData, dataOffset, dataSize);
                frontEndBuffStream.Flush();
            }
            catch (Exception)
            {
                SetLocalClosed();
            }
        }

        public bool SendPacket(byte[] PayloadData, int dataStart, ushort dataSize)
        {
            // The current receive count always goes out as the window: a count means a credit
            // report, and -1 means a close. A positive count is reset afterwards, so counting
            // starts again from 0. The method always returns true.
            rtc.DataChannelSendPacket(sessionID, dataSize, recvBuffSize, PayloadData, dataStart);

            if (recvBuffSize > 0)
            {
                recvBuffSize = 0;
            }

            return true;
        }

    }
}
