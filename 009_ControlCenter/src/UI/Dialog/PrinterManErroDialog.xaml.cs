/*
 * Shows a fixed error message with a single OK button; PrinterManDialog opens it when a printer
 * cannot be attached or used.
 */
using System.Windows;
using System.Windows.Controls;
using Utility;
using EvviVio.MVVM.ViewModels;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// PrinterManErroDialog.xaml 的互動邏輯
    /// </summary>
    public partial class PrinterManErroDialog : BaseDialog
    {
        #region Fucntion

        public PrinterManErroDialog()
        {
            this.InitializeComponent();

            this.ViewModelButtons.Build_Button_List( ButtonOptions.OK );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_ok" );
        }

        #endregion
    }
}
