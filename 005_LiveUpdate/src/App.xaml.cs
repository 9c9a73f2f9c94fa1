/*
 * Reads the command-line flags into public properties that other code reads through App.Current,
 * and shuts down at once when the name or version flag is missing. Flags that carry a value take
 * the next argument by pre-incrementing the loop index. Two named mutexes built from the app name
 * stop a second copy for the same name: one is local to the session and one uses the Global\
 * prefix. Only the first instance reaches the base startup.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace LiveUpdate
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set from "-name". It also forms the mutex name, picks the display name, and is the key
        /// DownloadVM looks up in the update manifest.
        /// </summary>
        public string? argName { get; set; } = null;
        public string? argDisplayName { get; set; } = null;
        public string? argVer { get; set; } = null;
        /// <summary>
        /// True only when "-active" appears; it takes no value argument.
        /// </summary>
        public bool bActive { get; set; } = false;
        public string? argLang { get; set; } = null;
        public string? argClassName { get; set; } = null;

        /// <summary>
        /// Static fields keep both mutexes referenced for the whole run of the process.
        /// </summary>
        private static Mutex? _mutex = null;
        private static Mutex? _globalMutex = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            var mutexName = "";

            // parse arguments
            for (int i = 0; i < e.Args.Count(); ++i)
            {
                if (e.Args[i] == "-name")
                {
                    // The pre-increment makes the following argument the value and skips it on the
                    // next pass.
                    argName = e.Args[++i];
                    // The fixed suffix is appended to the app name, so each distinct name gets its
                    // own lock.
                    mutexName = $"{argName}_LiveUpdate_{{063BF263-D93E-45DF-B890-6C495201BB90}}";

                    // Known names map to longer display names; any other name is shown unchanged.
                    switch (argName)
                    {
                        case "Control Center":
                            argDisplayName = "DALTANIA Control Center";
                            break;
                        case "Backup Plan":
                            argDisplayName = "DALTANIA Backup Plan";break;
                        case "EZ Connect":
                            argDisplayName = "DALTANIA EZ Connect"; break;
                        case "EasySync":
                            argDisplayName = "DALTANIA EZ Sync"; break;
                        default:
                            argDisplayName = argName;  break;
                    }
                }
                else if (e.Args[i] == "-ver")
                    argVer = e.Args[++i];
                else if (e.Args[i] == "-active")
                    bActive = true;
                else if (e.Args[i] == "-lang")
                    argLang = e.Args[++i];
                else if (e.Args[i] == "-classname")
                    argClassName = e.Args[++i];
            }

            // Both name and version are required; without them the app exits before any mutex is
            // created.
            if((argName == null) || (argVer == null))
            {
                Shutdown();
                return;
            }

            bool createdNew;
            // createdNew is false when a mutex with this name already exists in the session.
            _mutex = new Mutex(true, mutexName, out createdNew);

            bool createdGlobalNew;
            // The Global\ prefix makes the name visible across sessions, so the check below also
            // catches an instance running under another session.
            _globalMutex = new Mutex(true, @"Global\" + mutexName, out createdGlobalNew);

            if (!createdNew || !createdGlobalNew)
            {
                //app is already running! Exiting the application  
                Shutdown();
                return;
            }

            // Reached only when both mutexes were newly created.
            base.OnStartup(e);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }
    }
}
