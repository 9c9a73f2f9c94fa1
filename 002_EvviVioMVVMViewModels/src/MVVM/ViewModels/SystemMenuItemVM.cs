/*
 * View model for a menu item that reports clicks by raising an event carrying its ID.
 */
using System;

namespace EvviVio.MVVM.ViewModels
{
    public class SystemMenuItemVM:ViewModelBase
    {
        public int ID { get; set; }
        public string StringTitle { get; set; }

        public event EventHandler<ClickEventArgs> Event_MenuItem_Click;
        /// <summary>
        /// Does nothing when no handler is subscribed; otherwise sends the ID held at click time.
        /// </summary>
        public void MenuItemClicked()
        {
            if(Event_MenuItem_Click!=null)
            {
                ClickEventArgs e = new ClickEventArgs(this.ID);
                Event_MenuItem_Click(this, e);
            }
        }
        public class ClickEventArgs : EventArgs
        {
            private int id;
            public int ID { get { return id; } }

            public ClickEventArgs(int itemID)
            {
                id = itemID;
            }
        }
    }
}
