/*
 * Shows the NAS devices found on the network, plus saved WOL entries, in a grid and runs per-row
 * commands on them. A scan runs on its own thread while a modal waiting dialog blocks. Each found
 * server is filtered, merged into NasCollection by HostID, checked against the downloaded version
 * list and queued for a status check. A long-lived status thread takes queued rows under a
 * reader-writer lock, queries online and blocked state plus shared printers, and applies the
 * printer list on the UI thread. If the registry flag RD_FW_Check is set, found units are passed
 * to an external checker and each finished scan starts the next one; in that mode the status
 * thread is never started. Closing first offers to release printers still held, then stops the
 * status thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.ObjectModel;
using System.Net;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;

using Microsoft.Win32;
using Utility;
using NasScanManager;
using ControlCenter.UI.ViewModel;
using System.Threading;
using ControlCenter.Kernel;
using ControlCenter.Cgi;
using ControlCenter.UI.Dialog;
using DralaVia.Wizards;
using System.Net.NetworkInformation;
using System.Reflection;
using DralaVia.Dialogs;
using EvviVio.MVVM.ViewModels;
using MibeRex;
using System.Windows.Interop;

namespace ControlCenter
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    /// 

    public partial class MainWindow : EvviVio.Controls.SystemMenuWindow
    {
        /// <summary>
        /// Rows of the grid; the window is its own DataContext, so the XAML binds to this property.
        /// </summary>
        public ObservableCollection<NASViewModel> NasCollection { get; set; }

        public Utility.LanguageControl m_langctrl;
        /// <summary>
        /// Raises its found and completed events on the scan thread, which is why both handlers
        /// marshal UI work through Dispatcher.
        /// </summary>
        NasScanCtrl _ctrlScan;
        /// <summary>
        /// HostID of the row selected before a rescan; the row is selected again when that server
        /// is found.
        /// </summary>
        string _strPreSelHostID = "";
        /// <summary>
        /// Firmware version list, created once on the first scan's thread just before scanning and
        /// reused by later scans.
        /// </summary>
        IniParser _iniReader;
        /// <summary>
        /// Guards _statusCheckTasks, which the UI and scan threads fill or clear while the status
        /// thread drains it.
        /// </summary>
        ReaderWriterLockSlim _lockCheckStatus = new ReaderWriterLockSlim();
        Queue<NASViewModel> _statusCheckTasks = new Queue<NASViewModel>();
        /// <summary>
        /// Wakes the status thread after an enqueue or on close. A Set made while the thread is not
        /// waiting stays signaled, so that wake-up is not lost.
        /// </summary>
        AutoResetEvent _eventCheckStatus = new AutoResetEvent(false);
        /// <summary>
        /// Modal dialog shown for the length of a scan; On_Server_Scan_Completed closes it and
        /// clears the field.
        /// </summary>
        ControlCenter.UI.Dialog.WaitingDialog _dlgWait;

        Thread _threadCheckStatus;
        /// <summary>
        /// Set on close; the status thread tests it before taking each task.
        /// </summary>
        Boolean _bCheckStatusThreadEnd;

        /// <summary>
        /// Check Shipping Firmware
        /// </summary>
        Boolean _bFWCheck;
        /// <summary>
        /// Root folder from RD_FW_Check_RootFolder. FW_Check.exe is expected directly inside it.
        /// </summary>
        String _strFWCheckPath;
        /// <summary>
        /// Today's result folder: the root plus "/" plus the date as yyyyMMdd, set each time a
        /// server is found in check mode.
        /// </summary>
        String _strDateFolder;
        /// <summary>
        /// Units that Check_FW_Ready has shut down.
        /// </summary>
        List<NASViewModel> _shutdownFWCheckList = new List<NASViewModel>();
        /// <summary>
        /// Per serial, a count of scans that saw both a result file and the listed unit. It starts
        /// at 1 and is raised on the first two sightings; the third sighting, when the count is 3,
        /// shuts the unit down, and so does every later one.
        /// </summary>
        Dictionary<string, int> FW_CNMap = new Dictionary<string, int>();
        /// <summary>
        /// Per serial, a countdown kept while a result file exists but the unit is not listed. It
        /// starts at 5 and drops once per scan, so the file is moved on the sixth such scan.
        /// </summary>
        Dictionary<string, int> FW_SNMap = new Dictionary<string, int>();
        /// <summary>
        /// Key opened in the constructor, kept open so each finished scan can reread RD_FW_Check,
        /// and closed when the window closes.
        /// </summary>
        Microsoft.Win32.RegistryKey getRD_FW_Check;
        /// <summary>
        /// Win32 handle of this window. It is used as the owner for the About dialog and to look up
        /// the class name passed to the updater.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return new WindowInteropHelper(this).Handle;
            }
        }

        /// <summary>
        /// Filter from RD_Search, reread on every scan; null or empty shows every server.
        /// </summary>
        private String _strRDSearchWord;

        public MainWindow()
        {
            InitializeComponent();
            // HTTP posts are sent at once instead of first waiting for a 100-Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;

            // The entry assembly's name is the window title, which On_Version_Obsolete also puts
            // into its message.
            this.Title = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;

            NasCollection = new ObservableCollection<NASViewModel>();
            this.DataContext = this;

            _ctrlScan = new NasScanCtrl();
            _ctrlScan.Event_Server_Found += new EventHandler<ScanEventArgs>(On_Server_Found);
            _ctrlScan.Event_Scan_Completed += new EventHandler<ScanEventArgs>(On_Server_Scan_Completed);

            m_langctrl = new Utility.LanguageControl(true, Common.Define.REG_KEY_PATH);
            Init_Btn_language();

            // CreateSubKey opens the key under HKEY_CURRENT_USER, creating it if it is missing.
            getRD_FW_Check = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Common.Define.REG_KEY_PATH);
            if (getRD_FW_Check != null)
            {
                // The flag is stored as a number: a missing value counts as 0, and any nonzero
                // value turns on check mode and the BIOS version column.
                _bFWCheck = Convert.ToBoolean(Convert.ToInt32(getRD_FW_Check.GetValue("RD_FW_Check", 0)));

                _strFWCheckPath = (string)getRD_FW_Check.GetValue("RD_FW_Check_RootFolder");

                if (true == _bFWCheck)
                {
                    DG_COL_BiosVer.Visibility = Visibility.Visible;
                }
                else
                {
                    DG_COL_BiosVer.Visibility = Visibility.Collapsed;
                }
            }
        }

        #region Window on events
        private void On_Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the title bar reachable if the window would open above the top screen edge.
            if (Top < 0)
            {
                Top = 0d;
            }

            // The status thread owns its CgiCtrl and its printer manager, so neither is shared
            // with the UI thread.
            _threadCheckStatus = new Thread(
                () =>
                {
                    Cgi.CgiCtrl cgi = new Cgi.CgiCtrl();
                    Boolean IsOnline = false;
                    Boolean IsBlocked = false;
                    NASViewModel vm = null;

                    MibeRex.PrinterMan printerMan = new MibeRex.PrinterMan();
                    List<MibeRex.T_PRINTER_CS> printList = new List<MibeRex.T_PRINTER_CS>();
                    printerMan.Init();

                    while (false == _bCheckStatusThreadEnd)
                    {
                        int nRest = 0;

                        // The count is read under the read lock and the dequeue happens under the
                        // write lock, so one task is taken per pass.
                        _lockCheckStatus.EnterReadLock();
                        nRest = _statusCheckTasks.Count();
                        _lockCheckStatus.ExitReadLock();

                        if (nRest == 0)
                        {
                            // Sleeps until On_Server_Found or On_Window_Closed sets the event;
                            // continue then rechecks the end flag first.
                            _eventCheckStatus.WaitOne();
                            continue;
                        }
                        else
                        {
                            _lockCheckStatus.EnterWriteLock();
                            vm = _statusCheckTasks.Dequeue();
                            _lockCheckStatus.ExitWriteLock();
                        }

                        // Both flags are reset on each pass, so a row without HostSite ends up
                        // unreachable and not blocked.
                        IsBlocked = false;
                        IsOnline = false;
                        if (null != vm.HostSite)
                        {
                            cgi.Check_NAS_Status(vm.HostSite, ref IsOnline, ref IsBlocked);
                            printList.Clear();
                            printList.AddRange(printerMan.Export_Printers(vm.Address));
                        }
                        vm.IsReachable = IsOnline;
                        vm.IsBlocked = IsBlocked;

                        // Application.Current is null while the application shuts down, and then
                        // the UI update is skipped.
                        if (null != Application.Current)
                        {
                            var dp = Application.Current.Dispatcher;
                            // Invoke blocks until the UI thread has copied printList, so the next
                            // pass cannot clear the list while it is being read.
                            dp.Invoke(
                                () =>
                                {
                                    vm.PrinterList.Clear();

                                    foreach (MibeRex.T_PRINTER_CS printer in printList)
                                    {
                                        PrinterVM model = new PrinterVM(printer);
                                        // A non-null process from GetProcess means this host's
                                        // printer is connected. Only then is its keep setting read
                                        // and the row marked as connected.
                                        model.USBIP_Exe = MibeRex.PrinterMan.GetProcess(vm.HostID, model.Name);
                                        if (null != model.USBIP_Exe)
                                        {
                                            model.IsKeep = MibeRex.PrinterMan.GetIsKeep(vm.HostID, model.Name);
                                            vm.IsConnectPrinter = true;
                                        }
                                        vm.PrinterList.Add(model);
                                    }

                                    // HasPrinter follows the rebuilt list, so a NAS that lost all
                                    // its printers is cleared as well.
                                    if (vm.PrinterList.Count > 0)
                                    {
                                        vm.HasPrinter = true;
                                    }
                                    else
                                    {
                                        vm.HasPrinter = false;
                                    }

                                    vm.Update_Status();
                                }
                            );
                        }
                    }
                    printerMan.Clear();
                }
            );

            // In check mode the thread is created but never started, so no status or printer
            // queries run.
            if (false == _bFWCheck)
            {
                _threadCheckStatus.Start();
            }

            // The first scan runs right away; a null sender is enough because the handler reads
            // neither argument.
            On_Btn_Scan_Nas_Click(null, null);

            // The updater is started without -active at every launch; the system menu passes true.
            Launch_Live_Update(false);
        }

        private void On_Window_Closing(object sender, CancelEventArgs e)
        {
            List<string> Occupied_printer_list = new List<string>();
            List<PrinterVM> printer_list = new List<PrinterVM>();
            // Check printer.
            foreach (NASViewModel nas in NasCollection)
            {
                foreach (PrinterVM printer in nas.PrinterList)
                {
                    // A printer counts as occupied when it is not marked keep and its client
                    // process is still running.
                    if (false == printer.IsKeep && null != printer.USBIP_Exe && false == printer.USBIP_Exe.HasExited)
                    {
                        Occupied_printer_list.Add(string.Format("{0}({1})", nas.ServerName, printer.Modal));
                        printer_list.Add(printer);
                    }
                }
            }

            if (Occupied_printer_list.Count > 0)
            {
                // Cancel keeps the window open. Any other answer releases each listed printer by
                // its process ID.
                ButtonResult result = new ReleasePrinterOnClosing(Occupied_printer_list) { Owner = this }.ShowBaseDialog();
                if (result == ButtonResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                foreach (PrinterVM printer in printer_list)
                {
                    MibeRex.PrinterMan.Release_Printer(printer.USBIP_Exe.Id);
                    // A condition that never holds makes SpinUntil just wait 50 ms between
                    // releases.
                    SpinWait.SpinUntil(() => { return false; }, 50);
                }
            }
        }

        private void On_Window_Closed(object sender, EventArgs e)
        {
            // The flag must be set before the event, so the woken thread sees it and leaves its
            // loop.
            _bCheckStatusThreadEnd = true;
            _eventCheckStatus.Set();

            if (getRD_FW_Check != null)
            {
                getRD_FW_Check.Close();
            }

            if (_threadCheckStatus != null && _threadCheckStatus.IsAlive)
            {
                _threadCheckStatus.Abort();
            }
        }

        #endregion

        #region Language Menu
        private void Init_Btn_language()
        {
            // The current language's strings are loaded before the combo box is filled and set to
            // that language.
            m_langctrl.LoadLanguage(m_langctrl.currentLanguage.name);
            this.cmb_Lang.ItemsSource = m_langctrl.languages;
            this.cmb_Lang.SelectedItem = m_langctrl.currentLanguage;
        }
        protected void On_Language_Selection_Changed(object sender, EventArgs e)
        {
            // The combo box order matches the language list, so the selected index picks the
            // language data. Menu titles are reassigned and the rows refreshed so they show the
            // new strings.
            Languagedata selectedLang = m_langctrl.Get_Lang_Data(this.cmb_Lang.SelectedIndex);
            m_langctrl.LoadLanguage(selectedLang.name);

            this.SYSMENU_Liveupdate.StringTitle = LanguageControl.Get_String("str_sysmenu_update");
            this.SYSMENU_About.StringTitle = LanguageControl.Get_String("str_sysmenu_about");

            this.DataGrid_NAS.Items.Refresh();
        }

        #endregion

        #region NAS Operation

        void On_Btn_Scan_Nas_Click(object sender, RoutedEventArgs e)
        {
            // The selection is remembered because the collection is cleared below.
            NASViewModel nasobj = (NASViewModel)DataGrid_NAS.SelectedItem;
            if (null != nasobj)
            {
                _strPreSelHostID = nasobj.HostID;
            }

            // Pending status checks are dropped so that rows removed below are not checked after
            // the rescan.
            _lockCheckStatus.EnterWriteLock();
            _statusCheckTasks.Clear();
            _lockCheckStatus.ExitWriteLock();

            NasCollection.Clear();

            // Saved WOL entries are listed first, each with the command handler attached; a null
            // entry is skipped.
            WOLObject.Enumerate(
                (obj, bFinish) =>
                {
                    if (null != obj)
                    {
                        NASViewModel nasvm = new NASViewModel(obj);
                        nasvm.CommandAction = On_Command_Action;
                        NasCollection.Add(nasvm);
                    }
                }
            );

            // A local key separate from the field is used to reread RD_Search, so a changed filter
            // applies from the next scan.
            Microsoft.Win32.RegistryKey getRD_FW_Check = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Common.Define.REG_KEY_PATH);
            if (getRD_FW_Check != null)
            {
                _strRDSearchWord = (string)getRD_FW_Check.GetValue("RD_Search");
            }
            getRD_FW_Check.Close();

            // Scanning runs on its own thread because ShowDialog below blocks this thread until
            // the scan-completed handler closes the dialog.
            Thread threadStart = new Thread(
                () =>
                {
                    if (null == _iniReader)
                    {
                        _iniReader = new IniParser("http://update.vendor.example/adm_update.php?architecture&model&version");
                    }

                    _ctrlScan.Scan_Server();
                });

            threadStart.Start();

            // The modal dialog runs its own message loop, which still carries out the
            // Dispatcher.Invoke calls made from the scan thread.
            _dlgWait = new ControlCenter.UI.Dialog.WaitingDialog();
            _dlgWait.Owner = this;
            _dlgWait.ShowDialog();
        }

        void On_Btn_Menu_Click(object sender, RoutedEventArgs e)
        {
            // The button's context menu opens below the button on a normal click.
            Button btn = (Button)sender;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }

        void On_Server_Found(object sender, ScanEventArgs e)
        {
            // With a filter set, a server is skipped unless its name, model or version contains
            // the word; the match is case-sensitive.
            if (null != _strRDSearchWord && "" != _strRDSearchWord && e.nasInfo.ServerName.IndexOf(_strRDSearchWord) < 0
                && e.nasInfo.Model.IndexOf(_strRDSearchWord) < 0 && e.nasInfo.Version.IndexOf(_strRDSearchWord) < 0)
            {
                return;
            }

            NasInfo foundData = e.nasInfo;
            bool bFound = true;
            // Rows are matched by HostID, so a saved WOL row or the same server found again is
            // updated instead of duplicated.
            NASViewModel nasObject = NasCollection.FirstOrDefault((vm) => { return vm.HostID == foundData.HostID; });
            if (null == nasObject)
            {
                nasObject = new NASViewModel(foundData);
                nasObject.CommandAction = On_Command_Action;
                bFound = false;
            }

            if (true == _bFWCheck)
            {
                DateTime date = DateTime.Now;
                Dispatcher.Invoke(() =>
                {
                    DG_COL_BiosVer.Visibility = Visibility.Visible;
                });

                // Year, month and day are zero-padded to 4, 2 and 2 digits, giving a yyyyMMdd
                // folder name under the check root.
                String strShippingDate = String.Format("{0:0000}{1:00}{2:00}", date.Year, date.Month, date.Day);
                _strDateFolder = _strFWCheckPath + "/" + strShippingDate;
                Check_Shipping_FW(nasObject);
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    DG_COL_BiosVer.Visibility = Visibility.Collapsed;
                });

            }

            if (null != _iniReader)
            {
                // Needs a model of at least four characters; for example, model "ABCD12" is looked
                // up under the key "ABCDXX".
                string strModelKey = String.Format("{0}XX", foundData.Model.Substring(0, 4));

                string strFWVersion = _iniReader.GetSetting(strModelKey, "VERSION");
                // A negative comparison means the NAS runs an older version than the list, so the
                // row is marked upgradable.
                if (0 > NASViewModel.Compare_Version(nasObject.Version, strFWVersion))
                {
                    nasObject.IsUpgradable = true;
                }
            }

            if (true == bFound)
            {
                nasObject.Update_Info(foundData);
            }
            else
            {
                // New rows are added on the UI thread because the grid is bound to this
                // ObservableCollection.
                DataGrid_NAS.Dispatcher.Invoke(() =>
                {
                    NasCollection.Add(nasObject);
                });
            }

            DataGrid_NAS.Dispatcher.Invoke(() =>
            {
                // Selecting the row again restores the user's selection after the rescan.
                if (nasObject.HostID == _strPreSelHostID)
                {
                    DataGrid_NAS.SelectedItem = nasObject;
                    DataGrid_NAS.ScrollIntoView(nasObject);
                }
            });

            // The row is queued and the status thread woken under the same write lock.
            _lockCheckStatus.EnterWriteLock();
            _statusCheckTasks.Enqueue(nasObject);

            _eventCheckStatus.Set();
            _lockCheckStatus.ExitWriteLock();
        }

        void On_Server_Scan_Completed(object sender, ScanEventArgs e)
        {
            // Selects the first row if nothing is selected, enables the grid and closes the
            // waiting dialog, which lets ShowDialog in the scan handler return.
            DataGrid_NAS.Dispatcher.Invoke(() =>
                {
                    if (DataGrid_NAS.Items.Count > 0)
                    {
                        if (DataGrid_NAS.SelectedIndex == -1)
                        {
                            DataGrid_NAS.SelectedIndex = 0;
                        }
                        DataGrid_NAS.ScrollIntoView(DataGrid_NAS.SelectedItem);
                    }
                    this.DataGrid_NAS.IsEnabled = true;

                    if (null != _dlgWait)
                    {
                        _dlgWait.Close();
                        _dlgWait = null;
                    }
                });
            if (null != getRD_FW_Check)
            {
                // The flag is reread after each scan, so switching check mode on or off in the
                // registry takes effect at the next scan's end.
                _bFWCheck = Convert.ToBoolean(Convert.ToInt32(getRD_FW_Check.GetValue("RD_FW_Check", 0)));
            }


            if (true == _bFWCheck)
            {
                // Result files are checked once per scan. BeginInvoke then queues a click on the
                // scan button, so scans repeat for as long as the flag stays set.
                Check_FW_Ready();

                var dp = MainBtn_ScanNAS.Dispatcher;
                dp.BeginInvoke(
                    new Action(() =>
                    {
                        MainBtn_ScanNAS.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

                    }));
            }
        }

        #endregion

        private void On_CGI_Error(String methodName, String path, BaseCGI.CGIResult errRet)
        {

        }

        /// <summary>
        /// Returns true for every key, including keys that match no case.
        /// </summary>
        private bool On_Command_Action(string cmdKey, NASViewModel vm)
        {
            switch (cmdKey)
            {
                case NASViewModel.CmdKey_Map_Net_Drive:
                    // Mapping a drive starts with the login page, because the folder page needs
                    // the account it stores.
                    DralaVia.Wizards.Wizard.Show(this, new ControlCenter.Wizard.NetDrive.Page_NetDrive_Login(vm.HostSite, vm.ServerName, vm.Address), true);
                    break;
                case NASViewModel.CmdKey_Create_Web_Folder:
                    DralaVia.Wizards.Wizard.Show(this, new ControlCenter.Wizard.WebFolder.Page_WebFolder_Site(vm.Address), false);
                    break;
                case NASViewModel.CmdKey_Update_Firmware:
                case NASViewModel.CmdKey_Open_PhotoGallery:
                case NASViewModel.CmdKey_Open_NVR:
                case NASViewModel.CmdKey_Find_NAS:
                case NASViewModel.CmdKey_Night_Mode:
                case NASViewModel.CmdKey_Power_Shutdown:
                case NASViewModel.CmdKey_Power_Sleep:
                case NASViewModel.CmdKey_Power_Reboot:
                    {
                        Cgi.CgiCtrl cgi = new Cgi.CgiCtrl();
                        // The login dialog signs in through this cgi, and the chosen handler then
                        // uses that session.
                        LoginDialog loginDlg = new LoginDialog(vm.HostSite, ref cgi);
                        loginDlg.Owner = this;
                        cgi.ErrHandler = On_CGI_Error;
                        if (ButtonResult.OK == loginDlg.ShowBaseDialog())
                        {
                            if (NASViewModel.CmdKey_Update_Firmware == cmdKey)
                            {
                                On_Update_Firmware(vm, cgi);
                            }
                            else if (NASViewModel.CmdKey_Open_PhotoGallery == cmdKey)
                            {
                                On_Open_Photo_Gallery(vm, cgi);
                            }
                            else if(NASViewModel.CmdKey_Open_NVR == cmdKey)
                            {
                                On_Open_NVR(vm, cgi);
                            }
                            else if (NASViewModel.CmdKey_Find_NAS == cmdKey)
                            {
                                On_Find_NAS(vm, cgi);
                            }
                            else if (NASViewModel.CmdKey_Night_Mode == cmdKey)
                            {
                                On_Night_Mode(vm, cgi);
                            }
                            else if (NASViewModel.CmdKey_Power_Shutdown == cmdKey)
                            {
                                On_Power_Shutdown(vm, cgi);
                            }
                            else if (NASViewModel.CmdKey_Power_Sleep == cmdKey)
                            {
                                On_Power_Sleep(vm, cgi);
                            }
                            else if (NASViewModel.CmdKey_Power_Reboot == cmdKey)
                            {
                                On_Power_Reboot(vm, cgi);
                            }
                        }
                        // No logout is sent for gallery, NVR and power commands; the gallery URL
                        // carries the session ID. Every other command, including a cancelled
                        // login, ends with a logout.
                        if (NASViewModel.CmdKey_Open_NVR != cmdKey && NASViewModel.CmdKey_Open_PhotoGallery != cmdKey &&
                            NASViewModel.CmdKey_Power_Shutdown != cmdKey && NASViewModel.CmdKey_Power_Sleep != cmdKey && NASViewModel.CmdKey_Power_Reboot != cmdKey)
                        {
                            cgi.Logout();
                        }
                    }
                    break;
                case NASViewModel.CmdKey_WOL_Set:
                    // WOL commands and the rest below run on local data without a login.
                    On_WOL_Save(vm);
                    break;
                case NASViewModel.CmdKey_WOL_Wake:
                    On_WOL_Wakeup(vm);
                    break;
                case NASViewModel.CmdKey_WOL_Remove:
                    On_WOL_Remove(vm);
                    break;
                case NASViewModel.CmdKey_Version_Obsolete:
                    On_Version_Obsolete(vm);
                    break;
                case NASViewModel.CmdKey_Open_PrinterMan:
                    On_Open_PrinterMan(vm);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Builds the updater's command line from the app name, version, current language and this
        /// window's class name; -active is added only when bActive is true.
        /// </summary>
        void Launch_Live_Update(bool bActive)
        {
            string strAppName = "";
            string strVersion = "";
            string strArgs = "";
            string strClassName = "";

            strAppName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            strVersion = Get_Current_Version();
            // Reads the class name through Handle, which needs the window to be created already;
            // Loaded and the system menu both come after that.
            strClassName = MibeRex.CommFunction.Get_Window_ClassName(this.Handle);

            if (true == bActive)
            {
                strArgs = String.Format("-name \"{0}\" -ver {1} -lang {2} -classname \"{3}\" -active", strAppName, strVersion, m_langctrl.currentLanguage.name, strClassName);
            }
            else
            {
                strArgs = String.Format("-name \"{0}\" -ver {1} -lang {2} -classname \"{3}\" ", strAppName, strVersion, m_langctrl.currentLanguage.name, strClassName);
            }

            // If LiveUpdate.exe cannot be started, the exception is dropped and the window carries
            // on without it.
            try
            {
                Process updateProc = Process.Start("LiveUpdate.exe", strArgs);
            }
            catch
            { }
        }

        #region On_Command_Action

        void On_Update_Firmware(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            // An OK result from the update dialog is followed by the update-complete dialog.
            SoftwareUpdate dlg = new SoftwareUpdate(cgi);
            dlg.Owner = this;
            if( ButtonResult.OK == dlg.ShowBaseDialog() )
            {
                new UpdateComplete() { Owner = this }.ShowBaseDialog();
            }
        }

        void On_Power_Sleep(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            string strMsg = LanguageControl.Get_String("str_command_sleep");
            if (MessageDialogResult.Yes == MessageDialog.Show(this, strMsg))
            {
                cgi.Sleep();
                // A WOL row is kept with its found data cleared by Update_Info(null). Any other
                // row is removed and the first remaining row is selected, or index -1 when none is
                // left, because IndexOf(null) returns -1.
                if (true == vm.IsWOLSet)
                {
                    vm.Update_Info(null);
                }
                else
                {
                    NasCollection.Remove(vm);
                    DataGrid_NAS.SelectedIndex = NasCollection.IndexOf(NasCollection.FirstOrDefault());
                }
            }
        }

        void On_Power_Shutdown(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            string strMsg = LanguageControl.Get_String("str_command_shutdown");
            if (MessageDialogResult.Yes == MessageDialog.Show(this, strMsg))
            {
                cgi.ShutDown();
                // Same row handling as in On_Power_Sleep.
                if (true == vm.IsWOLSet)
                {
                    vm.Update_Info(null);

                }
                else
                {
                    NasCollection.Remove(vm);
                    DataGrid_NAS.SelectedIndex = NasCollection.IndexOf(NasCollection.FirstOrDefault());
                }
            }
        }

        void On_Power_Reboot(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            string strMsg = LanguageControl.Get_String("str_command_restart");
            if (MessageDialogResult.Yes == MessageDialog.Show(this, strMsg))
            {
                // After a reboot the row stays as it is.
                cgi.ReStart();
            }
        }

        void On_Find_NAS(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            FindMeDialog findme = new FindMeDialog(10);
            findme.Owner = this;

            // Find-me runs only while the modal dialog is open: it starts before ShowDialog and
            // stops once the dialog closes.
            cgi.FindMe_Start();

            findme.ShowDialog();

            cgi.FindMe_Stop();
        }

        void On_Night_Mode(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            bool bClosed = false;
            // When bClosed comes back true, the prompt offers to disable night mode and
            // NightMode(false) is sent; otherwise it offers to enable and sends true.
            cgi.Get_LEDMode(ref bClosed);
            string strMsg = LanguageControl.Get_String(bClosed ? "str_command_night_mode_disable" : "str_command_night_mode_enable");
            if (MessageDialogResult.Yes == MessageDialog.Show(this, strMsg))
            {
                cgi.NightMode(!bClosed);
            }

        }

        void On_Open_Photo_Gallery(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            bool installed = false, enabled = false;
            // A nonzero error code ends the command without any message.
            long errCode = cgi.Get_Service("photo-gallery", ref installed, ref enabled);

            if (0 == errCode)
            {
                if (installed)
                {
                    if (enabled)
                    {

                        // CHeck webserver service.
                        long webServerPort = 0;
                        string webServerScheme = "";
                        cgi.Get_WebServer_Info(ref webServerPort, ref webServerScheme);
                        // Port 0 or an empty scheme means the web server is off, so no URL is
                        // built.
                        if (0 == webServerPort || "" == webServerScheme)
                        {
                            String strMsg = LanguageControl.Get_String("str_webserver_not_enabled");
                            MessageDialog.Show(this, MessageDialogButton.OK, strMsg);
                            return;
                        }

                        String strURL = webServerScheme + vm.Address + ":" + webServerPort + "/photo-gallery/?sid=" + cgi.SID;
                        Process.Start(strURL);
                    }
                    else
                    {
                        String strMsg = String.Format(LanguageControl.Get_String("str_app_not_enabled"), LanguageControl.Get_String("str_service_name_album"));
                        MessageDialog.Show(this, MessageDialogButton.OK, strMsg);
                    }
                }
                else
                {
                    String strMsg = String.Format(LanguageControl.Get_String("str_app_not_installed"), LanguageControl.Get_String("str_service_name_album"));
                    MessageDialog.Show(this, MessageDialogButton.OK, strMsg);
                }
            }
        }

        void On_Open_NVR(NASViewModel vm, Cgi.CgiCtrl cgi)
        {
            bool installed = false, enabled = false;
            string strMsg;
            // Same checks as the photo gallery; here the URL comes whole from GetNVRPath.
            long errCode = cgi.Get_Service("nvr", ref installed, ref enabled);

            if (0 == errCode)
            {
                if (installed)
                {
                    if (enabled)
                    {
                        String strURL = "";
                        cgi.GetNVRPath(ref strURL);
                        Process.Start(strURL);
                    }
                    else
                    {
                        strMsg = String.Format(LanguageControl.Get_String("str_app_not_enabled"), LanguageControl.Get_String("str_service_name_nvr"));
                        MessageDialog.Show(this, MessageDialogButton.OK, strMsg);
                    }
                }
                else
                {
                    strMsg = String.Format(LanguageControl.Get_String("str_app_not_installed"), LanguageControl.Get_String("str_service_name_nvr"));
                    MessageDialog.Show(this, MessageDialogButton.OK, strMsg);
                }
            }
        }

        void On_WOL_Save(NASViewModel vm)
        {
            // The dialog edits the row's MAC address list; only OK marks the row as WOL-set.
            WOLSettingDialog dlg = new WOLSettingDialog(vm.MacAddrList);
            dlg.Owner = this;
            if (ButtonResult.OK == dlg.ShowBaseDialog())
            {
                vm.IsWOLSet = true;
            }
        }

        void On_WOL_Wakeup(NASViewModel vm)
        {
            // WOL texts come from the application resources rather than from LanguageControl.
            string strMsg = (string)Application.Current.FindResource("str_wol_wake_desc");
            if (MessageDialogResult.Yes == MessageDialog.Show(this, strMsg))
            {
                vm.WOL_Wake_Up();
            }
        }

        void On_WOL_Remove(NASViewModel vm)
        {
            string strMsg = (string)Application.Current.FindResource("str_wol_remove_desc");
            if (MessageDialogResult.Yes == MessageDialog.Show(this, strMsg))
            {
                vm.IsWOLSet = false;
                // Only offline rows disappear; a row found by the scan stays.
                if (!vm.IsOnline)
                {
                    NasCollection.Remove(vm);
                    DataGrid_NAS.SelectedIndex = NasCollection.IndexOf(NasCollection.FirstOrDefault());
                }
            }
        }

        void On_Version_Obsolete(NASViewModel vm)
        {
            // The message gets the window title, which is the entry assembly's name.
            string strMsg = string.Format((string)Application.Current.FindResource("str_desc_nas_deprecated"), Title);
            MessageDialog.Show(this, MessageDialogButton.OK, strMsg);
        }

        void On_Open_PrinterMan(NASViewModel vm)
        {
            // The printer dialog's owner is the window that hosts this one.
            new PrinterManDialog(vm) { Owner = Window.GetWindow(this) }.ShowBaseDialog();
        }
        #endregion

        private void On_SysMenu_Update_Clicked(object sender, EvviVio.MVVM.ViewModels.SystemMenuItemVM.ClickEventArgs e)
        {
            Launch_Live_Update(true);
        }

        private void On_SysMenu_About_Clicked(object sender, EvviVio.MVVM.ViewModels.SystemMenuItemVM.ClickEventArgs e)
        {
            AboutDialog dlg = new AboutDialog((string)Application.Current.TryFindResource("str_sysmenu_about"), @"..\UI\Icon\icon_logo.png");
            // The About dialog gets its owner through its Win32 handle.
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(dlg);
            windowInteropHelper.Owner = this.Handle;
            dlg.ShowDialog();
        }

        private void Check_Shipping_FW(NASViewModel vm)
        {
            string strN54Sn = vm.SerialNumber;
            string strCurFwVer = vm.Version;
            // The checker must sit in the check root; without it, nothing runs.
            string strTarget = Path.Combine(_strFWCheckPath, "FW_Check.exe");

            // Serials with characters not allowed in file names are skipped, because the serial
            // becomes a file name in the date folder.
            if (null != strN54Sn && strN54Sn.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return;
            }

            if (File.Exists(strTarget))
            {
                string _strFilePath = Path.Combine(_strDateFolder, strN54Sn + ".txt");
                string _strMoveFilePath = Path.Combine(_strDateFolder, "Completed", strN54Sn + ".txt");

                // The checker runs only if today's folder has no result for this serial yet,
                // neither pending nor moved to Completed.
                if (false == File.Exists(_strMoveFilePath) && false == File.Exists(_strFilePath))
                {
                    // Each value is quoted on its own so that a serial or version with spaces
                    // stays a single argument.
                    string strArg = String.Format("{0} {1}", Quote_Argument(strN54Sn), Quote_Argument(strCurFwVer));

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = strTarget,
                        Arguments = strArg,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                }
            }
        }

        /// <summary>
        /// Quotes one argument so that standard Windows argument splitting gives it back unchanged.
        /// Backslashes are literal except before a quote: before a quote they are doubled plus one,
        /// and at the end they are doubled. For example a"b becomes "a\"b", and C:\dir x\ becomes
        /// "C:\dir x\\". Null, empty and text without whitespace or quotes come back unchanged, so
        /// an empty value adds no argument.
        /// </summary>
        private static string Quote_Argument(string strArg)
        {
            if (String.IsNullOrEmpty(strArg) || strArg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return strArg;
            }

            StringBuilder sb = new StringBuilder("\"");
            int nBackslashes = 0;
            foreach (char c in strArg)
            {
                if (c == '\\')
                {
                    nBackslashes++;
                }
                else if (c == '"')
                {
                    sb.Append('\\', nBackslashes * 2 + 1);
                    sb.Append('"');
                    nBackslashes = 0;
                }
                else
                {
                    sb.Append('\\', nBackslashes);
                    sb.Append(c);
                    nBackslashes = 0;
                }
            }
            sb.Append('\\', nBackslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private void Check_FW_Ready()
        {
            try
            {

                // Any exception, such as a missing date folder, ends the pass silently.
                IEnumerable<string> _strFileNames = Directory.EnumerateFiles(_strDateFolder);

                foreach (var _strFile in _strFileNames)
                {
                    string strSN = Path.GetFileNameWithoutExtension(_strFile);
                    // A result file is tied to a listed unit through its serial number, which is
                    // the file name without its extension.
                    var nas = NasCollection.FirstOrDefault(c => c.SerialNumber == strSN);
                    if (null != nas)
                    {
                        int snCN = 0;
                        if (false == FW_CNMap.TryGetValue(strSN, out snCN))
                        {
                            // The first sighting starts at 1. Counts 1 and 2 are raised, so the
                            // third sighting, at 3, shuts the unit down.
                            FW_CNMap[strSN] = snCN = 1;
                        }

                        if (snCN <= 2)
                        {
                            FW_CNMap[strSN]++;
                        }
                        else
                        {
                            // Shutdown
                            CgiCtrl cgi = new Cgi.CgiCtrl();
                            // The shutdown is sent through the host site directly, without a login
                            // dialog.
                            cgi.ShutDown(nas.HostSite);
                            _shutdownFWCheckList.Add(nas);

                            // Starts the removal countdown at 5, so it begins once the unit is no
                            // longer listed.
                            FW_SNMap[strSN] = 5;
                        }
                    }
                    else
                    {
                        int snSN = 0;
                        if (false == FW_SNMap.TryGetValue(strSN, out snSN))
                        {
                            // A missing unit starts at 5 and counts down by one per scan: 5, 4, 3,
                            // 2, 1. At 0, on the sixth scan, the file moves.
                            FW_SNMap[strSN] = snSN = 5;
                        }

                        if (0 >= snSN)
                        {
                            string strCheckedFolder = Path.Combine(_strDateFolder, "Completed");

                            if (!Directory.Exists(strCheckedFolder))
                            {
                                // Completed is created on first use; the file is then moved into
                                // it, and Check_Shipping_FW treats a file there as already
                                // checked.
                                Directory.CreateDirectory(strCheckedFolder);
                            }

                            if (Directory.Exists(strCheckedFolder))
                            {
                                Directory.Move(_strFile, Path.Combine(strCheckedFolder, Path.GetFileName(_strFile)));
                            }

                            // The entry is dropped once its file has moved, so the serial is not
                            // counted again.
                            FW_SNMap.Remove(strSN);
                        }
                        else
                        {
                            FW_SNMap[strSN]--;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private String Get_Current_Version()
        {
            String strVersion = null;

            Microsoft.Win32.RegistryKey getKeys = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Common.Define.REG_KEY_PATH);

            if (null != getKeys)
            {
                // RD_Version, when present, replaces the entry assembly's version as the version
                // passed to the updater.
                string strKeyValue = (string)getKeys.GetValue("RD_Version");

                if (null == strKeyValue)
                {
                    strVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                }
                else
                {
                    strVersion = strKeyValue;
                }
            }
            getKeys.Close();
            return strVersion;
        }
    }
}
