/*
 * Holds the data behind one toast notification for binding: title, message, colors and the
 * Detail/Close buttons. Button labels are looked up from resource keys each time they are read,
 * with English fallbacks. Both buttons route through _Command_Execute to the caller's
 * CommandAction callback, which receives a command key and this instance. The constructor with
 * arguments sets a dark, opaque, rounded style; the parameterless one leaves every field at its
 * default.
 */
using EvviVio.MVVM;
using System;
using System.Windows;
using System.Windows.Media;

namespace DralaVia.ToastWindow
{
    public class NotificationVM : ViewModelBase
    {
        /// <summary>
        /// These keys are the first argument to CommandAction, so the callback can tell Detail from
        /// Close.
        /// </summary>
        public const string CmdKey_Toast_Detail = "CmdKey_Toast_Detail";
        public const string CmdKey_Toast_Close = "CmdKey_Toast_Close";

        private string _resourcekeyDetail = string.Empty;
        private string _resourcekeyClose = string.Empty;

        private int _id;

        /// <summary>
        /// ID
        /// </summary>
        public int ID
        {
            get => _id;
            set
            {
                // Assigning the same value again raises no PropertyChanged; the Style properties
                // below always raise it.
                if (_id == value) return;

                _id = value;

                OnPropertyChanged("ID");
            }
        }


        private string _strTitle;
        public string StringTitle
        {
            get => _strTitle;
            set
            {
                if (_strTitle == value) return;

                _strTitle = value;
                OnPropertyChanged("StringTitle");
            }
        }

        private string _strMessage;
        public string StringMessage
        {
            get => _strMessage;
            set
            {
                if (_strMessage == value) return;

                _strMessage = value;
                OnPropertyChanged("StringMessage");
            }
        }

        private Brush _styleBackground;
        public Brush StyleBackground
        {
            get => _styleBackground;
            set
            {
                _styleBackground = value;
                OnPropertyChanged("StyleBackground");
            }
        }

        private double _styleOpacity;
        public double StyleOpacity
        {
            get => _styleOpacity;
            set
            {
                _styleOpacity = value;
                OnPropertyChanged("StyleOpacity");
            }
        }

        private int _styleCornerRadius;
        public int StyleCornerRadius
        {
            get => _styleCornerRadius;
            set
            {
                _styleCornerRadius = value;
                OnPropertyChanged("StyleCornerRadius");
            }
        }

        /// <summary>
        /// 顯示按鈕「詳細資訊」
        /// </summary>
        public string StringDetail
        {
            get
            {
                // A key that is not found yields null here, so the English fallback is used.
                string str = (string)Application.Current.TryFindResource(_resourcekeyDetail);
                return str ?? "Detail";
            }
        }

        /// <summary>
        /// 顯示按鈕「關閉」
        /// </summary>
        public string StringClose
        {
            get
            {
                // The keys can change through Set_Button_Title without raising PropertyChanged for
                // StringDetail or StringClose, so a bound view keeps the label it already read.
                string str = (string)Application.Current.TryFindResource(_resourcekeyClose);
                return str ?? "Close";
            }
        }


        private CommandBase _cmdDetail;
        /// <summary>
        /// 按下「詳細資訊」後執行之命令
        /// </summary>
        public CommandBase CmdDetail
        {
            get
            {
                // The command is created on first access and the same instance is returned
                // afterwards.
                if (_cmdDetail == null)
                    _cmdDetail = new CommandBase(param => _Command_Execute(CmdKey_Toast_Detail), null);
                return _cmdDetail;
            }
        }

        private CommandBase _cmdClose;
        /// <summary>
        /// 按下「關閉」後執行之命令
        /// </summary>
        public CommandBase CmdClose
        {
            get
            {
                if (_cmdClose == null)
                    _cmdClose = new CommandBase(param => _Command_Execute(CmdKey_Toast_Close), null);
                return _cmdClose;
            }
        }

        /// <summary>
        /// 按下按鈕時，要執行的動作( cmdKey, this )
        /// </summary>
        public Func<string, NotificationVM, bool> CommandAction { get; set; }

        public bool HasCmdExecuted { get; set; }

        private void _Command_Execute(string cmdKey)
        {
            // With no callback, pressing a button does nothing and HasCmdExecuted stays unchanged.
            if (CommandAction != null)
            {
                // The flag is set before the callback runs, so the callback already sees it as
                // true. The callback's bool return value is ignored.
                HasCmdExecuted = true;
                CommandAction.Invoke(cmdKey, this);
            }
        }

        /// <summary>
        /// 設定按鈕文字為Resource Key中的文字
        /// </summary>
        public void Set_Button_Title(string resourcekeyDetail, string resourcekeyClose)
        {
            // Null keys are stored as "" so the label lookups never receive null.
            _resourcekeyDetail = (resourcekeyDetail == null) ? "" : resourcekeyDetail;
            _resourcekeyClose = (resourcekeyClose == null) ? "" : resourcekeyClose;
        }

        public NotificationVM(string Title, string Message, Func<string, NotificationVM, bool> CommandAction, string strDetail = null, string strClose = null)
        {
            StringTitle = Title;
            StringMessage = Message;
            this.CommandAction = CommandAction;

            Set_Button_Title(strDetail, strClose);

            // The default background is dark gray (RGB 65, 65, 65), fully opaque, with a corner
            // radius of 5.
            StyleBackground = new SolidColorBrush(Color.FromRgb(65, 65, 65));
            StyleOpacity = 1;
            StyleCornerRadius = 5;
        }

        /// <summary>
        /// This leaves StyleBackground null, StyleOpacity and StyleCornerRadius at 0, both keys
        /// empty and no callback.
        /// </summary>
        public NotificationVM()
        {
        }
    }
}
