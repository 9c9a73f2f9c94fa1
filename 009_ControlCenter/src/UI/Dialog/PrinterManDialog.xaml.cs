/*
 * Lists the printers that PrinterMan exports for the NAS at the view model's Address and lets the
 * user attach or release one of them with usbip.exe. Refresh rebuilds the shared PrinterList from
 * a fresh export. It carries over each printer's IsKeep flag and any usbip process that is still
 * running, matched by name. Selecting a row sets the OK button's title and enabled state. Pressing
 * OK re-checks the printer and then attaches or detaches it, while a one-second timer runs a short
 * countdown on OK. After either action, UpdatePrinterInfo waits for the printer's status to change
 * and swaps the refreshed entry into the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Utility;
using MibeRex;
using ControlCenter.UI.ViewModel;
using EvviVio.MVVM.ViewModels;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// PrinterManDialog.xaml 的互動邏輯
    /// </summary>
    public partial class PrinterManDialog : BaseDialog
    {
        #region Attribute

        /// <summary>
        /// Raw export from PrinterMan. The refresh and UpdatePrinterInfo both clear and refill it,
        /// so its contents match only the most recent of those calls.
        /// </summary>
        private List< T_PRINTER_CS > _lsPrinter = new List< T_PRINTER_CS >();
        private DispatcherTimer _timer = new DispatcherTimer();

        // button1
        private NASViewModel _nasVM;
        /// <summary>
        /// OK caption last set by the selection handler, kept so the countdown can append its
        /// number to it and later restore it.
        /// </summary>
        private string _btnTitle;
        /// <summary>
        /// Seconds left in the OK countdown; while above zero the selection handler keeps OK
        /// disabled.
        /// </summary>
        private int _coldDown;

        #endregion

        #region Function

        public PrinterManDialog( NASViewModel vm )
        {
            this.InitializeComponent();
            
            this._nasVM = vm;
            
            // The view model's PrinterList is the list view's source, and its Address and HostID
            // key every PrinterMan call below.
            LV_Printer.ItemsSource = this._nasVM.PrinterList;

            this.ViewModelButtons.Build_Button_List( ButtonOptions.OKCancel );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_connect" );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.Cancel, "str_close" );
            this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;

            this._timer.Interval = TimeSpan.FromSeconds( 1 );
            this._timer.Tick += new EventHandler( On_Timer_Button_ColdDown );

            // The keep checkbox stays disabled until an attached printer is selected.
            this.CB_IsKeep.IsEnabled = false;
        }

        #endregion

        #region Event

        #region UI

        private void On_Dialog_Loaded( object sender, RoutedEventArgs e )
        {
            this.On_Refresh_Button_Click( null, null );
        }

        /// <summary>
        /// Captures the selection, then disables OK before any work starts so it cannot be pressed
        /// again during the attach or detach.
        /// </summary>
        public override bool On_Button_OK_Click()
        {
            PrinterVM printer = this.LV_Printer.SelectedItem as PrinterVM;
            this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;

            // The worker thread only hands the lambda back to the dispatcher with Invoke, so the
            // refresh, the attach or detach and any error dialog all run on the UI thread.
            Thread trd = new Thread( new ThreadStart( delegate()
            {
                this.Dispatcher.Invoke( new Action( () =>
                {
                    // The name is read before refreshing because the refresh replaces every
                    // PrinterVM in the list, so the printer has to be found and selected again by
                    // name.
                    string printerName = printer.Name;

                    // refresh
                    this.On_Refresh_Button_Click( null, null );
                    // select printer
                    this.LV_Printer.SelectedIndex = LV_Printer.Items.IndexOf( this._nasVM.PrinterList.FirstOrDefault( x => x.Name == printerName ) );
                    printer = this.LV_Printer.SelectedItem as PrinterVM;

                    if ( null != printer )
                    {
                        // Same three cases as the selection handler: Available means attach, a
                        // held usbip process means detach, and anything else shows the error
                        // dialog.
                        if ( "Available" == printer.Status )
                        {
                            // attach printer
                            this.AttachPrinter( printer );
                        }
                        else
                        {
                            if ( null != printer.USBIP_Exe )
                            {
                                // detach printer
                                this.DetachPrinter( printer );
                            }
                            else
                            {
                                // show error massage
                                new PrinterManErroDialog() { Owner = this }.ShowBaseDialog();
                            }
                        }
                    }
                } ));
            } ) );
            trd.Start();

            // Countdown example: starting at 3, the ticks show the title followed by ...2, ...1
            // and ...0. The fourth tick, about four seconds after the click, restores the plain
            // title and enables OK.
            this._coldDown = 3;
            this._timer.Start();

            return false;
        }

        public override bool On_Button_Cancel_Click()
        {
            return base.On_Button_Cancel_Click();
        }

        /// <summary>
        /// Refresh stays disabled while the export runs, using a temporary PrinterMan that is
        /// initialised and cleared around the single Export_Printers call.
        /// </summary>
        private void On_Refresh_Button_Click( object sender, RoutedEventArgs e )
        {
            this.BTN_Refresh.IsEnabled = false;

            // get printer list
            PrinterCollection ls = new PrinterCollection();
            PrinterMan tempPrinterMan = new PrinterMan();
            tempPrinterMan.Init();
            this._lsPrinter.Clear();
            this._lsPrinter.AddRange( tempPrinterMan.Export_Printers( this._nasVM.Address ) );
            tempPrinterMan.Clear();
            
            foreach ( var item in this._lsPrinter )
            {
                PrinterVM prVM = new PrinterVM( item );
                // For a printer already listed under the same name, IsKeep is carried over, and
                // its usbip process only if that process has not exited. The lookup is skipped
                // when the list is empty.
                if ( 0 < this._nasVM.PrinterList.Count )
                {
                    int index = this._nasVM.PrinterList.IndexOf(
                        this._nasVM.PrinterList.FirstOrDefault(
                            x => x.Name == prVM.Name ) );

                    if ( -1 < index )
                    {
                        prVM.IsKeep = this._nasVM.PrinterList.ElementAt( index ).IsKeep;
                        if ( null != this._nasVM.PrinterList.ElementAt( index ).USBIP_Exe &&
                             !this._nasVM.PrinterList.ElementAt( index ).USBIP_Exe.HasExited )
                        {
                            prVM.USBIP_Exe = this._nasVM.PrinterList.ElementAt( index ).USBIP_Exe;
                        }
                        else
                        {
                            prVM.USBIP_Exe = null;
                        }
                    }
                }
                
                ls.Add( prVM );
            }

            // add to the view
            this._nasVM.PrinterList.Clear();
            // New view models are collected first and copied in only after every lookup against
            // the old entries is done, because clearing the shared list earlier would lose them.
            foreach ( var item in ls )
            {
                this._nasVM.PrinterList.Add( item );
            }

            // True when at least one printer in the rebuilt list still holds a usbip process;
            // false for an empty list.
            bool IsConnect = false; // is any printer connect

            foreach ( var item in this._nasVM.PrinterList )
            {
                if ( null != item.USBIP_Exe )
                {
                    IsConnect = true;
                }
            }
            this._nasVM.IsConnectPrinter = IsConnect;

            this.BTN_Refresh.IsEnabled = true;
        }        

        /// <summary>
        /// Available gives a connect button, and an attached printer gives a release button plus
        /// the keep checkbox. Any other status, or no selection at all, leaves OK disabled.
        /// </summary>
        private void On_LV_Printer_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            PrinterVM printer = this.LV_Printer.SelectedItem as PrinterVM;
            this.CB_IsKeep.IsEnabled = false;
            
            if ( null != printer )
            {
                if ( "Available" == printer.Status )
                {
                    // can attach
                    this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_connect" );
                    // Reads the localized caption back from the first button, which is OK in the
                    // OK/Cancel list built in the constructor.
                    this._btnTitle = this.ViewModelButtons.ButtonCollection[ 0 ].Content.ToString();
                    this.ViewModelButtons.ButtonDisableOptions &= ~ButtonOptions.OK;
                }
                else
                {
                    if ( null != printer.USBIP_Exe )
                    {
                        // is attached
                        this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_printer_man_release" );
                        this._btnTitle = this.ViewModelButtons.ButtonCollection[ 0 ].Content.ToString();
                        this.ViewModelButtons.ButtonDisableOptions &= ~ButtonOptions.OK;
                        this.CB_IsKeep.IsEnabled = true;
                    }
                    else
                    {
                        // can not use
                        this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_connect" );
                        this._btnTitle = this.ViewModelButtons.ButtonCollection[ 0 ].Content.ToString();
                        this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;
                    }
                }

                // During the countdown OK is disabled again after the title is set, so a new
                // selection cannot enable it early.
                if ( 0 < this._coldDown )
                {
                    this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;
                    return;
                }
            }
            else
            {
                this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;
            }
        }

        private void On_CB_IsKeep_Click( object sender, RoutedEventArgs e )
        {
            // you clicked a checkbox
                // -> current printer is attached
            PrinterVM printer = this.LV_Printer.SelectedItem as PrinterVM;
            // The selected printer's IsKeep is saved under its name and the NAS HostID; the
            // checkbox is enabled only for an attached printer.
            PrinterMan.SaveIsKeep( printer.IsKeep, printer.Name, this._nasVM.HostID );
        }

        #endregion

        #region Timer

        private void On_Timer_Button_ColdDown( object sender, EventArgs e )
        {
            // At zero the timer stops, the caption returns to the saved title and OK is enabled
            // again.
            if ( 0 >= this._coldDown )
            {
                this._timer.Stop();
                this.ViewModelButtons.ButtonCollection[ 0 ].Content = string.Format( "{0}", this._btnTitle );
                this.ViewModelButtons.ButtonDisableOptions &= ~ButtonOptions.OK;
                return;
            }

            this.ViewModelButtons.ButtonDisableOptions |= ButtonOptions.OK;
            this._coldDown--;
            this.ViewModelButtons.ButtonCollection[ 0 ].Content = string.Format( "{0}...{1}", this._btnTitle, this._coldDown );
        }

        #endregion

        #region All Printer Function

        /// <summary>
        /// attach printer
        /// </summary>
        private void AttachPrinter( PrinterVM printer )
        {
            // attach printer
            string argument = string.Format( "-a {0} {1}", this._nasVM.Address, printer.BusID );

            // Starts usbip.exe hidden with -a, the NAS address and the printer's BusID, and does
            // not wait for it to finish. The running process is what marks the printer as
            // attached.
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName                = "usbip.exe";
            psi.Arguments               = argument;
            psi.WindowStyle             = ProcessWindowStyle.Hidden;
            Process process             = new Process();
            process.StartInfo           = psi;
            process.Start();

            // update printer info
            this.UpdatePrinterInfo( printer, process );

            if ( "Error" == printer.Status )
            {
                new PrinterManErroDialog() { Owner = this }.ShowBaseDialog();
            }
            else
            {
                // On success the NAS is flagged as having a connected printer, and the process Id
                // is saved with the IsKeep flag under the printer name and HostID.
                this._nasVM.IsConnectPrinter = true;

                // save proID
                PrinterMan.SaveProID_To_Reg( process.Id, printer.IsKeep, printer.Name, this._nasVM.HostID );
            }
        }

        /// <summary>
        /// detach printer
        /// </summary>
        private void DetachPrinter( PrinterVM printer )
        {
            // detach printer
            PrinterMan.Release_Printer( printer.USBIP_Exe.Id );

            // delete proID
            PrinterMan.DeleteProID_From_Reg( printer.Name, this._nasVM.HostID );

            // update printer info
            this.UpdatePrinterInfo( printer, null );
            
            // Other printers may still be attached, so the flag is recomputed over the whole list
            // rather than simply cleared.
            bool IsConnect = false; // is any printer connect

            foreach ( var item in this._nasVM.PrinterList )
            {
                if ( null != item.USBIP_Exe )
                {
                    IsConnect = true;
                }
            }
            this._nasVM.IsConnectPrinter = IsConnect;
        }
                
        /// <summary>
        /// Re-exports until the named printer's status differs from that of the PrinterVM passed
        /// in. It then replaces that entry, at the same index, with a fresh PrinterVM that holds
        /// processTemp, which is null after a detach.
        /// </summary>
        private void UpdatePrinterInfo( PrinterVM printer, Process processTemp )
        {
            // update PrinterList
            PrinterMan tempPrinterMan = new PrinterMan();
            string printerName = printer.Name; // keep the name of selected printer
            tempPrinterMan.Init();
            bool IsStatusDifferent = false;
            // Polling is capped at five rounds of 500 ms, about 2.5 seconds; if the status never
            // changes, the last export is used as it is.
            int _btnColdDown = 5;

            // waiting for status update
            do
            {
                // The predicate never returns true, so this just waits 500 ms on the calling
                // thread, which here is the UI thread.
                SpinWait.SpinUntil( () => false, 500 );

                
                this._lsPrinter.Clear();
                this._lsPrinter.AddRange( tempPrinterMan.Export_Printers( this._nasVM.Address ) );
                foreach ( var item in this._lsPrinter )
                {
                    if ( printer.Name == item.szName )
                    {
                        // Only the entry with the same name decides the outcome. If the name is
                        // missing, IsStatusDifferent stays false and polling continues up to the
                        // cap.
                        if ( printer.Status == item.szStatus )
                        {
                            break;
                        }
                        else
                        {
                            IsStatusDifferent = true;
                            break;
                        }
                    }
                }
                _btnColdDown--;

            } while ( !IsStatusDifferent && 0 < _btnColdDown );
            
            // clear
            tempPrinterMan.Clear();

            foreach ( var item in this._lsPrinter )
            {
                PrinterVM printerTemp = new PrinterVM( item );
                if ( printerTemp.Name == printer.Name )
                {
                    printerTemp.USBIP_Exe = processTemp;

                    int index = this._nasVM.PrinterList.IndexOf( printer );
                    this._nasVM.PrinterList.RemoveAt( index );
                    this._nasVM.PrinterList.Insert( index, printerTemp );
                }
            }

            // Selects again by the saved name, because the object that was selected is no longer
            // in the list.
            this.LV_Printer.SelectedIndex = this._nasVM.PrinterList.IndexOf( this._nasVM.PrinterList.First( x => x.Name == printerName ) );
        }

        #endregion

        #endregion
    }
}
