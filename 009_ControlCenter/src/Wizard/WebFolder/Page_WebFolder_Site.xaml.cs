/*
 * The web folder wizard's one page: connects a folder of the NAS's web server (WebDAV, http or
 * https on the given port) with the NAS account, and opens it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using ControlCenter.Helper;
using ControlCenter.Wizard.NetDrive;
using DralaVia.Wizards;
using Utility;

namespace ControlCenter.Wizard.WebFolder
{
    public partial class Page_WebFolder_Site : BaseWizardPage
    {
        /// <summary>
        /// NAS host name or address used as the server part of the WebDAV path.
        /// </summary>
        private readonly string _strAddress;

        public Page_WebFolder_Site(string address)
        {
            InitializeComponent();
            // The starting port is 443, the same value On_Https_Click uses when https is checked.
            TxtBox_Port.Text = "443";

            _strAddress = address;
            // This is the wizard's only page, so Next becomes Finish.
            IsLastPage = true;
        }

        private void On_Https_Click(object sender, RoutedEventArgs e)
        {
            // Toggling https overwrites any typed port with the default for the chosen scheme: 443
            // or 80.
            TxtBox_Port.Text = true == CB_Https.IsChecked ? "443" : "80";
        }

        private void On_Input_Changed(object sender, RoutedEventArgs e)
        {
            ushort port;
            // TryParse rejects text that is not a number or is above 65535, and port 0 is excluded
            // separately. The password may be empty.
            CanGoToNextPage = ushort.TryParse(TxtBox_Port.Text, out port) && 0 < port &&
                              0 < TxtBox_Folder.Text.Trim().Length && 0 < TxtBox_User.Text.Length;
            TXT_Error.Visibility = Visibility.Hidden;
        }

        public override bool? On_Finish()
        {
            // The WebDAV redirector's name for http(s)://address:port/folder
            ConnectionData conn = new ConnectionData()
            {
                remoteName = string.Format(@"\\{0}{1}@{2}\DavWWWRoot\{3}", _strAddress, true == CB_Https.IsChecked ? "@SSL" : "",
                                           TxtBox_Port.Text, TxtBox_Folder.Text.Trim().Trim('\\', '/').Replace('/', '\\')),
                localName = null
            };

            // A null localName connects without taking a drive letter. The credentials come from
            // this page's own boxes.
            int nErr = NetworkConnection.Connect(conn, TxtBox_User.Text, PwdBox_Pwd.Password);
            if (0 != nErr)
            {
                TXT_Error.Text = string.Format(LanguageControl.Get_String("str_connect_failed"), nErr);
                TXT_Error.Visibility = Visibility.Visible;
                return false;
            }
            // After a successful connection, Explorer opens the same UNC path.
            Process.Start("explorer.exe", conn.remoteName);
            return true;
        }
    }
}
