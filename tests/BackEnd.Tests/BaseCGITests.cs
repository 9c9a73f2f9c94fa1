using BaseCGI;
using System.Collections.Generic;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("nas")]
    public class BaseCGITests
    {
        private readonly StandInFixture _nas;
        public BaseCGITests(StandInFixture nas) { _nas = nas; }

        [Fact]
        public void Login_then_logout_with_the_right_password()
        {
            var cgi = new BaseCGI.BaseCGI();
            CGIResult result = cgi.Login(_nas.Nas.WebSite, "admin", "admin");
            Assert.Equal(CGIErrorCode.SUCCESS, result.ErrorCode);
            Assert.True(cgi.IsLogin);
            Assert.True(cgi.IsAdmin);
            Assert.Equal(_nas.Nas.WebSite, cgi.WebSite);
            // A successful login leaves a session id of exactly 32 characters.
            Assert.Equal(32, cgi.SID.Length);

            Assert.Equal(CGIErrorCode.SUCCESS, cgi.Logout().ErrorCode);
            Assert.False(cgi.IsLogin);
        }

        [Fact]
        public void Wrong_password_fails_and_reaches_the_error_handler()
        {
            var cgi = new BaseCGI.BaseCGI();
            var seen = new List<string>();
            // Each failure reported to the handler is recorded as "method path code", so the
            // assertion below can check both how many reports there were and what they said.
            cgi.ErrHandler = (method, path, result) => seen.Add(method + " " + path + " " + result.ErrorCode);
            CGIResult login = cgi.Login(_nas.Nas.WebSite, "admin", "wrong");
            Assert.Equal(CGIErrorCode.AUTHENTICATION_FAIL, login.ErrorCode);
            Assert.Equal(5001, login.AdmErrorCode);
            Assert.False(cgi.IsLogin);
            // Exactly one report, naming the Login method and the full login.cgi URL built from
            // the site.
            Assert.Equal(new[] { "Login " + _nas.Nas.WebSite + "/portal/apis/login.cgi?act=login AUTHENTICATION_FAIL" }, seen);
        }

        [Fact]
        public void Unreachable_host_and_http_error_status()
        {
            var cgi = new BaseCGI.BaseCGI();
            // The test relies on nothing listening on loopback port 1, so the connection fails
            // before any HTTP exchange.
            Assert.Equal(CGIErrorCode.NETWORK_ERROR, cgi.Login("http://127.0.0.1:1", "admin", "admin").ErrorCode);
            // the stand-in has no such CGI: 404
            CGIResult notFound = cgi.Login(_nas.Nas.WebSite + "/nothing", "admin", "admin");
            // The login URL becomes "<site>/nothing/portal/apis/login.cgi". The HTTP status is
            // kept in the message as code and name.
            Assert.Equal(CGIErrorCode.HTTP_CLIENT_ERROR, notFound.ErrorCode);
            Assert.Equal("HTTP Client:404 NotFound", notFound.Message);
            Assert.False(cgi.IsLogin);
        }

        /// <summary>
        /// A reply with "success":true, or with a sid and no success field, counts as success. 5034
        /// and 5000 map to named codes, while an unknown code such as 4242 gives UNDEFINED and
        /// still keeps its number. Text that is not JSON gives EMPTY_RESULT with code 0.
        /// </summary>
        [Theory]
        [InlineData("{\"success\":true}", CGIErrorCode.SUCCESS, 0)]
        [InlineData("{\"sid\":\"x\"}", CGIErrorCode.SUCCESS, 0)]
        [InlineData("{\"success\":false,\"error_code\":5034,\"error_msg\":\"code\"}", CGIErrorCode.NEED_VERIFY_CODE, 5034)]
        [InlineData("{\"success\":false,\"error_code\":5000,\"error_msg\":\"t\"}", CGIErrorCode.SESSION_TIMEOUT, 5000)]
        [InlineData("{\"success\":false,\"error_code\":4242,\"error_msg\":\"?\"}", CGIErrorCode.UNDEFINED, 4242)]
        [InlineData("not json", CGIErrorCode.EMPTY_RESULT, 0)]
        public void CGIResult_maps_error_codes(string json, CGIErrorCode expected, int admCode)
        {
            var result = new CGIResult(json);
            Assert.Equal(expected, result.ErrorCode);
            Assert.Equal(admCode, result.AdmErrorCode);
        }

        [Fact]
        public void CGIResult_tells_tls_from_network_errors()
        {
            // Only the exception's message sets TLS failures apart from other network errors.
            Assert.Equal(CGIErrorCode.TLS_VERSION_NOT_SUPPORT, new CGIResult(new System.Exception("Could not create SSL/TLS secure channel")).ErrorCode);
            Assert.Equal(CGIErrorCode.NETWORK_ERROR, new CGIResult(new System.Exception("refused")).ErrorCode);
        }
    }
}
