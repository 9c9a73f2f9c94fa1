/*
 * Plain WPF window that only loads its XAML layout, without BaseDialog's buttons or handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// WaitingDialog.xaml 的互動邏輯
    /// </summary>
    public partial class WaitingDialog : Window
    {
        #region Function

        public WaitingDialog()
        {
            this.InitializeComponent();
        }

        #endregion
    }
}
