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
        int num2,intVal;
        char[] @checkIndex;
        StringBuilder builder = new StringBuilder("");

        @checkIndex = new char[3];
        @checkIndex[0] = '?';
        @checkIndex[1] = '=';
        @checkIndex[2] = '&';
        num2 = 0;
        int num = postData.Length;
        while (num2 < num)
        {
            intVal = postData.IndexOfAny(@checkIndex, num2);
            if (intVal == -1)
            {
                builder.Append(HttpUtility.UrlDecode(postData.Substring(num2, num - num2)));
                break;
            }
            builder.Append(HttpUtility.UrlDecode(postData.Substring(num2, intVal - num2)));
            builder.Append(postData.Substring(intVal, 1));
            num2 = intVal + 1;
        }
        return builder;
    }

    public static IWebProxy proxyServer = WebRequest.DefaultWebProxy;
}
