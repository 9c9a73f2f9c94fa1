/*
 * Holds shared static login data, a site address and a proxy, and URL-decodes post data piece by
 * piece while keeping the '?', '=' and '&' separators as they are.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;

public class HttpPostRequest
{
    public static JsonRootObject LoginData;
    public static string WebSite;

    public static StringBuilder ValidatePostData(string postData)
    {
        int start,separatorIndex;
        char[] separators;
        StringBuilder builder = new StringBuilder("");

        separators = new char[3];
        separators[0] = '?';
        separators[1] = '=';
        separators[2] = '&';
        start = 0;
        int length = postData.Length;
        while (start < length)
        {
            // Text between separators is decoded and each separator is appended raw; for example
            // "a=b%20c&d" gives "a", "=", "b c", "&", then "d", so "a=b c&d".
            separatorIndex = postData.IndexOfAny(separators, start);
            if (separatorIndex == -1)
            {
                // With no separator left, the remaining tail is decoded whole and the loop ends.
                builder.Append(HttpUtility.UrlDecode(postData.Substring(start, length - start)));
                break;
            }
            builder.Append(HttpUtility.UrlDecode(postData.Substring(start, separatorIndex - start)));
            builder.Append(postData.Substring(separatorIndex, 1));
            start = separatorIndex + 1;
        }
        return builder;
    }

    public static IWebProxy proxyServer = WebRequest.DefaultWebProxy;
}
