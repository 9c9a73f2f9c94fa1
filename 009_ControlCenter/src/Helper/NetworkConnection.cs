/*
 * The Windows network-connection calls (mpr.dll) that the map network drive and web folder wizards
 * share: a connection to a NAS shared folder or web folder under the NAS account, with or without a
 * drive letter. They return the Windows error code (0 when connected); under Mono they fail at the call.
 */
using System.Runtime.InteropServices;
using ControlCenter.Wizard.NetDrive;

namespace ControlCenter.Helper
{
    public static class NetworkConnection
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_UPDATE_PROFILE = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType = RESOURCETYPE_DISK;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        /// <summary>
        /// Connects conn.remoteName (\\server\folder) as conn.localName ("Z:", or null for no drive letter),
        /// remembered at the next logon.
        /// </summary>
        public static int Connect(ConnectionData conn, string strUser, string strPassword)
        {
            NETRESOURCE resource = new NETRESOURCE() { lpRemoteName = conn.remoteName, lpLocalName = conn.localName };
            return WNetAddConnection2(resource, strPassword, strUser, CONNECT_UPDATE_PROFILE);
        }
    }
}
