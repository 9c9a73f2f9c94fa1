/*
 * A Window whose SystemMenuItems (filled from XAML) are appended, after a separator, to the
 * window's system menu once it has a handle. Each item's text is read again each time the menu
 * opens, so a changed StringTitle shows; choosing an item calls its MenuItemClicked.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using EvviVio.MVVM.ViewModels;

namespace EvviVio.Controls
{
    public class SystemMenuWindow : Window
    {
        #region Win32

        private const int WM_SYSCOMMAND = 0x0112;
        private const int WM_INITMENU = 0x0116;
        private const uint MF_STRING = 0x0000;
        private const uint MF_BYCOMMAND = 0x0000;
        private const uint MF_SEPARATOR = 0x0800;
        // Own command ids sit below the system's (0xF000 and up), 16 apart: Windows uses the low 4 bits.
        private const int MENU_ID_BASE = 0x1000;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, UIntPtr uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool ModifyMenu(IntPtr hMenu, uint uPosition, uint uFlags, UIntPtr uIDNewItem, string lpNewItem);

        #endregion

        private IntPtr _hSysMenu;

        public ObservableCollection<SystemMenuItemVM> SystemMenuItems { get; } = new ObservableCollection<SystemMenuItemVM>();

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            _hSysMenu = GetSystemMenu(source.Handle, false);
            if (SystemMenuItems.Count > 0)
                AppendMenu(_hSysMenu, MF_SEPARATOR, UIntPtr.Zero, null);
            for (int i = 0; i < SystemMenuItems.Count; i++)
                AppendMenu(_hSysMenu, MF_STRING, (UIntPtr)(uint)(MENU_ID_BASE + i * 16), SystemMenuItems[i].StringTitle);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_INITMENU)
            {
                for (int i = 0; i < SystemMenuItems.Count; i++)
                {
                    uint id = (uint)(MENU_ID_BASE + i * 16);
                    ModifyMenu(_hSysMenu, id, MF_BYCOMMAND | MF_STRING, (UIntPtr)id, SystemMenuItems[i].StringTitle);
                }
            }
            else if (msg == WM_SYSCOMMAND)
            {
                int index = ((int)wParam.ToInt64() & 0xFFF0) - MENU_ID_BASE;
                if (index >= 0 && index % 16 == 0 && index / 16 < SystemMenuItems.Count)
                {
                    SystemMenuItems[index / 16].MenuItemClicked();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }
    }
}
