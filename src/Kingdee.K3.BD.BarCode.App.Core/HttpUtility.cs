/*
 * Sends HTTP requests with HttpWebRequest and returns the whole response body as text. PostData
 * posts a JSON string as UTF-8; HttpGet sends a GET with optional headers and a timeout. Both read
 * the reply through Read.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Kingdee.K3.BD.BarCode.App.Core
{
    /// <summary>
    /// HTTP 请求：POST JSON、GET，返回响应正文
    /// </summary>
    public static class HttpUtility
    {
        public static string PostData(string url, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json;charset=UTF-8";
            // A null json posts an empty body.
            byte[] body = Encoding.UTF8.GetBytes(json ?? "");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return Read(request, Encoding.UTF8);
        }

        public static string HttpGet(string url, Dictionary<string, string> headers, Encoding encoding, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // Timeout in milliseconds.
            request.Timeout = timeout;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            // A null encoding means UTF-8. PostData always decodes as UTF-8, whatever charset the
            // server declares.
            return Read(request, encoding ?? Encoding.UTF8);
        }

        private static string Read(HttpWebRequest request, Encoding encoding)
        {
            // GetResponse throws WebException on an HTTP error status, so callers get an exception
            // rather than the error body.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
