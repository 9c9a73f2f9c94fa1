/*
 * Holds two plain data classes, one for a connection and one for a printer record, and a wrapper
 * that reads a window's class name through user32.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.TaskScheduler;


namespace MibeRex
{
    public class T_CONNECTION_CS
    {
        public String strLocalName;
        public String strRemoteName;
        public String strUserName;
    }

    public class T_PRINTER_CS
    {
        public String szSect;
        public String szName;
        public String szManufacture;
        public String szModel;
        public String szBusid;
        public String szStatus;
    }

    public class CommFunction
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Returns the class name of hWnd, at most 255 characters since the 256-slot buffer keeps
        /// one for the terminator; GetClassName's result is ignored, so a failed call yields an
        /// empty string.
        /// </summary>
        public static String Get_Window_ClassName(IntPtr hWnd)
        {
            StringBuilder sbClassName = new StringBuilder(256);
            GetClassName(hWnd, sbClassName, sbClassName.Capacity);
            return sbClassName.ToString();
        }
    }
}
