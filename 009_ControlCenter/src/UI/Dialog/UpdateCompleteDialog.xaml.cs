/*
 * Shows a completion message with one OK button, whose click goes straight to the base dialog's OK
 * handling.
 */
using System.Windows;
using System.Windows.Controls;
using EvviVio.MVVM.ViewModels;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    /// <summary>
    /// UpdateComplete.xaml 的互動邏輯
    /// </summary>
    public partial class UpdateComplete : BaseDialog
    {
        #region Function
        
        public UpdateComplete()
        {
            this.InitializeComponent();

            // Only an OK button is built, so this dialog has no cancel choice.
            this.ViewModelButtons.Build_Button_List( ButtonOptions.OK );
            this.ViewModelButtons.Set_Button_Title( ButtonOptions.OK, "str_ok" );
        }
        
        public override bool On_Button_OK_Click()
        {            
            return base.On_Button_OK_Click();
        }

        #endregion
    }
}
