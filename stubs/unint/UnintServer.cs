// Stand-in of the anti-counterfeit platform (防伪防窜平台) the sync schedule calls: a small HTTP server on 127.0.0.1.
// It issues and refreshes tokens (/open/oauth/token, /open/oauth/refresh_token) and takes the imports under /open/brc/
// (distributor, barcode import and import_relation, deliver import_send and unsearch): it keeps each request and answers
// each row of its "data": a row whose number, product code or box code is empty fails; code 200 when all rows pass, else 201
// with data.info [{row, result, data}].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Engine
{
    public class UnintServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        /// <summary>The application id and secret the server knows.</summary>
        public string AppId { get; set; } = "K3APP";
        public string AppSecret { get; set; } = "K3SECRET";
        /// <summary>The seconds a token lasts.</summary>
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
                    bool valid = query["appId"] == AppId && (path == "/open/oauth/token" ? query["appSecret"] == AppSecret : refreshTokens.Contains(query["refresh_token"] ?? ""));
                    if (!valid) return new JObject { ["result"] = false, ["msg"] = "invalid credentials" };
                    string token = "T" + Guid.NewGuid().ToString("N"), refresh = "R" + Guid.NewGuid().ToString("N");
                    tokens.Add(token);
                    refreshTokens.Add(refresh);
                    return new JObject { ["result"] = true, ["data"] = new JObject { ["token"] = token, ["refresh_token"] = refresh, ["expires_in"] = ExpiresIn } };
                }
                if (!path.StartsWith("/open/brc/")) return new JObject { ["code"] = 404, ["msg"] = "not found" };
                if (!tokens.Contains(query["token"] ?? "")) return new JObject { ["code"] = 401, ["msg"] = "invalid token" };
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

        public void Dispose() { listener.Close(); }
    }
}
