/*
 * Shows a modal message box window with a chosen button set, an optional icon and optional inline
 * hyperlink text. Each public Show overload forwards to _Show, which builds the dialog on the
 * application's dispatcher thread, blocks until it closes and returns the chosen button.
 * MessageDialogButton values are cast directly to ButtonOptions, so they map onto that type by
 * number. The overloads without a button set pick one: message-only uses Yes/No, and icon
 * overloads use OK/Cancel.
 */
using MibeRex;
using EvviVio.Controls;
using EvviVio.MVVM.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;


namespace DralaVia.Dialogs
{
    /// <summary>
    /// 訊息對話盒類型
    /// </summary>
    public enum MessageDialogButton
    {
        /// <summary>
        /// OK
        /// </summary>
        OK = 1,
        /// <summary>
        /// OK, Cancel
        /// </summary>
        OKCancel = 9,
        /// <summary>
        /// Yes, No
        /// </summary>
        YesNo = 6,
        /// <summary>
        /// Yes, No, Cancel
        /// </summary>
        YesNoCancel = 14
    }

    /// <summary>
    /// 訊息對話盒回傳值
    /// </summary>
    public enum MessageDialogResult
    {
        /// <summary>
        /// Cancel
        /// </summary>
        Cancel = 0,
        /// <summary>
        /// OK
        /// </summary>
        OK = 1,
        /// <summary>
        /// Yes
        /// </summary>
        Yes = 2,
        /// <summary>
        /// No
        /// </summary>
        No = 3,
    }

    public partial class MessageDialog : BaseDialog
    {
        /// <summary>
        /// 建構函數
        /// </summary>
        private MessageDialog(MessageDialogButton options)
        {
            // Load XAML
            InitializeComponent();

            // 建立ViewModel對話框按鈕內容
            ViewModelButtons.Build_Button_List((ButtonOptions)options);

            // 設定各按鈕名稱
            ViewModelButtons.Set_Button_Title(ButtonOptions.OK, "str_ok");
            // These arguments are resource key names, in the same form as the "str_about_version"
            // key used elsewhere, rather than the button text itself.
            ViewModelButtons.Set_Button_Title(ButtonOptions.Yes, "str_yes");
            ViewModelButtons.Set_Button_Title(ButtonOptions.No, "str_no");
            ViewModelButtons.Set_Button_Title(ButtonOptions.Cancel, "str_cancel");
        }


        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        public static MessageDialogResult Show(Window parent, string message, string caption = null, int width = 400, int height = 250)
        {
            // With no button set given, this overload shows Yes/No buttons.
            return _Show(parent, options: MessageDialogButton.YesNo, message: message, caption: caption, ImageIcon: null, width: width, height: height);
        }

        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        public static MessageDialogResult Show(Window parent, Uri imageUri, string message, string caption = null, int width = 400, int height = 250)
        {
            // 建立Icon元件
            Image objImage = new Image();
            // A fresh Image is created per call because one WPF element can have only one parent.
            objImage.UseLayoutRounding = true;
            objImage.Stretch = Stretch.None;
            // A relative Uri here is passed straight to BitmapImage, so the caller must supply a
            // URI it can resolve.
            objImage.Source = new BitmapImage(imageUri);

            // Icon overloads without a button set default to OK/Cancel.
            return _Show(parent, options: MessageDialogButton.OKCancel, message: message, caption: caption, ImageIcon: objImage, width: width, height: height);
        }

        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        public static MessageDialogResult Show(Window parent, Path imagePath, string message, string caption = null, int width = 400, int height = 250)
        {
            // A Path icon is used as the content as is, so the caller's Path object ends up inside
            // this dialog.
            return _Show(parent, options: MessageDialogButton.OKCancel, message: message, caption: caption, ImageIcon: imagePath, width: width, height: height);
        }

        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        public static MessageDialogResult Show(Window parent, MessageDialogButton options, string message, string caption = null, int width = 400, int height = 250)
        {
            return _Show(parent, options: options, message: message, caption: caption, ImageIcon: null, width: width, height: height);
        }

        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        public static MessageDialogResult Show(Window parent, MessageDialogButton options, Uri imageUri, string message, string caption = null, int width = 400, int height = 250)
        {
            // 建立Icon元件
            Image objImage = new Image();
            objImage.UseLayoutRounding = true;
            objImage.Stretch = Stretch.None;
            objImage.Source = new BitmapImage(imageUri);

            // Unlike the overloads without a button set, this one keeps the caller's options.
            return _Show(parent, options: options, message: message, caption: caption, ImageIcon: objImage, width: width, height: height);
        }

        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        public static MessageDialogResult Show(Window parent, MessageDialogButton options, Path ImageIcon, string message, string caption = null, int width = 400, int height = 250)
        {
            return _Show(parent, options: options, message: message, caption: caption, ImageIcon: ImageIcon, width: width, height: height);
        }

