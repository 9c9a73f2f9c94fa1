/*
 * The Window the dialogs' XAML roots are. Its template (Themes/Generic.xaml) shows the dialog's own
 * content above the buttons of ViewModelButtons, OK and Cancel unless the dialog builds others.
 * OK and Cancel ask the virtual handlers whether to close; the other buttons close with their
 * result. ShowBaseDialog shows it modally and returns the result; closing by the title bar gives
 * Cancel.
 */
using System.Windows;
using EvviVio.MVVM.ViewModels;

namespace EvviVio.Controls
{
    public class BaseDialog : Window
    {
        static BaseDialog()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseDialog), new FrameworkPropertyMetadata(typeof(BaseDialog)));
        }

        public DialogButtonsViewModel ViewModelButtons { get; private set; }

        public BaseDialog()
        {
            ViewModelButtons = new DialogButtonsViewModel(ButtonOptions.OKCancel);
            ViewModelButtons.ButtonAction = On_Button_Click;
            ViewModelButtons.CloseAction = () => Execute_Close(ViewModelButtons.Result);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        #region Function

        public ButtonResult ShowBaseDialog()
        {
            ViewModelButtons.Result = ButtonResult.Cancel;
            ShowDialog();
            return ViewModelButtons.Result;
        }

        public void Execute_Close(ButtonResult result)
        {
            ViewModelButtons.Result = result;
            Close();
        }

        #endregion

        #region Event

        /// <summary>
        /// Returns whether the dialog closes after the button.
        /// </summary>
        protected virtual bool On_Button_Click(ButtonResult result)
        {
            switch (result)
            {
                case ButtonResult.OK:
                    return On_Button_OK_Click();
                case ButtonResult.Cancel:
                    return On_Button_Cancel_Click();
                default:
                    return true;
            }
        }

        public virtual bool On_Button_OK_Click()
        {
            return true;
        }

        public virtual bool On_Button_Cancel_Click()
        {
            return true;
        }

        #endregion
    }
}
