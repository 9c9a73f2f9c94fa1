/*
 * Strips the icon from a window's title bar through user32 calls: it adds the dialog-modal-frame
 * extended style, clears the big and small icons with WM_SETICON, then calls SetWindowPos.
 */
using System;
using System.Runtime.InteropServices;

namespace MibeRex
{
    public class WindowHelper
    {
        /// <summary>
        ///     Window messages.
        /// </summary>
        const uint WM_SETICON = 0x0080;
        const int GWL_EXSTYLE = -20;
        const int WS_EX_DLGMODALFRAME = 0x0001;
        const uint ICON_SMALL = 0;
        const uint ICON_BIG = 1;
        //发消息
        [DllImport("user32.dll ", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, uint wParam, int lParam);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int width, int height, uint flags);
        // The GetWindowLong function returns the 32-bit(long) value associated with the specified window.
        // <see cref="https://msdn.microsoft.com/en-us/library/windows/desktop/ms633584%28v=vs.85%29.aspx"/>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLongW(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLongW(IntPtr hWnd, int nIndex, int value);

        public static void Remove_Icon(IntPtr window)
        {
            // The existing extended style is read first so the OR keeps every other bit set.
            int expanded_window_styles = GetWindowLongW(window, GWL_EXSTYLE);
            SetWindowLongW(window, GWL_EXSTYLE,
                           expanded_window_styles | WS_EX_DLGMODALFRAME);

            // An lParam of 0 removes the icon of that size; the big and small icons are cleared by
            // separate messages.
            SendMessage(window, WM_SETICON, ICON_BIG, 0);

            SendMessage(window, WM_SETICON, ICON_SMALL, 0);

            // Runs after the style and icon changes; position, size and insert-after are all zero,
            // so the effect comes from the flag bits.
            SetWindowPos(window, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0020 | 0x0004);
        }
    }
}
