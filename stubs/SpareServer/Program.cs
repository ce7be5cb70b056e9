// Stand-in for the spare-parts server that SpareClient talks to, which is not in this repository:
// the same JSON over HTTP on http://127.0.0.1:PORT/ (PORT from the first argument, default 8787),
// all data held in memory and lost when it stops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using SpareClient;

namespace SpareServer {
    internal static class Program {
        static readonly string[] adminOnly = { "/api/in", "/api/part/save", "/api/part/del", "/api/users", "/api/user/save", "/api/user/del" };
        static JavaScriptSerializer js = new JavaScriptSerializer();
        static List<UserRow> users = new List<UserRow>();
        static Dictionary<string, string> pwds = new Dictionary<string, string>();
        // Session id from the sid cookie -> account.
        static Dictionary<string, string> sessions = new Dictionary<string, string>();
        static List<Part> parts = new List<Part>();
        // Oldest first; /api/logs serves them newest first.
        static List<LogEntry> logs = new List<LogEntry>();
        static int nextId = 1;

        static void Main(string[] args) {
            string port = args.Length > 0 ? args[0] : "8787";
            foreach (string u in new[] { "admin", "user1", "user2", "user3" }) {
                users.Add(new UserRow { u = u, name = u == "admin" ? "管理员" : u, role = u == "admin" ? "admin" : "user", active = true });
                pwds[u] = "123456";
            }
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            Console.WriteLine("SpareServer listening on http://127.0.0.1:" + port + "/");
            while (true) {
                HttpListenerContext c = l.GetContext();
                Dictionary<string, object> r;
                try { r = Handle(c); } catch (Exception ex) { r = Reply(false, ex.Message); }
                byte[] b = Encoding.UTF8.GetBytes(js.Serialize(r));
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        static Dictionary<string, object> Handle(HttpListenerContext c) {
            string path = c.Request.Url.AbsolutePath;
            Dictionary<string, object> d = Args(c.Request);
            if (path == "/api/login") {
                UserRow row = users.FirstOrDefault(x => x.u == Str(d, "u"));
                if (row == null || pwds[row.u] != Str(d, "p")) return Reply(false, "账号或密码不正确");
                if (!row.active) return Reply(false, "账号已停用");
                string id = Guid.NewGuid().ToString("N");
                sessions[id] = row.u;
                c.Response.AppendHeader("Set-Cookie", "sid=" + id + "; Path=/");
                return Reply(true, "登录成功", "u", row.u, "name", row.name, "role", row.role);
            }
            Cookie ck = c.Request.Cookies["sid"];
            string sid = ck == null ? "" : ck.Value;
            UserRow me = sessions.ContainsKey(sid) ? users.FirstOrDefault(x => x.u == sessions[sid]) : null;
            if (me == null) return Reply(false, "请先登录");
            if (me.role != "admin" && adminOnly.Contains(path)) return Reply(false, "只有管理员可以执行此操作");
            switch (path) {
                case "/api/logout":
                    sessions.Remove(sid);
                    return Reply(true, "已退出登录");
                case "/api/parts":
                    return Reply(true, "", "parts", parts);
                case "/api/stats": {
                    var low = parts.Where(p => p.stock < p.warn).Select(p => new LowItem { id = p.id, part = p.part, spec = p.spec, component = p.component, location = p.location, stock = p.stock, warn = p.warn }).ToList();
                    string today = DateTime.Now.ToString("yyyy-MM-dd");
                    var taken = logs.Where(e => e.action == "领用" && e.time.StartsWith(today)).ToList();
                    return Reply(true, "", "total", parts.Count, "stockSum", parts.Sum(p => p.stock), "low", low.Count, "lowList", low,
                        "todayCnt", taken.Count, "todayQty", taken.Sum(e => e.qty), "serverTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                case "/api/logs": {
                    string kw = Str(d, "kw"), act = Str(d, "act"), u = Str(d, "u");
                    int page = Math.Max(1, Int(d, "page"));
                    var rows = Enumerable.Reverse(logs).Where(e =>
                        (kw == "" || new[] { e.part, e.spec, e.name, e.remark }.Any(s => (s ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0))
                        && (act == "" || e.action == act) && (u == "" || e.u == u)).ToList();
                    return Reply(true, "", "rows", rows.Skip((page - 1) * 50).Take(50).ToList(), "total", rows.Count, "page", page, "size", 50);
                }
                case "/api/take":
                case "/api/in": {
                    bool take = path == "/api/take";
                    Part p = parts.FirstOrDefault(x => x.id == Int(d, "id"));
                    int qty = Int(d, "qty");
                    if (p == null) return Reply(false, "备件不存在");
                    if (qty < 1) return Reply(false, "数量至少为 1");
                    if (take && qty > p.stock) return Reply(false, "库存不足，当前库存 " + p.stock);
                    p.stock += take ? -qty : qty;
                    logs.Add(new LogEntry { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), u = me.u, name = me.name, partId = p.id, part = p.part, spec = p.spec,
                        action = take ? "领用" : "入库", qty = qty, after = p.stock, remark = Str(d, "remark") });
                    return Reply(true, (take ? "领用成功" : "入库成功") + "，当前库存 " + p.stock, "after", p.stock);
                }
                case "/api/part/save": {
                    if (Str(d, "part").Trim() == "") return Reply(false, "零件名称不能为空");
                    int id = Int(d, "id");
                    Part p = id == 0 ? new Part { id = nextId++ } : parts.FirstOrDefault(x => x.id == id);
                    if (p == null) return Reply(false, "备件不存在");
                    foreach (var pi in typeof(Part).GetProperties())
                        if (pi.Name != "id") pi.SetValue(p, pi.PropertyType == typeof(int) ? (object)Int(d, pi.Name) : Str(d, pi.Name));
                    if (id == 0) parts.Add(p);
                    return Reply(true, "已保存");
                }
                case "/api/part/del":
                    if (parts.RemoveAll(x => x.id == Int(d, "id")) == 0) return Reply(false, "备件不存在");
                    return Reply(true, "已删除");
                case "/api/users":
                    return Reply(true, "", "users", users);
                case "/api/user/save": {
                    string u = Str(d, "u"), p = Str(d, "p");
                    UserRow row = users.FirstOrDefault(x => x.u == u);
                    if (row == null) {
                        if (p.Length < 4) return Reply(false, "初始密码至少4位");
                        row = new UserRow { u = u, role = "user", active = true };
                        users.Add(row);
                    }
                    if (p != "") pwds[u] = p;
                    row.name = Str(d, "name");
                    if (Str(d, "setRole") == "1") row.role = Str(d, "role") == "admin" ? "admin" : "user";
                    if (Str(d, "setActive") == "1") row.active = Str(d, "active") == "1";
                    return Reply(true, "已保存");
                }
                case "/api/user/del":
                    if (users.RemoveAll(x => x.u == Str(d, "u")) == 0) return Reply(false, "账号不存在");
                    pwds.Remove(Str(d, "u"));
                    return Reply(true, "已删除");
                case "/api/pwd":
                    if (pwds[me.u] != Str(d, "old")) return Reply(false, "原密码错误");
                    pwds[me.u] = Str(d, "new");
                    return Reply(true, "密码已修改");
            }
            return Reply(false, "未知接口 " + path);
        }

        // The JSON body and the query string's parameters in one dictionary.
        static Dictionary<string, object> Args(HttpListenerRequest req) {
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            var d = body.Trim() == "" ? new Dictionary<string, object>() : js.Deserialize<Dictionary<string, object>>(body);
            int q = req.RawUrl.IndexOf('?');
            if (q >= 0)
                foreach (string kv in req.RawUrl.Substring(q + 1).Split('&')) {
                    int e = kv.IndexOf('=');
                    if (e > 0) d[kv.Substring(0, e)] = Uri.UnescapeDataString(kv.Substring(e + 1));
                }
            return d;
        }
        static string Str(Dictionary<string, object> d, string k) {
            object v;
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }
        static int Int(Dictionary<string, object> d, string k) {
            int n;
            int.TryParse(Str(d, k), out n);
            return n;
        }
        static Dictionary<string, object> Reply(bool ok, string msg, params object[] kv) {
            var r = new Dictionary<string, object> { { "ok", ok }, { "msg", msg } };
            for (int i = 0; i + 1 < kv.Length; i += 2) r[(string)kv[i]] = kv[i + 1];
            return r;
        }
    }
}
