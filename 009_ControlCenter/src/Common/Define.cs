using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter.Common
{
    public class Define
    {
        public const string REG_KEY_PATH = @"Software\DALTANIA\Control Center";

        /// <summary>
        /// The address that the string value strValueName under HKCU\REG_KEY_PATH names ("127.0.0.1" points
        /// runs and tests at this machine); the broadcast address when the value is absent or no address.
        /// </summary>
        public static IPAddress Get_Address_Setting(string strValueName)
        {
            IPAddress address;
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_KEY_PATH))
            {
                if (null != key && IPAddress.TryParse(key.GetValue(strValueName) as string, out address))
                    return address;
            }
            return IPAddress.Broadcast;
        }
    }
}