        /// <summary>
        /// 顯示「訊息盒對話框」
        /// </summary>
        private static MessageDialogResult _Show(Window parent, MessageDialogButton options, string message, string caption, object ImageIcon, int width, int height)
        {
            // Cancel is only the starting value; the lambda below overwrites it with the dialog's
            // result.
            MessageDialogResult ret = MessageDialogResult.Cancel;

            // Dispatcher.Invoke runs the lambda on the UI thread and waits for it, so ret is set
            // before the return below. This lets callers on worker threads use Show too.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageDialog dlg = new MessageDialog(options);
                dlg.Width = width;
                dlg.Height = height;

                // Setting Owner ties the dialog to the parent window for modality and z-order.
                dlg.Owner = parent;

                // message must not be null, because IndexOf is called on it. A '|' splits the text
                // into plain, link and trailing parts. For example, "See |help| now" shows "See ",
                // a link "help", then " now".
                if (message.IndexOf("|") > -1)   // deal with hyperlink string (special case)
                {
                    // Only the first three pieces are used. "abc|" yields an empty link text, and
                    // any pieces after the third are dropped.
                    string[] strNotifications = message.Split('|');

                    // The link always goes to one fixed address, whatever the message says.
                    Hyperlink hk = new Hyperlink(new Run(strNotifications[1]))
                    {
                        NavigateUri = new Uri(@"https://www.daltania.example/knowledge/detail/?group_id=1011")
                    };
                    hk.RequestNavigate += (sender, e) =>
                    {
                        // UseShellExecute lets the shell open the URL in the default handler
                        // instead of treating it as an executable.
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true, Verb = "open" });
                        // Marking the event handled stops the navigation from also being routed to
                        // a parent element.
                        e.Handled = true;
                    };

                    // Text is cleared so no existing text comes before the inlines added next.
                    dlg.Txt_Msg.Text = "";
                    dlg.Txt_Msg.Inlines.Add(strNotifications[0]);
                    dlg.Txt_Msg.Inlines.Add(hk);
                    // The trailing text is optional, so a message with just one '|' shows plain
                    // text followed by the link.
                    if (strNotifications.Length > 2)
                        dlg.Txt_Msg.Inlines.Add(strNotifications[2]);
                }
                else
                {
                    dlg.Txt_Msg.Text = message;
                }

                // A null caption keeps the title already set on the dialog.
                if (caption != null)
                    dlg.Title = caption;

                if (ImageIcon != null)
                {
                    // The icon element becomes the content of the icon host. It is indented 40 on
                    // the left only when an icon is given.
                    dlg.Icon_Msg.Content = ImageIcon;
                    dlg.Icon_Msg.Margin = new Thickness(40, 0, 0, 0);
                }

                // The value from ShowBaseDialog is cast to MessageDialogResult, so it maps onto
                // the enum by number (Cancel 0, OK 1, Yes 2, No 3).
                ret = (MessageDialogResult)dlg.ShowBaseDialog();
            });

            return ret;
        }
    }
}
