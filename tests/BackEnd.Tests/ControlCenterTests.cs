using BaseCGI;
using ControlCenter.Cgi;
using ControlCenter.Kernel;
using Microsoft.Win32;
using NasScanManager;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
    // ControlCenter's logic under its WPF views: CgiCtrl against the NAS stand-in, the discovery, the WOL records.
    [Collection("nas")]
    public class ControlCenterTests
    {
        private readonly StandInFixture _nas;

        public ControlCenterTests(StandInFixture nas)
        {
            _nas = nas;
            // discovery and wake packets go to this machine, not the broadcast address
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DALTANIA\Control Center"))
            {
                key.SetValue("Scan_Address", "127.0.0.1");
                key.SetValue("WOL_Address", "127.0.0.1");
            }
        }

        private CgiCtrl Login()
        {
            var cgi = new CgiCtrl();
            Assert.Equal(CGIErrorCode.SUCCESS, cgi.Login(_nas.Nas.WebSite, _nas.Nas.Config.account, _nas.Nas.Config.password).ErrorCode);
            return cgi;
        }

        [Theory]
        [InlineData(false, true, true, false)]
        [InlineData(true, true, true, true)]
        [InlineData(false, false, false, false)]
        public void Nas_status_is_reachable_blocked_or_unreachable(bool blocked, bool running, bool reachable, bool isBlocked)
        {
            // A blocked NAS is still reachable. For the "not running" case the URL points at port
            // 1, so the call returns -1 and both flags stay false.
            _nas.Nas.Config.blocked = blocked;
            try
            {
                bool bReachable = false, bBlocked = false;
                long ret = new CgiCtrl().Check_NAS_Status(running ? _nas.Nas.WebSite : "http://127.0.0.1:1", ref bReachable, ref bBlocked);
                Assert.Equal(running ? 0 : -1, ret);
                Assert.Equal((reachable, isBlocked), (bReachable, bBlocked));
            }
            finally { _nas.Nas.Config.blocked = false; }
        }

        [Theory]
        [InlineData("photo-gallery", true, true)]
        [InlineData("nvr", true, false)]
        [InlineData("surveillance", false, false)]
        public void Service_is_installed_and_enabled_as_the_nas_says(string name, bool installed, bool enabled)
        {
            // Each flag starts as the opposite of the expected value, so the assertion proves that
            // Get_Service wrote it.
            bool bInstalled = !installed, bEnabled = !enabled;
            Assert.Equal(0, Login().Get_Service(name, ref bInstalled, ref bEnabled));
            Assert.Equal((installed, enabled), (bInstalled, bEnabled));
        }

        [Theory]
        [InlineData("https", 443, "https://")]
        [InlineData("http", 80, "http://")]
        [InlineData("off", 0, "")]
        public void Web_server_gives_https_first_then_http(string mode, long port, string proto)
        {
            // With the web server "off", the port comes back as 0 and the protocol as an empty
            // string.
            _nas.Nas.Config.webserver = mode;
            try
            {
                long lPort = -1;
                string strProto = null;
                Assert.Equal(0, Login().Get_WebServer_Info(ref lPort, ref strProto));
                Assert.Equal((port, proto), (lPort, strProto));
            }
            finally { _nas.Nas.Config.webserver = "https"; }
        }

        [Fact]
        public void Night_mode_sets_and_reads_the_led_mode()
        {
            CgiCtrl cgi = Login();
            bool night = true;
            Assert.Equal(0, cgi.Get_LEDMode(ref night));
            Assert.False(night);
            Assert.Equal(0, cgi.NightMode(true));
            cgi.Get_LEDMode(ref night);
            Assert.True(night);
            cgi.NightMode(false);
            cgi.Get_LEDMode(ref night);
            Assert.False(night);
        }

        [Fact]
        public void Live_update_offers_the_new_firmware_and_its_progress_advances_to_100()
        {
            string version = _nas.Nas.Config.version;
            try
            {
                CgiCtrl cgi = Login();
                UpdateStatus_Old status = UpdateStatus_Old.Null;
                string newVer = "";
                Assert.Equal(0, cgi.Check_LiveUpdate(ref status, ref newVer));
                Assert.Equal((UpdateStatus_Old.New_Firmware_Is_Valid, "4.2.0.1"), (status, newVer));

                int progress = -1;
                // Before Do_LiveUpdate, progress reads 0 with status Null.
                cgi.Get_Update_Progress(ref progress, ref status);
                Assert.Equal((0, UpdateStatus_Old.Null), (progress, status));

                Assert.Equal(0, cgi.Do_LiveUpdate());
                var seen = new List<(int, UpdateStatus_Old)>();
                while (progress < 100 && seen.Count < 10)
                {
                    Assert.Equal(0, cgi.Get_Update_Progress(ref progress, ref status));
                    seen.Add((progress, status));
                }
                // The first quarter is reported as Downloading and the rest as Updating.
                Assert.Equal(new[] { (25, UpdateStatus_Old.Downloading), (50, UpdateStatus_Old.Updating), (75, UpdateStatus_Old.Updating), (100, UpdateStatus_Old.Updating) }, seen);

                cgi.Check_LiveUpdate(ref status, ref newVer);
                Assert.Equal(UpdateStatus_Old.Up_To_Date, status);
            }
            finally { _nas.Nas.Config.version = version; }
        }

        [Fact]
        public void Login_asks_for_the_two_step_code_and_refuses_a_wrong_one()
        {
            _nas.Nas.Config.verify_code = "246810";
            try
            {
                var cgi = new CgiCtrl();
                string site = _nas.Nas.WebSite, user = _nas.Nas.Config.account, pwd = _nas.Nas.Config.password;
                // Once a verify code is configured, a login without a code is refused with
                // NEED_VERIFY_CODE, and a wrong code gives AUTHENTICATION_FAIL.
                Assert.Equal(CGIErrorCode.NEED_VERIFY_CODE, cgi.Login(site, user, pwd).ErrorCode);
                Assert.Equal(CGIErrorCode.AUTHENTICATION_FAIL, cgi.Login(site, user, pwd, "111111").ErrorCode);
                Assert.False(cgi.IsLogin);
                Assert.Equal(CGIErrorCode.SUCCESS, cgi.Login(site, user, pwd, "246810").ErrorCode);
                Assert.True(cgi.IsLogin && cgi.IsAdmin);
            }
            finally { _nas.Nas.Config.verify_code = ""; }
        }

        [Fact]
        public void Nvr_path_needs_a_sid()
        {
            string path = "none";
            // Without a login there is no sid, so the call returns AUTHENTICATION_FAIL as a long
            // and leaves the path untouched.
            Assert.Equal((long)CGIErrorCode.AUTHENTICATION_FAIL, new CgiCtrl().GetNVRPath(ref path));
            Assert.Equal("none", path);

            CgiCtrl cgi = Login();
            Assert.Equal(0, cgi.GetNVRPath(ref path));
            // The NVR path is the site plus "/apps/nvr/?sid=" and the current session id.
            Assert.Equal(_nas.Nas.WebSite + "/apps/nvr/?sid=" + cgi.SID, path);
        }

        [Fact]
        public void Power_and_find_me_commands_reach_the_nas()
        {
            CgiCtrl cgi = Login();
            Assert.Equal(0, cgi.ReStart());
            Assert.Equal("restart", _nas.Nas.Power);
            Assert.Equal(0, cgi.Sleep());
            Assert.Equal("suspend", _nas.Nas.Power);
            Assert.Equal(0, cgi.ShutDown());
            Assert.Equal("shutdown", _nas.Nas.Power);
            Assert.Equal(0, cgi.FindMe_Start());
            Assert.True(_nas.Nas.FindMe);
            cgi.FindMe_Stop();
            Assert.False(_nas.Nas.FindMe);
            cgi.Logout();
            // After Logout, the same CgiCtrl's old session is rejected with SESSION_TIMEOUT.
            Assert.Equal((long)CGIErrorCode.SESSION_TIMEOUT, cgi.ReStart());
        }

        [Fact]
        public void Uninitialized_shutdown_takes_the_sid_of_the_initial_page()
        {
            // Sets Power to "restart" first, so a later "shutdown" can only come from the
            // uninitialized call below and not from an earlier test.
            Login().ReStart();
            new CgiCtrl().ShutDown(_nas.Nas.WebSite);
            // The shutdown is waited for, up to 5 seconds, rather than checked at once after the
            // call returns.
            Assert.True(SpinWait.SpinUntil(() => _nas.Nas.Power == "shutdown", 5000));
            // An unreachable host gives an empty sid rather than an exception.
            Assert.Equal("", new CgiCtrl.ADMWebClient().GetUninitialSID("http://127.0.0.1:1"));
        }

        [Fact]
        public void Scan_finds_the_stand_in()
        {
            var found = new List<NasInfo>();
            bool completed = false;
            var scan = new NasScanCtrl();
            scan.Event_Server_Found += (s, e) => found.Add(e.nasInfo);
            scan.Event_Scan_Completed += (s, e) => completed = true;
            // Completion is asserted right after this call, so the scan must have finished and
            // fired its events by the time Scan_Server returns.
            scan.Scan_Server();

            Assert.True(completed);
            NasInfo nas = Assert.Single(found);
            Assert.Equal((_nas.Nas.Config.host_id, _nas.Nas.Config.name, "127.0.0.1", _nas.Nas.WebSite, (uint)_nas.Nas.Config.http_port, true),
                (nas.HostID, nas.ServerName, nas.Address, nas.HostSite, nas.Port, nas.IsSupportWOL));
            Assert.Equal(_nas.Nas.Config.macs, nas.MacAddrList);
        }

        [Fact]
        public void Wol_records_are_saved_enumerated_loaded_and_removed()
        {
            var a = new WOLObject { HostID = "TESTWOL-A", ServerName = "A", Address = "10.0.0.1", Model = "M", Version = "1", SerialNumber = "S1", MacAddressList = { "00:11:22:33:44:55", "00:11:22:33:44:56" } };
            var b = new WOLObject { HostID = "TESTWOL-B", ServerName = "B", Address = "10.0.0.2", Model = "M", Version = "1", SerialNumber = "S2" };
            try
            {
                Assert.True(a.Save() && b.Save());
                var ids = new List<string>();
                var last = new List<bool>();
                WOLObject.Enumerate((wol, isLast) => { ids.Add(wol.HostID); last.Add(isLast); });
                Assert.Contains("TESTWOL-A", ids);
                Assert.Contains("TESTWOL-B", ids);
                // Exactly one enumerated record is flagged as last, and the next line checks that
                // it is the final one.
                Assert.Equal(new[] { true }, last.Where(x => x));
                Assert.True(last.Last());

                WOLObject loaded = WOLObject.Load("TESTWOL-A");
                Assert.Equal(("A", "10.0.0.1", "S1"), (loaded.ServerName, loaded.Address, loaded.SerialNumber));
                Assert.Equal(a.MacAddressList, loaded.MacAddressList);
            }
            finally
            {
                a.Remove();
                b.Remove();
            }
            // Once removed, the record can no longer be loaded and gives null.
            Assert.Null(WOLObject.Load("TESTWOL-A"));
        }

        // the obsolete-version notice: firmware older than 2.3.0.DBS7, compared part by part
        [Theory]
        [InlineData("2.10.0.DBS1", false)]
        [InlineData("2.2.9.DBS9", true)]
        public void Firmware_older_than_2_3_0_is_obsolete(string version, bool obsolete)
        {
            // Comparing part by part, 2.10 is newer than 2.3 because 10 > 3. A plain string
            // comparison would order them the other way.
            Assert.Equal(obsolete, new ControlCenter.UI.ViewModel.NASViewModel(new NasInfo { Version = version }).IsObsolete);
        }

        [Fact]
        public void Wake_packet_is_six_ff_then_the_mac_16_times()
        {
            // WOL_Address is loopback, so the wake packet arrives at this listener on port 12287.
            // The 5-second timeout turns a missing packet into a failure instead of a hang.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 12287)))
            {
                listener.Client.ReceiveTimeout = 5000;
                new WOLObject { MacAddressList = { "00:11:22:33:44:55" } }.Wake_Up();
                IPEndPoint from = null;
                byte[] packet = listener.Receive(ref from);

                byte[] mac = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
                byte[] expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)).ToArray();
                // 6 bytes of 0xFF plus 16 copies of the 6-byte MAC make 6 + 96 = 102 bytes. Only
                // those are compared, while the datagram itself is 1024 bytes long.
                Assert.Equal(expected, packet.Take(102));
                Assert.Equal(1024, packet.Length);
            }
        }
    }
}
