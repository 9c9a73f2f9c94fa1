/*
 * Administrator sign-in dialog that keeps OK disabled until both name and password are filled in.
 * It then logs in on a BackgroundWorker while a modal WaitingDialog holds the OK handler. The
 * credentials are copied into fields first because the worker thread cannot read WPF controls.
 * Success is judged afterwards from the shared _cgi flags, and both IsLogin and IsAdmin must be
 * true. Where the NAS asks for a two-step code (NEED_VERIFY_CODE), Dlg_Ask_TwoStepCode asks for it
 * and the login runs again with the code; a refused code asks again, showing the dialog's error.
 */
using BaseCGI;
using ControlCenter.Cgi;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvviVio.MVVM.ViewModels;

namespace ControlCenter.UI.Dialog
{
    public partial class LoginDialog
    {
        private string _username;
        private string _password;
        private string _code;
        private CGIResult _result;

        private string _strHost;

        private CgiCtrl _cgi;

        private WaitingDialog _dlgWait;

        public LoginDialog(string strHost, ref CgiCtrl cgi)
        {
            InitializeComponent();

            ViewModelButtons.Set_Button_Title(ButtonOptions.OK, "str_login_button");
            ViewModelButtons.Set_Button_Title(ButtonOptions.Cancel, "str_cancel");
            // OK starts disabled; _Update_UI enables it once both fields hold text.
            ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;

            this._cgi = cgi;
            this._strHost = strHost;
        }

        /* ===============================================================================
        * 
        * Event 
        *
        * =============================================================================== */

        public override bool On_Button_OK_Click()
        {
            // mouse to wait shape
            Cursor = Cursors.Wait;

            this._username = TxtBox_User.Text;
            this._password = PwdBox_Pwd.Password;
            this._code = null;

            _Login_With_Wait();
            while (CGIErrorCode.NEED_VERIFY_CODE == _result.ErrorCode ||
                   (null != _code && CGIErrorCode.AUTHENTICATION_FAIL == _result.ErrorCode))
            {
                Dlg_Ask_TwoStepCode dlgCode = new Dlg_Ask_TwoStepCode(null != _code) { Owner = this };
                if (ButtonResult.OK != dlgCode.ShowBaseDialog())
                    break;
                this._code = dlgCode.TwoStepCode;
                _Login_With_Wait();
            }

            //mouse back to default
            Cursor = Cursors.Arrow;

            // This is reached only after AfterWork has closed the wait dialog, so Login has
            // already returned.
            if (_cgi.IsLogin && _cgi.IsAdmin)
                return true;
            else
            {
                Txt_Login_Erorr.Visibility = Visibility.Visible;
                return false;
            }
        }

        private void _Login_With_Wait()
        {
            BackgroundWorker worker = new BackgroundWorker();

            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;

            worker.DoWork += DoWork;
            worker.RunWorkerCompleted += AfterWork;

            // AfterWork is raised on this UI thread, which stays busy here until ShowDialog starts
            // pumping messages, so AfterWork cannot try to close _dlgWait before the dialog
            // exists.
            worker.RunWorkerAsync();

            _dlgWait = new WaitingDialog();

            _dlgWait.Owner = this;

            _dlgWait.ShowDialog();
        }

        private void On_TXTBox_UserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            _Update_UI();
        }

        private void On_PwdBox_PWD_TextChanged(object sender, RoutedEventArgs e)
        {
            _Update_UI();
        }

        private void _Update_UI()
        {
            // The null checks let this run even when a named control is not yet assigned; any edit
            // also hides an earlier failure message.
            if (TxtBox_User != null && 0 < TxtBox_User.Text.Length &&
                PwdBox_Pwd != null && 0 < PwdBox_Pwd.Password.Length)
                ViewModelButtons.ButtonDisableOptions &= ~ButtonOptions.OK;
            else
                ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;

            if (Txt_Login_Erorr != null)
                Txt_Login_Erorr.Visibility = Visibility.Hidden;
        }
        
        private void AfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            _dlgWait.Close();
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;

            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }

            // Runs on the worker thread; the outcome is not passed back through e.Result but read
            // from _result and the _cgi flags once the wait dialog closes.
            _result = _cgi.Login(_strHost, _username, _password, _code);
        }
    }
}
