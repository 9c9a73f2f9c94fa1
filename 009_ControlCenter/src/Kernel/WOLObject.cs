/*
 * Keeps wake-on-LAN records for devices in the current user's registry, one subkey per host ID,
 * and sends wake packets to their MAC addresses, to the broadcast address unless the WOL_Address value
 * under HKCU\Software\DALTANIA\Control Center names another (127.0.0.1 for runs and tests). Enumerate and Load read subkeys back through
 * _Get_WOL_Object, Save writes a record and Remove deletes it; each method opens and closes its
 * own keys, so nothing stays open between calls. Wake_Up passes each stored MAC to WakeFunction,
 * which sends the packet from every local IPv4 address.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ControlCenter.Kernel
{
    public class WOLObject
    {
        /// <summary>
        /// Every method opens this key with CreateSubKey, so even a read creates the key when it is
        /// absent.
        /// </summary>
        private const string WOL_REG_PATH = @"Software\DALTANIA\Control Center\WOL";
        private const string WOL_REG_VALUE_HOST_ID = @"Host ID";
        private const string WOL_REG_VALUE_SERVER_NAME = @"Host Name";
        private const string WOL_REG_VALUE_ADDRESS = @"Address";
        private const string WOL_REG_VALUE_MODEL = @"Model";
        private const string WOL_REG_VALUE_VERSION = @"Version";
        private const string WOL_REG_VALUE_SERIAL_NUMBER = @"Serial Number";
        private const string WOL_REG_VALUE_MAC_ADDRESS = @"Mac Address {0}";
        private const int WOL_REG_VALUE_MAC_ADDRESS_COUNT = 8;
        private const string WOL_REG_VALUE_WAKE_ADDRESS = @"WOL_Address";
        private const int WOL_WAKE_PORT = 12287;

        public string HostID { get; set; }
        public string ServerName { get; set; }
        public string Address { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string SerialNumber { get; set; }
        public List<string> MacAddressList { get; set; }

        public WOLObject()
        {
            MacAddressList = new List<string>();
        }

        /// <summary>
        /// Calls enumerator once for each readable host subkey, passing the record and whether its
        /// subkey is at the last index; with three subkeys only the third call gets true. It gets
        /// null and true if the parent key cannot be obtained, and it is not called at all when no
        /// devices are stored.
        /// </summary>
        public static void Enumerate(Action<WOLObject, bool> enumerator)
        {
            RegistryKey rkWOL = Registry.CurrentUser.CreateSubKey(WOL_REG_PATH);

            if (rkWOL == null)
                enumerator(null, true);
            else
            {
                for (int i = 0; i < rkWOL.SubKeyCount; i++)
                {
                    string host_id = rkWOL.GetSubKeyNames()[i];
                    var host = rkWOL.OpenSubKey(host_id);

                    if (host != null)
                    {
                        WOLObject wol = _Get_WOL_Object(host);

                        host.Close();

                        enumerator(wol, i == rkWOL.SubKeyCount - 1);
                    }
                }
            }

            rkWOL?.Close();
        }

        /// <summary>
        /// Returns null when the parent key or the subkey for HostID cannot be opened.
        /// </summary>
        public static WOLObject Load(string HostID)
        {
            RegistryKey rkWOL = Registry.CurrentUser.CreateSubKey(WOL_REG_PATH);

            if (rkWOL == null)
                return null;

            RegistryKey rkHost = rkWOL.OpenSubKey(HostID);

            if (rkHost == null)
            {
                rkWOL.Close();
                return null;
            }

            WOLObject wol = _Get_WOL_Object(rkHost);

            rkHost.Close();
            
            rkWOL.Close();

            return wol;
        }

        /// <summary>
        /// Missing values come back null. MAC slots 0 to 7 are read and missing or empty ones are
        /// skipped, so if slots 0 and 2 are set the list has two entries, in slot order.
        /// </summary>
        private static WOLObject _Get_WOL_Object(RegistryKey regKey)
        {
            if (regKey != null)
            {
                WOLObject wol = new WOLObject();

                wol.HostID = (string)regKey.GetValue(WOL_REG_VALUE_HOST_ID);
                wol.ServerName = (string)regKey.GetValue(WOL_REG_VALUE_SERVER_NAME);
                wol.Address = (string)regKey.GetValue(WOL_REG_VALUE_ADDRESS);
                wol.Model = (string)regKey.GetValue(WOL_REG_VALUE_MODEL);
                wol.SerialNumber = (string)regKey.GetValue(WOL_REG_VALUE_SERIAL_NUMBER);
                wol.Version = (string)regKey.GetValue(WOL_REG_VALUE_VERSION);

                for (int i = 0; i < WOL_REG_VALUE_MAC_ADDRESS_COUNT; i++)
                {
                    string format = String.Format(WOL_REG_VALUE_MAC_ADDRESS, i);
                    string mac = (string)regKey.GetValue(format);

                    if (mac != null && mac != @"")
                        wol.MacAddressList.Add(mac);
                }

                return wol;
            }

            return null;
        }

        /// <summary>
        /// Writes each property into the subkey named by HostID, and writes MACs into slots
        /// numbered by list index, clearing the slots after them; only the first eight slots are read back. RegistryKey.SetValue
        /// rejects null, so every value must be set before calling this.
        /// </summary>
        public bool Save()
        {
            RegistryKey rkWOL = Registry.CurrentUser.CreateSubKey(WOL_REG_PATH);

            if (rkWOL != null)
            {
                RegistryKey rkHost = rkWOL.CreateSubKey(HostID);

                if (rkHost != null)
                {
                    rkHost.SetValue(WOL_REG_VALUE_SERVER_NAME, ServerName);
                    rkHost.SetValue(WOL_REG_VALUE_HOST_ID, HostID);
                    rkHost.SetValue(WOL_REG_VALUE_ADDRESS, Address);
                    rkHost.SetValue(WOL_REG_VALUE_MODEL, Model);
                    rkHost.SetValue(WOL_REG_VALUE_SERIAL_NUMBER, SerialNumber);
                    rkHost.SetValue(WOL_REG_VALUE_VERSION, Version);

                    for (int i = 0; i < MacAddressList.Count; i++)
                    {
                        string format = String.Format(WOL_REG_VALUE_MAC_ADDRESS, i);
                        rkHost.SetValue(format, MacAddressList[i]);
                    }
                    // slots of MACs no longer in the list are cleared
                    for (int i = MacAddressList.Count; i < WOL_REG_VALUE_MAC_ADDRESS_COUNT; i++)
                        rkHost.DeleteValue(String.Format(WOL_REG_VALUE_MAC_ADDRESS, i), false);

                    rkHost.Close();
                    rkWOL.Close();
                }
                else
                {
                    rkWOL.Close();
                }
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Passing false means a missing subkey raises no error, so this returns true whenever the
        /// parent key opened.
        /// </summary>
        public bool Remove()
        {
            RegistryKey rkWOL = Registry.CurrentUser.CreateSubKey(WOL_REG_PATH);
            
            if (rkWOL == null)
                return false;

            rkWOL.DeleteSubKey(HostID, false);

            rkWOL.Close();

            return true;
        }

        public void Wake_Up()
        {
            for (int i = 0; i < MacAddressList.Count; i++)
            {
                // Colons are removed, so "00:11:22:33:44:55" reaches WakeFunction as
                // "001122334455".
                string mac = MacAddressList[i].Replace(@":", "");
                
                WakeFunction(mac);
            }
        }

        // Mac 格式為 'xxxxxxxxxxxx'
        private void WakeFunction(string MAC_ADDRESS)
        {      
            // Builds a magic packet: six 0xFF bytes, then the six MAC bytes sixteen times, 102
            // bytes in all; the rest of the 1024-byte buffer stays zero and is sent as well.
            int index;
            byte[] data = new byte[1024];

            int packetOffset = 0;

            // First 6 bytes should be 0xFF
            for (index = 0; index < 6; index++)
            {
                data[packetOffset++] = 0xFF;
            }

            // repeat MAC address 16 times
            for (index = 0; index < 16; index++)
            {                        // 一次讀 2 個 Character 
                int macAdd = 0;      // 指到第 0 個位置                       

                for (int i = 0; i < 6; i++)
                {
                    // Reads hex pairs at offsets 0 to 10, so the string needs at least 12 hex
                    // digits; a pair that is not hex makes byte.Parse throw.
                    data[packetOffset++] = byte.Parse(MAC_ADDRESS.Substring(macAdd, 2), NumberStyles.HexNumber);
                    macAdd = macAdd + 2;
                }
            }

            // 獲取電腦的 IP
            IPAddress[] hostList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            
            // Each IPv4 address of this host gets its own socket, bound to that address with a
            // port chosen by the system, so the packet leaves on every local network.
            foreach (IPAddress ipAdd in hostList)
            {
                if (AddressFamily.InterNetwork == ipAdd.AddressFamily)
                {
                    IPEndPoint ipEndPoint = new IPEndPoint(ipAdd, 0);
                    using UdpClient client = new UdpClient(ipEndPoint);

                    client.Connect(Common.Define.Get_Address_Setting(WOL_REG_VALUE_WAKE_ADDRESS), WOL_WAKE_PORT);
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                    client.Send(data, 1024);   // 送出封包
                    
                    client.Close();
                }
            }
        }
    }
}
