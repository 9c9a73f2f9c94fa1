/*
 * Client for the NAS portal's login.cgi. Send_Request posts form data with one shared HttpClient
 * and wraps the reply body, an HTTP error status or an exception in a CGIResult; Login and Logout
 * build on it. Login stores WebSite and SID, which Logout sends back. IsLogin and IsAdmin are
 * reset before each login check and set only on success, and Logout clears them.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;

namespace BaseCGI
{
    /// <summary>
    /// Receives the calling member's name, the full URL and the failed result.
    /// </summary>
    public delegate void CGIErrorHandler(string methodName, string path, CGIResult result);

    public class BaseCGI
    {
        /// <summary>
        /// One client serves every instance and call; a request taking over ten seconds fails and
        /// ends up in the catch blocks below.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

        public string WebSite { get; protected set; }
        public string SID { get; protected set; }
        public bool IsLogin { get; protected set; }
        public bool IsAdmin { get; protected set; }
        public CGIErrorHandler ErrHandler { get; set; }

        /// <summary>
        /// Posts strParameter as form data to strSite + strCGIName; a result other than SUCCESS goes to ErrHandler.
        /// </summary>
        protected CGIResult Send_Request(string strSite, string strCGIName, string strParameter, [CallerMemberName] string strMethodName = "")
        {
            CGIResult result;
            string strUrl = strSite + strCGIName;
            try
            {
                using (StringContent content = new StringContent(strParameter ?? "", Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (HttpResponseMessage response = _httpClient.PostAsync(strUrl, content).Result)
                {
                    if (response.IsSuccessStatusCode)
                        result = new CGIResult(response.Content.ReadAsStringAsync().Result);
                    else
                        result = new CGIResult(response);
                }
            }
            catch (AggregateException ex)
            {
                // GetBaseException unwraps to the innermost exception, so the result carries the
                // actual cause.
                result = new CGIResult(ex.GetBaseException());
            }
            catch (Exception ex)
            {
                result = new CGIResult(ex);
            }
            result.RequestUrl = strUrl;

            if (CGIErrorCode.SUCCESS != result.ErrorCode)
                ErrHandler?.Invoke(strMethodName, strUrl, result);
            return result;
        }

        /// <summary>
        /// Logs in on strHost; strCode is the two-step verification code where the NAS asks for one (NEED_VERIFY_CODE).
        /// </summary>
        public CGIResult Login(string strHost, string strUser, string strPassword, string strCode = null)
        {
            string strParameter = string.Format("account={0}&password={1}", Uri.EscapeDataString(strUser ?? ""), Uri.EscapeDataString(strPassword ?? ""));
            if (false == string.IsNullOrEmpty(strCode))
                strParameter += string.Format("&code={0}", Uri.EscapeDataString(strCode));

            CGIResult result = Send_Request(strHost, "/portal/apis/login.cgi?act=login", strParameter);
            // Cleared before the check so that a failed login leaves the client logged out, even
            // if it was logged in before.
            IsLogin = IsAdmin = false;
            if (CGIErrorCode.SUCCESS == result.ErrorCode)
            {
                JsonRootObject loginData = JsonConvert.DeserializeObject<JsonRootObject>(result.JsonText);
                WebSite = strHost;
                SID = loginData.sid;
                IsLogin = true;
                IsAdmin = loginData.isadministrators;
            }
            return result;
        }

        public CGIResult Logout()
        {
            // Uses the WebSite and SID stored by the last successful Login.
            CGIResult result = Send_Request(WebSite, "/portal/apis/login.cgi?act=logout", string.Format("sid={0}", SID));
            SID = null;
            IsLogin = IsAdmin = false;
            return result;
        }
    }
}
