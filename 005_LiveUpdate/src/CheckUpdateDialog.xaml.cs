/*
 * A progress dialog for fetching update info, with a single button titled "str_stop". It binds its
 * progress bar to the shared DownloadVM and starts the fetch once the window has loaded. On
 * success it closes with Yes; on failure it swaps in the error text and stays open. Cancel first
 * stops the background fetch and then runs the base close handling.
 */
using EvviVio.Controls;
using EvviVio.MVVM.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Utility;

namespace LiveUpdate
{
    /// <summary>
    /// CheckUpdateDialog.xaml 的互動邏輯
    /// </summary>
    public partial class CheckUpdateDialog : BaseDialog
    {
        private DownloadVM _downloader;

        public CheckUpdateDialog(DownloadVM downloader)
        {
            InitializeComponent();

            ViewModelButtons.Build_Button_List(ButtonOptions.Cancel);
            ViewModelButtons.Set_Button_Title(ButtonOptions.Cancel, "str_stop");

            _downloader = downloader;
            // The progress bar binds to DownloadVM.Progress, which raises change notifications.
            PGB_Update.DataContext = _downloader;
            // The handler is subscribed before the fetch begins in On_Window_Loaded, so the
            // completion event cannot be missed.
            _downloader.Event_Download_Info_Completed += On_Download_Completed;
        }

        private void On_Download_Completed(object sender, DownloadVM.DownloadEventArgs e)
        {
            if(e.Result == DownloadVMResult.Success)
            {
                // ButtonResult.Yes tells the caller that NewestVer, NewestLink and NewestNote are
                // now filled.
                Execute_Close(ButtonResult.Yes);
            }
            else
            {
                this.TXT_Desc.Text = LanguageControl.Get_String("str_error");
                this.TXT_Download_Erorr.Visibility = Visibility.Visible;
            }
        }

        private void On_Window_Loaded(object sender, RoutedEventArgs e)
        {
            _downloader.DownloadUpdateInfo();
        }

        public override bool On_Button_Cancel_Click()
        {
            // This only requests cancellation; a cancelled fetch raises no completion event.
            _downloader.CancelDownloadUpdateInfo();
            return base.On_Button_Cancel_Click();
        }
    }
}
