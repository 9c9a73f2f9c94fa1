/*
 * Checks the NAS for a firmware update through CgiCtrl and shows the result. A new version gets an
 * enabled OK button, up to date closes at once with OK, and downloading or updating gets a
 * progress view. The constructor fixes the starting status, and On_Window_Loaded passes it to
 * GoToStatus. Pressing OK runs Do_LiveUpdate on its own thread and moves to the progress view.
 * There a BackgroundWorker polls Get_Update_Progress once a second until progress reaches 100.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Utility;
using ControlCenter.Cgi;
using UpdateStatus = ControlCenter.Cgi.UpdateStatus_Old;
using EvviVio.MVVM.ViewModels;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// SoftwareUpdate.xaml 的互動邏輯
    /// </summary>
    public partial class SoftwareUpdate : BaseDialog
    {
        #region Attribute
        
        private CgiCtrl _cgi;
        /// <summary>
        /// Polls update progress off the UI thread; it is cancelled when the window closes or when
        /// progress reaches 100.
        /// </summary>
        private System.ComponentModel.BackgroundWorker _bw = new System.ComponentModel.BackgroundWorker();
        
        /// <summary>
        /// The status GoToStatus branches on, set in the constructor and again on every GoToStatus
        /// call.
        /// </summary>
        private UpdateStatus statusType;
        /// <summary>
        /// Version string filled by Check_LiveUpdate and shown by NewVersionValid.
        /// </summary>
        private string newVer = "";
        #endregion

        #region Function

        public SoftwareUpdate( CgiCtrl cgi )
        {
            this.InitializeComponent();

            this.TXT_UpdateStatus.Text = LanguageControl.Get_String( "str_upgrade_checking" );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_ok" );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.Cancel, "str_close" );

            this.PGB_Update.Maximum = 100;
            this.PGB_Update.Minimum = 0;
            this.PGB_Update.Value = 0;
            
            this._cgi = cgi;

            // check update status
            this._cgi.Check_LiveUpdate( ref statusType, ref newVer );

            // if found new version
            if ( UpdateStatus.New_Firmware_Is_Valid == statusType )
            {
                // get status form server
                int totalPercentage = 0;
                UpdateStatus newStatus = UpdateStatus.Null;
                this._cgi.Get_Update_Progress( ref totalPercentage, ref newStatus );

                // When a new version exists, a non-Null progress status means an update is already
                // under way, so the dialog opens straight into that status instead of offering the
                // new version.
                if ( UpdateStatus.Null != newStatus )
                {
                    // goto special page
                    this.statusType = newStatus;
                }
            }
        }

        #endregion
        
        #region Event

        private void On_Window_Loaded( object sender, RoutedEventArgs e )
        {
            this.GoToStatus( this.statusType );
        }

        private void On_Window_Closed( object sender, EventArgs e )
        {
            // Stops the polling worker if the window closes while it is still running.
            if ( this._bw.IsBusy )
            {
                this._bw.CancelAsync();
            }
        }

        /// <summary>
        /// load GUI
        /// </summary>
        private void GoToStatus( UpdateStatus status )
        {
            this.statusType = status;
            switch ( status )
            {
                case UpdateStatus.New_Firmware_Is_Valid:
                    this.NewVersionValid();
                    break;
                case UpdateStatus.Up_To_Date:
                    // Up to date needs no input from the user, so the dialog closes itself with an
                    // OK result as soon as it loads.
                    this.Execute_Close( ButtonResult.OK );
                    break;
                case UpdateStatus.Downloading:
                case UpdateStatus.Updating:
                    this.Updating();
                    break;
                default:
                    // Any status other than the handled ones ends the dialog with a false
                    // DialogResult.
                    this.DialogResult = false;
                    break;
            }
        }

        /// <summary>
        /// GUI for new version
        /// </summary>
        private void NewVersionValid()
        {
            this.TXT_UpdateStatus.Text = LanguageControl.Get_String( "str_upgrade_new_ver" );
            this.TXT_UpdateVer.Text = string.Format( "{0}:{1}", LanguageControl.Get_String( "str_about_version" ), newVer );
            this.ViewModelButtons.ButtonDisableOptions &= ~ButtonOptions.OK;
        }

        /// <summary>
        /// GUI for Updating Status
        /// </summary>
        private void Updating()
        {
            // OK stays disabled while an update runs. The first status text comes from statusType,
            // before any progress is reported.
            this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;

            if ( UpdateStatus.Downloading == statusType )
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String( "str_upgrade_downloading" );
            }
            else if ( UpdateStatus.Updating == statusType )
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String( "str_upgrade_updating" );
            }

            // background worker init
            this._bw.WorkerSupportsCancellation = true;
            // Progress reporting and cancellation must be switched on before RunWorkerAsync,
            // because ReportProgress and CancelAsync throw otherwise.
            this._bw.WorkerReportsProgress = true;
            this._bw.DoWork += new System.ComponentModel.DoWorkEventHandler( DoWork );
            this._bw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler( AfterWork );
            this._bw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler( ProgressChanged ); // threading need
            // begnn background worker
            this._bw.RunWorkerAsync();            
        }
        
        /// <summary>
        /// BackgroundWorker.DowWork
        /// </summary>
        private void DoWork( object sender, System.ComponentModel.DoWorkEventArgs e )
        {
            // get current background worker
            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;

            // send message to "Progress Channged" section
            int progress = 0;
            UpdateStatus newStatus = UpdateStatus.Null;
            // Loops until the reported progress reaches 100, checking for cancellation before each
            // one-second sleep and poll. A poll with a non-zero return code reports nothing.
            while ( 100 > progress )
            {
                if ( worker.CancellationPending )
                {
                    e.Cancel = true;
                    return;
                }

                System.Threading.Thread.Sleep( 1000 );
                long ret = _cgi.Get_Update_Progress( ref progress, ref newStatus );
                if ( 0 == ret )
                {
                    // The status is sent as UserState so that ProgressChanged, which runs on the
                    // UI thread, can update the text from it.
                    worker.ReportProgress( progress, newStatus );
                }
            }
        }

        /// <summary>
        /// BackgroundWorker.ProgressChanged
        /// </summary>
        private void ProgressChanged( object sender, System.ComponentModel.ProgressChangedEventArgs e )
        {
            this.PGB_Update.Value = e.ProgressPercentage;

            UpdateStatus status = ( UpdateStatus ) e.UserState;

            if ( UpdateStatus.Downloading == status )
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String( "str_upgrade_downloading" );
            }
            else if ( UpdateStatus.Updating == status )
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String( "str_upgrade_updating" );
            }

            // At 100 percent the dialog closes with OK and the worker is told to stop; DoWork's
            // loop also ends once progress reaches 100.
            if ( 100 == e.ProgressPercentage )
            {
                this.Execute_Close( ButtonResult.OK );
                this._bw.CancelAsync();
            }
        }

        /// <summary>
        /// BackgroundWorker.RunWorkerCompleted
        /// </summary>
        private void AfterWork( object sender, System.ComponentModel.RunWorkerCompletedEventArgs e )
        {
        }

        public override bool On_Button_OK_Click()
        {
            this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;
            
            // Do_LiveUpdate runs on a separate thread, and the dialog switches to the progress
            // view at once. It learns how the update is going only by polling.
            System.Threading.Thread trd = new System.Threading.Thread(
                () =>
                {
                    this._cgi.Do_LiveUpdate();
                } );
            trd.Start();
            this.GoToStatus( UpdateStatus.Updating );

            return false;
        }

        public override bool On_Button_Cancel_Click()
        {
            return base.On_Button_Cancel_Click();
        }

        #endregion
    }
}
