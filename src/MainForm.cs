/*
 * Main window of a spare-parts stock client. It builds a top bar and tabs for a dashboard, a parts
 * list and a paged usage log, plus a user list for the "admin" role, and keeps them in step with a
 * server through the api object. A 5-second timer and most actions lead into SyncTick, which
 * fetches parts and stats and redraws only when a content signature changes, then refreshes
 * whichever log or user tab is showing. Take, stock-in, edit and delete actions open a modal
 * dialog, call the api, show the reply's message and resync. The parts, log and user signatures
 * live in fields; clearing one forces the next load to redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SpareClient
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Every server call goes through this object; its replies carry ok and msg, and the msg
        /// text is shown to the user in preference to the built-in wording.
        /// </summary>
        private readonly Api api;
        private readonly string myName;
        private readonly string myRole;
        private readonly string myAccount;
        /// <summary>
        /// True only when the role string is exactly "admin". It decides whether the admin tab
        /// exists and which toolbar buttons are visible, and DoStockIn, OpenPartForm and LoadUsers
        /// check it again themselves.
        /// </summary>
        private readonly bool isAdmin;

        private TabControl tabs;
        private TabPage pgDash, pgParts, pgLogs, pgAdmin;
        private Label lblSync, lblUser;

        // 总览
        private Label sTotal, sStock, sLow, sTodayCnt, sTodayQty;
        private DataGridView lowGrid;

        // 备件
        private TextBox txtSearch;
        private CheckBox chkLow;
        private ComboBox cmbCat;
        private DataGridView partGrid;
        private Label lblCount;

        // 记录
        private TextBox txtLogKw;
        private ComboBox cmbLogAct;
        private DataGridView logGrid;
        private Label lblLogInfo;
        /// <summary>
        /// Log paging is 1-based with a page size of 50 fixed in the code; logTotal is the row
        /// count from the last successful reply and drives the next-page check.
        /// </summary>
        private int logPage = 1;
        private int logTotal = 0;
        /// <summary>
        /// Fingerprint of the last drawn log page; LoadLogs skips the redraw while it matches,
        /// unless forced.
        /// </summary>
        private string logSig = "";

        // 用户
        private DataGridView userGrid;

        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Makes SyncTick ignore any call that arrives while a previous one has not finished; it is
        /// cleared in a finally block so a failed sync never leaves it set.
        /// </summary>
        private bool busy = false;
        /// <summary>
        /// Both signatures start empty, so the first non-empty reply always draws. An empty reply
        /// also yields an empty signature and is skipped, which is harmless because the grids start
        /// empty.
        /// </summary>
        private string partsSig = "";
        private string userSig = "";

        /// <summary>
        /// Set only by DoLogout just before Close, so code holding this form can tell a logout from
        /// an ordinary close.
        /// </summary>
        public bool LogoutRequested = false;

        /// <summary>
        /// Cached copy of the last parts list whose signature changed. FilterParts filters and
        /// draws from this cache alone and never calls the server.
        /// </summary>
        private List<Part> parts = new List<Part>();

        /// <summary>
        /// The display name goes into the title and the user label, and role decides isAdmin. Every
        /// grid and control is built here, but no data is loaded until the Shown event fires.
        /// </summary>
        public MainForm(Api api, string display, string role, string account)
        {
            this.api = api;
            this.myName = display;
            this.myRole = role;
            this.myAccount = account;
            this.isAdmin = role == "admin";

            Text = "四平卷烟厂制丝车间备件管理系统 - " + myName + (isAdmin ? "（管理员）" : "");
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The window is capped at 1250×780 and shrinks to fit smaller screens. For example, a
            // 1366×728 working area gives min(1250, 1326) = 1250 wide and min(780, 668) = 668
            // high.
            Size = new Size(Math.Min(1250, wa.Width - 40), Math.Min(780, wa.Height - 60));
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(Math.Min(980, wa.Width - 60), Math.Min(600, wa.Height - 80));
            BackColor = Color.FromArgb(244, 246, 249);
            Font = Ui.F;
            KeyPreview = true;

            // 顶栏
            var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Ui.Primary };
            var title = new Label
            {
                Text = "📦 四平卷烟厂制丝车间备件管理系统",
                ForeColor = Color.White,
                Font = Ui.Title,
                AutoSize = false,
                Location = new Point(18, 10),
                Size = new Size(320, 36),
                TextAlign = ContentAlignment.MiddleLeft
            };
            top.Controls.Add(title);

            var right = new Panel { Dock = DockStyle.Right, Width = 640, BackColor = Ui.Primary };
            lblSync = new Label
            {
                Text = "已同步",
                ForeColor = Color.FromArgb(178, 214, 190),
                AutoSize = false,
                Location = new Point(10, 18),
                Size = new Size(150, 22),
                TextAlign = ContentAlignment.MiddleLeft
            };
            right.Controls.Add(lblSync);
            lblUser = new Label
            {
                Text = myName + (isAdmin ? "（管理员）" : ""),
                ForeColor = Color.White,
                AutoSize = false,
                Location = new Point(166, 18),
                Size = new Size(220, 22),
                TextAlign = ContentAlignment.MiddleLeft
            };
            right.Controls.Add(lblUser);
            var btnPwd = Ui.Btn("修改密码", 396, 13, 90);
            btnPwd.Click += (s, e) => OpenPwd();
            right.Controls.Add(btnPwd);
            var btnRef = Ui.Btn("刷新", 492, 13, 60);
            // Manual refresh: a full sync, then an unforced log load that redraws only if the log
            // signature changed, then the user list for admins.
            btnRef.Click += (s, e) => { SyncTick(); LoadLogs(false); if (isAdmin) LoadUsers(); };
            right.Controls.Add(btnRef);
            var btnOut = Ui.Btn("退出登录", 558, 13, 76);
            btnOut.Click += (s, e) => DoLogout();
            right.Controls.Add(btnOut);
            top.Controls.Add(right);

            tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei UI", 10)
            };
            pgDash = new TabPage("总览");
            pgParts = new TabPage("备件库存");
            pgLogs = new TabPage("领用记录");
            pgDash.Padding = new Padding(12);
            pgParts.Padding = new Padding(12);
            pgLogs.Padding = new Padding(12);
            pgDash.BackColor = Color.White;
            pgParts.BackColor = Color.White;
            pgLogs.BackColor = Color.White;
            tabs.TabPages.Add(pgDash);
            tabs.TabPages.Add(pgParts);
            tabs.TabPages.Add(pgLogs);

            BuildDash();
            BuildParts();
            BuildLogs();
            // The admin tab is only created for admins; otherwise pgAdmin stays null, and every
            // SelectedTab == pgAdmin test is simply false.
            if (isAdmin)
            {
                pgAdmin = new TabPage("系统管理");
                pgAdmin.Padding = new Padding(12);
                pgAdmin.BackColor = Color.White;
                tabs.TabPages.Add(pgAdmin);
                BuildAdmin();
            }

            Controls.Add(tabs);
            Controls.Add(top);
            // Controls dock in reverse z-order, so the tab control is brought in front to dock last
            // and fill only the space the top bar leaves.
            tabs.BringToFront();

            // A Windows Forms timer, so ticks run on the UI thread and can never overlap a handler
            // that is running. It starts only after the first sync in Shown.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000;
            timer.Tick += (s, e) => SyncTick();
            Shown += (s, e) =>
            {
                SyncTick();
                LoadLogs(false);
                if (isAdmin) LoadUsers();
                timer.Start();
            };
            FormClosed += (s, e) => timer.Stop();

            // The tab just opened is refreshed at once. The parts tab is redrawn from the cache
            // before SyncTick fetches new data, and on the logs tab the second LoadLogs inside
            // SyncTick is normally skipped by the signature.
            tabs.SelectedIndexChanged += (s, e) =>
            {
                if (tabs.SelectedTab == pgLogs) LoadLogs(false);
                if (tabs.SelectedTab == pgParts) FilterParts();
                if (isAdmin && tabs.SelectedTab == pgAdmin) LoadUsers();
                SyncTick();
            };
        }

        // ------------------------------------------------------------------
        // 总览
        // ------------------------------------------------------------------
        private void BuildDash()
        {
            // Fills the dashboard. The fill grid is added before the top-docked label and cards
            // and the bottom note, so it is laid out last and takes only the space they leave.
            lowGrid = new DataGridView { Dock = DockStyle.Fill };
            lowGrid.Columns.Add(Ui.Col("part", "零件名称", 220));
            lowGrid.Columns.Add(Ui.Col("spec", "型号/图号", 190));
            lowGrid.Columns.Add(Ui.Col("component", "部件", 110));
            lowGrid.Columns.Add(Ui.Col("location", "部位", 110));
            lowGrid.Columns.Add(Ui.Col("stock", "当前库存", 90));
            lowGrid.Columns.Add(Ui.Col("warn", "预警线", 80));
            lowGrid.Columns.Add(Ui.Col("gap", "缺口", 80));
            Ui.StyleGrid(lowGrid);
            // All low-stock rows use the danger colour; ApplyStats overrides it to green only for
            // its "nothing low" placeholder row.
            lowGrid.DefaultCellStyle.ForeColor = Ui.Danger;
            pgDash.Controls.Add(lowGrid);

            var lLow = Ui.Lbl("⚠ 低于预警线的备件（库存 < 预警线）", 4, 0, 600, 26, Ui.Danger, true);
            lLow.Dock = DockStyle.Top;
            pgDash.Controls.Add(lLow);

            var cards = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 104,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 0, 0, 8)
            };
            // Each card hands its value label out through the out parameter into sTotal, sStock
            // and the other fields, which ApplyStats later writes.
            cards.Controls.Add(Card("备件种类", out sTotal, Ui.Primary));
            cards.Controls.Add(Card("库存总数", out sStock, Ui.Primary));
            cards.Controls.Add(Card("低库存预警", out sLow, Ui.Danger));
            cards.Controls.Add(Card("今日领用次数", out sTodayCnt, Color.FromArgb(90, 90, 100)));
            cards.Controls.Add(Card("今日领用数量", out sTodayQty, Color.FromArgb(90, 90, 100)));
            pgDash.Controls.Add(cards);

            var note = Ui.Lbl("提示：库存低于预警线时，列表行显示为红色；页面每 5 秒自动同步其他人的领用/入库。", 4, 0, 900, 22, Color.Gray);
            note.Dock = DockStyle.Bottom;
            pgDash.Controls.Add(note);
        }

        /// <summary>
        /// Builds one fixed-size stat card: a large value label, initially "0", in the given colour
        /// above a grey caption. The value label is returned through val so callers can update the
        /// number without searching the panel.
        /// </summary>
        private Panel Card(string cap, out Label val, Color color)
        {
            var p = new Panel { Size = new Size(180, 92), BackColor = Color.FromArgb(247, 249, 252), Margin = new Padding(0, 0, 12, 0) };
            var v = new Label
            {
                Text = "0",
                Font = Ui.Big,
                ForeColor = color,
                AutoSize = false,
                Location = new Point(14, 10),
                Size = new Size(150, 40),
                TextAlign = ContentAlignment.MiddleLeft
            };
            p.Controls.Add(v);
            var c = new Label { Text = cap, ForeColor = Color.Gray, AutoSize = false, Location = new Point(16, 56), Size = new Size(150, 22) };
            p.Controls.Add(c);
            val = v;
            return p;
        }

        // ------------------------------------------------------------------
        // 备件库存
        // ------------------------------------------------------------------
        private void BuildParts()
        {
            // Column order here must match the argument order of Rows.Add in FilterParts; indexes
            // 5 and 6 are stock and warning line, hence the right alignment below.
            partGrid = new DataGridView { Dock = DockStyle.Fill };
            partGrid.Columns.Add(Ui.Col("part", "零件名称", 180));
            partGrid.Columns.Add(Ui.Col("spec", "型号/图号", 170));
            partGrid.Columns.Add(Ui.Col("component", "部件", 90));
            partGrid.Columns.Add(Ui.Col("location", "部位", 90));
            partGrid.Columns.Add(Ui.Col("cat", "分类", 95));
            partGrid.Columns.Add(Ui.Col("stock", "库存", 60));
            partGrid.Columns.Add(Ui.Col("warn", "预警线", 60));
            partGrid.Columns.Add(Ui.Col("status", "状态", 80));
            partGrid.Columns.Add(Ui.Col("note", "备注", 160));
            partGrid.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            partGrid.Columns[6].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Ui.StyleGrid(partGrid);
            // RowIndex is -1 for the header row, so double-clicking a header does not start a
            // take.
            partGrid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                DoTake(SelectedPart());
            };
            pgParts.Controls.Add(partGrid);

            var toolbar = new Panel { Dock = DockStyle.Top, Height = 46 };
            txtSearch = Ui.Txt(0, 8, 180);
            txtSearch.TextChanged += (s, e) => FilterParts();
            toolbar.Controls.Add(txtSearch);
            chkLow = new CheckBox { Text = "只看低库存", Location = new Point(190, 10), Size = new Size(100, 24) };
            chkLow.CheckedChanged += (s, e) => FilterParts();
            toolbar.Controls.Add(chkLow);
            // The category list starts empty; FilterParts fills it from the loaded parts, and
            // index 0 always means all categories.
            cmbCat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(300, 9), Width = 130, Font = Ui.F };
            cmbCat.SelectedIndexChanged += (s, e) => FilterParts();
            toolbar.Controls.Add(cmbCat);

            var btnTake = Ui.Btn("领用", 444, 8, 64, true);
            btnTake.Click += (s, e) => DoTake(SelectedPart());
            toolbar.Controls.Add(btnTake);
            var btnIn = Ui.Btn("入库", 514, 8, 64);
            btnIn.Click += (s, e) => DoStockIn(SelectedPart());
            toolbar.Controls.Add(btnIn);
            var btnEdit = Ui.Btn("编辑", 584, 8, 64);
            btnEdit.Click += (s, e) => OpenPartForm(SelectedPart());
            toolbar.Controls.Add(btnEdit);
            var btnNew = Ui.Btn("新增", 654, 8, 64);
            btnNew.Click += (s, e) => OpenPartForm(null);
            toolbar.Controls.Add(btnNew);
            var btnDel = Ui.Btn("删除", 724, 8, 64);
            btnDel.Click += (s, e) => DoDelPart(SelectedPart());
            toolbar.Controls.Add(btnDel);
            // Non-admins see only the take button; the stock-in and edit handlers also refuse
            // non-admins on their own.
            if (!isAdmin)
            {
                btnIn.Visible = false;
                btnEdit.Visible = false;
                btnNew.Visible = false;
                btnDel.Visible = false;
            }

            lblCount = Ui.Lbl("", 810, 8, 420, 26, Color.Gray);
            toolbar.Controls.Add(lblCount);
            pgParts.Controls.Add(toolbar);
            // Brought to front after the toolbar is added, so the grid docks last and fills what
            // the toolbar leaves.
            partGrid.BringToFront();
        }

        // ------------------------------------------------------------------
        // 领用记录
        // ------------------------------------------------------------------
        private void BuildLogs()
        {
            // Column 1 holds the action text, which the CellFormatting handler below reads;
            // indexes 4 and 5 are quantity and stock after the operation.
            logGrid = new DataGridView { Dock = DockStyle.Fill };
            logGrid.Columns.Add(Ui.Col("time", "时间", 140));
            logGrid.Columns.Add(Ui.Col("action", "操作", 60));
            logGrid.Columns.Add(Ui.Col("part", "零件名称", 170));
            logGrid.Columns.Add(Ui.Col("spec", "型号/图号", 160));
            logGrid.Columns.Add(Ui.Col("qty", "数量", 55));
            logGrid.Columns.Add(Ui.Col("after", "操作后库存", 85));
            logGrid.Columns.Add(Ui.Col("name", "操作人", 90));
            logGrid.Columns.Add(Ui.Col("remark", "备注", 200));
            logGrid.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            logGrid.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Ui.StyleGrid(logGrid);
            // Runs per cell, so every cell of a row whose action is the take label gets the danger
            // colour; stock-in rows keep the default colour.
            logGrid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                var act = Convert.ToString(logGrid.Rows[e.RowIndex].Cells[1].Value);
                if (act == "领用") e.CellStyle.ForeColor = Ui.Danger;
            };
            pgLogs.Controls.Add(logGrid);

            var toolbar = new Panel { Dock = DockStyle.Top, Height = 46 };
            txtLogKw = Ui.Txt(0, 8, 180);
            toolbar.Controls.Add(txtLogKw);
            cmbLogAct = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(190, 9), Width = 100, Font = Ui.F };
            // The item order matters: LoadLogs maps index 1 and 2 to these action strings and
            // anything else to no filter.
            cmbLogAct.Items.AddRange(new object[] { "全部操作", "领用", "入库" });
            cmbLogAct.SelectedIndex = 0;
            toolbar.Controls.Add(cmbLogAct);
            var btnQ = Ui.Btn("查询", 300, 8, 64, true);
            // A new query goes back to page 1 and forces a redraw even if the signature is
            // unchanged.
            btnQ.Click += (s, e) => { logPage = 1; LoadLogs(true); };
            toolbar.Controls.Add(btnQ);
            var btnP = Ui.Btn("上一页", 374, 8, 70);
            btnP.Click += (s, e) => { if (logPage > 1) { logPage--; LoadLogs(true); } };
            toolbar.Controls.Add(btnP);
            var btnN = Ui.Btn("下一页", 450, 8, 70);
            // Advances only while earlier pages have not covered the total. With 120 rows: page 1
            // (50 < 120) and page 2 (100 < 120) advance, page 3 (150) stops.
            btnN.Click += (s, e) => { if (logPage * 50 < logTotal) { logPage++; LoadLogs(true); } };
            toolbar.Controls.Add(btnN);
            lblLogInfo = Ui.Lbl("", 536, 8, 600, 26, Color.Gray);
            toolbar.Controls.Add(lblLogInfo);
            pgLogs.Controls.Add(toolbar);
            logGrid.BringToFront();
        }

        // ------------------------------------------------------------------
        // 系统管理
        // ------------------------------------------------------------------
        private void BuildAdmin()
        {
            // Admin-only user list. Raw role and active values are stored in the cells and turned
            // into display text by the formatting handler below.
            userGrid = new DataGridView { Dock = DockStyle.Fill };
            userGrid.Columns.Add(Ui.Col("u", "账号", 140));
            userGrid.Columns.Add(Ui.Col("name", "姓名", 160));
            userGrid.Columns.Add(Ui.Col("role", "角色", 110));
            userGrid.Columns.Add(Ui.Col("active", "状态", 100));
            Ui.StyleGrid(userGrid);
            userGrid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex == 2)
                {
                    // Any role other than exactly "admin" is shown as a regular user.
                    if (Convert.ToString(e.Value) == "admin") { e.Value = "管理员"; e.FormattingApplied = true; }
                    else { e.Value = "普通用户"; e.FormattingApplied = true; }
                }
                if (e.ColumnIndex == 3)
                {
                    // Convert.ToBoolean gives false for a null value, so a missing active flag
                    // shows as disabled in the danger colour.
                    bool on = Convert.ToBoolean(e.Value);
                    e.Value = on ? "正常" : "已停用";
                    e.CellStyle.ForeColor = on ? Ui.Good : Ui.Danger;
                    e.FormattingApplied = true;
                }
            };
            pgAdmin.Controls.Add(userGrid);

            var toolbar = new Panel { Dock = DockStyle.Top, Height = 46 };
            var btnNew = Ui.Btn("新建账号", 0, 8, 90, true);
            btnNew.Click += (s, e) => OpenUserForm(null);
            toolbar.Controls.Add(btnNew);
            var btnEdit = Ui.Btn("编辑账号", 98, 8, 90);
            btnEdit.Click += (s, e) => OpenUserForm(SelectedUser());
            toolbar.Controls.Add(btnEdit);
            var btnDel = Ui.Btn("删除账号", 196, 8, 90);
            btnDel.Click += (s, e) => DoDelUser();
            toolbar.Controls.Add(btnDel);
            var lblTip = Ui.Lbl("账号只能由管理员创建；忘记密码可由管理员在“编辑账号”里重置。", 300, 8, 700, 26, Color.Gray);
            toolbar.Controls.Add(lblTip);
            pgAdmin.Controls.Add(toolbar);
            userGrid.BringToFront();
        }

        // ------------------------------------------------------------------
        // 同步
        // ------------------------------------------------------------------
        private void SyncTick()
        {
            // A minimized window skips syncing entirely, so timer ticks cause no server traffic
            // until the window is restored.
            if (busy) return;
            if (WindowState == FormWindowState.Minimized) return;
            busy = true;
            try
            {
                // Parts are replaced and redrawn only when their signature differs. Stats are
                // applied on every successful tick regardless.
                var pr = api.Parts();
                if (pr.ok && pr.parts != null)
                {
                    // The signature covers every shown field, so an edit to any of them redraws.
                    string sig = Sig(pr.parts);
                    if (sig != partsSig)
                    {
                        partsSig = sig;
                        parts = pr.parts;
                        FilterParts();
                    }
                }
                var st = api.Stats();
                if (st.ok) ApplyStats(st);
                // Only the visible log or user tab is refreshed, keeping each 5-second tick to the
                // data the user can see.
                if (tabs.SelectedTab == pgLogs) LoadLogs(false);
                if (tabs.SelectedTab == pgAdmin) AutoUsers();
                lblSync.Text = "已同步 " + DateTime.Now.ToString("HH:mm:ss");
                lblSync.ForeColor = Color.FromArgb(178, 214, 190);
            }
            catch (Exception)
            {
                // Any exception in the steps above lands here; updates made before the failure
                // stay on screen, and only the status label shows the error.
                lblSync.Text = "同步失败（检查服务）";
                lblSync.ForeColor = Color.FromArgb(255, 190, 190);
            }
            finally
            {
                busy = false;
            }
        }

        private string Sig(List<Part> list)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                sb.Append(p.id).Append(':').Append(p.stock).Append(':').Append(p.warn).Append(':').Append(p.part).Append(':').Append(p.spec).Append(':').Append(p.component).Append(':').Append(p.location).Append(':').Append(p.cat).Append(':').Append(p.note).Append('|');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the five card numbers and rebuilds the low-stock grid. The shortfall column is
        /// warn − stock, so a warning line of 10 with 4 in stock shows 6.
        /// </summary>
        private void ApplyStats(StatsResp st)
        {
            sTotal.Text = st.total.ToString();
            sStock.Text = st.stockSum.ToString();
            sLow.Text = st.low.ToString();
            sTodayCnt.Text = st.todayCnt.ToString();
            sTodayQty.Text = st.todayQty.ToString();
            sLow.ForeColor = st.low > 0 ? Ui.Danger : Ui.Primary;

            lowGrid.Rows.Clear();
            if (st.lowList != null)
            {
                foreach (var r in st.lowList)
                {
                    int i = lowGrid.Rows.Add(r.part, r.spec, r.component, r.location, r.stock, r.warn, r.warn - r.stock);
                    lowGrid.Rows[i].Tag = r;
                }
            }
            // The green placeholder appears only for an empty list; a null lowList leaves the grid
            // empty.
            if (st.lowList != null && st.lowList.Count == 0)
            {
                var i = lowGrid.Rows.Add("（暂无低库存备件）", "", "", "", "", "", "");
                lowGrid.Rows[i].DefaultCellStyle.ForeColor = Ui.Good;
            }
        }

        /// <summary>
        /// Redraws the parts grid from the cached list using the category, low-only and keyword
        /// filters, rebuilding the category combo first when the category set has changed. Scroll
        /// position and selection survive the redraw.
        /// </summary>
        private void FilterParts()
        {
            string kw = (txtSearch.Text ?? "").Trim().ToLower();
            string cat = cmbCat.SelectedIndex > 0 ? Convert.ToString(cmbCat.SelectedItem) : "";
            bool onlyLow = chkLow.Checked;

            var list = parts.Where(p =>
            {
                // Category is an exact match. Low-only uses stock < warn, the same test that sets
                // the row's status text and red styling.
                if (cat != "" && (p.cat ?? "") != cat) return false;
                if (onlyLow && p.stock >= p.warn) return false;
                // The keyword is trimmed and lower-cased and matched as a substring against six
                // text fields, with null fields treated as empty.
                if (kw == "") return true;
                return (p.part ?? "").ToLower().Contains(kw)
                    || (p.spec ?? "").ToLower().Contains(kw)
                    || (p.component ?? "").ToLower().Contains(kw)
                    || (p.location ?? "").ToLower().Contains(kw)
                    || (p.note ?? "").ToLower().Contains(kw)
                    || (p.cat ?? "").ToLower().Contains(kw);
            }).ToList();

            // Categories come from the whole cache, not the filtered list, so picking one category
            // never removes the others from the combo.
            var cats = parts.Select(p => p.cat ?? "")
                .Where(c => c != "")
                .Distinct()
                .OrderBy(c => c)
                .ToList();
            var cur = cmbCat.SelectedIndex > 0 ? Convert.ToString(cmbCat.SelectedItem) : "";
            cats.Insert(0, "全部分类");
            // The item-by-item comparison leaves the combo alone when the categories are
            // unchanged. Rebuilding it resets the selection and fires SelectedIndexChanged, which
            // calls back into this method.
            bool same = cmbCat.Items.Count == cats.Count;
            if (same)
            {
                for (int i = 0; i < cats.Count; i++)
                    if (Convert.ToString(cmbCat.Items[i]) != cats[i]) { same = false; break; }
            }
            if (!same)
            {
                cmbCat.Items.Clear();
                cmbCat.Items.AddRange(cats.ToArray());
                // The previously chosen category is restored by name; if it vanished from the data
                // the filter falls back to "all", which the pass fired by this selection has drawn.
                int idx = cur == "" ? 0 : cats.IndexOf(cur);
                cmbCat.SelectedIndex = idx < 0 ? 0 : idx;
                if (idx < 0) return;
            }

            // 保存滚动位置与当前选中
            int scroll = 0;
            if (partGrid.Rows.Count > 0 && partGrid.FirstDisplayedScrollingRowIndex >= 0)
                scroll = partGrid.FirstDisplayedScrollingRowIndex;
            Part sel = SelectedPart();
            int selId = sel == null ? -1 : sel.id;

            partGrid.Rows.Clear();
            int sumStock = 0;
            foreach (var p in list)
            {
                int i = partGrid.Rows.Add(p.part, p.spec, p.component, p.location, p.cat, p.stock, p.warn, p.stock < p.warn ? "低于预警" : "正常", p.note);
                partGrid.Rows[i].Tag = p;
                sumStock += p.stock;
                if (p.stock < p.warn)
                {
                    partGrid.Rows[i].DefaultCellStyle.ForeColor = Ui.Danger;
                    partGrid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 241, 241);
                }
                if (p.id == selId)
                {
                    partGrid.ClearSelection();
                    partGrid.Rows[i].Selected = true;
                }
            }
            // The count and stock total describe the filtered rows, not the whole cache.
            lblCount.Text = "共 " + list.Count + " 种 · 库存合计 " + sumStock;
            try
            {
                // The old scroll row is reapplied only if it is still in range; any exception from
                // the setter is ignored so a failed restore never interrupts the redraw.
                if (scroll > 0 && scroll < partGrid.Rows.Count && partGrid.Rows.Count > 0)
                    partGrid.FirstDisplayedScrollingRowIndex = scroll;
            }
            catch { }
        }

        /// <summary>
        /// Returns the Part stored in the first selected row's Tag, or null when nothing is
        /// selected.
        /// </summary>
        private Part SelectedPart()
        {
            if (partGrid.SelectedRows.Count == 0) return null;
            return partGrid.SelectedRows[0].Tag as Part;
        }

        /// <summary>
        /// Uses the cached stock for its checks and the dialog text; the server's reply decides the
        /// outcome. Whether the take succeeds or not, parts, stats and logs are refreshed
        /// afterwards.
        /// </summary>
        private void DoTake(Part p)
        {
            if (p == null) { Ui.Warn("请先在列表中选择一个备件"); return; }
            // The test is stock < 1, so a negative cached stock is refused as well.
            if (p.stock < 1) { Ui.Warn("“" + p.part + "”当前库存为 0，无法领用，请先入库。"); return; }
            // The third argument is the cached stock here, where DoStockIn passes 99999.
            using (var f = new QtyForm("领用备件", p.part + "　" + p.spec + "\n当前库存 " + p.stock + "，预警线 " + p.warn, p.stock))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = api.Take(p.id, f.Qty, f.Remark);
                    if (r.ok) Ui.Info(r.msg ?? "领用成功"); else Ui.Warn(r.msg ?? "领用失败");
                    SyncTick();
                    LoadLogs(false);
                }
                catch (Exception ex) { Ui.Warn(ex.Message); }
            }
        }

        /// <summary>
        /// Admin-only; the same dialog flow as DoTake without the stock checks. Logs are reloaded
        /// afterwards so the new entry appears.
        /// </summary>
        private void DoStockIn(Part p)
        {
            if (!isAdmin) { Ui.Warn("只有管理员可以入库"); return; }
            if (p == null) { Ui.Warn("请先在列表中选择一个备件"); return; }
            using (var f = new QtyForm("备件入库", p.part + "　" + p.spec + "\n当前库存 " + p.stock, 99999))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = api.StockIn(p.id, f.Qty, f.Remark);
                    if (r.ok) Ui.Info(r.msg ?? "入库成功"); else Ui.Warn(r.msg ?? "入库失败");
                    SyncTick();
                    LoadLogs(false);
                }
                catch (Exception ex) { Ui.Warn(ex.Message); }
            }
        }

        /// <summary>
        /// A null part opens the form for a new part. Only SyncTick runs afterwards, because
        /// editing writes no log entry that the log tab would show.
        /// </summary>
        private void OpenPartForm(Part p)
        {
            if (!isAdmin) { Ui.Warn("只有管理员可以修改备件信息"); return; }
            using (var f = new PartForm(p))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = api.PartSave(f.Data);
                    if (r.ok) Ui.Info(r.msg ?? "已保存"); else Ui.Warn(r.msg ?? "保存失败");
                    SyncTick();
                }
                catch (Exception ex) { Ui.Warn(ex.Message); }
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes by id; the grid updates through the following
        /// SyncTick.
        /// </summary>
        private void DoDelPart(Part p)
        {
            if (p == null) { Ui.Warn("请先在列表中选择一个备件"); return; }
            if (MessageBox.Show(this, "确定删除备件 " + p.part + "（" + p.spec + "）？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                var r = api.PartDel(p.id);
                if (r.ok) Ui.Info(r.msg ?? "已删除"); else Ui.Warn(r.msg ?? "删除失败");
                SyncTick();
            }
            catch (Exception ex) { Ui.Warn(ex.Message); }
        }

        /// <summary>
        /// The page fingerprint combines the total, page, keyword, action and the first row's time
        /// and quantity. For example, a new entry on page 1 changes both the total and the first
        /// row, so the page redraws. The last api argument is always empty.
        /// </summary>
        private void LoadLogs(bool force)
        {
            string kw = (txtLogKw.Text ?? "").Trim();
            string act = cmbLogAct.SelectedIndex == 1 ? "领用" : cmbLogAct.SelectedIndex == 2 ? "入库" : "";
            try
            {
                var r = api.Logs(logPage, kw, act, "");
                if (!r.ok) return;
                // Stored before the signature check so the next-page button uses the fresh total
                // even when the grid is not redrawn.
                logTotal = r.total;
                string sig = r.total + "|" + logPage + "|" + kw + "|" + act + "|" + (r.rows != null && r.rows.Count > 0 ? r.rows[0].time + r.rows[0].qty : "");
                if (!force && sig == logSig) return;
                logSig = sig;
                logGrid.Rows.Clear();
                if (r.rows != null)
                {
                    foreach (var e in r.rows)
                    {
                        int i = logGrid.Rows.Add(e.time, e.action, e.part, e.spec, e.qty, e.after, e.name, e.remark);
                        logGrid.Rows[i].Tag = e;
                    }
                }
                // Rounds up to whole pages: 120 rows gives (120 + 49) / 50 = 3, and a total of 0
                // still shows page 1 of 1.
                int totalPage = logTotal <= 0 ? 1 : (logTotal + 49) / 50;
                lblLogInfo.Text = "第 " + logPage + " / " + totalPage + " 页 · 共 " + logTotal + " 条（每页50条）";
            }
            catch (Exception)
            {
                lblLogInfo.Text = "记录加载失败";
            }
        }

        /// <summary>
        /// Redraws the user grid only when the joined account, name, role and active values change.
        /// Failures are swallowed silently and leave the grid as it was.
        /// </summary>
        private void LoadUsers()
        {
            if (!isAdmin) return;
            try
            {
                var r = api.Users();
                if (!r.ok) return;
                string sig = r.users == null ? "" : string.Join("|", r.users.Select(u => u.u + u.name + u.role + u.active));
                if (sig == userSig) return;
                userSig = sig;
                userGrid.Rows.Clear();
                if (r.users != null)
                    foreach (var u in r.users)
                    {
                        int i = userGrid.Rows.Add(u.u, u.name, u.role, u.active);
                        userGrid.Rows[i].Tag = u;
                    }
            }
            catch { }
        }

        /// <summary>
        /// Used by SyncTick; the extra catch keeps any user-list failure from reaching SyncTick's
        /// handler and marking the whole sync as failed.
        /// </summary>
        private void AutoUsers()
        {
            try { LoadUsers(); } catch { }
        }

        /// <summary>
        /// Returns the UserRow stored in the first selected row's Tag, or null when nothing is
        /// selected.
        /// </summary>
        private UserRow SelectedUser()
        {
            if (userGrid.SelectedRows.Count == 0) return null;
            return userGrid.SelectedRows[0].Tag as UserRow;
        }

        /// <summary>
        /// A null user opens the form for a new account. Clearing userSig forces the reload to
        /// redraw even if the list looks unchanged.
        /// </summary>
        private void OpenUserForm(UserRow u)
        {
            using (var f = new UserForm(u))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = api.UserSave(f.Data);
                    if (r.ok) Ui.Info(r.msg ?? "已保存"); else Ui.Warn(r.msg ?? "保存失败");
                    userSig = "";
                    LoadUsers();
                }
                catch (Exception ex) { Ui.Warn(ex.Message); }
            }
        }

        /// <summary>
        /// Deletes by account name after confirmation, then forces a redraw of the user list the
        /// same way OpenUserForm does.
        /// </summary>
        private void DoDelUser()
        {
            var u = SelectedUser();
            if (u == null) { Ui.Warn("请先选择一个账号"); return; }
            if (MessageBox.Show(this, "确定删除账号 " + u.u + "（" + u.name + "）？\n删除后该账号将无法登录。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                var r = api.UserDel(u.u);
                if (r.ok) Ui.Info(r.msg ?? "已删除"); else Ui.Warn(r.msg ?? "删除失败");
                userSig = "";
                LoadUsers();
            }
            catch (Exception ex) { Ui.Warn(ex.Message); }
        }

        /// <summary>
        /// Sends the old and new password from the dialog; nothing on screen is refreshed
        /// afterwards.
        /// </summary>
        private void OpenPwd()
        {
            using (var f = new PwdForm())
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = api.Pwd(f.OldPwd, f.NewPwd);
                    if (r.ok) Ui.Info(r.msg ?? "密码已修改"); else Ui.Warn(r.msg ?? "修改失败");
                }
                catch (Exception ex) { Ui.Warn(ex.Message); }
            }
        }

        /// <summary>
        /// Errors from the server logout are ignored so the user can always leave; LogoutRequested
        /// is set before Close so it is already true when closing handlers run.
        /// </summary>
        private void DoLogout()
        {
            if (MessageBox.Show(this, "确定退出登录？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { api.Logout(); } catch { }
            LogoutRequested = true;
            Close();
        }
    }
}
