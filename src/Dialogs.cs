/*
 * Four modal WinForms dialogs collect input and hand it back through public fields once the dialog
 * closes with DialogResult.OK: a quantity-and-remark prompt, a spare-part editor, an account
 * editor and a password-change form. Each builds its controls in the constructor with the shared
 * Ui helpers for font, labels, text boxes and buttons. The quantity prompt copies its values in
 * the OK button's click handler. The other three validate inside a private Save method, which sets
 * DialogResult itself only when every check passes, so a failed check keeps the dialog open with
 * focus on the bad field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SpareClient
{
    // 简易数量/备注对话框
    internal class QtyForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.NumericUpDown num;
        private System.Windows.Forms.TextBox txt;
        /// <summary>
        /// The caller reads Qty and Remark after the dialog returns OK; a cancelled dialog leaves
        /// them at 1 and "" because only the OK click writes them.
        /// </summary>
        public int Qty = 1;
        public string Remark = "";

        public QtyForm(string title, string info, int max)
        {
            Text = title;
            this.Size = new Size(400, 280);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            this.Font = Ui.F; this.BackColor = Color.White;

            var lb = new System.Windows.Forms.Label { Text = info, Location = new Point(20, 16), Size = new Size(350, 46), ForeColor = Color.FromArgb(60, 70, 85) };
            this.Controls.Add(lb);

            this.Controls.Add(Ui.Lbl("数量", 20, 74, 50, 24, Color.FromArgb(60, 70, 85)));
            num = new System.Windows.Forms.NumericUpDown();
            num.Location = new Point(76, 72); num.Width = 100;
            // A max below 1 is raised to 1 so Minimum never exceeds Maximum and the initial Value
            // of 1 always fits; for example max = 0 gives the fixed range 1..1.
            num.Minimum = 1; num.Maximum = max < 1 ? 1 : max; num.Value = 1;
            num.Font = Ui.F; this.Controls.Add(num);

            this.Controls.Add(Ui.Lbl("备注", 20, 114, 50, 24, Color.FromArgb(60, 70, 85)));
            txt = Ui.Txt(76, 112, 290, ""); this.Controls.Add(txt);

            var ok = Ui.Btn("确定", 196, 180, 80, true); ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            // This handler copies the spinner and trimmed remark into the public fields, and the
            // button's DialogResult then closes the form.
            ok.Click += (s, e) => { Qty = (int)num.Value; Remark = txt.Text.Trim(); };
            this.Controls.Add(ok);
            var ca = Ui.Btn("取消", 286, 180, 80, false); ca.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Controls.Add(ca);
            // Enter triggers OK and Esc triggers Cancel.
            this.AcceptButton = ok; this.CancelButton = ca;
        }
    }

    // 备件编辑窗
    internal class PartForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox tPart, tSpec, tComp, tLoc, tCat, tModel, tSub, tUnit, tPer, tCycle, tWarn, tStock, tNote;
        /// <summary>
        /// Null means a new part is being created; Save reads its id from here.
        /// </summary>
        private Part orig;
        /// <summary>
        /// Filled by Save with string values for text fields and int values for warn and stock; the
        /// keys match the Part field names.
        /// </summary>
        public Dictionary<string, object> Data = new Dictionary<string, object>();

        public PartForm(Part p)
        {
            orig = p;
            Text = p == null ? "新增备件" : "编辑备件";
            this.Size = new Size(560, 590);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            this.Font = Ui.F; this.BackColor = Color.White;

            var tbl = new System.Windows.Forms.TableLayoutPanel();
            tbl.Dock = System.Windows.Forms.DockStyle.Fill; tbl.ColumnCount = 2; tbl.Padding = new System.Windows.Forms.Padding(16, 12, 16, 0);
            tbl.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 90));
            tbl.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            this.Controls.Add(tbl);
            tPart = AddRow(tbl, "零件名称*", p == null ? "" : p.part);
            tSpec = AddRow(tbl, "型号/图号", p == null ? "" : p.spec);
            tComp = AddRow(tbl, "部件", p == null ? "" : p.component);
            tLoc = AddRow(tbl, "部位", p == null ? "" : p.location);
            tCat = AddRow(tbl, "分类", p == null ? "" : p.cat);
            tModel = AddRow(tbl, "机型", p == null ? "" : p.model);
            tSub = AddRow(tbl, "单机/子系统", p == null ? "" : p.subsystem);
            // A new part starts with unit "个", warning line "2" and stock "0"; the other fields
            // start empty.
            tUnit = AddRow(tbl, "单位", p == null ? "个" : p.unit);
            tPer = AddRow(tbl, "每台用量", p == null ? "" : p.perMachine);
            tCycle = AddRow(tbl, "换件周期(月)", p == null ? "" : p.cycle);
            tWarn = AddRow(tbl, "预警线", p == null ? "2" : p.warn.ToString());
            tStock = AddRow(tbl, "当前库存", p == null ? "0" : p.stock.ToString());
            tNote = AddRow(tbl, "备注", p == null ? "" : p.note);

            var btnPanel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 56 };
            var ok = Ui.Btn("保存", 300, 12, 90, true);
            // The Save button carries no DialogResult, so a click alone does not close the form
            // and Save decides whether to close.
            ok.Click += (s, e) => Save();
            btnPanel.Controls.Add(ok);
            var ca = Ui.Btn("取消", 400, 12, 90, false); ca.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnPanel.Controls.Add(ca);
            this.Controls.Add(btnPanel);
            this.CancelButton = ca;
        }

        /// <summary>
        /// Appends one 34-pixel row to the two-column table: the label goes in the fixed 90-pixel
        /// column and the returned text box goes in the stretching column. The new row index is the
        /// current RowCount, so rows appear in call order.
        /// </summary>
        private System.Windows.Forms.TextBox AddRow(System.Windows.Forms.TableLayoutPanel t, string label, string value)
        {
            int r = t.RowCount;
            t.RowCount = r + 1; t.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34));
            var l = new System.Windows.Forms.Label { Text = label, Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(60, 70, 85) };
            t.Controls.Add(l, 0, r);
            var tx = new System.Windows.Forms.TextBox { Text = value, Dock = System.Windows.Forms.DockStyle.Fill, Font = Ui.F, Margin = new System.Windows.Forms.Padding(3, 6, 3, 4) };
            t.Controls.Add(tx, 1, r);
            return tx;
        }

        private void Save()
        {
            // The part name is the only required text field; every other text field may be left
            // empty.
            if ((tPart.Text ?? "").Trim() == "") { Ui.Warn("零件名称不能为空"); tPart.Focus(); return; }
            int stock = 0, warn = 2;
            int v;
            // TryParse fails on blank or non-numeric text, so an empty stock box is rejected
            // rather than read as 0; "-1" fails the range check and "5" is accepted. The same
            // variable v is reused for the warning line below.
            if (!int.TryParse(tStock.Text.Trim(), out v) || v < 0) { Ui.Warn("当前库存必须是不小于0的整数"); tStock.Focus(); return; }
            stock = v;
            if (!int.TryParse(tWarn.Text.Trim(), out v) || v < 0) { Ui.Warn("预警线必须是不小于0的整数"); tWarn.Focus(); return; }
            warn = v;
            // Cleared on each successful save so that no values from an earlier attempt remain.
            Data.Clear();
            // Id 0 marks a new part; an edit keeps the original id.
            Data["id"] = orig == null ? 0 : orig.id;
            Data["part"] = tPart.Text.Trim(); Data["spec"] = tSpec.Text.Trim(); Data["component"] = tComp.Text.Trim();
            Data["location"] = tLoc.Text.Trim(); Data["cat"] = tCat.Text.Trim(); Data["model"] = tModel.Text.Trim();
            Data["subsystem"] = tSub.Text.Trim(); Data["unit"] = tUnit.Text.Trim(); Data["perMachine"] = tPer.Text.Trim();
            // Warn and stock are stored as int, and the remaining fields as trimmed strings.
            Data["cycle"] = tCycle.Text.Trim(); Data["warn"] = warn; Data["stock"] = stock; Data["note"] = tNote.Text.Trim();
            this.DialogResult = System.Windows.Forms.DialogResult.OK; this.Close();
        }
    }

    // 账号编辑窗(admin)
    internal class UserForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Null means a new account is being created; this controls the password rule and the
        /// username lock.
        /// </summary>
        private UserRow orig;
        private System.Windows.Forms.TextBox tU, tName, tPwd;
        private System.Windows.Forms.ComboBox cmbRole;
        private System.Windows.Forms.CheckBox chkActive;
        public Dictionary<string, object> Data = new Dictionary<string, object>();

        public UserForm(UserRow u)
        {
            orig = u;
            Text = u == null ? "新建账号" : "编辑账号";
            this.Size = new Size(420, 340);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            this.Font = Ui.F; this.BackColor = Color.White;

            int y = 22;
            this.Controls.Add(Ui.Lbl("账号", 24, y + 2, 70, 24, Color.FromArgb(60, 70, 85)));
            tU = Ui.Txt(100, y, 270, u == null ? "" : u.u);
            // On edit the username cannot change, since Save takes the account key from this box.
            if (u != null) tU.ReadOnly = true;
            this.Controls.Add(tU); y += 40;
            this.Controls.Add(Ui.Lbl("姓名", 24, y + 2, 70, 24, Color.FromArgb(60, 70, 85)));
            tName = Ui.Txt(100, y, 270, u == null ? "" : u.name); this.Controls.Add(tName); y += 40;
            this.Controls.Add(Ui.Lbl("密码", 24, y + 2, 70, 24, Color.FromArgb(60, 70, 85)));
            tPwd = Ui.Txt(100, y, 270, "");
            tPwd.UseSystemPasswordChar = true;
            this.Controls.Add(tPwd); y += 26;
            // The hint text depends on the mode: a new account needs an initial password, while on
            // edit an empty box leaves the password unchanged.
            var note = Ui.Lbl(u == null ? "初始密码至少4位" : "不改密码请留空；填写则重置为新密码", 100, y, 290, 20, Color.Gray);
            this.Controls.Add(note); y += 28;
            this.Controls.Add(Ui.Lbl("角色", 24, y + 2, 70, 24, Color.FromArgb(60, 70, 85)));
            cmbRole = new System.Windows.Forms.ComboBox();
            cmbRole.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cmbRole.Location = new Point(100, y); cmbRole.Width = 140; cmbRole.Font = Ui.F;
            cmbRole.Items.AddRange(new object[] { "普通用户", "管理员" });
            // The role string "admin" selects index 1; any other role, or a new account, falls
            // back to index 0.
            cmbRole.SelectedIndex = (u != null && u.role == "admin") ? 1 : 0;
            this.Controls.Add(cmbRole); y += 36;

            chkActive = new System.Windows.Forms.CheckBox();
            chkActive.Text = "账号启用"; chkActive.Location = new Point(100, y + 2); chkActive.Size = new Size(120, 24);
            // New accounts start enabled; existing accounts show their stored active flag.
            chkActive.Checked = u == null || u.active;
            this.Controls.Add(chkActive);

            var ok = Ui.Btn("保存", 200, y + 54, 80, true);
            ok.Click += (s, e) => Save();
            this.Controls.Add(ok);
            var ca = Ui.Btn("取消", 290, y + 54, 80, false); ca.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Controls.Add(ca);
            this.AcceptButton = ok; this.CancelButton = ca;
        }

        private void Save()
        {
            // The username is trimmed and lower-cased, so "  Bob " is returned as "bob".
            string u = (tU.Text ?? "").Trim().ToLower();
            // The password is taken as typed with no trimming, so spaces count toward its length.
            string pass = tPwd.Text;
            if (u == "") { Ui.Warn("账号不能为空"); tU.Focus(); return; }
            // For a new account an empty or short password fails here with the initial-password
            // message. On edit, only a non-empty password shorter than 4 characters fails, at the
            // next check.
            if (orig == null && pass.Length < 4) { Ui.Warn("初始密码至少4位"); tPwd.Focus(); return; }
            if (pass != "" && pass.Length < 4) { Ui.Warn("密码至少4位"); tPwd.Focus(); return; }
            Data.Clear();
            Data["u"] = u;
            Data["name"] = (tName.Text ?? "").Trim();
            // An empty string here means no new password was entered, which on edit is allowed to
            // pass.
            Data["p"] = pass;
            // The combo index maps back to role strings: index 1 gives "admin" and anything else
            // gives "user".
            Data["role"] = cmbRole.SelectedIndex == 1 ? "admin" : "user";
            // Both flags are always "1", so every save sends role and active status along with the
            // other fields; active is "1" or "0" from the checkbox.
            Data["setRole"] = "1"; Data["setActive"] = "1";
            Data["active"] = chkActive.Checked ? "1" : "0";
            this.DialogResult = System.Windows.Forms.DialogResult.OK; this.Close();
        }
    }

    // 修改密码
    internal class PwdForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox tOld, tNew, tNew2;
        /// <summary>
        /// These are set only after all checks pass and the result is OK; otherwise they stay "".
        /// </summary>
        public string OldPwd = "";
        public string NewPwd = "";

        public PwdForm()
        {
            Text = "修改密码";
            this.Size = new Size(400, 300);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            this.Font = Ui.F; this.BackColor = Color.White;

            this.Controls.Add(Ui.Lbl("原密码", 24, 26, 80, 24, Color.FromArgb(60, 70, 85)));
            tOld = Ui.Txt(110, 24, 240, ""); tOld.UseSystemPasswordChar = true; this.Controls.Add(tOld);
            this.Controls.Add(Ui.Lbl("新密码", 24, 66, 80, 24, Color.FromArgb(60, 70, 85)));
            tNew = Ui.Txt(110, 64, 240, ""); tNew.UseSystemPasswordChar = true; this.Controls.Add(tNew);
            this.Controls.Add(Ui.Lbl("确认新密码", 24, 106, 80, 24, Color.FromArgb(60, 70, 85)));
            tNew2 = Ui.Txt(110, 104, 240, ""); tNew2.UseSystemPasswordChar = true; this.Controls.Add(tNew2);

            var ok = Ui.Btn("确定", 180, 200, 80, true);
            ok.Click += (s, e) => Save();
            this.Controls.Add(ok);
            var ca = Ui.Btn("取消", 270, 200, 80, false); ca.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Controls.Add(ca);
            this.AcceptButton = ok; this.CancelButton = ca;
        }

        private void Save()
        {
            // Checks run in a fixed order: missing fields, then mismatch, then length. For
            // example, old "x", new "abc", confirm "abc" passes the first two checks and fails the
            // 4-character minimum. Inputs are compared untrimmed.
            if (tOld.Text == "" || tNew.Text == "") { Ui.Warn("请填写原密码和新密码"); return; }
            // An empty confirmation box differs from a non-empty new password and fails here.
            if (tNew.Text != tNew2.Text) { Ui.Warn("两次输入的新密码不一致"); tNew2.Focus(); return; }
            if (tNew.Text.Length < 4) { Ui.Warn("新密码至少4位"); tNew.Focus(); return; }
            OldPwd = tOld.Text; NewPwd = tNew.Text;
            this.DialogResult = System.Windows.Forms.DialogResult.OK; this.Close();
        }
    }
}
