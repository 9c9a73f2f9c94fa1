/*
 * Serves as the base for wizard steps: it holds mode flags and a readiness flag, and each setter
 * passes its new value to an optional host callback. Pages move forward by navigating the frame to
 * the next page and move back through the navigation journal. The host calls the virtual On_ hooks
 * to decide whether a step may proceed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DralaVia.Wizards
{
    public class BaseWizardPage : Page
    {
        bool _isDel = false;
        bool _isEdit = false;
        bool _isLogin = false;
        /// <summary>
        /// The host assigns these callbacks. Each flag setter below calls its callback with the new
        /// value, even when the value has not changed.
        /// </summary>
        internal Action<bool> DelAction;
        internal Action<bool> EditAction;
        internal Action<bool> LoginAction;
        internal Action<bool> ContentReadyAction;
        bool _bCanGoToNextPage = false;
        public bool IsNew { get; set; }
        public bool IsDel
        {
            get
            {
                return _isDel;
            }
            set
            {
                _isDel = value;
                DelAction?.Invoke(_isDel);
            }
        }

        public bool IsEdit 
        {
            get 
            {
                return _isEdit;
            }
            set 
            {
                _isEdit = value;
                EditAction?.Invoke(_isEdit);
            }
        }

        public bool IsLogin
        {
            get
            {
                return _isLogin;
            }
            set
            {
                _isLogin = value;
                LoginAction?.Invoke(_isLogin);
            }
        }

        public Dictionary<String, Object> WizardData 
        {
            get 
            {
                return new WizardData().Data;
            }
        }

        public bool IsLastPage { get; set; }

        public bool CanGoToNextPage { 
            get 
            {
                return _bCanGoToNextPage;
            } 
            set 
            {
                _bCanGoToNextPage = value;
                ContentReadyAction?.Invoke(_bCanGoToNextPage);
            } 
        }

        public BaseWizardPage()
        {
            ShowsNavigationUI = false;
            // KeepAlive keeps this instance in the journal, so going back returns the same page
            // with its fields intact rather than a new one.
            KeepAlive = true;
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;
        }

        ~BaseWizardPage()
        {
        }

        public virtual bool On_Next()
        {
            return true;
        }

        public virtual bool On_Previous()
        {
            NavigationService.GoBack();
            return true;
        }

        public virtual bool? On_Finish()
        {
            return true;
        }

        public virtual bool On_Cancel()
        {
            return true;
        }

        void Page_Loaded(object a_oSender, RoutedEventArgs a_e)
        {

        }

        void Page_Unloaded(object a_oSender, RoutedEventArgs a_e)
        {
            // After the page unloads, CanGoToNextPage changes no longer reach the host until
            // ContentReadyAction is assigned again.
            ContentReadyAction = null;
        }

        public void Go_To_Next_Page(BaseWizardPage page, bool bLast = false)
        {
            // The flag is set on the target before navigating, so it is already in place when that
            // page loads.
            page.IsLastPage = bLast;
            NavigationService.Navigate(page); 
        }
    }
}
