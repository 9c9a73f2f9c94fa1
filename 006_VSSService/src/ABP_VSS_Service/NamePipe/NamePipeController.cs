/*
 * Runs a local named-pipe server for the service. It serves one client at a time and admits a
 * client only if the client executable's Authenticode signature and signing certificate pass; it
 * then reads newline-delimited JSON commands. A copy request makes the service create a shadow
 * copy of the source file's drive through wmic, tell the client which transfer mode follows,
 * stream the file's raw bytes from the snapshot over the same pipe, and delete the snapshot. One
 * lock guards the shared static pipe stream and writer. StartServer must run first because it sets
 * the log path that Log depends on.
 */
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VSS_Service;

namespace ABP_VSS_Service.NamePipe
{
    /// <summary>
    /// One newline-terminated JSON line on the pipe. Command picks the action, and DataJson carries
    /// a second JSON document as a string, so payloads are double-encoded.
    /// </summary>
    public class PipeMessage
    {
        public string Command { get; set; }
        /// <summary>
        /// For a copy request this holds a serialized VssCopyInfo; messages the service sends leave
        /// it null.
        /// </summary>
        public string DataJson { get; set; }
    }
    /// <summary>
    /// Payload of a copy request, deserialized from PipeMessage.DataJson.
    /// </summary>
    public class VssCopyInfo
    {
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        /// <summary>
        /// Chooses which transform command is sent before the raw bytes; values other than Local
        /// and FTP send none.
        /// </summary>
        public StreamType StreamType { get; set; }
    }

    public class NamePipeController
    {
        private const string IPC_CHANNEL_NAME = "DALTANIA_ABP_VSS_SERVICE";
        private const string IPC_COMMAND_VSS_COPY = "DALTANIA_VSS_COPY_REQUEST";
        private const string IPC_COMMAND_VSS_TRANSFORM = "DALTANIA_VSS_COPY_TRANSFORM";
        private const string IPC_COMMAND_VSS_FTP_TRANSFORM = "DALTANIA_VSS_COPY_FTP_TRANSFORM";

        // async loop 控制
        private static CancellationTokenSource _cts;
        /// <summary>
        /// Guards _serverStream and _writer, which the listen loop, SendMessageToClientAsync and
        /// CleanupCurrentConnection all touch.
        /// </summary>
        private static readonly object _lock = new object();

        // 靜態 IPC 實例
        private static NamedPipeServerStream _serverStream;
        /// <summary>
        /// Set only after a client passes verification. AutoFlush makes each WriteLine reach the
        /// pipe at once.
        /// </summary>
        private static StreamWriter _writer;

        // 靜態 Log 路徑
        private static string _logPath;

        private const string DALTANIA_ABP_SHA256_HASH = "68c92e221c0d902cfc67de462498994c94670708dbc779156e8f916c71cb0b07";
        private const string DALTANIA_CERT_SUBJECT = "DALTANIA Inc.";
        private const string DALTANIA_CERT_THUMBPRINT = "04AE5A85343C183AE39BFB0F07101916707C8D7B";
        /// <summary>
        /// 1 MiB (1024 × 1024 = 1,048,576 bytes), used both as the FileStream buffer size and as
        /// the CopyToAsync chunk size.
        /// </summary>
        private const int DALTANIA_IPC_BUFFER_SIZE = 1024 * 1024; 
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        /// <summary>
        /// Overlapped mode is needed because the handle is wrapped in a FileStream opened with
        /// isAsync set to true.
        /// </summary>
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// Serializes appends to the shared log file so concurrent callers don't interleave writes.
        /// </summary>
        private static readonly object _loglock = new object();


        #region 取出閘道參數
        // 靜態宣告 Windows API
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(
        IntPtr Pipe,
        out uint ClientProcessId);

