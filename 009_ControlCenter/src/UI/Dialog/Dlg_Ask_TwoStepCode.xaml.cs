/*
 * Dialog that asks for a two-step code, labels its OK and Cancel buttons from string keys, can
 * show an error text, and stores the typed code when OK is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using EvviVio.Controls;

namespace ControlCenter.UI.Dialog
{
    public partial class Dlg_Ask_TwoStepCode : BaseDialog
    {
        public string TwoStepCode { get; set; }

        public Dlg_Ask_TwoStepCode(bool showError)
        {
            InitializeComponent();

            this.ViewModelButtons.Set_Button_Title(EvviVio.MVVM.ViewModels.ButtonOptions.OK, "str_ok");
            this.ViewModelButtons.Set_Button_Title(EvviVio.MVVM.ViewModels.ButtonOptions.Cancel, "str_cancel");

            // When showError is false, TXT_Error keeps whatever visibility the XAML gives it.
            if( showError)
            {
                TXT_Error.Visibility = Visibility.Visible;
            }
        }

        public override bool On_Button_OK_Click()
        {
            // The code is copied before the base OK handling runs, and that handling's result is
            // returned unchanged.
            TwoStepCode = TXTBox_TwoStepCode.Text;
            return base.On_Button_OK_Click();
        }
    }
}
