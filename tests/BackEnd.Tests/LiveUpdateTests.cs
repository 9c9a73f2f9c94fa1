/*
 * Serves one canned HTTP or HTTPS reply from a loopback port, points DownloadVM at it, and checks
 * the update-info fetch over HTTPS and the refusal of a patch link over plain HTTP. The info fetch
 * is set up through a registry value for the server address and a process-wide certificate
 * callback that is reset afterwards; the patch download reports through its completion event.
 */
using LiveUpdate;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    // LiveUpdate's DownloadVM (the logic under its WPF windows) against a one-answer web server on loopback.
    public class LiveUpdateTests
    {
        // a self-signed certificate for 127.0.0.1 (password "test"), for the HTTPS server
        private const string CertificatePfx = "MIIJYQIBAzCCCScGCSqGSIb3DQEHAaCCCRgEggkUMIIJEDCCA8cGCSqGSIb3DQEHBqCCA7gwggO0AgEAMIIDrQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIvaTOunsEbZcCAggAgIIDgI/l++bImqM/tOZJcnm1IfJgBjjYTKKSO4nyEF3VNdPkvoKn7tg7aUZ7YPuct3U88TwdT8sLjoXcoxLGgvzBe5Q7vYdAnFHNZWjmSIVkmkZqDFZPH4mK5n3niiH4SAGizfUkHueaI31yGzD7rtZnTIyOleB7mjZnTzlz7gnXo5wijefTv9/WADreh+hTXJ2ccC2WnwcegFkDrX3vbpyrwskeklRI7GZxIvQLwLO2T+3e0kQN+zl1KxGN423hfHGTr7ccIzVYzRjg0AczlDePF/1umKjxq17shR1MX/4f94TohZWArKM/eNvgePtWv9s6Pk6Kq8Zpjgj6rr9RJQUbG7BDrHnpA3GVBaxy1pWdurf8c57CynQkl2crrrzyrDbROrQDfB1LGmihKCu+HGZCFDqkIh9MyAF7tuSmIVtoJyhKEOaE9V7HxdquSn6Px9cM1IfgG6tZKaszcLnMVRLPRIVu3xRsQTWotF6kiTVO6/9yklGWk4z/tWBcinQhGKYSsERryWaOJ8JW5bYhGfOmuHOcuzL6Byer+6njo1UEd+YHE6k6xaWVYYLuyqIiUxSyURsakWr5s7DoHpaeUUY72byMXt5JPToxtSnizyoFmCpw6XhHr5DbyqNi9RVbkj0FjFqORpgcHGpuWoF1XDXA72FAIU7Heg0IAkHB3F2BOLHLBFrBXQnluKjUTSUrHEal/Mbq5VjbEubHX6bthegwz14KcyPJzR9ISOuExKJT3eq3vGvXj4BCA4ua1bZtb+czDDtSFVYDMy7euBZX26vhKUWersQ4k815MMjwGcyb8exGFwBCU05VJ5EMmLBsN1yW+1s0vEakLb1Au+EVg6CFbIALwuqFEble6TXpMgbcRghdhmWZAqQdCtTpQypSQsalCCIpickW74mEekvd646kTUP3F7g8WxR9eCcHFq7zqxFS3VRgLjkJyOQqQVY/9H9lnIn6DUMPtPj0oL3gHIANQbl4k2bmO/NU7sxSYGHnpFxXlRdQGiQwU+F/A01q+hKeyE8pDvKABygHMSqkci1bemyC23ACe+3Kq1i1STmc62a0tm6smTWqCWLQUsaKlB8HKDxTD0+8+UHEIYF2bvXDR2yAYuYjbO3aQ/10g/rJ9SltZ7W5+6uW3yZ/qBEWOYXsXyd0GaXTYIPHjEL475aKHjd/5c8xzHBj4wPSctE3Z17jMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECOlvU/hLSeVYAgIIAASCBMjEIvc/UEpT5D+4PCha/ncnIyzpBgGpEIKbnmVxTSEJ6UXnEFbn9qYQdAslUj0GGZM8zM8ILnrsAsPfqqZQctPu2HHsqR8G6HwM4O0Rzx9kEurnRb9F4mh2rLunztl9/ihfhdj+BetBpnBo5/vf8nLktm6g3jX98soAjwdsy2qFk1QUqnOi8hx2a0oiRUVT9uSA3+QgXaFW4SXbZp214FUOv48K6liq4WJgLu1oCAynzvit0Y69YP56FdhpBfYNjHQDsl4ECI8hlYxUFS2NGTSZzqw8gC/zZaygdg4iZ5evWFu2m/vTZElNpntr9z6OL199Cc+HehqfwKRJQ9jiwh6qmzifJNWdxLSdz7clIyOLL9H1MbzHTtdolKoSfTcnIuJVPNfb0Xfy/7UUgxCfywwBn7sPUYqbroGs6jFvLdBqnLnlmxUgyv2hDKu3wFR1gjLgRLu+GH/P/2plHf7NB1LmGhVKGXzXrSUCeQVOx4VBXnzcgm0I4ToTV5FXxoOZVvnYUOne2cPZF5oXe5OoEFK6T4t4mt7Dg0XEsFvAm+evPihmYlPl+mnJVT0pMcgDUUwDQi26bAIDq27yKVxyBhedEiJFjaD9uQUszTI8tjW179eVOBXKAvzjfIpfUjQDOqe2tEaZxjBL2uz0SDXnqT6LtVE+YBUSYhIl6ZYDSp5bzHtGI9KN8JrQyQy6ow/eCX/JQVfhFBucIRdPwnqYRpX+wjaJ6flqXIx0Ho5oma/YJ51naayYqyNjhxHjlozlWxmX8kyMMsHeYkAUu0I+HeRdm0Z/mXcgGBlm3boipGhMxdJrXcWj2PR8/8ecFcgPX35YN0XVumvUZRvGQhdx0UW/x4v//dog+sLEaUzYHhXSB9LyGBQn+LclODKtyNhJYgQJafhIB7KGZDneU5f/u4uCa9S+7sO2NRHraN2CbtG1ZKbotbo2Ikp/31yCXPJdDhgsJJOyzahm0FJljVJk2gnshsmifeJSIVizDina0spLSyZv5faL7Ck31LF3Hbc+VdtNMKoUI0fqR4V7TA5T15/PhxeaQN7TBbZjP9thkGWvd1u8iSjh45IqCaxEEBMvd0OOug5AdMEx+uVrev4j6ZBT7nzyEk8Z8wfbju1wB9QBpK8YhOBp3pURsJOsgmadmP2pSjD6S8ooU347YbJoujNredqDTPEiQoONtfBNR+qCfsOgr9vb+wadFFF0kJYsFZEkdIjZH6hZiZBP44EvWu3hdIv8AjaxRbqozaizFmhv/fB8yaPRIXg11iejZv/tI595PRrL9UOtQPP+JGeMj7wNdojKOgouJB2xgjogZjYSv7aBC8UKN/x7uvVpyheWYSAeWxji0ZhAAYV8kl+Aap/j3Jy3m6BPNRmB4mCWh7zpDB+tHX55Sc6fbbW0e6K+1PZZnfjuX2tIJeEytHNlk4luvtNaSWRGmuPVQfMK4tjsj0qq/huJi3MnfFNEmBqann3ArlOsHaf9C/8Ye1elBcarvWChHGeo57o0i2/M/cxeDkerFGWLDCrB+Xs2gy6LtBXOG4nZ5Zk7B6eC35qYUSVAbiDfo7sY8oo4uGcOoUr8OjTkJ7wbw6XnM4sHLuKZzaLDKRitXB3RgayCTQPiOOmybg+GAiM0BPwxJTAjBgkqhkiG9w0BCRUxFgQU1rIiGxHQpB4/djRtH4ADs8KHaqAwMTAhMAkGBSsOAwIaBQAEFK58PhhG2itRlY2wouo+DUMa19S3BAjZZur5QGB45wICCAA=";

        /// <summary>
        /// The listener is started before returning, so the client can connect at once; the one
        /// accept is served on a task and the listener is stopped in finally, so a second request
        /// finds nothing listening.
        /// </summary>
        private static int Serve_Once(bool bHttps, byte[] body)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Stream stream = client.GetStream();
                        if (bHttps)
                        {
                            var ssl = new SslStream(stream);
                            // The server side of TLS uses the self-signed certificate loaded from
                            // the embedded PFX with its password.
                            ssl.AuthenticateAsServer(new X509Certificate2(Convert.FromBase64String(CertificatePfx), "test"));
                            stream = ssl;
                        }
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // Skips the request line and headers: ReadLine gives an empty string at
                        // the blank line that ends them and null if the stream ends.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        // Content-Length and Connection: close tell the client where the body ends
                        // and that nothing more follows.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                        stream.Flush();
                    }
                }
                catch (Exception) { }
                finally { listener.Stop(); }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void Update_info_is_fetched_over_https_as_the_server_sent_it()
        {
            string json = "{ \"Control Center\": { \"version\": \"3.2.0.1\", \"link\": \"https://127.0.0.1/p.exe\" } }";
            int port = Serve_Once(true, Encoding.UTF8.GetBytes(json));
            // DownloadVM takes its server address from this value under REG_KEY_PATH, so the fetch
            // goes to the loopback port.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DownloadVM.REG_KEY_PATH))
                key.SetValue("RD_LiveUpdate_Server", "127.0.0.1:" + port);
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;   // the self-signed certificate above
            // ServicePointManager's callback is static for the process, so the finally block
            // clears it even when an assertion fails.
            try
            {
                var e = new DoWorkEventArgs(null);
                // DoDownloadUpdateInfo is non-public and shaped like a DoWork handler, so it is
                // invoked by reflection with a null sender and the event args, and its outcome is
                // read from e.Result.
                typeof(DownloadVM).GetMethod("DoDownloadUpdateInfo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new DownloadVM(), new object[] { null, e });
                var result = (UpdateInfoResult)e.Result;
                Assert.True(result.IsSuccess);
                // The body must come back unchanged, character for character, as the server wrote
                // it.
                Assert.Equal(json, result.UpdateInfoJson);
            }
            finally { ServicePointManager.ServerCertificateValidationCallback = null; }
        }

        [Fact]
        public void Patch_offered_over_plain_http_is_refused()
        {
            int port = Serve_Once(false, new byte[] { 0x4D, 0x5A });
            string patch = Path.Combine(Path.GetTempPath(), "backend-test-patch.exe");
            // Removes a file left by an earlier run so the final File.Exists check reflects only
            // this download.
            File.Delete(patch);
            // The link uses http, not https; the server would answer it with a two-byte body.
            var downloader = new DownloadVM { NewestLink = "http://127.0.0.1:" + port + "/patch.exe" };
            var done = new ManualResetEventSlim();
            // Starts as Success so only the completion event can make it Fail.
            DownloadVMResult result = DownloadVMResult.Success;
            downloader.Event_Download_Patch_Completed += (sender, e) => { result = e.Result; done.Set(); };

            downloader.DownloadUpdatePatch(patch);

            // The result arrives through the event, so the test waits up to 10 s for it.
            Assert.True(done.Wait(10000));
            Assert.Equal(DownloadVMResult.Fail, result);
            // Refusal also means no patch file is written to the target path.
            Assert.False(File.Exists(patch));
        }
    }
}
