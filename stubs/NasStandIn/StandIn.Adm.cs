// Part of the NAS stand-in (see Program.cs): the NAS's administration CGI that ControlCenter calls
// (two-step login, status, power, LED, firmware update, find me, apps, web server, the initial
// page) and its answer to ControlCenter's discovery query (UDP on loopback).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace NasStandIn
{
    public class ServiceConfig
    {
        public string name;
        public bool enabled;
    }

    public partial class NasConfig
    {
        public bool blocked;                        // revive answers AUTHENTICATION_FAIL (5001): the NAS blocks this client
        public string verify_code;                  // when set, login asks for it (5034) and refuses a wrong one (5001)
        public string new_version;                  // the firmware the NAS's live update offers
        public int update_step = 25;                // percent the update advances at each progress query
        public List<ServiceConfig> services = new List<ServiceConfig>();
        public string webserver = "https";          // https, http or off
        public int webserver_http_port = 80, webserver_https_port = 443;
        public string led_mode = "custom";          // custom or night
        public bool initialized = true, https, wol = true;
        public string bios_ver;
        public int discovery_port = 9099;
    }

    public partial class StandIn
    {
        public const string DISCOVERY_QUERY = "NAS_SCAN";

        public string Power { get; private set; }   // the last power command: shutdown, restart or suspend
        public bool FindMe { get; private set; }
        public int UpdateProgress { get; private set; }

        private bool _bUpdating;
        private readonly string _strInitialSid = Guid.NewGuid().ToString("N");
        private UdpClient _discovery;

        private void Add_Adm_Cgi()
        {
            var login = _cgi["/portal/apis/login.cgi?act=login"];
            _cgi["/portal/apis/login.cgi?act=login"] = form =>
            {
                if (!string.IsNullOrEmpty(Config.verify_code) && form["account"] == Config.account && form["password"] == Config.password
                    && form["code"] != Config.verify_code)
                    return string.IsNullOrEmpty(form["code"]) ? Error(5034) : Error(5001);
                return login(form);
            };
            _cgi["/portal/apis/login.cgi?act=revive"] = form => Config.blocked ? Error(5001) : _sessions.ContainsKey(form["sid"] ?? "") ? Success() : Error(5000);

            _cgi["/portal/apis/admin.cgi?act=shutdown"] = form => Admin(form, () => Power = "shutdown");
            _cgi["/portal/apis/admin.cgi?act=restart"] = form => Admin(form, () => Power = "restart");
            _cgi["/portal/apis/admin.cgi?act=suspend"] = form => Admin(form, () => Power = "suspend");
            _cgi["/initial/"] = form => "<html><script>\nvar SID = '" + _strInitialSid + "';\n</script></html>";
            _cgi["/initial/initial.cgi?act=shutdown"] = form => form["sid"] == _strInitialSid ? Do(() => Power = "shutdown") : Error(5000);

            _cgi["/portal/apis/settings/hardware.cgi?act=get&tab=system"] = form => Admin(form, () => new { led_mode = Config.led_mode });
            _cgi["/portal/apis/settings/hardware.cgi?act=set&tab=system"] = form => Admin(form, () => Config.led_mode = form["led_mode"]);

            _cgi["/portal/apis/settings/fwupdate.cgi?act=get&tab=liveupdate_status"] = form => Admin(form, () =>
                string.IsNullOrEmpty(Config.new_version) || Config.new_version == Config.version
                    ? (object)new { status = 2 } : new { status = 1, new_version = Config.new_version });
            _cgi["/portal/apis/settings/fwupdate.cgi?act=set&tab=update"] = form => Admin(form, () => { UpdateProgress = 0; return _bUpdating = true; });
            _cgi["/portal/apis/settings/fwupdate.cgi?act=get&tab=update"] = form => Admin(form, () => Update_Progress());

            _cgi["/portal/apis/settings/findme.cgi?act=start"] = form => Admin(form, () => FindMe = true);
            _cgi["/portal/apis/settings/findme.cgi?act=stop"] = form => Admin(form, () => FindMe = false);

            _cgi["/portal/apis/appCentral/appcentral.cgi?act=check-status"] = form => Admin(form, () =>
            {
                var items = Config.services.Where(s => s.name == form["name"]).Select(s => new { s.name, s.enabled }).ToList();
                return new { total = items.Count, items };
            });
            _cgi["/portal/apis/services/http.cgi?act=get&tab=webserver"] = form => Admin(form, () => new
            {
                http_enable = Config.webserver == "http" ? 1 : 0,
                http_port = Config.webserver_http_port,
                https_enable = Config.webserver == "https" ? 1 : 0,
                https_port = Config.webserver_https_port
            });
        }

        // A CGI for a signed-in session: the action's result is the answer's data (none when it gives no object).
        private object Admin(NameValueCollection form, Func<object> action)
        {
            if (!_sessions.ContainsKey(form["sid"] ?? ""))
                return Error(5000);
            object data = action();
            return Success(data == null || data is string || data.GetType().IsPrimitive ? null : data);
        }

        private static object Do(Action action)
        {
            action();
            return Success();
        }

        // Each query moves a running update on by update_step: downloading (5) below half, then updating (7);
        // at 100 the NAS runs the new firmware. No update running: status 0.
        private object Update_Progress()
        {
            if (!_bUpdating)
                return new { status = 0, progress = 0 };
            UpdateProgress = Math.Min(100, UpdateProgress + Config.update_step);
            if (UpdateProgress == 100)
            {
                _bUpdating = false;
                Config.version = Config.new_version ?? Config.version;
            }
            return new { status = UpdateProgress < 50 ? 5 : 7, progress = UpdateProgress };
        }

        // The discovery answer: a DISCOVERY_QUERY datagram is answered, to its sender, with the NAS's description in JSON.
        private void Start_Discovery()
        {
            _discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, Config.discovery_port));
            Task.Run(async () =>
            {
                while (true)
                {
                    UdpReceiveResult query;
                    try { query = await _discovery.ReceiveAsync(); }
                    catch (Exception) { return; }
                    if (Encoding.ASCII.GetString(query.Buffer) != DISCOVERY_QUERY)
                        continue;
                    byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                    {
                        name = Config.name, model = Config.model, version = Config.version, serial = Config.serial, host_id = Config.host_id,
                        macs = Config.macs, port = Config.http_port, https = Config.https, initialized = Config.initialized,
                        wol = Config.wol, bios_ver = Config.bios_ver
                    }));
                    try { await _discovery.SendAsync(answer, answer.Length, query.RemoteEndPoint); }
                    catch (Exception) { return; }
                }
            });
        }
    }
}
