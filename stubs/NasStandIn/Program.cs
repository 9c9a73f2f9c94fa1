// A stand-in for the NAS, for runs and tests on one machine: it answers on loopback as a NAS
// would, from the JSON file it is given (nas.json beside it by default). It is not the NAS's
// firmware: only what the desktop programs ask of a NAS is here.
using System;
using System.IO;
using System.Threading;

namespace NasStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nas.json");
            using (StandIn nas = new StandIn(NasConfig.Load(path)))
            {
                nas.Start();
                Console.WriteLine("NAS stand-in '{0}' on http://127.0.0.1:{1}, printers on port {2}, discovery on UDP {3}, signaling on ws://127.0.0.1:{4}/signaling; Ctrl+C ends it.",
                    nas.Config.name, nas.Config.http_port, nas.Config.printer_port, nas.Config.discovery_port, nas.Config.signaling_port);
                ManualResetEvent end = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; end.Set(); };
                end.WaitOne();
            }
            return 0;
        }
    }
}
