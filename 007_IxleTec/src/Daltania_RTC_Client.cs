/*
 * Carries one port tunnel: a TCP listener on a local port, plus the accepted connections, which
 * are multiplexed as sessions over a WebRTC data channel. ConnectNAS builds this object's own
 * conductor from the shared one that is passed in, opens a data channel labelled "tunnel-<remote
 * port>" and creates an offer. In synchronous mode, ConnectNAS waits until the offer callback has
 * scanned the SDP for a relay candidate. Sessions share dictSessions and send through
 * DataChannelSendPacket, which puts an 8-byte header in front of every payload.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

using IO = System.IO;
using WebRtc.NET;

namespace IxleTec
{
    public class Daltania_RTC_Client
    {
        /// <summary>
        /// This client's own conductor. Its peer connection is initialized from the conductor given
        /// to ConnectNAS, and every outgoing packet goes through it.
        /// </summary>
        public ManagedConductor WebRtc;
        /// <summary>
        /// When true, the first close packet for session 0 is delayed once, by 5 seconds (see
        /// DataChannelSendPacket).
        /// </summary>
        public bool bWaitClose = false;
        public bool bRelayMode = false;
        /// <summary>
        /// Set by the OnSuccessOffer handler and polled by ConnectNAS in synchronous mode. It is
        /// cleared before each synchronous connect.
        /// </summary>
        private bool bCheckFinish = false;

        private ServerSocket ss;
        /// <summary>
        /// Sessions keyed by their 16-bit session id. A session removes itself from here once both
        /// its local and remote sides are closed.
        /// </summary>
        public ConcurrentDictionary<UInt16, RTC_Session> dictSessions = new ConcurrentDictionary<UInt16, RTC_Session>();

        public String localport;
        public String remoteport;

        public Daltania_RTC_Client(Boolean wait = false)
        {
            WebRtc = new ManagedConductor();
            bWaitClose = wait;
            bRelayMode = false;
        }

        /// <summary>
        /// This must be called before ConnectNAS or Close, because both use the object created
        /// here. The remote port is kept as text and becomes part of the data channel label.
        /// </summary>
        public void SetServerSocket(UInt16 _Local, string _Remote)
        {
            localport = _Local.ToString();
            remoteport = _Remote;
            
            ss = new ServerSocket(this, _Local);
        }

        /// <summary>
        /// Stops listening on the local port and closes its sessions.
        /// </summary>
        public void Close()
        {
            ss.Close();
            foreach (RTC_Session session in dictSessions.Values)
                session.SetLocalClosed();
        }

        /// <summary>
        /// With bTask true, InitialMC runs on a task and the listener is started at once, without
        /// waiting for the offer. With false, the caller polls every 5 ms until the offer handler
        /// has finished, so bRelayMode is settled on return. There is no timeout in that wait.
        /// </summary>
        public void ConnectNAS(ManagedConductor mc, Boolean bTask = true)
        {
            if (bTask)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    InitialMC(mc);
                });
            }
            else
            {
                bCheckFinish = false;
                InitialMC(mc);
                while (!bCheckFinish)
                {
                    System.Threading.Thread.Sleep(5);
                }
            }

            ss.SetRTCData();
            ss.Run();
        }
        
        private unsafe void InitialMC(ManagedConductor mc)
        {
            ManagedConductor.InitializeSSL();

            WebRtc.InitializePC(mc.cd);

            // The handler is attached before CreateOffer so that it is already in place when the
            // offer completes.
            WebRtc.OnSuccessOffer += (string strDescription) =>
            {
                String[] strDelimiter = { "\r\n" };
                String[] splits = strDescription.Split(strDelimiter, StringSplitOptions.None);
                String strDst = "";
 
                // Check relay mode
                // Connect with relay if connected with self Daltania's address
                foreach (var item in splits)
                {
                    // The match ignores case. From a line such as "c=IN IP4 <address>",
                    // Substring(9) drops the 9-character "c=IN IP4 " prefix and keeps the address.
                    // A c= line of 9 characters or fewer leaves strDst unchanged.
                    if (item.ToLower().IndexOf("c=in") > -1)
                    {
                        if (item.Length > 9)
                        {
                            strDst = item.Substring(9);
                        }
                    }
                    else if (
                        item.ToLower().IndexOf("a=candidate:") > -1 &&
                        item.ToLower().IndexOf(strDst) > -1 &&
                        item.ToLower().IndexOf("relay") > -1
                    )
                    {
                        // A candidate line counts if it mentions "relay" and contains the address
                        // taken from the c= line. Before any c= line is seen, strDst is empty and
                        // matches every line, so an earlier relay candidate also sets relay mode.
                        bRelayMode = true;
                    }
                }
                bCheckFinish = true;
            };
            WebRtc.CreateDataChannel("tunnel-" + remoteport);
            WebRtc.CreateOffer();
        }

        /// <summary>
        /// Frames one packet as 2 bytes of session id, 2 bytes of payload size and 4 bytes of
        /// window, followed by plSize payload bytes taken from payload starting at plStart.
        /// BitConverter gives host byte order, and the Reverse calls turn that into big-endian
        /// order on a little-endian host. For example, sid 3 becomes 00 03. A window of -1 marks a
        /// close, and plSize 0 sends the header alone.
        /// </summary>
        public void DataChannelSendPacket(UInt16 sid, UInt16 plSize, Int32 rbSize, Byte[] payload, int plStart)
        {
            IntPtr un_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(8 + plSize);

            Byte[] sidBytes = BitConverter.GetBytes(sid);
            Byte[] sizeBytes = BitConverter.GetBytes(plSize);
            Byte[] windowBytes = BitConverter.GetBytes(rbSize);

            Array.Reverse(sidBytes);
            Array.Reverse(sizeBytes);
            Array.Reverse(windowBytes);

            System.Runtime.InteropServices.Marshal.Copy(sidBytes, 0, un_ptr, 2);
            System.Runtime.InteropServices.Marshal.Copy(sizeBytes, 0, un_ptr + 2, 2);
            System.Runtime.InteropServices.Marshal.Copy(windowBytes, 0, un_ptr + 4, 4);
            
            if (plSize > 0)
            {
                System.Runtime.InteropServices.Marshal.Copy(payload, plStart, un_ptr + 8, plSize);
            }

            // This applies only to a close (negative window) on session 0 while bWaitClose is set.
            // The thread sleeps once, for 5 s, and then clears the flag, so later closes are not
            // delayed.
            if ((sid == 0) && (rbSize < 0) && bWaitClose)
            {
                System.Threading.Thread.Sleep(5000);
                bWaitClose = false;
            }


            // The header and payload are sent as one buffer of 8 + plSize bytes. The unmanaged
            // memory is freed right after the send returns.
            WebRtc.DataChannelSendText(un_ptr, 8 + plSize);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(un_ptr);
        }
    }
}
