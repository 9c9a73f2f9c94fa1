using EvviVio.MVVM.ViewModels;
using Xunit;

namespace BackEnd.Tests
{
    public class EvviVioTests
    {
        // SystemMenuWindow calls MenuItemClicked when its item is chosen in the system menu.
        [Fact]
        public void System_menu_click_tells_which_item_was_clicked()
        {
            var item = new SystemMenuItemVM { ID = 3, StringTitle = "str_about" };
            object sender = null;
            int id = -1;
            item.Event_MenuItem_Click += (s, e) => { sender = s; id = e.ID; };

            item.MenuItemClicked();

            Assert.Same(item, sender);
            Assert.Equal(3, id);
        }
    }
}
