/*
 * Wraps the server's JSON HTTP API for the desktop client. Each public method builds a path and,
 * for posts, a dictionary body, then calls Get or Post. Those call Send and deserialize the
 * returned text into a model type. One cookie container is shared by every request from an Api
 * instance, so cookies set by a reply go out with later calls. Error-status replies are read and
 * deserialized like successes; only failures with no reply at all raise an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SpareClient {
    public class Api {
        public string BaseUrl;
        /// <summary>
        /// Shared by all requests of this instance; without it each call would start with no
        /// cookies.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        private JavaScriptSerializer js = new JavaScriptSerializer();

        public Api(string baseUrl) { BaseUrl = baseUrl.Trim().TrimEnd('/'); }

        private string Send(string method, string path, object body) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method = method;
            req.CookieContainer = cookies;
            // Both limits are 8 seconds; a timeout surfaces as a WebException with no response and
            // so ends in the connection error below.
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            req.UserAgent = "SparePartsDesktop/1.0";
            req.KeepAlive = false;
            try {
                // Opening the request stream connects, so it is inside the try as well.
                if (body != null) {
                    byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
                }
            } catch (WebException we) {
                // A reply with an error status still carries a body, which is returned as if the
                // call succeeded so the caller can read the server's JSON. Only failures with no
                // reply, such as a refused connection or a timeout, reach the throw.
                if (we.Response != null) {
                    using (StreamReader r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
                }
                throw new Exception("无法连接服务器 " + BaseUrl + "\n请确认服务器地址、服务已启动、并和服务器在同一局域网。");
            }
        }
        /// <summary>
        /// Deserialize throws if the text is not valid JSON, for instance an HTML error page.
        /// </summary>
        private T Get<T>(string path) { return js.Deserialize<T>(Send("GET", path, null)); }
        private T Post<T>(string path, object body) { return js.Deserialize<T>(Send("POST", path, body)); }

        public Resp Login(string u, string p) { return Post<Resp>("/api/login", new Dictionary<string, object> { {"u", u}, {"p", p} }); }
        /// <summary>
        /// An empty dictionary serializes to {}, so the POST still sends a JSON body with a
        /// Content-Length.
        /// </summary>
        public Resp Logout() { return Post<Resp>("/api/logout", new Dictionary<string, object>()); }
        public PartsResp Parts() { return Get<PartsResp>("/api/parts"); }
        public StatsResp Stats() { return Get<StatsResp>("/api/stats"); }
        public LogsResp Logs(int page, string kw, string act, string user) {
            // Null filters become empty parameters, and values are percent-escaped, so a keyword
            // "a&b" is sent as "a%26b" and cannot split the query.
            string p = "/api/logs?page=" + page + "&kw=" + Uri.EscapeDataString(kw ?? "") + "&act=" + Uri.EscapeDataString(act ?? "") + "&u=" + Uri.EscapeDataString(user ?? "");
            return Get<LogsResp>(p);
        }
        public Resp Take(int id, int qty, string remark) { return Post<Resp>("/api/take", new Dictionary<string, object> { {"id", id}, {"qty", qty}, {"remark", remark} }); }
        public Resp StockIn(int id, int qty, string remark) { return Post<Resp>("/api/in", new Dictionary<string, object> { {"id", id}, {"qty", qty}, {"remark", remark} }); }
        public Resp PartSave(Dictionary<string, object> d) { return Post<Resp>("/api/part/save", d); }
        public Resp PartDel(int id) { return Post<Resp>("/api/part/del", new Dictionary<string, object> { {"id", id} }); }
        public UsersResp Users() { return Get<UsersResp>("/api/users"); }
        public Resp UserSave(Dictionary<string, object> d) { return Post<Resp>("/api/user/save", d); }
        public Resp UserDel(string u) { return Post<Resp>("/api/user/del", new Dictionary<string, object> { {"u", u} }); }
        public Resp Pwd(string oldp, string newp) { return Post<Resp>("/api/pwd", new Dictionary<string, object> { {"old", oldp}, {"new", newp} }); }
    }
}
