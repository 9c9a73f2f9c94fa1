/*
 * Runs the update flow once the window has rendered. CheckUpdateDialog fills _downloader, then the
 * versions are compared and UpdateNoteDialog asks for confirmation. After that the patch downloads
 * to the temp folder; a refusal or an up-to-date version closes the window instead. The completion
 * handler starts the patch or reports an error, then closes.
 */
using DralaVia.Dialogs;
using EvviVio.MVVM.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Utility;

namespace LiveUpdate
{
    /// <summary>
    /// Checks the update info, shows the release note of a newer version, downloads its patch and runs it.
    /// </summary>
    public partial class MainWindow : Window
    {
        private DownloadVM _downloader = new DownloadVM();
        private App _app = Application.Current as App;
        private string _strPatchFile;

        public MainWindow()
        {
            InitializeComponent();

            // A language passed in the arguments is shown for this run and, through LoadLanguage,
            // stored in the registry under the downloader's key.
            if (null != _app.argLang)
                new LanguageControl(false, DownloadVM.REG_KEY_PATH).LoadLanguage(_app.argLang);

            Title = _app.argDisplayName;
            DataContext = _downloader;
        }

        private void On_Window_ContentRendered(object sender, EventArgs e)
        {
            if (ButtonResult.Yes != new CheckUpdateDialog(_downloader) { Owner = this }.ShowBaseDialog())
            {
                Close();
                return;
            }

            if (false == Is_Newer(_downloader.NewestVer, _app.argVer))
            {
                // The up-to-date message shows only when bActive is set; otherwise the window
                // closes silently.
                if (_app.bActive)
                    MessageDialog.Show(this, MessageDialogButton.OK, string.Format(LanguageControl.Get_String("str_version_is_newest"), _app.argDisplayName, _app.argVer));
                Close();
                return;
            }

            if (ButtonResult.OK != new UpdateNoteDialog(_app.argDisplayName, _downloader.NewestVer, _downloader.NewestNote) { Owner = this }.ShowBaseDialog())
            {
                Close();
                return;
            }

            // The patch keeps the file name of the download link's path, e.g. a link ending in
            // /patch.exe saves as patch.exe in the temp folder.
            _strPatchFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_downloader.NewestLink).LocalPath));
            TXT_Status.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "str_downloading");
            BTN_Stop.IsEnabled = true;
            _downloader.Event_Download_Patch_Completed += On_Download_Patch_Completed;
            _downloader.DownloadUpdatePatch(_strPatchFile);
        }

        private void On_Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            _downloader.CancelDownloadUpdatePatch();
        }

        private void On_Download_Patch_Completed(object sender, DownloadVM.DownloadEventArgs e)
        {
            if (DownloadVMResult.Success == e.Result)
                Process.Start(_strPatchFile);
            else
                MessageDialog.Show(this, MessageDialogButton.OK, LanguageControl.Get_String("str_error"));
            Close();
        }

        public static bool Is_Newer(string strNewestVer, string strCurrentVer)
        {
            // Both strings must parse as System.Version, and an unparsable one counts as not
            // newer: "1.2.10" against "1.2.9" is newer, while "v1.3" fails to parse and gives
            // false.
            return Version.TryParse(strNewestVer, out Version newest) && Version.TryParse(strCurrentVer, out Version current) && newest > current;
        }
    }
}
