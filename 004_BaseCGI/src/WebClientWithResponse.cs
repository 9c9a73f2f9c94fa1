/*
 * A WebClient that copies each HTTP response body into memory as the response is obtained and
 * keeps the bytes in Response. Every request gets a fixed timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace BaseCGI
{
    public class WebClientWithResponse : WebClient
    {
        public byte[] Response { get; private set; }
        public int Timeout { get; set; }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            HttpWebResponse httpWebResponse = response as HttpWebResponse;

            if (httpWebResponse != null)
                using (Stream responseStream = httpWebResponse.GetResponseStream())
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    responseStream.CopyTo(memoryStream);
                    // Response holds the body of the latest HTTP response.
                    Response = memoryStream.ToArray();
                }

            return response;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            // The value is in milliseconds, so each request waits up to two minutes.
            request.Timeout = 120 * 1000;
            return request;
        }
    }
}
