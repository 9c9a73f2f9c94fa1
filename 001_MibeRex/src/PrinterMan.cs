/*
 * Manages NAS-shared USB printers and the usbip processes that attach them. Export_Printers asks
 * the NAS over TCP for its printer list, and Release_Printer raises Ctrl+C on a process's console.
 * The registry helpers keep one subkey per host under the current user, holding each printer's
 * usbip process id and a keep flag. SaveProID_To_Reg and SaveIsKeep write them, GetProcess and
 * GetIsKeep read them, and DeleteProID_From_Reg removes them. Init and Clear forward to the native
 * AS63X library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MibeRex
{
    public class PrinterMan
    {
        /// <summary>
        /// Init and Clear pass these native calls' int results back unchanged; nothing in this file
        /// reads those values.
        /// </summary>
        [DllImport("AS63X.dll")]
        private static extern int init_socket();

        [DllImport("AS63X.dll")]
        private static extern int cleanup_socket();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int AttachConsole(uint dwProcessId);


        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int FreeConsole();

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        /// <summary>
        /// Matches the handler signature SetConsoleCtrlHandler expects; Release_Printer passes null
        /// instead of a delegate, which turns Ctrl+C ignoring on or off for this process.
        /// </summary>
        private delegate bool ConsoleCtrlDelegate(uint CtrlType);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);


        [DllImport("kernel32.dll")]
        private static extern void Sleep(uint dwMilliseconds);

        public int Init() { return init_socket(); }
        public int Clear() { return cleanup_socket(); }

        public const int PRINTER_PORT = 6646;

        /// <summary>
        /// Asks the NAS at strAddress for its USB printers on the printer link (TCP 6646):
        /// the request line "PRINTERS", then one line a printer, its fields tab separated
        /// (section, name, manufacturer, model, bus id, status), until the NAS closes.
        /// A NAS that can't be reached has no printer.
        /// </summary>
        public List<T_PRINTER_CS> Export_Printers(string strAddress)
        {
            List<T_PRINTER_CS> lsPrinter = new List<T_PRINTER_CS>();
            try
            {
                // Exceptions anywhere below, including a refused connection surfacing from Wait,
                // are caught at the end, so the caller gets whatever printers were parsed before
                // the failure.
                using (TcpClient client = new TcpClient())
                {
                    // Waits at most 3000 ms for the connection; on timeout the empty list comes
                    // back without the request being sent.
                    if (false == client.ConnectAsync(strAddress, PRINTER_PORT).Wait(3000))
                        return lsPrinter;
                    // A read that stays silent for 3000 ms throws from ReadLine, ending the loop
                    // through the catch while keeping printers already added.
                    client.ReceiveTimeout = 3000;
                    NetworkStream stream = client.GetStream();
                    byte[] request = Encoding.ASCII.GetBytes("PRINTERS\r\n");
                    stream.Write(request, 0, request.Length);
                    // The request goes out as ASCII but replies are decoded as UTF-8, so names may
                    // hold non-ASCII text.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string strLine;
                        while (null != (strLine = reader.ReadLine()))
                        {
                            // Example: the fields s1, name, maker, model, 1-1 and idle joined by
                            // tabs give szBusid 1-1 and szStatus idle; a line with five fields is
                            // skipped, and fields past the sixth are dropped.
                            string[] fields = strLine.Split('\t');
                            if (fields.Length < 6)
                                continue;
                            lsPrinter.Add(new T_PRINTER_CS()
                            {
                                szSect = fields[0],
                                szName = fields[1],
                                szManufacture = fields[2],
                                szModel = fields[3],
                                szBusid = fields[4],
                                szStatus = fields[5]
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(String.Format("[PrinterMan] Export printers from {0} failed: {1}", strAddress, ex.Message));
            }
            return lsPrinter;
        }


        /// <summary> 
        /// This function sends Ctrl+C event to the consol application a host to clean up sessions. 
        /// </summary> 
        /// <param name="procID">Process ID</param> 
        /// <returns>Whether the attached console was freed.</returns> 
        /// <remarks> This function doesn't send a Ctrl+C event to itself, nor to its consol application.</remarks> 
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Release_Printer(int procID)
        {
            // Attaching gives this process the usbip console, so the Ctrl+C below reaches the
            // processes sharing it; the result is only logged and the remaining steps run either
            // way.
            bool isAttached = AttachConsole((uint)procID) != 0;                                            //この関数を呼ばなければUSBIPはコンソールを持たずにevent==nullで返ってくる。
            Debug.WriteLine(String.Format("[PrinterMan] Attach usbip:{0} Ret:{1} ErrorCode:{2}", procID, isAttached, GetLastError()));
            // A null handler with true makes this process ignore Ctrl+C, so the event it raises
            // does not end it; the false call below undoes this.
            SetConsoleCtrlHandler(null, true);                            //自分がTerminateされないように。
            // Event 0 is CTRL_C_EVENT, and group 0 means every process attached to the current
            // console.
            bool isCtrlCSent = GenerateConsoleCtrlEvent(0, 0) != 0;
            Debug.WriteLine(String.Format("[PrinterMan] Generate Ctrl+C event. Ret:{0} ErrorCode:{1}", isCtrlCSent, GetLastError()));
            // Gives the target time to handle the event before this process stops ignoring Ctrl+C
            // and detaches.
            Sleep(100);                                                 //事前に登録したハンドラが実行されるまで適当に待つ（動作未確認）
            SetConsoleCtrlHandler(null, false);
            // The return value reflects only FreeConsole, not whether attaching or the Ctrl+C
            // succeeded.
            bool retVal = FreeConsole() != 0;
            Debug.WriteLine(String.Format("[PrinterMan] Free attached usbip console. Ret:{0} ErrorCode:{1}", retVal, GetLastError()));
            return retVal;
        }

        /// <summary>
        /// Layout under the current user: one subkey per hostID, holding a DWORD named after the
        /// printer with the usbip process id and a printerName_Keep DWORD flag.
        /// </summary>
        private static string REG_KEY_PATH = @"Software\DALTANIA\Control Center\PrinterMan";
        
        //printerNameは汎用名だと重複する可能性があるので busid 等をセットで渡す
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool SaveProID_To_Reg(int procID, [MarshalAs(UnmanagedType.U1)] bool isKeep, string printerName, string hostID)
        {
            // CreateSubKey opens or creates each level, so the first save for a host builds its
            // keys.
            RegistryKey regkeyPath = Registry.CurrentUser.CreateSubKey(REG_KEY_PATH);
            if (null != regkeyPath)
            {
                RegistryKey regkeyData = regkeyPath.CreateSubKey(hostID);
                if (null != regkeyData)
                {
                    // Example: printerName 1-1 and procID 4120 store 1-1 = 4120 and 1-1_Keep = the
                    // flag; existing values of the same names are overwritten.
                    regkeyData.SetValue(printerName, procID, RegistryValueKind.DWord);  //usbipd.exe pid
                    regkeyData.SetValue(printerName + "_Keep", isKeep, RegistryValueKind.DWord);     // 6646 port keep
                    regkeyData.Close();
                    regkeyPath.Close();
                    return true;
                }
                regkeyData.Close();
            }
            regkeyPath.Close();
            return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool DeleteProID_From_Reg(string printerName, string hostID)
        {
            // Creates the keys if absent, so deleting for an unknown host leaves an empty host
            // subkey behind.
            RegistryKey regkeyPath = Registry.CurrentUser.CreateSubKey(REG_KEY_PATH);
            if (null != regkeyPath)
            {
                RegistryKey regkeyData = regkeyPath.CreateSubKey(hostID);
                if (null != regkeyData)
                {
                    // Passing false lets a missing value go without an exception, so deleting
                    // twice still returns true.
                    regkeyData.DeleteValue(printerName, false);
                    regkeyData.DeleteValue(printerName + "_Keep", false);     
                    regkeyData.Close();
                    regkeyPath.Close();
                    return true;
                }
                regkeyData.Close();
            }
            regkeyPath.Close();
            return false;
        }

        /// <summary>
        /// Returns the running usbip process whose id was saved for this host and printer, or null
        /// when a key is missing or no such process runs.
        /// </summary>
        public static Process GetProcess(string hostID, string printerName)
        {
            RegistryKey regkeyPath = Registry.CurrentUser.OpenSubKey(REG_KEY_PATH);
            if (null != regkeyPath)
            {
                RegistryKey regkeyData = regkeyPath.OpenSubKey(hostID);
                if (null != regkeyData)
                {
                    // A missing value gives -1, which no process id matches, so the method falls
                    // through to null.
                    int pid = Convert.ToInt32(regkeyData.GetValue(printerName, -1));   //usbipd.exe pid
                    regkeyData.Close();
                    regkeyPath.Close();
                    // Only processes named usbip are compared, so a saved id now reused by another
                    // program is not returned.
                    Process[] prosUsbIP = Process.GetProcessesByName("usbip");
                    for (int i = 0; i < prosUsbIP.Length; i++)
                    {
                        Process proTemp = prosUsbIP[i];
                        if (proTemp.Id == pid)
                        {
                            return proTemp;
                        }
                    }
                }
                else
                {
                    regkeyPath.Close();
                    return null;
                }
            }
            else
                return null;

            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool GetIsKeep(string hostID, string printerName)
        {
            // Opens read-only and returns false when either key or the value is absent.
            RegistryKey regkeyPath = Registry.CurrentUser.OpenSubKey(REG_KEY_PATH);
            if (null != regkeyPath)
            {
                RegistryKey regkeyData = regkeyPath.OpenSubKey(hostID);
                if (null != regkeyData)
                {
                    // Convert.ToBoolean treats any nonzero DWORD as true, matching what
                    // SaveProID_To_Reg and SaveIsKeep write.
                    bool isKeep = Convert.ToBoolean(regkeyData.GetValue(printerName + "_Keep", 0));   // not kept unless saved
                    regkeyData.Close();
                    regkeyPath.Close();
                    return isKeep;
                }
                else
                {
                    regkeyPath.Close();
                    return false;
                }
            }
            else
                return false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool SaveIsKeep([MarshalAs(UnmanagedType.U1)] bool isKeep, string printerName, string hostID)
        {
            // Writes only the keep flag, leaving any saved process id untouched.
            RegistryKey regkeyPath = Registry.CurrentUser.CreateSubKey(REG_KEY_PATH);
            if (null != regkeyPath)
            {
                RegistryKey regkeyData = regkeyPath.CreateSubKey(hostID);
                if (null != regkeyData)
                {
                    regkeyData.SetValue(printerName + "_Keep", isKeep, RegistryValueKind.DWord);     // 6646 port keep
                    regkeyData.Close();
                    regkeyPath.Close();
                    return true;
                }
                regkeyData.Close();
            }
            regkeyPath.Close();
            return false;
        }
    }
}
