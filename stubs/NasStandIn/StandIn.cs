// Part of the NAS stand-in (see Program.cs): its CGI over HTTP and its printer link.
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace NasStandIn
{
    public partial class StandIn : IDisposable
    {
        public NasConfig Config { get; }
        public string WebSite => "http://127.0.0.1:" + Config.http_port;

        private readonly HttpListener _http = new HttpListener();
        private TcpListener _printerLink;
        private readonly ConcurrentDictionary<string, bool> _sessions = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _attached = new ConcurrentDictionary<string, bool>();   // bus ids held by a usbip link
        // key: the CGI path with its act, as "/portal/apis/login.cgi?act=login"; value: the answer to the form data
        private readonly Dictionary<string, Func<NameValueCollection, object>> _cgi = new Dictionary<string, Func<NameValueCollection, object>>();

        public StandIn(NasConfig config)
        {
            Config = config;
            _cgi["/portal/apis/login.cgi?act=login"] = Login;
            _cgi["/portal/apis/login.cgi?act=logout"] = form => _sessions.TryRemove(form["sid"] ?? "", out _) ? Success() : Error(5000);
            Add_Adm_Cgi();
        }

        public void Start()
        {
            _http.Prefixes.Add(WebSite + "/");
            _http.Start();
            Task.Run(ServeHttp);
            _printerLink = new TcpListener(IPAddress.Loopback, Config.printer_port);
            _printerLink.Start();
            Task.Run(ServePrinters);
            Start_Discovery();
            StartSignaling();
        }

        public void Dispose()
        {
            try { _http.Close(); } catch (ObjectDisposedException) { }
            _printerLink?.Stop();
            _discovery?.Close();
            StopSignaling();
        }

        private static object Success(object data = null)
        {
            var answer = data == null ? new Dictionary<string, object>() : JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(data));
            answer["success"] = true;
            return answer;
        }

        private static object Error(int code)
        {
            return new { success = false, error_code = code, error_msg = "error " + code };
        }

        private object Login(NameValueCollection form)
        {
            if (form["account"] != Config.account || form["password"] != Config.password)
                return Error(5001);
            string sid = Guid.NewGuid().ToString("N");
            _sessions[sid] = true;
            return Success(new { account = Config.account, sid, isadministrators = Config.is_admin, model = Config.model, hostname = Config.name });
        }

        private async Task ServeHttp()
        {
            while (_http.IsListening)
            {
                HttpListenerContext context;
                try { context = await _http.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Uri url = context.Request.Url;
                string act = HttpUtility.ParseQueryString(url.Query)["act"];
                string key = url.AbsolutePath + (act == null ? "" : "?act=" + act);
                string tab = HttpUtility.ParseQueryString(url.Query)["tab"];
                if (tab != null) key += "&tab=" + tab;
                if (!_cgi.TryGetValue(key, out var handler))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                object answer = handler(HttpUtility.ParseQueryString(body));
                byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
                context.Response.ContentType = answer is string ? "text/html" : "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("stand-in: " + ex.Message);
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
            }
        }

        // The printer link: a "PRINTERS" line is answered with one line a printer, its fields tab separated.
        // An "ATTACH <busid>" line (the usbip stand-in) holds that printer, shown as in use, until the link closes.
        private async Task ServePrinters()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _printerLink.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() =>
                {
                    using (client)
                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.ASCII))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        string line = reader.ReadLine() ?? "";
                        if (line.StartsWith("ATTACH ") && _attached.TryAdd(line.Substring(7), true))
                        {
                            try { while (reader.ReadLine() != null) { } } catch (IOException) { }
                            _attached.TryRemove(line.Substring(7), out _);
                        }
                        if (line != "PRINTERS")
                            return;
                        foreach (PrinterConfig p in Config.printers)
                            writer.Write(string.Join("\t", p.sect, p.name, p.manufacturer, p.model, p.busid, _attached.ContainsKey(p.busid) ? "In use" : p.status) + "\n");
                    }
                });
            }
        }
    }
}
