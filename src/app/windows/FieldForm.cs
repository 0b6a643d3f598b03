/*
 * Builds a small modal dialog for entering or editing values. Callers add rows from top to bottom
 * with the Add methods and Note, and each call moves the shared _y cursor down. Required or
 * formatted fields register validators in _checks, and Check can add more. Run then places OK and
 * Cancel under the last row, sizes the window and shows it. The OK click runs the validators
 * before the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PlannerV
{
    // 넣기·고치기에 쓰는 작은 입력 창 — 칸을 위에서 아래로 하나씩 붙인다.
    internal sealed class FieldForm : Form
    {
        /// <summary>
        /// Bounds for every date picker; Clamp pulls parsed dates into this range, because setting
        /// a picker Value outside MinDate and MaxDate throws.
        /// </summary>
        private static readonly DateTime First = new DateTime(2000, 1, 1), Last = new DateTime(2100, 12, 31);
        private readonly int _w;
        /// <summary>
        /// Top of the next row; it starts at 14 and grows by each control's height plus 8.
        /// </summary>
        private int _y = 14;
        private readonly Button _ok, _cancel;
        /// <summary>
        /// Validators run in registration order on OK; each returns true to pass, or warns, focuses
        /// its control and returns false.
        /// </summary>
        private readonly List<Func<bool>> _checks = new List<Func<bool>>();

        public FieldForm(string title, int width)
        {
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(Localizer.FontName, 9.5f);
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Icon = Res.AppIcon() ?? Icon;
            _w = width;
            _ok = new Button { Text = Localizer.T("확인", "OK"), Size = new Size(90, 30) };
            // _ok has no DialogResult of its own, so the click handler decides; when a check
            // fails, DialogResult stays unset and the dialog remains open.
            _cancel = new Button { Text = Localizer.T("취소", "Cancel"), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
            // 칸 차례대로 살피고, 처음 걸린 칸에서 멈춘다.
            _ok.Click += (s, e) => { if (_checks.All(c => c())) DialogResult = DialogResult.OK; };
            AcceptButton = _ok; CancelButton = _cancel;
            Controls.Add(_ok); Controls.Add(_cancel);
        }

        /// <summary>
        /// Puts the label at x=12 and the control at x=128, widens the control to at least the form
        /// width minus 140, then moves _y down; with width 400 and a 22-pixel-tall control at _y
        /// 14, the control becomes 260 wide and the next row starts at 44.
        /// </summary>
        private T Row<T>(string label, T c) where T : Control
        {
            if (label != null) Controls.Add(new Label { Text = label, AutoSize = false, Location = new Point(12, _y + 4), Size = new Size(110, 20) });
            c.Location = new Point(128, _y);
            if (c.Width < _w - 140) c.Width = _w - 140;
            Controls.Add(c);
            _y += c.Height + 8;
            return c;
        }

        /// <summary>
        /// Shared failure path for validators: shows the warning, moves focus to the offending
        /// control, and returns false so the check fails.
        /// </summary>
        private bool Refuse(Control c, string text)
        {
            Msg.Warn(this, text);
            c.Focus();
            return false;
        }

        public TextBox AddText(string label, string value, int max, bool required, bool multiline = false)
        {
            // Multiline text boxes need CRLF to show line breaks, so LF newlines in the incoming
            // value are converted.
            var tb = new TextBox { MaxLength = max, Multiline = multiline, AcceptsReturn = multiline,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, Text = multiline ? value.Replace("\n", "\r\n") : value };
            if (multiline) tb.Height = 90;
            // Text made only of whitespace counts as empty, and the field's label is built into
            // the warning.
            if (required) _checks.Add(() => tb.Text.Trim() != "" || Refuse(tb, Localizer.T("'" + label + "' 칸을 채워 주세요.", "Please fill in '" + label + "'.")));
            return Row(label, tb);
        }

        public TextBox AddTime(string label, string value)
        {
            var tb = new TextBox { MaxLength = 5, Text = value };
            // An empty field passes; otherwise the trimmed text must be a two-digit hour from 00
            // to 23 and minutes from 00 to 59, so 9:30 and 24:00 are refused.
            _checks.Add(() => tb.Text.Trim() == "" || Regex.IsMatch(tb.Text.Trim(), "^([01][0-9]|2[0-3]):[0-5][0-9]$")
                || Refuse(tb, Localizer.T("시간은 09:30 처럼 24시간으로 넣어 주세요.", "Enter the time as 24-hour HH:mm, like 09:30.")));
            return Row(label, tb);
        }

        public ComboBox AddCombo(string label, IEnumerable<string> items, int index)
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cb.Items.AddRange(items.Cast<object>().ToArray());
            // index must be -1 or the position of an existing item, or setting SelectedIndex
            // throws.
            cb.SelectedIndex = index;
            return Row(label, cb);
        }

        public CheckBox AddCheck(string label, bool value)
        {
            // The label becomes the checkbox's own text, so this row has no separate label on the
            // left.
            return Row(null, new CheckBox { Text = label, Checked = value });
        }

        // optional 이면 체크 칸이 붙고, 값이 없으면 꺼 둔다.
        public DateTimePicker AddDate(string label, string ymd, bool optional)
        {
            var dp = new DateTimePicker { Format = DateTimePickerFormat.Long, MinDate = First, MaxDate = Last, ShowCheckBox = optional };
            // Falls back to today when ymd is not a valid date string, for example when it is
            // empty; a valid date outside 2000 to 2100 is clamped first.
            dp.Value = PlannerUtil.IsYmd(ymd) ? Clamp(PlannerUtil.ParseYmd(ymd)) : DateTime.Today;
            // An empty ymd leaves the box unchecked, and DateOf reads that back as an empty
            // string.
            if (optional) dp.Checked = ymd != "";
            return Row(label, dp);
        }

        public void Note(string text)
        {
            // MaximumSize caps the width at the form width minus 24 with no height limit, so a
            // long note wraps onto more lines.
            var l = new Label { Text = text, ForeColor = SystemColors.GrayText, AutoSize = true, MaximumSize = new Size(_w - 24, 0), Location = new Point(12, _y) };
            Controls.Add(l);
            _y += l.Height + 8;
        }

        /// <summary>
        /// The added validator runs after every check registered before it.
        /// </summary>
        public void Check(Func<bool> f) { _checks.Add(f); }

        /// <summary>
        /// Call this after all rows are added: it leaves a 6-pixel gap, right-aligns OK and Cancel,
        /// and makes the window 44 pixels taller than the button row's top; returns true only when
        /// OK passed every check.
        /// </summary>
        public bool Run(IWin32Window owner)
        {
            _y += 6;
            _ok.Location = new Point(_w - 200, _y);
            _cancel.Location = new Point(_w - 102, _y);
            ClientSize = new Size(_w, _y + 44);
            return ShowDialog(owner) == DialogResult.OK;
        }

        public static DateTime Clamp(DateTime d) { return d < First ? First : d > Last ? Last : d; }
        /// <summary>
        /// An optional picker that is unchecked gives an empty string; any other picker gives its
        /// value formatted by PlannerUtil.Ymd.
        /// </summary>
        public static string DateOf(DateTimePicker dp) { return dp.ShowCheckBox && !dp.Checked ? "" : PlannerUtil.Ymd(dp.Value); }
    }
}
