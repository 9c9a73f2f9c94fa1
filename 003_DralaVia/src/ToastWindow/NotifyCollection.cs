/*
 * Observable list of toast view models, so bound views see toasts added or removed.
 */
using System.Collections.ObjectModel;

namespace DralaVia.ToastWindow
{
    public class NotifyCollection : ObservableCollection<NotificationVM>
    {
        public NotifyCollection() : base()
        {
        }
    }
}
