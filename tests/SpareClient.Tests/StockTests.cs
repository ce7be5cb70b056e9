/*
 * Checks the main window's dashboard cards, low-stock list, parts grid filters and log pages
 * against a fresh server per test. Data is changed behind the window through Api calls and
 * Server.AddPart. The window shows the change only after the test invokes its private SyncTick or
 * LoadLogs, so each window assertion follows such a call. The expected numbers follow the server's
 * rules: a part is low when stock is below warn, today's figures count only 领用 entries, and logs
 * come newest first, 50 to a page.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SpareClient.Tests {
    public class StockTests {
        [Fact]
        public void Dashboard_SyncFillsCardsAndLowList() {
            using (var s = new Server())
            using (var f = R.Window(s.Login())) {
                // With no parts, the low list shows a single placeholder row coloured Ui.Good
                // instead of staying empty.
                R.Call(f, "SyncTick");
                var low = R.Get<DataGridView>(f, "lowGrid");
                Assert.Equal(new[] { "（暂无低库存备件）" }, R.Column(low, "part"));
                Assert.Equal(Ui.Good, low.Rows[0].DefaultCellStyle.ForeColor);

                // 轴承 (stock 1, warn 5) is low. 皮带 drops from 8 to 5 after the take and stays above
                // its warn of 2. That gives total 2, stock sum 1 + 5 = 6, one low part, and one
                // take today of quantity 3.
                s.AddPart("轴承", 1, 5);
                var belt = s.AddPart("皮带", 8, 2);
                // Done through a second admin session. The server's data is shared, so the window
                // sees it at the next sync.
                s.Login().Take(belt.id, 3, "");
                R.Call(f, "SyncTick");
                Assert.Equal("2", R.Get<Label>(f, "sTotal").Text);
                Assert.Equal("6", R.Get<Label>(f, "sStock").Text);
                Assert.Equal("1", R.Get<Label>(f, "sLow").Text);
                Assert.Equal("1", R.Get<Label>(f, "sTodayCnt").Text);
                Assert.Equal("3", R.Get<Label>(f, "sTodayQty").Text);
                Assert.Equal(new[] { "轴承" }, R.Column(low, "part"));
                // The gap is 4 here, which is warn minus stock, 5 - 1.
                Assert.Equal("4", R.Column(low, "gap")[0]);
            }
        }

        [Fact]
        public void Sync_ServerGone_ShowsFailure() {
            // Not in a using block, because the test kills the server itself while the window is
            // still open.
            var s = new Server();
            using (var f = R.Window(s.Login())) {
                // Dispose kills the server process, so the window's next requests have nothing to
                // reach.
                s.Dispose();
                R.Call(f, "SyncTick");
                // Both the sync and the log load report failure on their labels rather than
                // throwing.
                Assert.Equal("同步失败（检查服务）", R.Get<Label>(f, "lblSync").Text);
                R.Call(f, "LoadLogs", true);
                Assert.Equal("记录加载失败", R.Get<Label>(f, "lblLogInfo").Text);
            }
        }

        [Fact]
        public void PartsList_SearchLowAndCategoryFilters() {
            using (var s = new Server())
            using (var f = R.Window(s.Login())) {
                // Stocks sum to 2 + 1 + 9 = 12. Only 皮带 (1 under warn 3) is low, and 轴承 sits
                // exactly at its warn.
                s.AddPart("轴承", 2, 2, "机械", "6205");
                s.AddPart("皮带", 1, 3, "传动", "B-100");
                s.AddPart("螺栓", 9, 2, "机械", "M8");
                R.Call(f, "SyncTick");
                var grid = R.Get<DataGridView>(f, "partGrid");
                var count = R.Get<Label>(f, "lblCount");
                Assert.Equal("共 3 种 · 库存合计 12", count.Text);

                // Setting the search text filters the grid at once, without a sync. "b-1" matches
                // 皮带's spec B-100 regardless of case.
                R.Get<TextBox>(f, "txtSearch").Text = "b-1";
                Assert.Equal(new[] { "皮带" }, R.Column(grid, "part"));
                R.Get<TextBox>(f, "txtSearch").Text = "";

                // Stock equal to warn is not low.
                R.Get<CheckBox>(f, "chkLow").Checked = true;
                Assert.Equal(new[] { "皮带" }, R.Column(grid, "part"));
                // The status column names the low state.
                Assert.Equal(new[] { "低于预警" }, R.Column(grid, "status"));
                R.Get<CheckBox>(f, "chkLow").Checked = false;

                var cat = R.Get<ComboBox>(f, "cmbCat");
                // The list starts with the all-categories entry, then holds each distinct category
                // once. 传动 comes before 机械, although 机械 was added first.
                Assert.Equal(new[] { "全部分类", "传动", "机械" }, cat.Items.Cast<string>().ToArray());
                cat.SelectedItem = "机械";
                // Only the two 机械 parts remain, and the count line follows the filter: 2 + 9 = 11.
                Assert.Equal(new[] { "轴承", "螺栓" }, R.Column(grid, "part"));
                Assert.Equal("共 2 种 · 库存合计 11", count.Text);
            }
        }

        [Fact]
        public void Take_LowersStockAndLogs_RefusesMoreThanStock() {
            using (var s = new Server()) {
                // A plain user session and a window opened with role user, since taking stock is
                // open to non-admins.
                var a = s.Login("user1");
                var p = s.AddPart("轴承", 5, 2);
                using (var f = R.Window(a, "user")) {
                    // 5 - 3 = 2 comes back as after.
                    var r = a.Take(p.id, 3, "产线1");
                    Assert.True(r.ok);
                    Assert.Equal(2, r.after);
                    R.Call(f, "SyncTick");
                    Assert.Equal(new[] { "2" }, R.Column(R.Get<DataGridView>(f, "partGrid"), "stock"));
                    R.Call(f, "LoadLogs", true);
                    var log = R.Get<DataGridView>(f, "logGrid");
                    Assert.Equal(new[] { "领用" }, R.Column(log, "action"));
                    // The log row keeps the quantity and the remark given with the take.
                    Assert.Equal("3", R.Column(log, "qty")[0]);
                    Assert.Equal("产线1", R.Column(log, "remark")[0]);
                }
                // Asking for 3 when 2 are left is refused by the server, and the stock stays 2.
                Assert.False(a.Take(p.id, 3, "").ok);
                Assert.Equal(2, a.Parts().parts[0].stock);
            }
        }

        [Fact]
        public void StockIn_AdminRaisesStock_UserRefused() {
            using (var s = new Server()) {
                var p = s.AddPart("轴承", 5, 2);
                var a = s.Login();
                using (var f = R.Window(a)) {
                    // 5 + 7 = 12.
                    Assert.Equal(12, a.StockIn(p.id, 7, "到货").after);
                    R.Call(f, "SyncTick");
                    Assert.Equal(new[] { "12" }, R.Column(R.Get<DataGridView>(f, "partGrid"), "stock"));
                    R.Call(f, "LoadLogs", true);
                    Assert.Equal(new[] { "入库" }, R.Column(R.Get<DataGridView>(f, "logGrid"), "action"));
                }
                // /api/in is admin-only on the server, so user1 is refused with a message and the
                // stock is unchanged.
                var u = s.Login("user1").StockIn(p.id, 7, "");
                Assert.False(u.ok);
                Assert.False(string.IsNullOrEmpty(u.msg));
                Assert.Equal(12, a.Parts().parts[0].stock);
            }
        }

        [Fact]
        public void PartForm_AddThenEdit() {
            using (var s = new Server())
            using (var f = R.Window(s.Login())) {
                var a = s.Login();
                // A PartForm with no part builds a new-part body.
                using (var pf = new PartForm(null)) {
                    R.Get<TextBox>(pf, "tPart").Text = " 轴承 ";
                    R.Get<TextBox>(pf, "tSpec").Text = "6205";
                    R.Get<TextBox>(pf, "tWarn").Text = "3";
                    R.Get<TextBox>(pf, "tStock").Text = "7";
                    R.Call(pf, "Save");
                    // id 0 makes the server create the part under its next id. The name is
                    // trimmed, warn and stock are parsed to ints, and unit defaults to 个.
                    Assert.Equal(0, pf.Data["id"]);
                    Assert.Equal("轴承", pf.Data["part"]);
                    Assert.Equal(3, pf.Data["warn"]);
                    Assert.Equal(7, pf.Data["stock"]);
                    Assert.Equal("个", pf.Data["unit"]);
                    Assert.True(a.PartSave(pf.Data).ok);
                }
                var p = a.Parts().parts.Single();
                using (var pf = new PartForm(p)) {
                    R.Get<TextBox>(pf, "tStock").Text = "9";
                    R.Get<TextBox>(pf, "tNote").Text = "换新";
                    R.Call(pf, "Save");
                    // Editing keeps the part's id, so the server updates that part in place.
                    Assert.Equal(p.id, pf.Data["id"]);
                    Assert.True(a.PartSave(pf.Data).ok);
                }
                R.Call(f, "SyncTick");
                var grid = R.Get<DataGridView>(f, "partGrid");
                Assert.Equal(new[] { "9" }, R.Column(grid, "stock"));
                Assert.Equal(new[] { "换新" }, R.Column(grid, "note"));
                // The server's save overwrites every field except id with what the body holds. The
                // unchanged spec surviving shows that the form sends every field of the part, not
                // only the edited ones.
                Assert.Equal(new[] { "6205" }, R.Column(grid, "spec"));

                // An edit of the category alone reaches the list too.
                using (var pf = new PartForm(a.Parts().parts.Single())) {
                    R.Get<TextBox>(pf, "tCat").Text = "机械";
                    R.Call(pf, "Save");
                    Assert.True(a.PartSave(pf.Data).ok);
                }
                R.Call(f, "SyncTick");
                Assert.Equal(new[] { "机械" }, R.Column(grid, "cat"));
            }
        }

        [Fact]
        public void DeletePart_GoneFromListAndDashboard() {
            using (var s = new Server())
            using (var f = R.Window(s.Login())) {
                var a = s.Login();
                // Added after the window logged in. Both sessions see the same data.
                var p = s.AddPart("轴承", 5, 2);
                s.AddPart("皮带", 5, 2);
                R.Call(f, "SyncTick");
                Assert.Equal("2", R.Get<Label>(f, "sTotal").Text);
                Assert.True(a.PartDel(p.id).ok);
                R.Call(f, "SyncTick");
                Assert.Equal(new[] { "皮带" }, R.Column(R.Get<DataGridView>(f, "partGrid"), "part"));
                Assert.Equal("1", R.Get<Label>(f, "sTotal").Text);
                // A second delete of the same id finds nothing and is refused.
                Assert.False(a.PartDel(p.id).ok);
            }
        }

        [Fact]
        public void Log_FiltersAndPages() {
            using (var s = new Server()) {
                var a = s.Login();
                var p = s.AddPart("轴承", 100, 2);
                var q = s.AddPart("皮带", 10, 2);
                // 50 takes and one stock-in give 51 log entries, one more than a page.
                for (int i = 0; i < 50; i++) a.Take(p.id, 1, "A");
                a.StockIn(q.id, 5, "供应商 A&B");
                using (var f = R.Window(a)) {
                    var grid = R.Get<DataGridView>(f, "logGrid");
                    var info = R.Get<Label>(f, "lblLogInfo");
                    R.Call(f, "LoadLogs", true);
                    Assert.Equal(50, grid.Rows.Count);
                    // Newest first, so the stock-in, done last, tops page 1.
                    Assert.Equal("入库", R.Column(grid, "action")[0]);
                    Assert.Equal("第 1 / 2 页 · 共 51 条（每页50条）", info.Text);
                    R.Click(f, "下一页");
                    Assert.Equal(1, grid.Rows.Count);
                    Assert.Equal("第 2 / 2 页 · 共 51 条（每页50条）", info.Text);
                    // Already on the last page, so another click leaves logPage at 2.
                    R.Click(f, "下一页");
                    Assert.Equal(2, R.Get<int>(f, "logPage"));

                    // The keyword holds &, which must reach the server inside the value. If it
                    // travels in the query string, the server splits on & before unescaping, and a
                    // keyword cut to "A" would match all 51 remarks. Only the stock-in's remark
                    // contains A&B.
                    R.Get<TextBox>(f, "txtLogKw").Text = "A&B";
                    R.Click(f, "查询");
                    Assert.Equal(new[] { "皮带" }, R.Column(grid, "part"));
                    // A new query starts again from page 1.
                    Assert.Equal("第 1 / 1 页 · 共 1 条（每页50条）", info.Text);

                    R.Get<TextBox>(f, "txtLogKw").Text = "";
                    // Index 1 is expected to select 领用: the 50 takes remain and the stock-in is
                    // filtered out.
                    R.Get<ComboBox>(f, "cmbLogAct").SelectedIndex = 1;
                    R.Click(f, "查询");
                    Assert.Equal("第 1 / 1 页 · 共 50 条（每页50条）", info.Text);
                    Assert.True(R.Column(grid, "action").All(x => x == "领用"));
                }
            }
        }
    }
}
