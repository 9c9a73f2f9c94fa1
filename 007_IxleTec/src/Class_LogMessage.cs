/*
 * Keeps a per-project text log under the user's local application data folder and appends one
 * timestamped line per call. The constructor builds the path and writes a "[Log]" header line into
 * a file that does not exist yet. WriteErrLog then rolls the file over to Log_bu.txt once it
 * passes 5 MiB, before appending. Errors from the rollover and from writing are swallowed, so a
 * line that cannot be written is lost without notice.
 */
using System;

using System.IO;

namespace IxleTec
{
    public class Class_LogMessage
    {
        /// <summary>
        /// Full path of Log.txt. It is set once by the constructor and read by every WriteErrLog
        /// call.
        /// </summary>
        private string Log_File = "";

        public Class_LogMessage(string _ProjectName)
        {
            // The log goes in LocalApplicationData\DALTANIA\<project>\Log\Log.txt; a failure to
            // create the directory is not caught.
            String LogPath = String.Format(@"{0}\DALTANIA\{1}\Log",
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                            _ProjectName);

            if (!System.IO.Directory.Exists(LogPath))
            {
                System.IO.Directory.CreateDirectory(LogPath);
            }

            Log_File = LogPath + @"\Log.txt";

            try
            {
                if (!System.IO.File.Exists(Log_File))
                {
                    System.IO.File.WriteAllText(Log_File, "[Log]" + System.Environment.NewLine);
                }
            }
            catch
            { }

        }

        public void WriteErrLog(string Content)
        {
            if (System.IO.File.Exists(Log_File))
            {
                System.IO.FileInfo info = new System.IO.FileInfo(Log_File);
                // 5 * 1024 * 1024 is 5,242,880 bytes. A larger file is copied over any earlier
                // Log_bu.txt and then deleted, so the append below starts a fresh file, and that
                // file has no "[Log]" header.
                if (info.Length > (5 * 1024 * 1024))
                {
                    try
                    {
                        string strLogFileBak = Log_File.Replace("Log.txt", "Log_bu.txt");
                        System.IO.File.Copy(Log_File, strLogFileBak, true);
                        System.IO.File.Delete(Log_File);
                    }
                    catch
                    { }
                }
            }

            try
            {
                // Each line is the local time as yyyy/MM/dd HH:mm:ss.ffff, then a tab, then
                // Content. AppendAllText creates the file again if the rollover deleted it.
                System.IO.File.AppendAllText(Log_File, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ffff") + String.Format("\t{0}", Content) + System.Environment.NewLine);
            }
            catch
            { }
        }

    }
}
