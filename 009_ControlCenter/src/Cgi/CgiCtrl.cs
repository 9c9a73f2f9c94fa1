/*
 * Sends control and query commands to a NAS through its CGI endpoints and turns the replies into
 * caller-supplied ref values plus a numeric error code. Most methods build a CGI path whose query
 * string selects the action, pass the session's SID as the parameter string, send it to WebSite
 * through the base class's Send_Request, and return the result's ErrorCode as a long. Ref outputs
 * are written only when that code is SUCCESS, so on failure the caller's earlier values stay in
 * place. The nested web client fetches a session id from the device's initial page for requests
 * that need no login.
 */
using BaseCGI;
using UpdateStatus = ControlCenter.Cgi.UpdateStatus_Old;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ControlCenter.Cgi
{
    /// <summary>
    /// Relies on the inherited SID and WebSite, which must already be set, since every
    /// session-based call sends them unchanged.
    /// </summary>
    public class CgiCtrl : BaseCGI.BaseCGI
    {
        #region System Indications

        public long ShutDown()
        {
            string strCGIName = "/portal/apis/admin.cgi?act=shutdown";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        /// <summary>
        /// Unlike the other shutdown, this one targets an explicit address and runs on the thread
        /// pool, so it returns before the request finishes and reports no error code to the caller.
        /// </summary>
        public async void ShutDown(string strPath)
        {
            await Task.Run(() =>
            {
                string strSID = "";
                ADMWebClient oAdmin = new ADMWebClient();
                // The SID comes from the initial page rather than the logged-in session; if that
                // page cannot be read, an empty string is sent as the sid.
                strSID = oAdmin.GetUninitialSID(strPath);
                string strCGIName = "/initial/initial.cgi?act=shutdown";
                string strParameter = string.Format("sid={0}", strSID);
                CGIResult returnResult = base.Send_Request(strPath, strCGIName, strParameter);
            });
        }


        public long ReStart()
        {
            string strCGIName = "/portal/apis/admin.cgi?act=restart";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        public long Sleep()
        {
            string strCGIName = "/portal/apis/admin.cgi?act=suspend";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        #endregion

        #region LED Control

        /// <summary>
        /// On success, ledMode is true only when the device reports exactly "night"; any other mode
        /// gives false.
        /// </summary>
        public long Get_LEDMode(ref bool ledMode)
        {
            string strCGIName = "/portal/apis/settings/hardware.cgi?act=get&tab=system";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            if (returnResult.ErrorCode == CGIErrorCode.SUCCESS)
            {
                ledMode = returnResult.JsonData["led_mode"] == "night";
            }

            return (long)returnResult.ErrorCode;
        }

        public long NightMode(bool isNight)
        {
            string strCGIName = "/portal/apis/settings/hardware.cgi?act=set&tab=system";
            // True maps to "night" and false to "custom", which matches how Get_LEDMode reads the
            // value back.
            string strParameter = string.Format("sid={0}&led_mode={1}", this.SID, (isNight) ? "night" : "custom");
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        #endregion

        #region Live Update

        /// <summary>
        /// doing live update
        /// tab is update, act is set
        /// </summary>
        /// <returns></returns>
        public long Do_LiveUpdate()
        {
            string strCGIName = "/portal/apis/settings/fwupdate.cgi?act=set&tab=update";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        /// <summary>
        /// gettig live update progress
        /// tab is update, act is get
        /// </summary>
        /// <param name="percentProgress"></param>
        /// <param name="statusType"></param>
        /// <returns></returns>
        public long Get_Update_Progress(ref int percentProgress, ref UpdateStatus statusType)
        {
            string strCGIName = "/portal/apis/settings/fwupdate.cgi?act=get&tab=update";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            if (returnResult.ErrorCode == CGIErrorCode.SUCCESS)
            {
                // Both fields go through Convert.ToInt32 and the status is cast straight to the
                // aliased UpdateStatus enum, so a status number with no matching member still
                // becomes that enum value.
                percentProgress = Convert.ToInt32(returnResult.JsonData["progress"]);
                statusType = (UpdateStatus)Convert.ToInt32(returnResult.JsonData["status"]);
            }

            return (long)returnResult.ErrorCode;
        }

        /// <summary>
        /// To check whether it is newest. If not, NAS shows new firmware version.
        /// read firmware download status
        /// tab is liveupdate_status, act is get
        /// </summary>
        /// <param name="statusType"></param>
        /// <param name="newVer"></param>
        /// <returns></returns>
        public long Check_LiveUpdate(ref UpdateStatus statusType, ref string newVer)
        {
            string strCGIName = "/portal/apis/settings/fwupdate.cgi?act=get&tab=liveupdate_status";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            if (returnResult.ErrorCode == CGIErrorCode.SUCCESS)
            {
                statusType = (UpdateStatus)Convert.ToInt32(returnResult.JsonData["status"]);
                // newVer changes only when the status says a valid new firmware exists; for every
                // other status it keeps whatever the caller passed in.
                if (UpdateStatus.New_Firmware_Is_Valid == statusType)
                    newVer = returnResult.JsonData["new_version"];
            }

            return (long)returnResult.ErrorCode;
        }
        #endregion

        #region FindMe Control

        /// <summary>
        /// start findme function
        /// </summary>
        /// <returns></returns>
        public long FindMe_Start()
        {
            string strCGIName = "/portal/apis/settings/findme.cgi?act=start";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        /// <summary>
        /// stop Findme function
        /// </summary>
        /// <returns></returns>
        public long FindMe_Stop()
        {
            string strCGIName = "/portal/apis/settings/findme.cgi?act=stop";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            return (long)returnResult.ErrorCode;
        }

        #endregion

        #region Link

        /// <summary>
        /// get service info
        /// </summary>
        /// <param name="servicName"></param>
        /// <param name="installed"></param>
        /// <param name="enabled"></param>
        /// <returns></returns>
        public long Get_Service(string servicName, ref bool installed, ref bool enabled)
        {
            string strCGIName = "/portal/apis/appCentral/appcentral.cgi?act=check-status";
            string strParameter = string.Format("sid={0}&name={1}", this.SID, servicName);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            if (returnResult.ErrorCode == CGIErrorCode.SUCCESS)
            {
                // A nonzero total is taken to mean the service is installed, and enabled is read
                // from the first entry of items only, so any later items are ignored.
                if (returnResult.JsonData["total"] != 0)
                {
                    enabled = (returnResult.JsonData["items"][0]["enabled"]);
                    installed = true;
                }
                else
                {
                    // Both flags are cleared together when the device lists no matching service.
                    installed = enabled = false;
                }
            }

            return (long)returnResult.ErrorCode;
        }

        /// <summary>
        /// get webserver info, http/https first
        /// </summary>
        /// <param name="port"></param>
        /// <param name="proto"></param>
        /// <returns></returns>
        public long Get_WebServer_Info(ref long port, ref string proto)
        {
            string strCGIName = "/portal/apis/services/http.cgi?act=get&tab=webserver";
            string strParameter = string.Format("sid={0}", this.SID);
            CGIResult returnResult = base.Send_Request(WebSite, strCGIName, strParameter);

            if (returnResult.ErrorCode == CGIErrorCode.SUCCESS)
            {
                if (returnResult.JsonData["https_enable"] == 1)
                {
                    port = (returnResult.JsonData["https_port"]);
                    proto = "https://";
                }
                else if (returnResult.JsonData["http_enable"] == 1)
                {
                    port = (returnResult.JsonData["http_port"]);
                    proto = "http://";
                }
                else
                {
                    // With neither protocol enabled, port 0 and an empty scheme tell the caller no
                    // web address can be built.
                    port = 0;
                    proto = "";
                }
            }

            return (long)returnResult.ErrorCode;
        }
        #endregion

        #region QNAP_NVR
        /// <summary>
        /// Makes no network call; it only builds the URL from WebSite and the current SID,
        /// returning 0 when a SID exists and AUTHENTICATION_FAIL otherwise, with path left
        /// unchanged in that case.
        /// </summary>
        public long GetNVRPath(ref string path)
        {
            string strPath = null;

            if (SID != null)
            {
                strPath = this.WebSite + "/apps/nvr/?sid=" + SID;
                path = strPath;
                return 0;
            }
            return (long)CGIErrorCode.AUTHENTICATION_FAIL;
        }
        #endregion

        #region NAS status
        /// <summary>
        /// Probes a given address rather than WebSite and uses a fixed sid instead of the
        /// session's, so it works without logging in.
        /// </summary>
        public long Check_NAS_Status(string strWebSite, ref bool bReachable, ref bool bBlocked)
        {
            string strCGIName = "/portal/apis/login.cgi?act=revive";
            // Because the sid is fixed, an authentication failure here is read as the device
            // blocking this client, not as a session problem.
            string strParameter = "sid=9999";
            //++ fix ast1151-079
            CGIResult returnResult = base.Send_Request(strWebSite, strCGIName, strParameter);

            //REACHABLE, UNREACHABLE, BLOCKED

            if (CGIErrorCode.NETWORK_ERROR == returnResult.ErrorCode)
            {
                ///++ force undefined return value to unreachable
                return (long)returnResult.ErrorCode;
            }
            else if (CGIErrorCode.AUTHENTICATION_FAIL == returnResult.ErrorCode)
            {
                // bBlocked is only ever set to true here; on any other outcome it keeps the
                // caller's value, so callers should reset it before calling.
                bBlocked = true;
            }
            // Every outcome except NETWORK_ERROR counts as reachable, including success and
            // authentication failure, and all of these return 0, so the return value alone cannot
            // tell a blocked device from a normal one.
            bReachable = true;
            return 0;
        }
        #endregion

        /// <summary>
        /// A WebClient that gives each request a short timeout, so probing an unreachable device
        /// fails quickly instead of hanging.
        /// </summary>
        public class ADMWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                //Defanlt is 100000
                request.Timeout = 3000;
                return request;
            }

            //Initial CGI
            public string GetUninitialSID(string strPath)
            {
                string strRet = "";
                try
                {
                    // Reads the HTML of the device's initial page line by line and scans it for an
                    // embedded session id.
                    using (Stream data = OpenRead(strPath + "/initial/"))
                    using (StreamReader reader = new StreamReader(data))
                    {
                        string strLine;
                        var splitstring = new string[] { "'" };
                        while ((strLine = reader.ReadLine()) != null)
                        {
                            // The first line that contains "SID" and yields at least two pieces
                            // after splitting on single quotes ends the search; other matching
                            // lines are skipped.
                            if (strLine.IndexOf("SID") >= 0)
                            {
                                // Empty pieces are dropped, so the second piece is the text
                                // between the first pair of quotes; for example, a line with SID =
                                // 'abc'; splits into "SID = ", "abc", ";" and returns "abc".
                                string[] sList = strLine.Split(splitstring, StringSplitOptions.RemoveEmptyEntries);
                                if (sList.LongLength > 1)
                                {
                                    strRet = sList.ElementAt(1);
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //++ cause kb-1082 maybe NAS lost connection 
                    return "";
                }
                // If no line matches, the empty string set at the start is returned, the same
                // value produced when reading fails.
                return strRet;
            }
        }
    }
}
