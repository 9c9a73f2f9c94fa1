/*
 * Runs a console tunnel client that is controlled through standard input and reports on standard
 * output with lines of the form "<code> , <text>". Main validates its arguments, opens a signaling
 * WebSocket and, on a long-running task, configures STUN/TURN servers, builds the peer connection,
 * sends the offer and candidates, and pumps WebRTC messages. The main thread polls static flags
 * set by those callbacks: first for the first candidate from the server, then for ICE to connect.
 * After that it creates the first tunnel, reads the two registration lines, and starts one task
 * that reads commands into g_cmdQueue and one that runs them. It then waits until a stop request
 * or an ICE drop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebRtc.NET;
using WebSocketSharp;
using System.Threading;

using System.Net;
using System.Net.Security;
using System.Web.Script.Serialization;

using System.Security.Authentication;

namespace IxleTec
{
    class CommDef
    {
        /// <summary>
        /// Separates fields in both directions: in output lines written by SendMsgData and in input
        /// lines read by ParseCommand and SplitMessage, for example "4 , 8080 , 22".
        /// </summary>
        public static string MSG_DATA_DELIMITER = " , ";
        /// <summary>
        /// Numbered from 0 in order, so an input code of 4 means ADD_MAP_PORT, 5 means
        /// DELETE_MAP_PORT and 6 means SHUTDOWN.
        /// </summary>
        public enum CmdCode
        {
            HELLO_TEST = 0, 
            REGISTER_NAS_DATA, 
            REGISTER_NAS_SUCCESS, 
            REGISTER_NAS_FAIL, 
            ADD_MAP_PORT, 
            DELETE_MAP_PORT, 
            SHUTDOWN
        };

        /// <summary>
        /// strBuffer holds the raw input line. ParseCommand fills cmdCode and msg from it.
        /// </summary>
        public struct CmdMsg
        {
            public string strBuffer;
            public CmdCode cmdCode;
            public string msg;
            public int size;
        }
        /// <summary>
        /// The integer value is the first field of each output line. PARAM_ERROR is -1 and the rest
        /// count up from CLIENT_STARTUP at 0, so CONNECT_SUCCESS is 9 and CMD_CALLBACK_HI is 15.
        /// </summary>
        public enum MsgCode
        {
            PARAM_ERROR = -1,
            CLIENT_STARTUP, 
            VERSION_DIFFERNT, 
            CLIENT_CONNECT_ERROR,
            PORT_MAPPING_ERROR,
            STANDARD_INPUT_BROKEN,
            CLIENT_RECONNECT_ERROR,
            UPDATE_TUNNEL_INFO,
            REGISTER_TO_NAS, 
            REGISTER_TO_NAS_SUCCESS,
            CONNECT_SUCCESS,
            ON_DISCONNECT,
            ON_NOTIFY, 
            STOP_CONNECT_SUCCESS,
            STOP_CONNECT_FAIL,
            PROCESS_EXIT, 
            CMD_CALLBACK_HI, 
            CMD_CALLBACK_ADD_MAP_PORT_SUCCESS,
            CMD_CALLBACK_DELETE_MAP_PORT_SUCCESS
        };
    }

    class Program
    {
        /// <summary>
        /// Target of JavaScriptSerializer for each signaling message. type selects the handling in
        /// ConnectWebSocket.
        /// </summary>
        public class pcSDP
        {
            public string id { set; get; }
            public string type { set; get; }
            public string description { set; get; }
        }

        public class Candidate
        {
            public string id { set; get; }
            public string type { set; get; }
            public string candidate { set; get; }
            public string mid { set; get; }
        }

        enum ConnectionState
        {
            CONN_FAIL = -1,
            CONN_SUCCESS = 0, 
            CONN_UNKNOWN = 1
        }

        /// <summary>
        /// Set only after the argument checks pass. StopConn does nothing until then.
        /// </summary>
        private static bool g_bClientEnable = false;
        private static int g_iReconnectFlag = -1;   // -1 Init/ -2 stopConn
        /// <summary>
        /// Set just before the command tasks start, and read by CtrlHandler to decide whether
        /// Ctrl+C is cancelled.
        /// </summary>
        private static bool g_bCmdLoop = false;
        /// <summary>
        /// Shared by the input task (enqueue) and the queue task (dequeue).
        /// </summary>
        private static ConcurrentQueue<CommDef.CmdMsg> g_cmdQueue = new ConcurrentQueue<CommDef.CmdMsg>();

        /// <summary>
        /// One entry per mapped local port. DeleteMapPort finds an entry by its localport text.
        /// </summary>
        private static List<Daltania_RTC_Client> list_rtcClient = new List<Daltania_RTC_Client>();

        private static WebSocket spWebsocket = null;
        /// <summary>
        /// Shared conductor. Its peer connection is built on the connection task in Main, and it is
        /// passed to every Daltania_RTC_Client.ConnectNAS.
        /// </summary>
        private static ManagedConductor WebRtc;
        /// <summary>
        /// Set from WebRTC and WebSocket callbacks on other threads, and polled by the main thread.
        /// </summary>
        private static bool bDisconnectOrFail = false;

        /// <summary>
        /// Becomes true on the first "candidate" message from the signaling server, not when the
        /// socket opens.
        /// </summary>
        private static bool bWS_Opened = false;
        private static bool bConnectFail = false;
        private static bool bIceConnected = false;

        private static ConnConfig conf_client;
        private class ConnConfig
        {
            public UInt16 nLocalPort;
            public string strSessionID;
            public UInt16 nRemotePort;
            public string signalingUrl;
            public List<string> stunUrls;
        }

        /// <summary>
        /// Writes one output line. For example, CONNECT_SUCCESS with "Connect success!" prints "9 ,
        /// Connect success!", and PARAM_ERROR prints a line starting with "-1 , ".
        /// </summary>
        private static void SendMsgData(CommDef.MsgCode _code, string data = "")
        {
            Console.WriteLine((int)_code + CommDef.MSG_DATA_DELIMITER + data);
        }

        private static string Get_Current_DateTime()
        {
            return DateTime.Now.ToString("MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Closes and forgets the signaling socket, then reports STOP_CONNECT_SUCCESS. This runs on
        /// every exit path of Main after the arguments are accepted.
        /// </summary>
        private static void StopConn()
        {
            if(g_bClientEnable)
            {
                if (spWebsocket != null)
                {
                    spWebsocket.Close();
                    spWebsocket = null;
                }

                SendMsgData(CommDef.MsgCode.STOP_CONNECT_SUCCESS, "Stop connection success");
            }
        }

        /// <summary>
        /// Returns field idx of msg split on " , ", or "" when msg is null or empty or has too few
        /// fields. For "8080 , 22", idx 1 gives "22" and idx 2 gives "".
        /// </summary>
        private static string SplitMessage(string msg, int idx)
        {
            if (!String.IsNullOrEmpty(msg))
            {
                string[] strDelimiter = { CommDef.MSG_DATA_DELIMITER };
                string[] splits = msg.Split(strDelimiter, StringSplitOptions.None);
                if (splits.Length > idx)
                {
                    return splits[idx];
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Message is "&lt;local port&gt; , &lt;remote port&gt;". A local port that is not a number
        /// from 0 to 65535 is reported as a port mapping error.
        /// </summary>
        private static void AddMapPort(string msg)
        {
            try
            {
                UInt16 _Local = Convert.ToUInt16(SplitMessage(msg, 0));
                string _Remote = SplitMessage(msg, 1);
                Daltania_RTC_Client rtc_client = new Daltania_RTC_Client();
                rtc_client.SetServerSocket(_Local, _Remote);
                // Uses the default bTask true, so the offer is created on a task and this call
                // returns without waiting for it.
                rtc_client.ConnectNAS(WebRtc);

                if(!bWS_Opened)
                {
                    SendMsgData(CommDef.MsgCode.PORT_MAPPING_ERROR, "Add mapping port error");
                }

                list_rtcClient.Add(rtc_client);
                string _desc = "Add map port " + _Local + " to " + _Remote + " success!";
                SendMsgData(CommDef.MsgCode.CMD_CALLBACK_ADD_MAP_PORT_SUCCESS, _desc);
            }
            catch
            {
                SendMsgData(CommDef.MsgCode.PORT_MAPPING_ERROR, "Add mapping port error");
            }
        }

        /// <summary>
        /// msg is compared as text with the port string that SetServerSocket stored, so "08080"
        /// does not match a tunnel on port 8080.
        /// </summary>
        private static void DeleteMapPort(string msg)
        {
            int idx = list_rtcClient.FindIndex(x => x.localport == msg);

            if(idx > -1)
            {
                // The entry leaves the list, and its listening socket and sessions are closed.
                list_rtcClient[idx].Close();
                list_rtcClient.RemoveAt(idx);

                string _desc = "Delete mapped port " + msg + " success!";
                SendMsgData(CommDef.MsgCode.CMD_CALLBACK_DELETE_MAP_PORT_SUCCESS, _desc);
            }
            else
            {
                SendMsgData(CommDef.MsgCode.PORT_MAPPING_ERROR, "Delete mapping port error");
            }
        }

        /// <summary>
        /// Splits at the first separator only, so the text after it keeps any further separators
        /// (for "4 , 8080 , 22" msg is "8080 , 22"). With no separator, or nothing after it,
        /// cmdCode stays at its default HELLO_TEST and msg stays null; so it does for a null line
        /// (end of input) and for a code that is not an integer.
        /// </summary>
        private static void ParseCommand(ref CommDef.CmdMsg cmd)
        {
            string[] strDelimiter = { CommDef.MSG_DATA_DELIMITER };
            string strCode = cmd.strBuffer ?? "";

            int iPrev = 0;
            int iPos = strCode.IndexOf(strDelimiter[0]);

            if (iPos > -1)
            {
                List<string> splits = new List<string>();
                // Example: for "4 , 8080", iPos is 1, so splits[0] is "4", iPrev becomes 4 and
                // splits[1] is "8080".
                splits.Add(strCode.Substring(iPrev, iPos));
                iPrev = iPos + strDelimiter[0].Length;

                if ((iPrev > -1) && (iPrev < strCode.Length))
                {
                    splits.Add(strCode.Substring(iPrev));
                }

                // TryParse accepts surrounding spaces. An integer outside CmdCode is still cast,
                // and CmdProcess then drops it in its default branch.
                if (splits.Count == 2 && Int32.TryParse(splits[0], out int iCode))
                {
                    cmd.cmdCode = (CommDef.CmdCode)iCode;
                    cmd.msg = splits[1];
                }
            }
        }

        /// <summary>
        /// Dispatches one parsed command, and ignores any code it does not know. A line that
        /// ParseCommand could not split stays HELLO_TEST with a null msg, so it is answered with
        /// the line "15 , ".
        /// </summary>
        private static void CmdProcess(CommDef.CmdMsg cmd)
        {
            CommDef.CmdCode cmdCode = cmd.cmdCode;
            string msg = cmd.msg;

            switch (cmdCode)
            {
                case CommDef.CmdCode.HELLO_TEST:
                    SendMsgData(CommDef.MsgCode.CMD_CALLBACK_HI, msg);
                    break;

                case CommDef.CmdCode.REGISTER_NAS_DATA:
                case CommDef.CmdCode.REGISTER_NAS_SUCCESS:
                case CommDef.CmdCode.REGISTER_NAS_FAIL:
                    // For Register To Nas use
                    break;

                case CommDef.CmdCode.ADD_MAP_PORT:
                    AddMapPort(msg);
                    break;

                case CommDef.CmdCode.DELETE_MAP_PORT:
                    DeleteMapPort(msg);
                    break;

                case CommDef.CmdCode.SHUTDOWN:
                    // Passing null arguments makes CtrlHandler only set the stop flag and print;
                    // it does not touch any event arguments.
                    CtrlHandler(null, null);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Reads exactly two lines in order: first the register port pair, then a line whose code
        /// must be REGISTER_NAS_SUCCESS. An empty first line fails at once, and so does a null
        /// (end of input) second line.
        /// </summary>
        private static Boolean RegisterToNas()
        {
            // Register To Nas
            SendMsgData(CommDef.MsgCode.REGISTER_TO_NAS,
                "Register To NAS");
            bool bSuccess = false;

            CommDef.CmdMsg cmdLine = new CommDef.CmdMsg();
            cmdLine.strBuffer = Console.ReadLine();

            if (!String.IsNullOrEmpty(cmdLine.strBuffer))
            {
                ParseCommand(ref cmdLine);
                // Only msg of the first line is used; its code is not checked. A port field that
                // is not a number throws here, and nothing in this method catches the exception.
                UInt16 _Local = Convert.ToUInt16(SplitMessage(cmdLine.msg, 0));
                string _Remote = SplitMessage(cmdLine.msg, 1);

                // Passing true makes the first close of session 0 in this tunnel wait 5 s.
                // ConnectNAS runs in task mode, so this call does not wait for the offer.
                Daltania_RTC_Client rtc_client = new Daltania_RTC_Client(true);
                rtc_client.SetServerSocket(_Local, _Remote);
                rtc_client.ConnectNAS(WebRtc, true);
                list_rtcClient.Add(rtc_client);

                SendMsgData(CommDef.MsgCode.REGISTER_TO_NAS_SUCCESS,
                    "Bind register port success");

                CommDef.CmdMsg cmdSignal = new CommDef.CmdMsg();
                cmdSignal.strBuffer = Console.ReadLine();
                ParseCommand(ref cmdSignal);

                if (cmdSignal.cmdCode == CommDef.CmdCode.REGISTER_NAS_SUCCESS)
                {
                    bSuccess = true;
                }

            }
            return bSuccess;
        }

        private static void CtrlHandler(object sender, ConsoleCancelEventArgs e)
        {
            // Every loop that polls g_iReconnectFlag stops when it sees -2: the queue task, the
            // input task and the main wait in Main.
            g_iReconnectFlag = -2;
            // Ctrl+C once the commands run: the main loop stops through StopConn; before that, the default kill
            if (e != null && g_bCmdLoop)
                e.Cancel = true;
            Console.WriteLine("Receive singal");
        }

        /// <summary>
        /// Polls the queue every 2 ms and parses and runs at most one command per pass. The stop
        /// flag is checked after each pass, so commands still queued when it is set are left
        /// unprocessed.
        /// </summary>
        private static void CmdQueueHandler()
        {
            while (true)
            {
                if (g_cmdQueue.TryDequeue(out CommDef.CmdMsg cmd))
                {
                    ParseCommand(ref cmd);
                    CmdProcess(cmd);
                }

                if (g_iReconnectFlag == -2)
                {
                    break;
                }

                Thread.Sleep(2);
            }
            Console.WriteLine("Queue handler exit");
        }

        /// <summary>
        /// The stop flag is only checked after ReadLine returns, so this loop can stay blocked on
        /// input after shutdown. The end of input is reported as broken input and stops the client.
        /// </summary>
        private static void CmdInputHandler()
        {
            while (true)
            {
                // Recv Connect Control from Daltania Easy Connect GUI
                try
                {
                    CommDef.CmdMsg cmdLine = new CommDef.CmdMsg();
                    cmdLine.strBuffer = Console.ReadLine();
                    // Turning end of input into an exception sends it down the same path as a read
                    // error: STANDARD_INPUT_BROKEN is reported and the stop flag is set.
                    if (null == cmdLine.strBuffer)
                        throw new System.IO.EndOfStreamException();
                    g_cmdQueue.Enqueue(cmdLine);
                }
                catch
                {
                    SendMsgData(CommDef.MsgCode.STANDARD_INPUT_BROKEN, "");
                    g_iReconnectFlag = -2;
                    return;
                }

                if (g_iReconnectFlag == -2)
                {
                    break;
                }

                Thread.Sleep(2);
            }
            Console.WriteLine("Input handler exit");
        }

        private static void ConnectWebSocket(string url)
        {
            // A new socket is made only when there is none or the current one is not open, so a
            // second call while connected does nothing.
            if(spWebsocket == null || spWebsocket.ReadyState != WebSocketState.Open)
            {
                spWebsocket = new WebSocket(url);
                // A ws:// socket has no SslConfiguration (its getter throws).
                if (spWebsocket.IsSecure)
                {
                spWebsocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
                spWebsocket.SslConfiguration.ServerCertificateValidationCallback = ((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
                }

                spWebsocket.OnOpen += (sender, e) =>
                {
                };

                // A signaling link that fails or closes before its candidate ends the startup wait.
                spWebsocket.OnError += (sender, e) =>
                {
                    // Once startup has passed, Main no longer reads bConnectFail, so a later error
                    // or close of this socket does not stop the process.
                    bConnectFail = true;
                };

                spWebsocket.OnClose += (sender, e) =>
                {
                    bConnectFail = true;
                };

                spWebsocket.OnMessage += (sender, e) =>
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // An "answer" message is handed to the conductor. A "candidate" message is
                    // added to the conductor at line index 0 and also marks signaling as working.
                    // Any other type counts as a connection failure.
                    pcSDP recvSDP = js.Deserialize<pcSDP>(e.Data);
                    if(recvSDP.type == "answer")
                    {
                        WebRtc.OnOfferReply(recvSDP.type, recvSDP.description);
                    }
                    else if(recvSDP.type == "candidate")
                    {
                        Candidate recvCandidate = js.Deserialize<Candidate>(e.Data);
                        WebRtc.AddIceCandidate(recvCandidate.mid, 0, recvCandidate.candidate);
                        bWS_Opened = true;
                    }
                    else
                    {
                        bConnectFail = true;
                    }
                };
                // Create websocket connection
                spWebsocket.Connect();
            }
        }

        private static string RandomString(int length)
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            // The generator is seeded from the current ticks. Each of the length characters is
            // drawn from the 62 letters and digits.
            var random = new Random((int)DateTime.Now.Ticks);
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(chars.Length)]).ToArray());
        }

        /// <summary>
        /// Arguments are: local port, session id, remote port, signaling URL, a count N, and then N
        /// STUN/TURN entries, so there must be exactly 5 + N arguments. For example, N = 2 needs 7.
        /// A port argument that is not a number throws from Convert.ToUInt16 after the count
        /// checks.
        /// </summary>
        static void Main(string[] args)
        {
            ServicePointManager.Expect100Continue = false;

            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            // The check is a text match on the OS version string: it chooses an explicit list of
            // TLS versions, or else the system default.
            if (Environment.OSVersion.ToString().Contains("6.1"))
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            else
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            }

            SendMsgData(CommDef.MsgCode.CLIENT_STARTUP, "Client process start");

            int ret = 1;
            // The handler is registered before argument parsing, but CtrlHandler cancels Ctrl+C
            // only once g_bCmdLoop is set.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(CtrlHandler);

            // Parameter Count
            if(args.Length < 5)
            {
                SendMsgData(CommDef.MsgCode.PARAM_ERROR, "The parameters error1.");
                return;
            }

            int iUrls = 0;
            try
            {
                iUrls = Convert.ToInt32(args[4]);
            }
            catch
            {
                SendMsgData(CommDef.MsgCode.PARAM_ERROR, "The parameters error2.");
                return;
            }

            if (args.Length != (5 + iUrls))
            {
                SendMsgData(CommDef.MsgCode.PARAM_ERROR, "The parameters error3.");
                return;
            }

            g_bClientEnable = true;
            conf_client = new ConnConfig();

            // Local parameters
            conf_client.nLocalPort = Convert.ToUInt16(args[0]);
            conf_client.strSessionID = args[1];
            conf_client.nRemotePort = Convert.ToUInt16(args[2]);
            // Signaling Server, stun Server
            conf_client.signalingUrl = args[3];
            conf_client.stunUrls = new List<string>();
            for (int idx = 0; idx < iUrls; idx++)
            {
                conf_client.stunUrls.Add(args[5 + idx]);
            }

            // Initialize WebRTC
            WebRtc = new ManagedConductor();
            bDisconnectOrFail = false;
            bWS_Opened = false;
            bConnectFail = false;
            bIceConnected = false;
            // The 8-character id fills {0} in the signaling URL. A URL without a placeholder is
            // used as given.
            string strUniqeID = RandomString(8);

            Console.WriteLine(String.Format(conf_client.signalingUrl, strUniqeID));
            ConnectWebSocket(String.Format(conf_client.signalingUrl, strUniqeID));

            Task connTask = Task.Factory.StartNew(() =>
            {
                ManagedConductor.InitializeSSL();
                for (int i = 0; i < conf_client.stunUrls.Count; i++)
                {
                    // An entry containing "turn" is split on '|', and its first three fields are
                    // passed. For example, "a|b|c" gives "a", "b" and "c", and an entry with fewer
                    // than three fields throws. Other entries are passed alone, with empty second
                    // and third arguments.
                    if (conf_client.stunUrls[i].IndexOf("turn") > -1)
                    {
                        string[] spt = conf_client.stunUrls[i].Split('|');
                        WebRtc.AddServerConfig(spt[0], spt[1], spt[2]);
                    }
                    else
                    {
                        WebRtc.AddServerConfig(conf_client.stunUrls[i], string.Empty, string.Empty);
                    }
                }
                // The peer connection is built after every server entry has been added. The
                // handlers below are attached before CreateOffer, so the offer and early
                // candidates reach the WebSocket.
                WebRtc.InitializePeerConnection();

                //Got an offer from this peer, Send it to the remote peer
                WebRtc.OnSuccessOffer += (string strDescription) =>
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    string sendSDPJson = js.Serialize(
                    new
                    {
                        type = "offer",
                        description = strDescription
                    });
                    // Sends the offer as JSON with type "offer" and the SDP in description. The
                    // answer comes back through OnMessage.
                    spWebsocket.Send(sendSDPJson);
                };

                //Got our ICECandidate, send it
                WebRtc.OnIceCandidate += (string sdp_mid, int sdp_mline_index, string candidate) =>
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    string sendCandidate = js.Serialize(
                        new
                        {
                            type = "candidate",
                            Mid = sdp_mid,
                            candidate = candidate
                        });
                    spWebsocket.Send(sendCandidate);
                };


                // Received Answer
                WebRtc.OnSuccessAnswer += (string sdp) =>
                {
                };

                //Error while creating an offer
                WebRtc.OnFailure += (string error) =>
                {
                };

                //General error handler
                WebRtc.OnError += delegate ()
                {
                };

                // Disconnected and Failed both set bDisconnectOrFail. That flag aborts the ICE
                // wait during startup and ends the main loop later. Connected releases the ICE
                // wait.
                WebRtc.OnIceConnectionChange += (string state) =>
                {
                    // tell main thread for ice connect fail, if "Disconnected","Failed"
                    switch (state)
                    {
                        case "Disconnected":
                        case "Failed":
                            Console.WriteLine("dis fail");
                            bDisconnectOrFail = true;
                            break;
                        case "Connected":
                            bIceConnected = true;
                            break;
                    }
                };

                // The label uses the remote port argument, in the same "tunnel-<port>" form that
                // Daltania_RTC_Client uses.
                WebRtc.CreateDataChannel("tunnel-" + args[2]);
                WebRtc.CreateOffer();

                try
                {
                    while (WebRtc.ProcessMessages(1000)) { };
                    WebRtc.ProcessMessages(1000);
                }
                catch
                {
                    bConnectFail = true;
                }
            }, TaskCreationOptions.LongRunning);

            // This polls every 5 ms with no timeout. It ends on the first candidate from the
            // server or on any failure flag.
            while (!bWS_Opened && !bConnectFail)
            {
                Thread.Sleep(5);
            }

            if (!bWS_Opened)
            {
                // With the code in front, the printed line is "2 , 0 , Web Socket connect fail".
                string strMsg = "0" + CommDef.MSG_DATA_DELIMITER + "Web Socket connect fail";
                SendMsgData(CommDef.MsgCode.CLIENT_CONNECT_ERROR, strMsg);
                ret = -1;
                StopConn();
                return;
            }

            // This waits for ICE to connect. A Disconnected or Failed state seen during the wait
            // reports "ice change fail" and exits.
            while (!bIceConnected)
            {
                Thread.Sleep(5);
                if (bDisconnectOrFail)
                {
                    string strMsg = "ice change fail";
                    SendMsgData(CommDef.MsgCode.CLIENT_CONNECT_ERROR, strMsg);
                    ret = -1;
                    StopConn();
                    return;
                }
            }

            Daltania_RTC_Client rtc_client = new Daltania_RTC_Client();

            rtc_client.SetServerSocket(conf_client.nLocalPort, conf_client.nRemotePort.ToString());
            // The synchronous mode blocks until the offer callback has scanned the SDP, so
            // bRelayMode is settled before the check below.
            rtc_client.ConnectNAS(WebRtc, false);
            list_rtcClient.Add(rtc_client);
            if (rtc_client.bRelayMode)
            {
                string update_msg = "Time , Client , Server , 8 , IP";
                SendMsgData(CommDef.MsgCode.UPDATE_TUNNEL_INFO, update_msg);
            }

            if (RegisterToNas())
            {
                SendMsgData(CommDef.MsgCode.CONNECT_SUCCESS, "Connect success!");
                ret = 0;
            }
            else
            {
                ret = -1;
            }

            if (ret != 0)
            {
                StopConn();
                return;
            }

            // Handle cmd list operation
            g_bCmdLoop = true;
            Task.Factory.StartNew(() =>
            {
                CmdQueueHandler();
            }, TaskCreationOptions.LongRunning);

            // Handle command from input
            Task.Factory.StartNew(() =>
            {
                CmdInputHandler();
            }, TaskCreationOptions.LongRunning);

            // Wait for shutdown or disconnect
            do
            {
                Thread.Sleep(3000);

                if (g_iReconnectFlag == -2)
                {
                    break;
                }

            } while (!bDisconnectOrFail);


            StopConn();
        }
    }
}
