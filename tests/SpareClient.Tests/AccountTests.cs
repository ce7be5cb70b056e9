/*
 * Drives the account and password dialogs through reflection, sends the bodies they build to a
 * fresh server process, and checks the outcome by logging in again with new Api instances.
 * Accounts created or changed here vanish when the test's Server is disposed.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SpareClient.Tests {
    public class AccountTests {
        /// <summary>
        /// Types into the UserForm's private boxes and calls its private Save so that Data holds
        /// the request body. The account box is typed only for a new account (row null), and the
        /// name is always 张工.
        /// </summary>
        static UserForm Fill(UserRow row, string u, string pwd, bool active) {
            var uf = new UserForm(row);
            if (row == null) R.Get<TextBox>(uf, "tU").Text = u;
            R.Get<TextBox>(uf, "tName").Text = "张工";
            R.Get<TextBox>(uf, "tPwd").Text = pwd;
            R.Get<CheckBox>(uf, "chkActive").Checked = active;
            R.Call(uf, "Save");
            return uf;
        }

        [Fact]
        public void Accounts_CreateResetDisableDelete() {
            using (var s = new Server()) {
                var a = s.Login();
                using (var f = R.Window(a))
                using (var uf = Fill(null, " Tech1 ", "abcd", true)) {
                    // " Tech1 " comes back as "tech1", so Data trims and lowercases the account.
                    // Role and active are strings, and the server treats active as on only when it
                    // equals "1".
                    Assert.Equal("tech1", uf.Data["u"]);
                    Assert.Equal("user", uf.Data["role"]);
                    Assert.Equal("1", uf.Data["active"]);
                    Assert.True(a.UserSave(uf.Data).ok);
                    R.Call(f, "LoadUsers");
                    var grid = R.Get<DataGridView>(f, "userGrid");
                    // The new account follows the four that the server seeds at start, since it
                    // appends rows in order.
                    Assert.Equal(new[] { "admin", "user1", "user2", "user3", "tech1" }, R.Column(grid, "u"));
                    Assert.True(new Api(s.Url).Login("tech1", "abcd").ok);

                    var row = a.Users().users.Single(x => x.u == "tech1");
                    // A non-empty password on an existing account replaces the stored one, so
                    // "abcd" must fail and "wxyz" succeed.
                    using (var reset = Fill(row, null, "wxyz", true)) Assert.True(a.UserSave(reset.Data).ok);
                    Assert.False(new Api(s.Url).Login("tech1", "abcd").ok);
                    Assert.True(new Api(s.Url).Login("tech1", "wxyz").ok);

                    // An empty password leaves the stored one unchanged, and unchecking active
                    // must send "0".
                    using (var off = Fill(row, null, "", false)) {
                        Assert.Equal("0", off.Data["active"]);
                        Assert.True(a.UserSave(off.Data).ok);
                    }
                    // The password is still wxyz, so this refusal comes from the disabled flag.
                    Assert.False(new Api(s.Url).Login("tech1", "wxyz").ok);

                    Assert.True(a.UserDel("tech1").ok);
                    R.Call(f, "LoadUsers");
                    Assert.Equal(4, grid.Rows.Count);
                }
                // /api/users is admin-only, so a user1 session gets ok false.
                Assert.False(s.Login("user1").Users().ok);
            }
        }

        [Fact]
        public void Password_WrongOldRefused_NewOneLogsIn() {
            using (var s = new Server())
            using (var pf = new PwdForm()) {
                R.Get<TextBox>(pf, "tOld").Text = "123456";
                R.Get<TextBox>(pf, "tNew").Text = "654321 ";
                R.Get<TextBox>(pf, "tNew2").Text = "654321 ";
                R.Call(pf, "Save");
                // The trailing space of the new password is kept, not trimmed, so "654321 " with
                // the space is the working password.
                Assert.Equal("123456", pf.OldPwd);
                Assert.Equal("654321 ", pf.NewPwd);

                var a = s.Login("user2");
                // A wrong old password is refused with the server's message and changes nothing,
                // so the next call with the real old one still succeeds.
                var bad = a.Pwd("nope", pf.NewPwd);
                Assert.False(bad.ok);
                Assert.Equal("原密码错误", bad.msg);
                Assert.True(a.Pwd(pf.OldPwd, pf.NewPwd).ok);
                Assert.False(new Api(s.Url).Login("user2", "123456").ok);
                Assert.True(new Api(s.Url).Login("user2", "654321 ").ok);
            }
        }

        [Fact]
        public void Logout_EndsSession() {
            using (var s = new Server()) {
                var a = s.Login();
                Assert.True(a.Logout().ok);
                // Logout removes the session on the server, so the same Api then gets 请先登录.
                var r = a.Parts();
                Assert.False(r.ok);
                Assert.Equal("请先登录", r.msg);
            }
        }
    }
}
