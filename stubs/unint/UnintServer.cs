// Stand-in of the anti-counterfeit platform (防伪防窜平台) the sync schedule calls: a small HTTP server on 127.0.0.1.
// It issues and refreshes tokens (/open/oauth/token, /open/oauth/refresh_token), signed with the application's secret so
// that they stay valid across restarts until they expire, and takes the imports under /open/brc/
// (distributor, barcode import and import_relation, deliver import_send and unsearch): it keeps each request and answers
// each row of its "data": a row whose number, product code or box code is empty fails; code 200 when all rows pass, else 201
// with data.info [{row, result, data}].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Engine
{
    public class UnintServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>The application id and secret the server knows.</summary>
        public string AppId { get; set; } = "K3APP";
        public string AppSecret { get; set; } = "K3SECRET";
        /// <summary>The seconds a token lasts; a refresh token lasts 30 days, as the caller reckons.</summary>
        public int ExpiresIn { get; set; } = 7200;
        public string Url { get; private set; }
        /// <summary>The imports received: path and action, and the body.</summary>
        public List<Tuple<string, JObject>> Received { get; } = new List<Tuple<string, JObject>>();

        public static UnintServer Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new UnintServer { Url = "http://127.0.0.1:" + port };
            server.listener.Prefixes.Add(server.Url + "/");
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext http;
                try { http = listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(http.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var answer = Answer(http.Request.Url.AbsolutePath, http.Request.QueryString, body);
                var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                http.Response.ContentType = "application/json;charset=UTF-8";
                http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                http.Response.Close();
            }
        }

        private JObject Answer(string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            lock (Received)
            {
                if (path == "/open/oauth/token" || path == "/open/oauth/refresh_token")
                {
                    bool valid = query["appId"] == AppId && (path == "/open/oauth/token" ? query["appSecret"] == AppSecret : Valid("R", query["refresh_token"]));
                    if (!valid) return new JObject { ["result"] = false, ["msg"] = "invalid credentials" };
                    string token = Sign("T", ExpiresIn), refresh = Sign("R", 30 * 86400);
                    return new JObject { ["result"] = true, ["data"] = new JObject { ["token"] = token, ["refresh_token"] = refresh, ["expires_in"] = ExpiresIn } };
                }
                if (!path.StartsWith("/open/brc/")) return new JObject { ["code"] = 404, ["msg"] = "not found" };
                if (!Valid("T", query["token"])) return new JObject { ["code"] = 401, ["msg"] = "invalid token" };
                var request = JObject.Parse(body);
                Received.Add(Tuple.Create(path.Substring("/open/brc/".Length) + "?" + query["action"], request));
                var info = new JArray();
                foreach (var row in (request["data"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var empty = new[] { "number", "produce_code", "packcode" }.FirstOrDefault(k => row[k] != null && row[k].Type == JTokenType.String && (string)row[k] == "");
                    info.Add(new JObject { ["row"] = row["row"], ["result"] = empty == null, ["data"] = empty == null ? "" : empty + " is empty" });
                }
                bool all = info.All(i => (bool)i["result"]);
                return new JObject { ["code"] = all ? 200 : 201, ["data"] = new JObject { ["info"] = info } };
            }
        }

        /// <summary>A token of the kind (T token, R refresh token): kind.appId.expiry (unix seconds), then its HMAC-SHA256 with the secret.</summary>
        private string Sign(string kind, int seconds)
        {
            return SignPayload(kind + "." + AppId + "." + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds));
        }

        private string SignPayload(string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AppSecret)))
                return payload + "." + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "");
        }

        private bool Valid(string kind, string token)
        {
            var parts = (token ?? "").Split('.');
            return parts.Length == 4 && parts[0] == kind && parts[1] == AppId && long.TryParse(parts[2], out long expiry)
                && expiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds() && token == SignPayload(kind + "." + AppId + "." + parts[2]);
        }

        public void Dispose() { listener.Close(); }
    }
}
