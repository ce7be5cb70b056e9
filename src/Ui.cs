/*
 * Gives the client's forms a common look. It holds shared colors and fonts plus factory methods
 * that create buttons, labels, text boxes and grid columns at fixed positions. A separate routine
 * restyles a DataGridView as a read-only list with single full-row selection. Info and Warn show
 * modal message boxes with the same caption, differing only by icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SpareClient {
    internal static class Ui {
        public static readonly Color Primary = Color.FromArgb(42, 82, 152);
        public static readonly Color Danger = Color.FromArgb(198, 40, 40);
        public static readonly Color Good = Color.FromArgb(22, 128, 66);
        /// <summary>
        /// These fonts are static and shared by every control built here, so one instance of each
        /// serves the whole app.
        /// </summary>
        public static readonly Font F = new Font("Microsoft YaHei UI", 9f);
        public static readonly Font FB = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        public static readonly Font Big = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold);
        public static readonly Font Title = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);

        /// <summary>
        /// Height is fixed at 30 pixels and only width is passed. Primary buttons get the Primary
        /// fill with white text; others get a light fill with dark text.
        /// </summary>
        public static Button Btn(string text, int x, int y, int w, bool primary = false) {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, 30);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Font = F;
            b.Cursor = Cursors.Hand;
            if (primary) {
                b.BackColor = Primary;
                b.ForeColor = Color.White;
            } else {
                b.BackColor = Color.FromArgb(232, 237, 245);
                b.ForeColor = Color.FromArgb(45, 55, 70);
            }
            return b;
        }
        public static Label Lbl(string t, int x, int y, int w, int h, Color c, bool bold = false) {
            // AutoSize is off, so the given width and height hold instead of the label resizing to
            // its text.
            return new Label { Text = t, Location = new Point(x, y), Size = new Size(w, h), ForeColor = c, TextAlign = ContentAlignment.MiddleLeft, Font = bold ? FB : F, AutoSize = false };
        }
        public static TextBox Txt(int x, int y, int w, string text = "") {
            // A null text becomes an empty string.
            return new TextBox { Location = new Point(x, y), Width = w, Font = F, Text = text ?? "" };
        }
        public static DataGridViewTextBoxColumn Col(string name, string header, int width) {
            return new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
        }
        public static void StyleGrid(DataGridView g) {
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.ReadOnly = true;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.ColumnHeadersHeight = 30;
            g.RowTemplate.Height = 27;
            // The header colors below take effect only with visual styles for headers turned off.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 242, 247);
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(70, 80, 95);
            g.ColumnHeadersDefaultCellStyle.Font = FB;
            // Matching the header's selection color to its back color keeps the header from
            // looking highlighted.
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 242, 247);
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 228, 248);
            g.DefaultCellStyle.SelectionForeColor = Color.Black;
            g.GridColor = Color.FromArgb(232, 236, 242);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
        }
        public static void Info(string msg) { MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        public static void Warn(string msg) { MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
