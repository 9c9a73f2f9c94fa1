/*
 * Checks one NAS for new firmware and walks the user through updating it, with every query and
 * command going through the CgiCtrl passed in. The constructor asks for the update state, and if a
 * new firmware is valid it also reads the progress, so an update that is already running is shown
 * as progress instead of being offered again. On load, GoToStatus applies that state. OK starts
 * the update on its own thread and moves to the progress view, where a BackgroundWorker polls once
 * a second and reports to the UI thread until 100 closes the dialog. statusType is the shared
 * state: the constructor sets it, GoToStatus overwrites it and Updating reads it to pick its
 * label.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using EvviVio.Controls;
using ControlCenter.Cgi;
using Utility;

namespace ControlCenter.UI.Dialog
{
    public partial class SoftwareUpdate_Old : BaseDialog
    {
        /// <summary>
        /// Controller used for the update check, the progress polls and the update command itself.
        /// </summary>
        CgiCtrl _cgi;
        /// <summary>
        /// Last known state; GoToStatus stores its argument here before Updating reads it.
        /// </summary>
        UpdateStatus_Old statusType;
        /// <summary>
        /// Filled by Check_LiveUpdate through ref and shown by NewVersionValid next to the version
        /// label.
        /// </summary>
        String newVer = "";
        /// <summary>
        /// Polling worker; On_Window_Closed requests its cancellation if it is still running.
        /// </summary>
        BackgroundWorker _bw = new BackgroundWorker();

        public SoftwareUpdate_Old(CgiCtrl cgi)
        {
            InitializeComponent();
            this.TXT_UpdateStatus.Text = LanguageControl.Get_String("str_upgrade_checking");

            this.ViewModelButtons.Set_Button_Title(EvviVio.MVVM.ViewModels.ButtonOptions.OK, "str_ok");
            this.ViewModelButtons.Set_Button_Title(EvviVio.MVVM.ViewModels.ButtonOptions.Cancel, "str_close");

            this.PGB_Update.Maximum = 100.0f;
            this.PGB_Update.Minimum = 0.0f;
            this.PGB_Update.Value = 0.0f;

            _cgi = cgi;
            // Both statusType and newVer come back through ref parameters.
            _cgi.Check_LiveUpdate(ref statusType, ref newVer);
            // A progress query made only in this case lets a dialog opened during a running
            // download or install land in Downloading or Updating through GoToStatus.
            if (UpdateStatus_Old.New_Firmware_Is_Valid == statusType)
            {
                int percentage = 0;
                UpdateStatus_Old status = UpdateStatus_Old.Null;
                _cgi.Get_Update_Progress(ref percentage, ref status);
                // Null means the progress query named no state, so New_Firmware_Is_Valid is kept
                // and the update is offered.
                if (UpdateStatus_Old.Null != status)
                {
                    statusType = status;
                }
            }
        }     

        /// <summary>
        /// The state is applied here and not in the constructor because Up_To_Date closes the
        /// dialog and other states set DialogResult, which WPF accepts only on a window already
        /// shown as a dialog.
        /// </summary>
        private void On_Window_Loaded(object sender, RoutedEventArgs e)
        {
            GoToStatus(statusType);
        }

        private void On_Window_Closed(object sender, EventArgs e)
        {
            // This only requests cancellation; DoWork notices it at the top of its next loop pass,
            // so one more sleep and poll can still run.
            if (_bw.IsBusy) _bw.CancelAsync();
        }

        /// <summary>
        /// New_Firmware_Is_Valid offers the update, Up_To_Date closes with OK, Downloading and
        /// Updating start polling, and any other state, Null included, ends the dialog with false.
        /// </summary>
        private void GoToStatus( UpdateStatus_Old status)
        {
            statusType = status;
            switch( status) {
                case UpdateStatus_Old.New_Firmware_Is_Valid:
                    NewVersionValid();
                    break;
                case UpdateStatus_Old.Up_To_Date:
                    this.Execute_Close(EvviVio.MVVM.ViewModels.ButtonResult.OK);
                    break;
                case UpdateStatus_Old.Downloading:
                case UpdateStatus_Old.Updating:
                    Updating();
                    break;
                default:
                    this.DialogResult = false;
                    break;
            }
        }

        private void NewVersionValid()
        {
            this.TXT_UpdateStatus.Text = LanguageControl.Get_String("str_upgrade_new_ver");
            this.TXT_UpdateVer.Text = String.Format("{0}:{1}", LanguageControl.Get_String("str_about_version"), newVer);
            // Clearing the OK bit from the disable mask enables OK, which is the button that
            // starts the update.
            this.ViewModelButtons.ButtonDisableOptions &= ~EvviVio.MVVM.ViewModels.ButtonOptions.OK;
        }

        private void Updating()
        {
            // OK stays disabled while progress is shown, so the update cannot be started a second
            // time.
            this.ViewModelButtons.ButtonDisableOptions |= EvviVio.MVVM.ViewModels.ButtonOptions.OK;

            if (statusType == UpdateStatus_Old.Downloading)
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String("str_upgrade_downloading");
            }
            else if (statusType == UpdateStatus_Old.Updating)
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String("str_upgrade_updating");
            }

            _bw.WorkerSupportsCancellation = true;
            _bw.WorkerReportsProgress = true;
            _bw.DoWork += new DoWorkEventHandler(DoWork);
            _bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(AfterWork);
            _bw.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            // Updating must not run again while the worker is busy, because RunWorkerAsync throws
            // InvalidOperationException on a busy BackgroundWorker.
            _bw.RunWorkerAsync();
        }

        /// <summary>
        /// Get update progress from cgi once a second until it reaches 100.
        /// RunWorkerCompleted event is called if the current thread is finished.
        /// </summary>       
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            int percentage = 0;
            UpdateStatus_Old status = UpdateStatus_Old.Null;
            // The loop tests whatever percentage the last call left in place, so it ends at 100 or
            // above, or on cancellation.
            while (percentage < 100)
            {
                if (bw.CancellationPending == true)
                {
                    e.Cancel = true;
                    return;
                }
                // The sleep comes before the query, so the first poll happens one second after
                // start.
                System.Threading.Thread.Sleep(1000);
                long ret = _cgi.Get_Update_Progress(ref percentage, ref status);
                if (0 == ret)
                {
                    // Only calls that return 0 are reported. The state rides in UserState so that
                    // ProgressChanged, on the UI thread, can switch the label between downloading
                    // and updating.
                    bw.ReportProgress(percentage, status);
                }
            }
        }

        /// <summary>
        /// Update progress bar.
        /// </summary>    
        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The percentage goes straight into the bar, whose range the constructor set to 0–100.
            PGB_Update.Value = e.ProgressPercentage;
            UpdateStatus_Old status = (UpdateStatus_Old)e.UserState;
            if (status == UpdateStatus_Old.Downloading)
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String("str_upgrade_downloading");
            }
            else if (status == UpdateStatus_Old.Updating)
            {
                this.TXT_UpdateStatus.Text = LanguageControl.Get_String("str_upgrade_updating");
            }
            // Only exactly 100 closes the dialog with OK; the worker loop stops on reading that
            // same value.
            if (100 == e.ProgressPercentage)
            {
                this.Execute_Close(EvviVio.MVVM.ViewModels.ButtonResult.OK);
                _bw.CancelAsync();
            }
        }

        private void AfterWork(object sender, RunWorkerCompletedEventArgs e)
        {           

        }

        /// <summary>
        /// The order matters: OK is disabled first, then the update command starts, then the dialog
        /// switches to polling. The method returns false afterwards.
        /// </summary>
        public override bool On_Button_OK_Click()
        {
            this.ViewModelButtons.ButtonDisableOptions |= EvviVio.MVVM.ViewModels.ButtonOptions.OK;

            // Do_LiveUpdate runs off the UI thread so the dialog keeps repainting. Its result is
            // not read; progress is known only from polling.
            Thread _updateThread = new Thread(() =>
            {
                _cgi.Do_LiveUpdate();
            });
            _updateThread.Start();

            // GoToStatus stores Updating in statusType before calling Updating, so the label shows
            // the updating text.
            GoToStatus(UpdateStatus_Old.Updating);
            return false;
        }

        public override bool On_Button_Cancel_Click()
        {
            return base.On_Button_Cancel_Click();
        }
    }
}
