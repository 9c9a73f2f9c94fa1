/*
 * Wraps one NAS for the WPF UI, drawing its details either from a live scan result or, when there
 * is none, from a saved Wake-on-LAN record. The read-only properties prefer the scan info and fall
 * back to the saved record, so one view model serves both online and offline devices. Each command
 * is built on first read and cached; most forward a string key and this instance to the
 * CommandAction callback, while a few open URLs through the shell. Update_Info swaps in new scan
 * data, rewrites any saved record and raises change notices so bindings and command states
 * refresh. PrinterVM and PrinterCollection hold the printer list kept with the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EvviVio.MVVM;
using ControlCenter.Helper;
using ControlCenter.Kernel;

namespace ControlCenter.UI.ViewModel
{
    public class NASViewModel : ViewModelBase
    {
        /// <summary>
        /// Command keys that the commands below pass to CommandAction; each value equals its
        /// constant's name.
        /// </summary>
        public const string CmdKey_Update_Firmware = "CmdKey_Update_Firmware";
        public const string CmdKey_Map_Net_Drive = "CmdKey_Map_Net_Drive";
        public const string CmdKey_Create_Web_Folder = "CmdKey_Create_Web_Folder";
        public const string CmdKey_Open_PhotoGallery = "CmdKey_Open_PhotoGallery";
        public const string CmdKey_Open_NVR = "CmdKey_Open_NVR";
        public const string CmdKey_WOL_Set = "CmdKey_WOL_Set";
        public const string CmdKey_WOL_Wake = "CmdKey_WOL_Wake";
        public const string CmdKey_WOL_Remove = "CmdKey_WOL_Remove";
        public const string CmdKey_Find_NAS = "CmdKey_Find_NAS";
        public const string CmdKey_Night_Mode = "CmdKey_Night_Mode";
        public const string CmdKey_Power_Sleep = "CmdKey_Power_Sleep";
        public const string CmdKey_Power_Reboot = "CmdKey_Power_Reboot";
        public const string CmdKey_Power_Shutdown = "CmdKey_Power_Shutdown";
        public const string CmdKey_Version_Obsolete = "CmdKey_Version_Obsolete";
        public const string CmdKey_Open_PrinterMan = "CmdKey_Open_PrinterMan";

        #region internal variant
        /// <summary>
        /// Latest scan result; null means the NAS is offline, and the identity getters then read
        /// _objWOL instead.
        /// </summary>
        private NasScanManager.NasInfo _Info = null;
        /// <summary>
        /// Saved Wake-on-LAN record; it is non-null exactly when IsWOLSet reports true.
        /// </summary>
        private WOLObject _objWOL = null;

        private bool _bBlocked = false;
        private bool _bUpgradable = false;
        private bool _bReachable = false;
        private bool _bConnectPrinter = false;
        private bool _bHasPrinter = false;
        private bool _bSameSubnet = false;
        #endregion

        #region command member
        private CommandBase _cmdOpenADM = null;
        private CommandBase _cmdUpdateFirmware = null;
        private CommandBase _cmdMapNetDrive = null;
        private CommandBase _cmdCreateWebFolder = null;
        private CommandBase _cmdConnectFTP = null;
        private CommandBase _cmdOpenPhotoGallery = null;

        private CommandBase _cmdOpenNVR = null;        

        private CommandBase _cmdWOLSet = null;
        private CommandBase _cmdWOLWake = null;
        private CommandBase _cmdWOLRemove = null;
        private CommandBase _cmdFindNAS = null;
        private CommandBase _cmdNightMode = null;

        private CommandBase _cmdPowerShutdown = null;
        private CommandBase _cmdPowerSleep = null;
        private CommandBase _cmdPowerReboot = null;

        private CommandBase _cmdVersionObsolete = null;

        private CommandBase _cmdInitialNAS = null;

        private CommandBase _cmdOpenPrinterMan = null;
        #endregion

        /// <summary>
        /// Builds an online view model from a scan result; no WOL record is attached here, so
        /// IsWOLSet starts false.
        /// </summary>
        public NASViewModel(NasScanManager.NasInfo info)
        {
            _Info = info;

            // PrinterList is still null at this point, so this creates an empty collection for
            // bindings to attach to.
            if (this.PrinterList == null)
            {
                PrinterList = new PrinterCollection();
            }

        }

        /// <summary>
        /// Builds an offline view model from a saved WOL record; _Info stays null until Update_Info
        /// supplies scan data, so IsOnline is false and the identity getters read the record.
        /// </summary>
        public NASViewModel(WOLObject objWOL)
        {
            _objWOL = objWOL;

            if (this.PrinterList == null)
            {
                PrinterList = new PrinterCollection();
            }            
        }

        /// <summary>
        /// Receives a command key and this instance when a forwarded command runs; _Command_Execute
        /// ignores its bool result, and nothing happens while it is unset.
        /// </summary>
        public Func< string, NASViewModel, bool> CommandAction { get; set; }

        #region property
        /// <summary>
        /// The identity getters prefer scan info and fall back to the WOL record, so at least one
        /// of the two must be set for a read to succeed.
        /// </summary>
        public string ServerName
        {
            get
            {
                if (null == _Info) return _objWOL.ServerName;
                return _Info.ServerName;
            }
        }

        public string HostID
        {
            get
            {
                if (null == _Info) return _objWOL.HostID;
                return _Info.HostID;
            }
        }

        public string Model
        {
            get
            {
                if (null == _Info) return _objWOL.Model;
                return _Info.Model;
            }
        }

        public string Version
        {
            get
            {
                if (null == _Info) return _objWOL.Version;
                return _Info.Version;
            }
        }

        public string Address
        {
            get
            {
                if (null == _Info) return _objWOL.Address;
                return _Info.Address;
            }
        }

        public string SerialNumber
        {
            get
            {
                if (null == _Info) return _objWOL.SerialNumber;
                return _Info.SerialNumber;
            }
        }

        /// <summary>
        /// This getter and the ones after it have no WOL fallback and return fixed values while
        /// offline: null, false or zero, except HasInitial.
        /// </summary>
        public string HostSite
        {
            get
            {
                if (null == _Info) return null;
                return _Info.HostSite;
            }
        }

        public bool IsHttps
        {
            get
            {
                if (null == _Info) return false;
                return _Info.IsHttps;
            }
        }

        public uint Port
        {
            get
            {
                if (null == _Info) return 0;
                return _Info.Port;
            }
        }

        /// <summary>
        /// Reports true while offline, so an offline device never enables CmdInitialNAS.
        /// </summary>
        public bool HasInitial
        {
            get
            {
                if (null == _Info) return true;
                return _Info.HasInitial;
            }
        }

        public bool IsSupportWOL
        {
            get
            {
                if (null == _Info) return false;
                return _Info.IsSupportWOL;
            }
        }

        public bool IsSameSubnet
        {
            get
            {
                if (null == _Info) return false;
                return _Info.IsSameSubnet;
            }
        }

        /// <summary>
        /// Null while offline; IsWOLSet and Update_Info hand this list to the WOL record as
        /// MacAddressList.
        /// </summary>
        public List<string> MacAddrList
        {
            get
            {
                if (null == _Info) return null;
                return _Info.MacAddrList;
            }
        }

        public string BiosVer
        {
            get
            {
                if (null == _Info) return null;
                return _Info.BiosVer;
            }
        }

        /// <summary>
        /// Both constructors create it empty and it is filled elsewhere; HasPrinter is a separate
        /// flag, not derived from this list.
        /// </summary>
        public PrinterCollection PrinterList { get; set; }

        #endregion

        #region property for binding UI state
        /// <summary>
        /// The state flags are set from outside; each setter raises only its own change notice.
        /// </summary>
        public bool IsBlocked
        {
            get { return _bBlocked; }
            set { _bBlocked = value; OnPropertyChanged("IsBlocked"); }
        }

        public bool IsUpgradable
        {
            get { return _bUpgradable; }
            set { _bUpgradable = value; OnPropertyChanged("IsUpgradable"); }
        }

        public bool IsReachable
        {
            get { return _bReachable; }
            set { _bReachable = value; OnPropertyChanged("IsReachable"); }
        }

        /// <summary>
        /// True when Version sorts before the threshold. For example, "2.2.9" stops at 2 &lt; 3 and
        /// gives -1, and "2.3.0" matches the first three parts but has fewer parts, so it also
        /// gives -1.
        /// </summary>
        public bool IsObsolete
        {
            get { return 0 > Compare_Version(this.Version, "2.3.0.DBS7"); }
        }

        /// <summary>
        /// Compares firmware versions part by part, numbers as numbers ("2.10.0" is newer than "2.3.0")
        /// and other parts as text; a null strOther counts as older.
        /// </summary>
        public static int Compare_Version(string strVersion, string strOther)
        {
            if (null == strOther) return 1;
            // Parts are compared pairwise only up to the shorter array; when that prefix is equal,
            // the longer version wins, so "2.3.0.DBS7" against "2.3.0" returns 1.
            string[] parts = strVersion.Split('.'), others = strOther.Split('.');
            for (int i = 0; i < Math.Min(parts.Length, others.Length); i++)
            {
                // A numeric comparison needs both parts to parse; otherwise the parts are compared
                // ordinally by character code, so "DBS7" against "DBS10" compares '7' with '1' and
                // returns a positive value.
                int ret = (int.TryParse(parts[i], out int n) && int.TryParse(others[i], out int m)) ? n.CompareTo(m) : string.CompareOrdinal(parts[i], others[i]);
                if (0 != ret) return ret;
            }
            return parts.Length.CompareTo(others.Length);
        }

        /// <summary>
        /// The getter reports whether a WOL record exists. Setting true needs scan info: it creates
        /// the record if missing, copies the identity and MAC list from _Info and saves it. Setting
        /// false needs an existing record, which is removed and dropped, after which CanWakeNAS and
        /// CanRemoveWOL turn false.
        /// </summary>
        public bool IsWOLSet
        {
            get { return null != _objWOL; }
            set
            {
                if (value)
                {
                    if (null == _objWOL)
                    {
                        _objWOL = new WOLObject();
                    }
                    _objWOL.HostID = _Info.HostID;
                    _objWOL.ServerName = _Info.ServerName;
                    _objWOL.Model = _Info.Model;
                    _objWOL.Address = _Info.Address;
                    _objWOL.SerialNumber = _Info.SerialNumber;
                    _objWOL.Version = _Info.Version;
                    _objWOL.MacAddressList = _Info.MacAddrList;
                    
                    // Save runs on every true assignment, so setting true again rewrites the
                    // record with the current scan values.
                    _objWOL.Save();
                }
                else
                {
                    _objWOL.Remove();
                    _objWOL = null;
                }

                this.OnPropertyChanged("IsWOLSet");
            }
        }

        /// <summary>
        /// Online only means scan info is present; whether the NAS answers is tracked separately in
        /// IsReachable.
        /// </summary>
        public bool IsOnline
        {
            get { return null != _Info; }
        }


        public bool IsConnectPrinter
        {
            get { return _bConnectPrinter; }
            set { _bConnectPrinter = value; OnPropertyChanged("IsConnectPrinter"); }
        }

        public bool HasPrinter
        {
            get { return _bHasPrinter; }
            set { _bHasPrinter = value; OnPropertyChanged("HasPrinter"); }
        }

        /// <summary>
        /// Same test as _Can_Save_WOL, exposed for binding; keep the two in step when changing the
        /// rule. It raises no change notice of its own.
        /// </summary>
        public bool CanSaveWOL
        {
            get
            {
                return (this.HasInitial && this.IsOnline && this.IsSupportWOL);
            }
        }

        /// <summary>
        /// Waking applies only to a saved device that is absent from the scan; same test as
        /// _Can_Wake_NAS.
        /// </summary>
        public bool CanWakeNAS
        {
            get { return (false == this.IsOnline && this.IsWOLSet); }
        }

        public bool CanRemoveWOL
        {
            get { return IsWOLSet; }
        }        

        #endregion

        #region command instance
        /// <summary>
        /// Each command getter builds its CommandBase on first access and returns the cached
        /// instance afterward, so its delegates are bound once to this view model.
        /// </summary>
        public CommandBase CmdOpenADM
        {
            get
            {
                if (null == _cmdOpenADM)
                {
                    _cmdOpenADM = new CommandBase(
                       (param) =>
                       {
                           // The can-execute check requires _Info, which is also what gives
                           // HostSite a non-null value.
                           Process.Start(this.HostSite);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdOpenADM;
            }
        }

        public CommandBase CmdUpdateFirmware
        {
            get
            {
                if (null == _cmdUpdateFirmware)
                {
                    _cmdUpdateFirmware = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Update_Firmware);
                       }, 
                       this._Check_Server_Valid);
                }

                return _cmdUpdateFirmware;
            }
        }

        public CommandBase CmdMapNetDrive
        {
            get
            {
                if (null == _cmdMapNetDrive)
                {
                    _cmdMapNetDrive = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Map_Net_Drive);
                       },
                       this._Check_Server_Valid);
                }
                return _cmdMapNetDrive;
            }
        }

        public CommandBase CmdCreateWebFolder
        {
            get
            {
                if (null == _cmdCreateWebFolder)
                {
                    _cmdCreateWebFolder = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Create_Web_Folder);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdCreateWebFolder;
            }
        }

        public CommandBase CmdConnectFTP
        {
            get
            {
                if (null == _cmdConnectFTP)
                {
                    _cmdConnectFTP = new CommandBase(
                       (param) =>
                       {
                           Process.Start(string.Format("ftp://{0}", this.Address));
                       },
                       this._Check_Server_Valid);
                }

                return _cmdConnectFTP;
            }
        }

        public CommandBase CmdOpenPhotoGallery
        {
            get
            {
                if (null == _cmdOpenPhotoGallery)
                {
                    _cmdOpenPhotoGallery = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Open_PhotoGallery);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdOpenPhotoGallery;
            }
        }

        public CommandBase CmdOpenNVR
        {
            get
            {
                if (null == _cmdOpenNVR)
                {
                    _cmdOpenNVR = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Open_NVR);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdOpenNVR;
            }
        }

        public CommandBase CmdWOLSet
        {
            get
            {
                if (null == _cmdWOLSet)
                {
                    _cmdWOLSet = new CommandBase(
                       (param) =>
                       {
                           // Saving is allowed only for an online, initialized NAS that reports
                           // WOL support; the save itself is left to CommandAction.
                           this._Command_Execute(CmdKey_WOL_Set);
                       },
                       this._Can_Save_WOL);
                }

                return _cmdWOLSet;
            }
        }

        public CommandBase CmdWOLWake
        {
            get
            {
                if (null == _cmdWOLWake)
                {
                    _cmdWOLWake = new CommandBase(
                       (param) =>
                       {
                           // Enabled only for an offline device that has a saved record.
                           this._Command_Execute(CmdKey_WOL_Wake);
                       },
                       this._Can_Wake_NAS);
                }

                return _cmdWOLWake;
            }
        }

        public CommandBase CmdWOLRemove
        {
            get
            {
                if (null == _cmdWOLRemove)
                {
                    _cmdWOLRemove = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_WOL_Remove);
                       },
                       this._Can_Remove_WOL);
                }

                return _cmdWOLRemove;
            }
        }

        public CommandBase CmdFindNAS
        {
            get
            {
                if (null == _cmdFindNAS)
                {
                    _cmdFindNAS = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Find_NAS);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdFindNAS;
            }
        }

        public CommandBase CmdNightMode
        {
            get
            {
                if (null == _cmdNightMode)
                {
                    _cmdNightMode = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Night_Mode);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdNightMode;
            }
        }

        public CommandBase CmdPowerShutdown
        {
            get
            {
                if (null == _cmdPowerShutdown)
                {
                    _cmdPowerShutdown = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Power_Shutdown);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdPowerShutdown;
            }
        }

        public CommandBase CmdPowerSleep
        {
            get
            {
                if (null == _cmdPowerSleep)
                {
                    _cmdPowerSleep = new CommandBase(
                       (param) =>
                       {
                           // Uses the stricter sleep check, which also excludes models whose name
                           // contains AS10.
                           this._Command_Execute(CmdKey_Power_Sleep);
                       },
                       this._Can_Power_Sleep);
                }

                return _cmdPowerSleep;
            }
        }

        public CommandBase CmdPowerReboot
        {
            get
            {
                if (null == _cmdPowerReboot)
                {
                    _cmdPowerReboot = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Power_Reboot);
                       },
                       this._Check_Server_Valid);
                }

                return _cmdPowerReboot;
            }
        }

        public CommandBase CmdVersionObsolete
        {
            get
            {
                if (null == _cmdVersionObsolete)
                {
                    // No can-execute delegate is passed here, unlike every other command in this
                    // class.
                    _cmdVersionObsolete = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Version_Obsolete);
                       }, null);
                }

                return _cmdVersionObsolete;
            }
        }

        public CommandBase CmdInitialNAS
        {
            get
            {
                if (null == _cmdInitialNAS)
                {
                    // Opens HostSite only while the NAS reports it is not initialized; offline
                    // devices report HasInitial as true, so this stays disabled without scan info.
                    _cmdInitialNAS = new CommandBase(param => Process.Start(this.HostSite), 
                        this._Can_Initial_NAS);
                }

                return _cmdInitialNAS;
            }
        }

        public CommandBase CmdOpenPrinterMan
        {
            get
            {
                if (null == _cmdOpenPrinterMan)
                {
                    _cmdOpenPrinterMan = new CommandBase(
                       (param) =>
                       {
                           this._Command_Execute(CmdKey_Open_PrinterMan);
                       },
                       this._Can_Connect_Printer);
                }

                return _cmdOpenPrinterMan;
            }
        }
        #endregion

        /// <summary>
        /// Does nothing when no WOL record is saved.
        /// </summary>
        public void WOL_Wake_Up()
        {
            if (null != _objWOL)
            {
                _objWOL.Wake_Up();
            }
        }

        /// <summary>
        /// Replaces the scan info; null marks the device offline. When new info arrives and a
        /// record exists, the stored record is removed while it still holds its old values,
        /// refilled from the new scan and saved again, which keeps it in step with address or
        /// version changes.
        /// </summary>
        public void Update_Info(NasScanManager.NasInfo info)
        {
            _Info = info;
            if (null != _Info)
            {
                if (null != _objWOL)
                {
                    _objWOL.Remove();

                    _objWOL.HostID = _Info.HostID;
                    _objWOL.ServerName = _Info.ServerName;
                    _objWOL.Model = _Info.Model;
                    _objWOL.Address = _Info.Address;
                    _objWOL.SerialNumber = _Info.SerialNumber;
                    _objWOL.Version = _Info.Version;
                    _objWOL.MacAddressList = _Info.MacAddrList;
                    _objWOL.Save();
                }
            }

            // Raises change notices for the getters that read _Info so bindings re-read them after
            // the swap.
            this.OnPropertyChanged("IsOnline");
            this.OnPropertyChanged("ServerName");
            this.OnPropertyChanged("HostID");
            this.OnPropertyChanged("Model");
            this.OnPropertyChanged("Version");
            this.OnPropertyChanged("Address");
            this.OnPropertyChanged("SerialNumber");
            this.OnPropertyChanged("HostSite");
            this.OnPropertyChanged("IsHttps");
            this.OnPropertyChanged("Port");
            this.OnPropertyChanged("HasInitial");
            this.OnPropertyChanged("IsSupportWOL");
            this.OnPropertyChanged("IsSameSubnet");
            this.OnPropertyChanged("MacAddrList");

            // Asks WPF to re-evaluate CanExecute on commands, since most checks depend on whether
            // _Info is set.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only re-triggers command evaluation; useful after changing IsReachable or HasPrinter,
        /// whose setters do not requery commands.
        /// </summary>
        public void Update_Status()
        {
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void _Command_Execute(string cmdKey)
        {
            if (null != this.CommandAction)
            {
                this.CommandAction.Invoke(cmdKey, this);
            }
        }

        /// <summary>
        /// Base check for server actions: scan info present, NAS initialized and currently
        /// reachable. IsReachable being false is enough to disable all of them.
        /// </summary>
        private bool _Check_Server_Valid(object parameter)
        {
            return (null != _Info && true == this.HasInitial && this.IsReachable);
        }

        private bool _Can_Save_WOL(object parameter)
        {
            return (this.HasInitial && this.IsOnline && this.IsSupportWOL);
        }

        private bool _Can_Wake_NAS(object parameter)
        {
            // Must match CanWakeNAS so the bound state and the command agree.
            return (false == this.IsOnline && this.IsWOLSet);
        }

        private bool _Can_Remove_WOL(object parameter)
        {
            return this.IsWOLSet;
        }

        private bool _Can_Initial_NAS(object parameter)
        {
            return (false == this.HasInitial);
        }

        private bool _Can_Power_Sleep(object parameter)
        {
            // Adds a model filter to the server-valid test. IndexOf returns -1 only when "AS10" is
            // absent, so a model string starting with AS10 gives 0 and disables sleep. The _Info
            // null test runs first, so Model is read from scan info here.
            return (null != _Info && true == this.HasInitial && this.IsReachable && -1 == this.Model.IndexOf("AS10"));
        }

        private bool _Can_Connect_Printer(object parameter)
        {
            // Depends only on the externally set HasPrinter flag, not on PrinterList's contents.
            return (this.HasPrinter);
        }
    }

    /// <summary>
    /// Bindable view of one printer; the parameterized constructor copies six text fields from the
    /// native record and leaves IsKeep false.
    /// </summary>
    public class PrinterVM : EvviVio.MVVM.ViewModelBase
    {
        string _sect = default(string);
        string _name = default(string);
        string _manuFacturer = default(string);
        string _modal = default(string);
        string _status = default(string);
        string _busid = default(string);
        bool _isKeep = default(bool);

        public PrinterVM()
        {
            
        }

        public PrinterVM(MibeRex.T_PRINTER_CS tPrinter)
        {
            // Fields are written directly, so no change notices fire during construction.
            _sect = tPrinter.szSect;
            _name = tPrinter.szName;
            _manuFacturer = tPrinter.szManufacture;
            _modal = tPrinter.szModel;
            _status = tPrinter.szStatus;
            _busid = tPrinter.szBusid;
        }

        public string Sect
        {
            get { return _sect; }
            set
            {
                _sect = value; 
                this.OnPropertyChanged("Sect");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value; 
                this.OnPropertyChanged("Name");
            }
        }

        public string Manufacturer
        {
            get { return _manuFacturer; }
            set
            {
                _manuFacturer = value; 
                this.OnPropertyChanged("Manufacturer");
            }
        }

        public string Modal
        {
            get { return _modal; }
            set
            {
                _modal = value; 
                this.OnPropertyChanged("Modal");
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value; 
                this.OnPropertyChanged("Status");
            }
        }

        public string BusID
        {
            get { return _busid; }
            set
            {
                _busid = value; 
                this.OnPropertyChanged("BusID");
            }
        }

        public bool IsKeep 
        {
            get { return _isKeep; }
            set
            {
                _isKeep = value;
                this.OnPropertyChanged("IsKeep");
            }
        }

        /// <summary>
        /// Holds a process tied to this printer; unlike the other properties it raises no change
        /// notice.
        /// </summary>
        public Process USBIP_Exe { get; set; }
    }

    /// <summary>
    /// Observable collection, so bound list controls update as printers are added or removed.
    /// </summary>
    public class PrinterCollection : System.Collections.ObjectModel.ObservableCollection<PrinterVM>
    {
        public PrinterCollection()
        {

        }
    }
}
