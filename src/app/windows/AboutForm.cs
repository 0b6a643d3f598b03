/*
 * Builds a fixed-size About dialog that scales with screen DPI. It shows the app name with a
 * version label, a short bilingual description, and a link that opens the site in the default
 * browser. Its single Close button serves as both the accept and cancel button, so Enter and Esc
 * also close it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PlannerV
{
    internal sealed class AboutForm : Form
    {
        public AboutForm()
        {
            // Sizes and positions below are in 96-DPI pixels, and Dpi auto-scaling enlarges them
            // together with the font on higher-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(Localizer.FontName, 9.5f);
            Text = Localizer.T("정보", "About");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(400, 190);
            Icon = Res.AppIcon() ?? Icon;
            var title = new Label { Text = Localizer.AppName + "  1.0", Font = new Font(Localizer.FontName, 14, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) };
            var desc = new Label { Text = Localizer.T("웹과 함께 쓰는 하루·주간·월간 플래너예요.", "A daily, weekly and monthly planner shared with the web."),
                Location = new Point(22, 56), Size = new Size(360, 40) };
            var link = new LinkLabel { Text = Localizer.SiteUrl, AutoSize = true, Location = new Point(22, 100) };
            link.LinkClicked += (s, e) => Web.Open(Localizer.SiteUrl);
            var close = new Button { Text = Localizer.T("닫기", "Close"), Size = new Size(100, 32), Location = new Point(280, 142), DialogResult = DialogResult.Cancel };
            // Close carries DialogResult.Cancel, so pressing it, Enter or Esc ends ShowDialog with
            // Cancel without any click handler.
            AcceptButton = close; CancelButton = close;
            Controls.AddRange(new Control[] { title, desc, link, close });
        }
    }
}
