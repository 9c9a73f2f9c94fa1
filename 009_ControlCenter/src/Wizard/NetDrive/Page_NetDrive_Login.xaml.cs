/*
 * First page of the map network drive wizard: signs in on the NAS with its account (the login
 * button is the wizard's Next), keeps the account for the next page and moves to the folder page.
 */
using System.Windows;
using BaseCGI;
using ControlCenter.Cgi;
using DralaVia.Wizards;

namespace ControlCenter.Wizard.NetDrive
{
    public partial class Page_NetDrive_Login : BaseWizardPage
    {
        private readonly string _strHostSite;
        private readonly string _strAddress;

        public Page_NetDrive_Login(string hostSite, string serverName, string address)
        {
            InitializeComponent();

            _strHostSite = hostSite;
            _strAddress = address;
            TXT_Server.Text = serverName;
            IsLogin = true;
        }

        private void On_Input_Changed(object sender, RoutedEventArgs e)
        {
            CanGoToNextPage = 0 < TxtBox_User.Text.Length && 0 < PwdBox_Pwd.Password.Length;
            TXT_Error.Visibility = Visibility.Hidden;
        }

        public override bool On_Next()
        {
            CgiCtrl cgi = new CgiCtrl();
            if (CGIErrorCode.SUCCESS != cgi.Login(_strHostSite, TxtBox_User.Text, PwdBox_Pwd.Password).ErrorCode)
            {
                TXT_Error.Visibility = Visibility.Visible;
                return false;
            }
            cgi.Logout();

            WizardData["account"] = TxtBox_User.Text;
            WizardData["password"] = PwdBox_Pwd.Password;
            Go_To_Next_Page(new Page_NetDrive_Folder(_strAddress), true);
            return true;
        }
    }
}
