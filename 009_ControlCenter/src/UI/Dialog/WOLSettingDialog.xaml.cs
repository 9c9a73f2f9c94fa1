/*
 * Shows a dialog listing the given MAC address strings, with its OK and Cancel buttons relabelled
 * through resource keys.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// WOLSettingDialog.xaml 的互動邏輯
    /// </summary>
    public partial class WOLSettingDialog : BaseDialog
    {
        public WOLSettingDialog(List<string> macAddrs)
        {
            InitializeComponent();

            ViewModelButtons.Set_Button_Title(EvviVio.MVVM.ViewModels.ButtonOptions.OK, "str_ok");
            ViewModelButtons.Set_Button_Title(EvviVio.MVVM.ViewModels.ButtonOptions.Cancel, "str_close");

            // The list is bound as it is passed in, and a plain List<T> raises no change notices,
            // so later edits to it don't refresh the view.
            LV_MacAddrs.ItemsSource = macAddrs;
        }
    }
}
