/*
 * Last page of the map network drive wizard: maps a shared folder of the NAS (\\address\folder) to
 * a free drive letter with the account the login page kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using ControlCenter.Helper;
using DralaVia.Wizards;
using Utility;

namespace ControlCenter.Wizard.NetDrive
{
    public partial class Page_NetDrive_Folder : BaseWizardPage
    {
        /// <summary>
        /// NAS address from the login page; it becomes the host part of the UNC path.
        /// </summary>
        private readonly string _strAddress;

        public Page_NetDrive_Folder(string address)
        {
            InitializeComponent();

            _strAddress = address;
            // Drive roots such as "C:\" are cut to "C:" and upper-cased so they compare equal to
            // the candidate letters below.
            string[] used = DriveInfo.GetDrives().Select(d => d.Name.Substring(0, 2).ToUpper()).ToArray();
            // Candidates run from D: to Z: (23 letters). Letters in use are removed and the rest
            // reversed, so with C:, D: and E: in use the list runs from Z: down to F:.
            CMB_Drive.ItemsSource = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c + ":").Except(used).Reverse().ToList();
            CMB_Drive.SelectedIndex = 0;
        }

        private void On_Input_Changed(object sender, RoutedEventArgs e)
        {
            // Finish is allowed only with a non-blank folder and a chosen drive letter. Any edit
            // hides the last error.
            CanGoToNextPage = 0 < TxtBox_Folder.Text.Trim().Length && null != CMB_Drive.SelectedItem;
            TXT_Error.Visibility = Visibility.Hidden;
        }

        public override bool? On_Finish()
        {
            // Slashes are trimmed from both ends of the folder, so "\share\" and "/share" both
            // give \\address\share.
            ConnectionData conn = new ConnectionData()
            {
                remoteName = string.Format(@"\\{0}\{1}", _strAddress, TxtBox_Folder.Text.Trim().Trim('\\', '/')),
                localName = (string)CMB_Drive.SelectedItem
            };

            // The account and password are the ones the login page stored in WizardData. A nonzero
            // result is an error code, which is placed into the localized failure text.
            int nErr = NetworkConnection.Connect(conn, (string)WizardData["account"], (string)WizardData["password"]);
            if (0 != nErr)
            {
                TXT_Error.Text = string.Format(LanguageControl.Get_String("str_connect_failed"), nErr);
                TXT_Error.Visibility = Visibility.Visible;
                return false;
            }
            return true;
        }
    }
}
