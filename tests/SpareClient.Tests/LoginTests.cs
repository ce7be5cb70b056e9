/*
 * Tests the login window, the client.ini settings in the static Cfg class, and the --selftest path
 * of Program.Main, each against its own server process. The window is driven by typing into its
 * private boxes and calling its private DoLogin, and the result is read from its error label.
 * Cfg's values and its file outlive a test, so these tests set or reload them before they assert.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SpareClient.Tests {
    public class LoginTests {
        /// <summary>
        /// The file that Cfg.Load reads and Cfg.Save writes, beside the test binaries.
        /// </summary>
        static string Ini { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.ini"); } }

        // Fills the login window's boxes and presses 登录; returns its message.
        static string Login(LoginForm f, string server, string user, string pwd) {
            R.Get<TextBox>(f, "txtServer").Text = server;
            R.Get<TextBox>(f, "txtUser").Text = user;
            R.Get<TextBox>(f, "txtPwd").Text = pwd;
            R.Call(f, "DoLogin");
            return R.Get<Label>(f, "lblErr").Text;
        }
        /// <summary>
        /// Uses a fresh window, disposed at once, when only the message matters.
        /// </summary>
        static string Login(string server, string user, string pwd) {
            using (var f = new LoginForm()) return Login(f, server, user, pwd);
        }

        [Fact]
        public void LoginWindow_CompletesAddress_SavesSettingsOnSuccessOnly() {
            using (var s = new Server()) {
                // A blank address is refused before the account and password are looked at.
                Assert.Equal("请填写服务器地址", Login(" ", "admin", "123456"));
                Assert.Equal("请输入账号和密码", Login(s.Url, "admin", ""));
                // A bare host gets http:// and the default port; nothing listens there.
                Assert.Contains("http://127.0.0.2:8787", Login("127.0.0.2", "admin", "123456"));

                // A marker value, so the failed login below can be shown to leave the saved
                // address alone.
                Cfg.Server = "kept";
                Assert.Equal("账号或密码不正确", Login(s.Url, "admin", "bad"));
                Assert.Equal("kept", Cfg.Server);

                using (var f = new LoginForm()) {
                    // host:port gets http://; the trailing slash is cut before saving.
                    Login(f, s.Url.Substring("http://".Length) + "/", " user1 ", "123456");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    // The account box held " user1 ", so the window trims it.
                    Assert.Equal("user1", f.Account);
                    Assert.Equal("user", f.Role);
                    Assert.True(f.Api.Parts().ok);
                }
                Cfg.Server = Cfg.LastUser = "";
                Cfg.Load();
                Assert.Equal(s.Url, Cfg.Server);
                Assert.Equal("user1", Cfg.LastUser);
            }
        }

        [Fact]
        public void Cfg_Load_SkipsLinesWithoutKey() {
            // The first two lines have no key and are skipped. Spaces around the Server key and
            // value are trimmed, and an unknown key is ignored.
            File.WriteAllText(Ini, "no key\r\n=http://x\r\n Server = http://127.0.0.1:1 \r\nOther=1\r\nLastUser=bob\r\n");
            Cfg.Load();
            Assert.Equal("http://127.0.0.1:1", Cfg.Server);
            Assert.Equal("bob", Cfg.LastUser);
        }

        [Fact]
        public void SelfTest_ExitCodeAndLog() {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log");
            using (var s = new Server()) {
                // With no parts on the server the self-test exits with 1, even though login works.
                Assert.Equal(1, R.Main("--selftest", s.Url, "admin", "123456"));
                Assert.Contains("parts ok=True count=0", File.ReadAllText(log));

                s.AddPart("轴承", 5, 2);
                // Exit code 0 needs a part in the list. The log also records the wrong-password
                // probe, the role, the first part's name and the four seeded accounts.
                Assert.Equal(0, R.Main("--selftest", s.Url, "admin", "123456"));
                string text = File.ReadAllText(log);
                Assert.Contains("wrongpwd ok=False", text);
                Assert.Contains("login ok=True role=admin", text);
                Assert.Contains("first: 轴承", text);
                Assert.Contains("users ok=True count=4", text);
                Assert.Contains("code=0", text);

                // A bad password gives exit code 1.
                Assert.Equal(1, R.Main("--selftest", s.Url, "admin", "bad"));
                Assert.Contains("login ok=False", File.ReadAllText(log));

                // Without a server argument the one saved in client.ini is used.
                Cfg.Server = s.Url;
                Cfg.Save();
                // The in-memory value points where nothing listens, so exit code 0 shows Main took
                // the address from client.ini.
                Cfg.Server = "http://127.0.0.2:1";
                Assert.Equal(0, R.Main("--selftest"));
            }
            // Nothing listens at this address, and the failure gives exit code 2 with EXCEPTION in
            // the log, unlike the refused login's 1.
            Assert.Equal(2, R.Main("--selftest", "http://127.0.0.2:1"));
            Assert.Contains("EXCEPTION", File.ReadAllText(log));
        }
    }
}
