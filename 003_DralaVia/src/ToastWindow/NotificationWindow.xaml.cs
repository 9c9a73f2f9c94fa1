/*
 * Shows notices one at a time from a lazily created singleton window in the bottom-right corner.
 * AddNotification tags each notice with an increasing ID and either shows it or buffers it. A
 * notice is removed when its template collapses to zero height or when DeleteNotification is
 * called, and the oldest buffered notice then takes its place. When nothing is left, the window
 * closes and the singleton is cleared.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DralaVia.ToastWindow
{
    /// <summary>
    /// NotificationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NotificationWindow : Window
    {
        private static NotificationWindow _instance;
        public NotifyCollection Notifications = new NotifyCollection();
        private NotifyCollection _buffer = new NotifyCollection();

        private int _count;

        private const byte MAX_NOTIFICATIONS = 1;

        private NotificationWindow()
        {
            InitializeComponent();
            NotificationsControl.DataContext = this.Notifications;
            // Example: a work-area bottom of 1040 and a height of 300 give Top 739.
            this.Top = SystemParameters.WorkArea.Bottom - this.Height - 1;
            this.Left = SystemParameters.WorkArea.Right - this.Width;
        }

        private static NotificationWindow Instance
        {
            get
            {
                if (null == _instance)
                    _instance = new NotificationWindow();
                return _instance;
            }
        }

        public static void AddNotification(NotificationVM notification)
        {
            NotificationWindow window = NotificationWindow.Instance;
            // With MAX_NOTIFICATIONS at 1, a notice arriving when the list is empty is shown,
            // because 0 + 1 > 1 is false; a notice arriving while one is shown is buffered.
            notification.ID = window._count++;

            // 消息缓存在Buffer中，直到有消息隐藏
            if (window.Notifications.Count + 1 > MAX_NOTIFICATIONS)
                window._buffer.Add(notification);
            else
                window.Notifications.Add(notification);

            if (window.Notifications.Count > 0 && false == window.IsActive)
                window.Show();
        }

        public static void DeleteNotification(NotificationVM notification)
        {
            Instance.RemoveNotification(notification);
        }

        private void NotificationWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only a collapse to zero height counts as hiding. The Tag holds the bound ID, which
            // identifies the notice to remove.
            if (0 != e.NewSize.Height)
                return;

            Grid element = sender as Grid;
            RemoveNotification(this.Notifications.First(n => n.ID == Int32.Parse(element.Tag.ToString())));
        }

        private void RemoveNotification(NotificationVM notification)
        {
            if (Notifications.Contains(notification))
                Notifications.Remove(notification);

            // 从Buffer中取出消息展示
            if (_buffer.Count > 0)
            {
                Notifications.Add(_buffer[0]);
                _buffer.RemoveAt(0);
            }

            if (this.Notifications.Count < 1)
            {
                if (false == notification.HasCmdExecuted)
                    notification.CmdClose.Execute(NotificationVM.CmdKey_Toast_Close);
                Hide();
                this.Close();
                // A closed WPF window cannot be shown again, so the reference is dropped and
                // Instance builds a new window.
                if (_instance == this)
                    _instance = null;
            }
        }
    }
}
