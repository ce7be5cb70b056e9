/*
 * Starts a desktop client for a shared parts inventory. After loading settings, it chooses one of
 * three modes: a headless self-test, a login taken from command-line arguments, or a loop of login
 * dialog and main window. The loop repeats only while the main window reports a logout request, so
 * logging out returns to the login dialog and closing the window ends the process. LoginForm
 * completes the server address, calls Api.Login, saves the server and account to Cfg on success,
 * and exposes the Api and user fields to Main.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SpareClient
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Cfg.Load runs before any mode is chosen because Cfg.Server supplies both the
            // self-test's default server and the login dialog's prefilled address.
            Cfg.Load();
            // --selftest：无界面自检
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // --auto server u p：跳过登录窗口
            if (args.Length >= 4 && args[0] == "--auto")
            {
                // In auto mode the server argument is used exactly as given, without the scheme
                // and port completion that LoginForm applies.
                Api au = new Api(args[1]);
                Resp ar = au.Login(args[2], args[3]);
                if (!ar.ok) { Ui.Warn(ar.msg ?? "登录失败"); return 1; }
                Application.Run(new MainForm(au, ar.name, ar.role, ar.u));
                return 0;
            }
            // Each pass builds a fresh LoginForm, so a re-login after logout starts with empty
            // password and error fields; cancelling the dialog exits with 0.
            while (true)
            {
                LoginForm lf = new LoginForm();
                if (lf.ShowDialog() != DialogResult.OK) return 0;
                MainForm mf = new MainForm(lf.Api, lf.DisplayName, lf.Role, lf.Account);
                Application.Run(mf);
                // Application.Run returns when the main window closes; only an explicit logout
                // request continues the loop.
                if (!mf.LogoutRequested) return 0;
            }
        }

        // 自检：逐项调用接口写 selftest.log（不弹窗，退出码 0/1/2）
        static int SelfTest(string[] args)
        {
            StringBuilder sb = new StringBuilder();
            // Missing positional arguments fall back in order to the saved server, then fixed
            // default credentials.
            string server = args.Length > 1 ? args[1] : Cfg.Server;
            string user = args.Length > 2 ? args[2] : "admin";
            string pwd = args.Length > 3 ? args[3] : "123456";
            int code = 0;
            try
            {
                Api a = new Api(server);
                // 1) 错误密码（应失败）
                Resp bad = a.Login(user, "wrong-password-xx");
                // The wrong-password attempt is only logged and never affects the exit code.
                sb.AppendLine("wrongpwd ok=" + bad.ok + " (expect False)");
                // 2) 正常登录
                Resp r1 = a.Login(user, pwd);
                sb.AppendLine("login ok=" + r1.ok + " role=" + r1.role + " name=" + r1.name);
                // 3) 备件列表
                PartsResp pr = a.Parts();
                sb.AppendLine("parts ok=" + pr.ok + " count=" + (pr.parts == null ? -1 : pr.parts.Count));
                if (pr.parts != null && pr.parts.Count > 0)
                    sb.AppendLine("first: " + pr.parts[0].part + " | " + pr.parts[0].spec + " | stock=" + pr.parts[0].stock + " warn=" + pr.parts[0].warn);
                // 4) 看板统计
                StatsResp st = a.Stats();
                // A null list is logged as -1, which keeps it distinct from an empty list (0).
                sb.AppendLine("stats ok=" + st.ok + " total=" + st.total + " stockSum=" + st.stockSum + " low=" + st.low + " lowList=" + (st.lowList == null ? -1 : st.lowList.Count));
                // 5) 操作记录
                LogsResp lo = a.Logs(1, "", "", "");
                sb.AppendLine("logs ok=" + lo.ok + " total=" + lo.total + " rows=" + (lo.rows == null ? -1 : lo.rows.Count));
                if (lo.rows != null && lo.rows.Count > 0)
                    sb.AppendLine("log0: " + lo.rows[0].time + " " + lo.rows[0].action + " " + lo.rows[0].part + " x" + lo.rows[0].qty);
                // 6) 用户列表（admin）
                UsersResp ur = a.Users();
                sb.AppendLine("users ok=" + ur.ok + " count=" + (ur.users == null ? -1 : ur.users.Count) + " (admin only)");
                // Exit code 1 means the real login failed or the parts list came back missing or
                // empty; stats, logs and users results are logged but not checked.
                if (!r1.ok || !pr.ok || pr.parts == null || pr.parts.Count == 0) code = 1;
            }
            catch (Exception ex) { sb.AppendLine("EXCEPTION: " + ex.Message); code = 2; }
            sb.AppendLine("code=" + code);
            // The log is written as UTF-8 with a byte-order mark next to the executable; a write
            // failure is swallowed so the exit code is still returned.
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"), sb.ToString(), new UTF8Encoding(true)); } catch { }
            return code;
        }
    }

    class LoginForm : Form
    {
        /// <summary>
        /// These fields are set only after a successful login and are read by Main once ShowDialog
        /// returns OK.
        /// </summary>
        public Api Api;
        public string DisplayName = "";
        public string Role = "user";
        public string Account = "";
        private TextBox txtServer, txtUser, txtPwd;
        private Label lblErr;
        private Button btnLogin;

        public LoginForm()
        {
            Text = "示范机械厂备件管理系统 - 登录";
            Size = new Size(440, 476);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = Ui.F;

            Label lblT = new Label();
            lblT.Text = "📦 示范机械厂备件管理系统";
            lblT.Font = Ui.Title;
            lblT.ForeColor = Ui.Primary;
            lblT.AutoSize = false; lblT.Size = new Size(380, 38);
            lblT.Location = new Point(28, 24); lblT.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(lblT);

            Label lblSub = Ui.Lbl("桌面客户端 · 多人实时共享库存", 30, 62, 360, 20, Color.Gray, false);
            Controls.Add(lblSub);

            Controls.Add(Ui.Lbl("服务器", 30, 106, 60, 24, Color.FromArgb(70, 80, 95), false));
            txtServer = Ui.Txt(96, 104, 300, Cfg.Server);
            Controls.Add(txtServer);

            Controls.Add(Ui.Lbl("账号", 30, 146, 60, 24, Color.FromArgb(70, 80, 95), false));
            txtUser = Ui.Txt(96, 144, 300, Cfg.LastUser);
            Controls.Add(txtUser);

            Controls.Add(Ui.Lbl("密码", 30, 186, 60, 24, Color.FromArgb(70, 80, 95), false));
            txtPwd = Ui.Txt(96, 184, 300, "");
            txtPwd.UseSystemPasswordChar = true;
            Controls.Add(txtPwd);

            lblErr = Ui.Lbl("", 30, 218, 370, 42, Ui.Danger, false);
            Controls.Add(lblErr);

            btnLogin = Ui.Btn("登  录", 96, 264, 300, true);
            btnLogin.Height = 36; btnLogin.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            btnLogin.Click += delegate { DoLogin(); };
            Controls.Add(btnLogin);
            // Setting AcceptButton lets Enter in any text box trigger DoLogin.
            AcceptButton = btnLogin;

            Label lblHint = Ui.Lbl("初始账号 admin / user1 / user2 / user3，密码 123456\r\n登录后请及时修改密码；服务器地址为运行服务那台电脑的 IP。", 30, 314, 380, 46, Color.Gray, false);
            Controls.Add(lblHint);
            // Focus goes to the password box when a remembered account was prefilled.
            Shown += delegate { if (txtUser.Text == "") txtUser.Focus(); else txtPwd.Focus(); };
        }

        private void DoLogin()
        {
            string server = (txtServer.Text ?? "").Trim();
            string user = (txtUser.Text ?? "").Trim();
            string pwd = txtPwd.Text;
            if (server == "") { lblErr.Text = "请填写服务器地址"; return; }
            // 补全协议与端口
            if (!server.StartsWith("http://") && !server.StartsWith("https://")) server = "http://" + server;
            string hostPart = server.Substring(server.IndexOf("://") + 3);
            if (hostPart.IndexOf(':') < 0 && hostPart.IndexOf('/') < 0) server = server + ":8787";
            // Credentials are checked after the server is normalized, so an empty server is
            // reported first.
            if (user == "" || pwd == "") { lblErr.Text = "请输入账号和密码"; return; }
            // The button stays disabled during the blocking call; the finally block re-enables it
            // on every exit path, including the early return for a failed login.
            btnLogin.Enabled = false; lblErr.Text = "正在连接服务器..."; this.Cursor = Cursors.WaitCursor;
            try
            {
                Api api = new Api(server);
                Resp r = api.Login(user, pwd);
                if (!r.ok)
                {
                    lblErr.Text = r.msg ?? "账号或密码错误";
                    return;
                }
                // Settings are saved only after a successful login, with any trailing slash
                // removed from the server.
                Cfg.Server = server.TrimEnd('/'); Cfg.LastUser = user; Cfg.Save();
                // Missing response fields fall back to the typed account and the "user" role.
                this.Api = api; DisplayName = r.name ?? user; Role = r.role ?? "user"; Account = r.u ?? user;
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { lblErr.Text = ex.Message; }
            finally { btnLogin.Enabled = true; this.Cursor = Cursors.Default; }
        }
    }
}
