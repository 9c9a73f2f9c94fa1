/*
 * Shows a list of printer names with OK and Cancel buttons that take their titles from localized
 * strings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Utility;
using EvviVio.MVVM.ViewModels;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// ReleasePrinterOnClosing.xaml 的互動邏輯
    /// </summary>
    public partial class ReleasePrinterOnClosing : BaseDialog
    {
        #region Function

        public ReleasePrinterOnClosing( List<string> lsPrinter )
        {
            this.InitializeComponent();

            this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_ok" );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.Cancel, "str_cancel" );

            string printerList = "";
            // Each name becomes a line with a leading dash: for the names A and B the text is "-
            // A\n- B\n", and an empty list leaves the box empty.
            foreach ( var item in lsPrinter )
            {
                printerList += string.Format( "- {0}\n", item );
            } // foreach ( var item in lsPrinter )

            this.TXTBOX_LsPrinter.Text = printerList;
        } // public ReleasePrinterOnClosing( List<string> lsPrinter )

        #endregion
    } // public partial class ReleasePrinterOnClosing : BaseDialog
}
