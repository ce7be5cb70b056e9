using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The windows share one display and static settings, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpareClient.Tests {
    /// <summary>
    /// The stand-in server (stubs/SpareServer) in its own process on a free loopback port, fresh for
    /// each test.
    /// </summary>
    internal sealed class Server : IDisposable {
        private readonly Process proc;
        public readonly string Url;

        public Server() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpareServer.exe");
            proc = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its first line once it listens.
            proc.StandardOutput.ReadLine();
        }
        public Api Login(string u = "admin", string p = "123456") {
            var a = new Api(Url);
            Assert.True(a.Login(u, p).ok);
            return a;
        }
        public Part AddPart(string name, int stock, int warn, string cat = "", string spec = "") {
            Api a = Login();
            Assert.True(a.PartSave(new Dictionary<string, object> { {"id", 0}, {"part", name}, {"spec", spec}, {"cat", cat}, {"warn", warn}, {"stock", stock} }).ok);
            return a.Parts().parts.Last();
        }
        public void Dispose() {
            try { proc.Kill(); proc.WaitForExit(); } catch { }
            proc.Dispose();
        }
    }

    /// <summary>
    /// Reaches the private members that the windows' buttons and dialogs call.
    /// </summary>
    internal static class R {
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }
        public static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, Any).Invoke(o, args); }
        public static int Main(params string[] args) { return (int)typeof(Program).GetMethod("Main", Any).Invoke(null, new object[] { args }); }
        // Runs a button's Click handlers, as a click on it would.
        public static void Click(Control root, string text) {
            Button b = All(root).OfType<Button>().First(x => x.Text == text);
            typeof(Button).GetMethod("OnClick", Any).Invoke(b, new object[] { EventArgs.Empty });
        }
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        public static MainForm Window(Api a, string role = "admin") { return new MainForm(a, "测试", role, "admin"); }
        public static string[] Column(DataGridView g, string name) { return g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[name].Value)).ToArray(); }
    }
}
