/*
 * Finds the NAS devices on the network: Scan_Server sends one UDP query (SCAN_QUERY to SCAN_PORT) and each
 * NAS answers it with its description in JSON. The query goes to the broadcast address unless the
 * Scan_Address value under HKCU\Software\DALTANIA\Control Center names another (127.0.0.1 for runs and
 * tests). Each NAS found raises Event_Server_Found once; Event_Scan_Completed follows when no answer
 * has come for SCAN_TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NasScanManager
{
    /// <summary>
    /// One NAS as read from its scan answer; Address, HostSite and IsSameSubnet come from the
    /// sender and the local network, not from the JSON.
    /// </summary>
    public class NasInfo
    {
        public string ServerName { get; set; }
        public string HostID { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string Address { get; set; }
        public string SerialNumber { get; set; }
        public string HostSite { get; set; }
        public bool IsHttps { get; set; }
        public uint Port { get; set; }
        public bool HasInitial { get; set; }
        public bool IsSupportWOL { get; set; }
        public bool IsSameSubnet { get; set; }
        public List<string> MacAddrList { get; set; }
        public string BiosVer { get; set; }
    }

    public class ScanEventArgs : EventArgs
    {
        /// <summary>
        /// Null in the Event_Scan_Completed arguments.
        /// </summary>
        public NasInfo nasInfo { get; private set; }

        public ScanEventArgs(NasInfo info)
        {
            nasInfo = info;
        }
    }

    public class NasScanCtrl
    {
        private const string SCAN_QUERY = "NAS_SCAN";
        private const int SCAN_PORT = 9099;
        private const int SCAN_TIMEOUT = 2000;
        private const string REG_VALUE_SCAN_ADDRESS = "Scan_Address";

        public event EventHandler<ScanEventArgs> Event_Server_Found;
        public event EventHandler<ScanEventArgs> Event_Scan_Completed;

        public void Scan_Server()
        {
            // HostIDs already reported, so a NAS that answers more than once raises
            // Event_Server_Found only once.
            HashSet<string> found = new HashSet<string>();
            byte[] query = Encoding.ASCII.GetBytes(SCAN_QUERY);

            // Port 0 lets the system pick a free local port, and the answers come back to it.
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.EnableBroadcast = true;
                // Each Receive waits at most this long, so the loop ends SCAN_TIMEOUT after the
                // last answer, not after the query.
                client.Client.ReceiveTimeout = SCAN_TIMEOUT;
                try
                {
                    client.Send(query, query.Length, new IPEndPoint(ControlCenter.Common.Define.Get_Address_Setting(REG_VALUE_SCAN_ADDRESS), SCAN_PORT));
                    while (true)
                    {
                        IPEndPoint from = null;
                        // Blocks until an answer comes or the timeout throws SocketException,
                        // which is the loop's normal exit.
                        byte[] answer = client.Receive(ref from);
                        NasInfo info = _Get_Nas_Info(answer, from.Address);
                        // Answers that are not JSON or lack host_id give null and are skipped.
                        if (null != info && found.Add(info.HostID))
                            Event_Server_Found?.Invoke(this, new ScanEventArgs(info));
                    }
                }
                catch (SocketException)
                {
                    // the timeout: no NAS answered for SCAN_TIMEOUT (or the network refused the query)
                }
            }

            // Raised after the socket is disposed, with no NasInfo.
            Event_Scan_Completed?.Invoke(this, new ScanEventArgs(null));
        }

        private static NasInfo _Get_Nas_Info(byte[] answer, IPAddress address)
        {
            JObject json;
            try
            {
                // Any parse failure, such as a stray non-JSON datagram, rejects the answer.
                json = JObject.Parse(Encoding.UTF8.GetString(answer));
            }
            catch (Exception)
            {
                return null;
            }

            NasInfo info = new NasInfo();
            info.ServerName = (string)json["name"];
            info.HostID = (string)json["host_id"];
            info.Model = (string)json["model"];
            info.Version = (string)json["version"];
            info.SerialNumber = (string)json["serial"];
            info.BiosVer = (string)json["bios_ver"];
            // Missing fields take defaults: plain http, port 80, initialized, no Wake-on-LAN and
            // an empty MAC list.
            info.IsHttps = (bool?)json["https"] ?? false;
            info.Port = (uint?)json["port"] ?? 80;
            info.HasInitial = (bool?)json["initialized"] ?? true;
            info.IsSupportWOL = (bool?)json["wol"] ?? false;
            info.MacAddrList = json["macs"]?.Values<string>().ToList() ?? new List<string>();
            info.Address = address.ToString();
            info.HostSite = string.Format("{0}://{1}:{2}", info.IsHttps ? "https" : "http", info.Address, info.Port);
            info.IsSameSubnet = _Is_Same_Subnet(address);

            // Checked after every field is read, so a record without host_id is dropped whole.
            if (null == info.HostID)
                return null;
            return info;
        }

        /// <summary>
        /// True when any local IPv4 address shares its network part with the NAS under that
        /// interface's mask.
        /// </summary>
        private static bool _Is_Same_Subnet(IPAddress address)
        {
            byte[] remote = address.GetAddressBytes();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        // IPv6 addresses and entries without a mask are skipped; the sender is
                        // compared byte by byte as IPv4.
                        if (AddressFamily.InterNetwork != ip.Address.AddressFamily || null == ip.IPv4Mask)
                            continue;
                        byte[] local = ip.Address.GetAddressBytes();
                        byte[] mask = ip.IPv4Mask.GetAddressBytes();
                        if (Enumerable.Range(0, 4).All(i => (local[i] & mask[i]) == (remote[i] & mask[i])))
                            return true;
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            // Also the answer when the interfaces cannot be read.
            return false;
        }
    }
}