        /// <summary>
        /// Opens the snapshot path directly. On failure it returns an invalid handle, and the error
        /// code stays available to Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        // 驗證檔案的 Authenticode 簽章 (WINTRUST_ACTION_GENERIC_VERIFY_V2)
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Marshaled into unmanaged memory because WINTRUST_DATA refers to it only by pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Must mirror the native layout field for field, since cbStruct is taken from
        /// Marshal.SizeOf of this definition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// No UI during verification, and the union field describes a file; both values are set in
        /// VerifyFileSignature.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_CHOICE_FILE = 1;
        #endregion

        #region Server 狀態數據處理
        /// <summary>
        /// Creates the log folder under the common application data folder and starts the listen
        /// loop on the thread pool, returning immediately.
        /// </summary>
        public static void StartServer()
        {
            _cts = new CancellationTokenSource();
            // log 路徑
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logDir = Path.Combine(baseDir, "DALTANIA", "Backup Plan", "VSS");
            Directory.CreateDirectory(logDir);
            _logPath = Path.Combine(logDir, "VssLog.txt");

            // The returned task is not kept, so nothing here observes how the loop ends.
            Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Cancelling the token ends a pending WaitForConnectionAsync. Disposing the stream tears
        /// down any open session.
        /// </summary>
        public static void StopServer()
        {
            _cts?.Cancel();
            CleanupCurrentConnection();
        }

        /// <summary>
        /// Each pass creates a fresh server stream, waits for one client, verifies it, and serves
        /// its commands until the client disconnects, an empty line arrives, or cancellation is
        /// requested. The finally block always disposes the stream, so the next pass starts clean.
        /// Cancellation exits the loop, while other errors are logged and retried after one second.
        /// </summary>
        private static async Task ListenLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    PipeSecurity security = new PipeSecurity();
                    SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    // Members of the built-in Users group may read and write the pipe, so
                    // non-elevated processes can connect; VerifyClientConnection decides who is
                    // admitted.
                    security.AddAccessRule(new PipeAccessRule(usersSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));


                    Log("[SYSTEM] 建立新的 serverStream...");
                    lock (_lock)
                    {
                        // Up to 5 server instances of this name may exist. Byte mode means
                        // messages are framed only by the newlines that ReadLineAsync looks for.
                        _serverStream = new NamedPipeServerStream(
                            IPC_CHANNEL_NAME,
                            PipeDirection.InOut,
                            5,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            0,
                            0,
                            security
                        );
                    }
                    Console.WriteLine("[SYSTEM] 等待 WPF 用戶端連線...");
                    Log("[SYSTEM] 等待 WPF 用戶端連線...");

                    await _serverStream.WaitForConnectionAsync(token);
                    Console.WriteLine("[SYSTEM] WPF 用戶端已連線。");
                    Log("[SYSTEM] WPF 用戶端已連線。");

                    // Checked before any command is read; a failing client is disconnected and the
                    // loop starts over.
                    bool isValidPipe = VerifyClientConnection(_serverStream);
                    if (isValidPipe)
                    {
                        // 建立單向的 StreamReader，離開 using 區塊只會釋放 Reader，不會關閉共享的 Stream
                        using (var reader = new StreamReader(_serverStream, Encoding.UTF8, true, 4096, leaveOpen: true))
                        {
                            lock (_lock)
                            {
                                // Published under _lock so that SendMessageToClientAsync reads the
                                // writer and the stream as a pair.
                                _writer = new StreamWriter(_serverStream, Encoding.UTF8, 4096, true) { AutoFlush = true };
                            }

                            string rawJson;
                            while (_serverStream.IsConnected && !token.IsCancellationRequested)
                            {
                                rawJson = await reader.ReadLineAsync();
                                // A null line (end of stream) or an empty line ends the session.
                                if (string.IsNullOrEmpty(rawJson))
                                    break;
                                // Awaited, so commands are handled strictly one after another, and
                                // a copy holds the reader until its transfer finishes.
                                await ProcessClientMessage(rawJson);
                            }
                        }
                    }
                    else
                    {
                        Log("[SYSTEM] WPF 用戶端不合法，連線中斷。");
                        _serverStream.Disconnect();
                    }

                }
                catch (OperationCanceledException)
                {
                    Log("[SYSTEM] 正常退出程序。");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SYSTEM 異常] 連線中斷或錯誤: " + ex.Message);
                    Log("[SYSTEM 異常] 連線中斷或錯誤: " + ex.Message);
                    // The delay keeps a repeatedly failing pipe from spinning the loop.
                    await Task.Delay(1000, token);
                }
                finally
                {
                    Log("[SYSTEM] 清理連線。");
                    // Runs on every path, so _serverStream and _writer are null between sessions.
                    CleanupCurrentConnection();
                }
            }// while
            Log("[SYSTEM] token canceled 被觸發。");
        }

        /// <summary>
        /// Returns true only when every step passes: client PID, executable path, Authenticode
        /// check, certificate chain, subject text and exact thumbprint. The certificate checked is
        /// the signer certificate loaded from the executable file. Any exception, for example when
        /// the process has exited or its modules can't be read, yields false.
        /// </summary>
        private static bool VerifyClientConnection(NamedPipeServerStream pipeServerStream)
        {
            try
            {
                // The native handle is only borrowed here; the SafePipeHandle still owns and
                // closes it.
                if (!GetNamedPipeClientProcessId(pipeServerStream.SafePipeHandle.DangerousGetHandle(), out uint pid))
                {
                    return false;
                }
                Log($"[Verifying] 獲取 Client PID: {pid}");

                string executablePath;

                using (Process process = System.Diagnostics.Process.GetProcessById((int)pid))
                {
                    // MainModule gives the on-disk image of the connected process, which is the
                    // file all later signature checks examine.
                    executablePath = process.MainModule.FileName;
                }
                Log("[Verifying] 獲取 Client executable path: " + executablePath);

                // 驗證檔案本身的簽章 (檔案被修改則不合法)
                if (!VerifyFileSignature(executablePath))
                {
                    Log($"[Verifying] 檔案簽章不合法");
                    return false;
                }

                // 建立 X509Certificate2 物件
                X509Certificate2 cert = new X509Certificate2(executablePath);

                // 驗證憑證鏈是否有效
                if (!cert.Verify())
                {
                    return false;
                }

                // 驗證 Subject 是否包含特定字串
                if (!cert.Subject.Contains(DALTANIA_CERT_SUBJECT))
                {
                    Log($"[Verifying] 憑證 Subject 不合法");
                    return false;
                }

                // 最後驗證 Thumbprint
                string thumbprint = cert.Thumbprint.Replace(" ", "").ToUpper();
                // Compares against the fixed constant after stripping spaces and uppercasing, so
                // formatting of Thumbprint doesn't matter. The Subject check above is only a
                // substring test.
                if (thumbprint != DALTANIA_CERT_THUMBPRINT)
                {
                    Log($"[Verifying] 憑證 Thumbprint 不合法: {thumbprint}");
                    return false;
                }

                Log($"[Verifying] 憑證 Thumbprint 合法: {thumbprint}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VerifyClientConnection] Exception: {ex.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes WinVerifyTrust a file-based WINTRUST_DATA with no UI. A return of 0 means the
        /// signature verified; any other value counts as untrusted.
        /// </summary>
        private static bool VerifyFileSignature(string filePath)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filePath };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // Copies the struct, including its path string, into the unmanaged block so that
                // pFile can point at it.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = pFile };
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
            }
            finally
            {
                // Frees the marshaled path string before the block itself. This order is needed
                // because DestroyStructure reads the block.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Hashes the whole file and returns lowercase hex without separators, so bytes 0xAB, 0x01
        /// become "ab01" (64 characters for SHA-256).
        /// </summary>
        private static string CalculateSHA256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fileStream = File.OpenRead(filePath))
                {
                    byte[] hashBytes = sha256.ComputeHash(fileStream);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                }
            }
        }

        /// <summary>
        /// Disposes the writer before the stream it wraps and nulls both under _lock, so later
        /// senders see no connection. Failures are logged, never thrown, because this runs from
        /// finally blocks and StopServer.
        /// </summary>
        private static void CleanupCurrentConnection()
        {
            try
            {
                lock (_lock)
                {
                    _writer?.Dispose();
                    _writer = null;
                    _serverStream?.Dispose();
                    _serverStream = null;
                }
                Log("[SYSTEM] 已清理當前連線資源，重設監聽器。");
            }
            catch (Exception ex)
            {
                Log($"[CleanupCurrentConnection] exception: " + ex.Message);
            }
        }

        #endregion
        #region 管道模型控制
        // 收到 Client 訊息後的處理方法
        private static async Task ProcessClientMessage(string rawJson)
        {
            // Malformed JSON throws here, and the listen loop's catch then ends the session.
            var pipeMsg = JsonConvert.DeserializeObject<PipeMessage>(rawJson);
            // Only the copy request is acted on; any other command is silently ignored.
            if (pipeMsg.Command == IPC_COMMAND_VSS_COPY)
            {
                await VSS_Copy(pipeMsg);
            }
        }

        // 可從外部呼叫發送訊息給 Client
        public static async Task SendMessageToClientAsync(string command)
        {
            // Sends a bare command line with DataJson left null. If no verified client is
            // connected, it only prints a warning.
            StreamWriter localWriter = null;
            NamedPipeServerStream localStream = null;

            // Takes a snapshot under the lock, so the null and connection checks apply to the same
            // pair that is later written to.
            lock (_lock)
            {
                localWriter = _writer;
                localStream = _serverStream;
            }

            if (localStream == null || !localStream.IsConnected || localWriter == null)
            {
                Console.WriteLine("[SYSTEM 警報] 無法主動發送：目前沒有 WPF 用戶端連線。");
                return;
            }

            try
            {
                PipeMessage msg = new PipeMessage
                {
                    Command = command,
                };

                string rawJson = JsonConvert.SerializeObject(msg);

                lock (_lock)
                {
                    // Held under _lock so the write can't overlap with cleanup disposing the
                    // writer.
                    localWriter.WriteLine(rawJson);
                }
                // The write itself is synchronous; Yield only makes the method complete
                // asynchronously.
                await Task.Yield();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SYSTEM 主動發送失敗]: " + ex.Message);
            }
        }
        #endregion
        #region ServiceCode


        private static async Task VSS_Copy(PipeMessage pipeMsgJson)
        {
            // A source path that doesn't exist is ignored with no reply to the client. Otherwise
            // CpLockedFile does the work, and only success is logged.
            var message = JsonConvert.DeserializeObject<VssCopyInfo>(pipeMsgJson.DataJson);

            string sourcePath = message.SourcePath;
            string destinationPath = message.DestinationPath;
            StreamType sType = message.StreamType;

            if (File.Exists(sourcePath))
            {
                if (await CpLockedFile(sourcePath, destinationPath, sType))
                    Log($"[VSS_Copy] Successfully copied");
                return;
            }
        }



        /// <summary>
        /// Appends a line stamped with local time. Messages are dropped until StartServer sets
        /// _logPath, and an IO failure propagates to the caller.
        /// </summary>
        private static void Log(string message)
        {
            lock (_loglock)
            {
                if (_logPath != null)
                {
                    File.AppendAllText(_logPath, $"{DateTime.Now}: {message}\n");
                }
            }
        }

        /// <summary>
        /// Creates a shadow copy of the source's volume, resolves its device path, announces the
        /// transfer mode to the client, streams the snapshot file over the pipe, then deletes the
        /// snapshot. Returns true only if the stream finished. The snapshot is deleted on every
        /// path where its ID was parsed.
        /// </summary>
        private static async Task<bool> CpLockedFile(string sourcePath, string destinationPath, StreamType sType)
        {
            bool copied = false;
            string shadowID = null;
            try
            {
                string shadowCopyPath = null;
                string driveLetter = Path.GetPathRoot(sourcePath);

                // For "C:\Data\a.db" the root is "C:\" and this leaves "C:", which the check below
                // accepts. Relative paths (empty root) and UNC roots fail and return false.
                string volume = driveLetter.TrimEnd('\\');

                if (!System.Text.RegularExpressions.Regex.IsMatch(volume, @"^[A-Za-z]:$"))
                {
                    Log("Failed to create shadow copy.");
                    Log($"Exit [CpLockedFile]");
                    return false;
                }

                using Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = @"C:\Windows\System32\wbem\wmic.exe",
                        Arguments = $@"shadowcopy call create Volume={volume}\",
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,

                    }
                };

                process.Start();

                process.WaitForExit();

                string output = process.StandardOutput.ReadToEnd();

                string error = process.StandardError.ReadToEnd();

                Log("VSS Command Output: " + output);
                Log("VSS Command Error Output: " + error);

                // Success is judged from wmic's text output, and the first brace-wrapped
                // hex-and-dash token is taken as the new shadow copy ID.
                if (output.Contains("ReturnValue = 0"))
                {
                    Console.WriteLine("Shadow Copy Created!");

                    var match = System.Text.RegularExpressions.Regex.Match(output, @"\{([0-9A-Fa-f-]+)\}");
                    if (match.Success)
                    {
                        shadowID = match.Groups[1].Value;


                        Log("VSS Command ShadowID: " + shadowID);

                        // GetShadowCopyPath compares IDs including braces, so they are added back
                        // here.
                        shadowCopyPath = GetShadowCopyPath("{" + shadowID + "}");

                    }
                }


                if (!string.IsNullOrEmpty(shadowCopyPath))
                {

                    // Drops the drive letter and colon and appends the rest of the path to the
                    // snapshot device root.
                    string sourceFile = shadowCopyPath + sourcePath.Substring(2);

                    Log($"File copy {sourceFile} to {destinationPath} ...");
                    // The mode command goes out as a JSON line before any raw bytes, so the client
                    // knows how to treat what follows.
                    if (sType == StreamType.Local)
                    {
                        await SendMessageToClientAsync(IPC_COMMAND_VSS_TRANSFORM);
                    }
                    else if (sType == StreamType.FTP)
                    {
                        await SendMessageToClientAsync(IPC_COMMAND_VSS_FTP_TRANSFORM);
                    }


                    // Streams over the shared pipe and disposes it, so this connection ends after
                    // one transfer. The listen loop then cleans up and waits for a new client.
                    copied = await StreamVssToClientAsync(_serverStream, sourceFile);

                    Log("Deleting shadow copy.");
                    // Deleted whether or not the transfer succeeded.
                    DeleteShadowCopy(shadowID);
                    Log("Delete shadow copy success.");
                }
                else
                {
                    Log("Failed to create shadow copy.");
                    if (shadowID != null) DeleteShadowCopy(shadowID);
                }

            }
            catch (Exception ex)
            {
                Log("[CpLockedFile] Exception: " + ex.Message);
                if (shadowID != null) DeleteShadowCopy(shadowID);
            }

            Log($"Exit [CpLockedFile]");
            return copied;
        }

        /// <summary>
        /// Lists all shadow copies with wmic and returns the DeviceObject path, with a trailing
        /// backslash, of the one whose ID equals ID including braces. Returns null if none matches.
        /// </summary>
        private static string GetShadowCopyPath(string ID)
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = @"C:\Windows\System32\wbem\wmic.exe",
                    Arguments = "shadowcopy get ID, DeviceObject",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,

                }
            };
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Each match captures a shadow copy device path and the next non-space token on the
            // same row, which is taken as the ID. This relies on the DeviceObject column preceding
            // ID in wmic's output.
            var matches = System.Text.RegularExpressions.Regex.Matches(output,
                @"(\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy\d+)\s+(\S+)");

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                string shadowID = match.Groups[2].Value;
                string devicePath = match.Groups[1].Value;

                if (shadowID.Equals(ID))
                {
                    Log($"Shadow Copy Found for ID {shadowID}: " + devicePath);
                    return devicePath + @"\";
                }
            }

            return null;
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers inside catch blocks never see a second
        /// exception.
        /// </summary>
        private static void DeleteShadowCopy(string id)
        {
            try
            {
                using Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = @"C:\Windows\System32\wbem\wmic.exe",
                        Arguments = $@"shadowcopy where ""ID='{{{id}}}'"" delete",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    },
                };
                process.Start();
                process.WaitForExit();

                string output = process.StandardOutput.ReadToEnd();

                string error = process.StandardError.ReadToEnd();

                Log("VSS Command Output: " + output);
                Log("VSS Command Error Output: " + error);

            }
            catch (Exception ex)
            {
                Log("[DeleteShadowCopy] Got exception: " + ex.Message);
            }
        }

        // 高效能 VSS 零磁碟讀寫傳輸 (Zero-Disk-Write)
        public static async Task<bool> StreamVssToClientAsync(NamedPipeServerStream namedPipeServerStream, string vssDevicePath)
        {
            using (namedPipeServerStream)
            {
                SafeFileHandle vssFileHandle = null;
                try
                {
                    Console.WriteLine($"[VSS 傳輸] 正在開啟 VSS 核心路徑: {vssDevicePath}");
                    Log($"[VSS 傳輸] 正在開啟 VSS 核心路徑: {vssDevicePath}");
                    // 1. 開啟 VSS 特殊檔案控制代碼
                    vssFileHandle = CreateFile(
                        vssDevicePath,
                        GENERIC_READ,
                        FILE_SHARE_READ | FILE_SHARE_WRITE,
                        IntPtr.Zero,
                        OPEN_EXISTING,
                        FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OVERLAPPED,
                        IntPtr.Zero
                    );

                    if (vssFileHandle.IsInvalid)
                    {
                        // The Win32 error code is read right away, before other calls can
                        // overwrite it.
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "無法開啟 VSS 快照檔案控制代碼。");
                    }

                    Console.WriteLine("[VSS 傳輸] 成功取得 VSS 檔案控制代碼，轉換為 .NET 非同步 FileStream...");
                    Log("[VSS 傳輸] 成功取得 VSS 檔案控制代碼，轉換為 .NET 非同步 FileStream...");

                    // 2. 封裝成 .NET FileStream 為 Stream 型別
                    using (FileStream vssStream = new FileStream(vssFileHandle, FileAccess.Read, DALTANIA_IPC_BUFFER_SIZE, isAsync: true))
                    {
                        Console.WriteLine("[VSS 傳輸] 開始記憶體零複製傳輸 (Zero-Disk-Write)...");

                        DateTime startTime = DateTime.Now;
                        // 3. 執行極速非同步串流拷貝
                        await vssStream.CopyToAsync(namedPipeServerStream, DALTANIA_IPC_BUFFER_SIZE);
                        await namedPipeServerStream.FlushAsync();
                        TimeSpan duration = DateTime.Now - startTime;
                        // Length is read while the stream is still open and reports the snapshot
                        // file's size.
                        Console.WriteLine($"[VSS 傳輸] 傳輸成功！檔案大小: {vssStream.Length} bytes, 耗時: {duration.TotalSeconds:F2} 秒。");
                        Log($"[VSS 傳輸] 傳輸成功！檔案大小: {vssStream.Length} bytes, 耗時: {duration.TotalSeconds:F2} 秒。");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("❌ [VSS 傳輸失敗] 發生嚴重異常: " + ex.Message);
                    Log("❌ [VSS 傳輸失敗] 發生嚴重異常: " + ex.Message);
                }
                finally
                {
                    // 確保釋放資源，關閉傳輸連線
                    if (vssFileHandle != null && !vssFileHandle.IsClosed)
                    {
                        vssFileHandle.Dispose();
                    }

                    Log($"[StreamVssToClientAsync] 傳輸完成中斷連線。");
                }
            }
            return false;
        }
        #endregion
    }
}
