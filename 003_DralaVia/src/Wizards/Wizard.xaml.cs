/*
 * The wizard window: hosts the pages in a navigation frame above the wizard buttons. Next, Previous,
 * Finish and Cancel call the current page's On_Next / On_Previous / On_Finish / On_Cancel; the
 * pages move on by navigating the frame themselves. Next and Finish are enabled while the page's
 * CanGoToNextPage is true, Finish replaces Next on the last page, Previous is enabled while the
 * frame can go back. IsLogin titles Next as the login button; IsEdit and IsDel title Finish as
 * save and delete.
 */
using System.Windows;
using System.Windows.Navigation;
using EvviVio.Controls;
using EvviVio.MVVM.ViewModels;

namespace DralaVia.Wizards
{
    public partial class Wizard : BaseDialog
    {
        private BaseWizardPage _page;
        private WizardResult _result = WizardResult.WizardCancel;

        private Wizard(BaseWizardPage firstPage, bool bCanGoBack)
        {
            InitializeComponent();

            ViewModelButtons.Build_Button_List(bCanGoBack ? ButtonOptions.WizardAll : ButtonOptions.WizardNoBack);
            ViewModelButtons.Set_Button_Title(ButtonOptions.Previous, "str_previous");
            ViewModelButtons.Set_Button_Title(ButtonOptions.Next, "str_next");
            ViewModelButtons.Set_Button_Title(ButtonOptions.Finish, "str_finish");
            ViewModelButtons.Set_Button_Title(ButtonOptions.Cancel, "str_cancel");

            Frame_Page.Navigate(firstPage);
        }

        /// <summary>
        /// Shows the wizard modally from its first page; bCanGoBack adds the Previous button.
        /// </summary>
        public static WizardResult Show(Window owner, BaseWizardPage firstPage, bool bCanGoBack)
        {
            new WizardData().Data.Clear();
            Wizard wizard = new Wizard(firstPage, bCanGoBack) { Owner = owner };
            wizard.ShowBaseDialog();
            return wizard._result;
        }

        #region Event

        private void On_Frame_Navigated(object sender, NavigationEventArgs e)
        {
            _page = e.Content as BaseWizardPage;
            if (_page == null)
                return;

            _page.ContentReadyAction = On_Content_Ready;
            _page.LoginAction = bLogin => ViewModelButtons.Set_Button_Title(ButtonOptions.Next, bLogin ? "str_login_button" : "str_next");
            _page.EditAction = bEdit => ViewModelButtons.Set_Button_Title(ButtonOptions.Finish, bEdit ? "str_save" : "str_finish");
            _page.DelAction = bDel => ViewModelButtons.Set_Button_Title(ButtonOptions.Finish, bDel ? "str_delete" : "str_finish");

            ViewModelButtons.ButtonInvisibleOptions = _page.IsLastPage ? ButtonOptions.Next : ButtonOptions.Finish;
            _page.LoginAction(_page.IsLogin);
            if (_page.IsDel)
                _page.DelAction(true);
            else
                _page.EditAction(_page.IsEdit);
            On_Content_Ready(_page.CanGoToNextPage);
        }

        private void On_Content_Ready(bool bReady)
        {
            ButtonOptions disable = bReady ? 0 : ButtonOptions.Next | ButtonOptions.Finish;
            if (!Frame_Page.CanGoBack)
                disable |= ButtonOptions.Previous;
            ViewModelButtons.ButtonDisableOptions = disable;
        }

        protected override bool On_Button_Click(ButtonResult result)
        {
            if (_page == null)
                return result == ButtonResult.Cancel;

            switch (result)
            {
                case ButtonResult.Next:
                    _page.On_Next();
                    return false;
                case ButtonResult.Previous:
                    _page.On_Previous();
                    return false;
                case ButtonResult.Finish:
                    bool? bFinish = _page.On_Finish();
                    if (bFinish == false)
                        return false;
                    _result = bFinish == true ? WizardResult.WizardSuccess : WizardResult.WizardFail;
                    return true;
                default:
                    return _page.On_Cancel();
            }
        }

        #endregion
    }
}
