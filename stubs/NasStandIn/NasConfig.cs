// Part of the NAS stand-in (see Program.cs): the settings of the stood-in NAS, read from a JSON file.
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace NasStandIn
{
    public class PrinterConfig
    {
        public string sect, name, manufacturer, model, busid, status;
    }

    public partial class NasConfig
    {
        public string name, model, version, serial, host_id;
        public List<string> macs = new List<string>();
        public int http_port = 8000;
        public int printer_port = 6646;
        public int signaling_port = 8010;
        public string account, password;
        public bool is_admin = true;
        public List<PrinterConfig> printers = new List<PrinterConfig>();

        public static NasConfig Load(string path)
        {
            return JsonConvert.DeserializeObject<NasConfig>(File.ReadAllText(path));
        }
    }
}
