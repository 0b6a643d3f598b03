/*
 * JsonHelper reads and writes loosely typed JSON trees made of string-keyed dictionaries, lists,
 * strings, longs, doubles and bools, returning empty defaults instead of throwing when a key is
 * missing or holds another type. KeyForm is a fixed dialog that takes a pasted key, checks its
 * shape locally, then makes one "me" call through PvApi. On success it saves the key with
 * KeyStore, fills Key and Who, and closes with OK; on Cancel both stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PlannerV
{
    internal static class JsonHelper
    {
        // JSON 값을 꺼내는 자잘한 도구.
        public static Dictionary<string, object> AsDictionary(object v) { return v as Dictionary<string, object>; }
        public static string GetString(Dictionary<string, object> d, string k)
        {
            // A missing key, a non-string value and a null dictionary all give "", so callers
            // cannot tell these cases apart.
            object v; return d != null && d.TryGetValue(k, out v) ? v as string ?? "" : "";
        }
        public static long GetLong(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v)) return 0;
            // Numbers may arrive as long or double; a double is truncated toward zero, so 3.9
            // gives 3, and any other type gives 0.
            if (v is long) return (long)v; if (v is double) return (long)(double)v; return 0;
        }
        public static bool GetBool(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v)) return false;
            // Only long 1, true, or the string "1" count as true; 2L, for example, reads as false.
            if (v is long) return (long)v == 1; if (v is bool) return (bool)v; return v as string == "1";
        }
        public static List<object> GetList(Dictionary<string, object> d, string k)
        {
            // Unlike the getters above, d must not be null here. A missing key, or a value that is
            // not a list, is replaced by a new empty list stored under k, so later additions land
            // in the tree.
            object v; var l = d.TryGetValue(k, out v) ? v as List<object> : null;
            if (l != null) return l;
            l = new List<object>(); d[k] = l; return l;
        }
        public static Dictionary<string, object> GetDictionary(Dictionary<string, object> d, string k)
        {
            object v; var m = d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
            if (m != null) return m;
            // Same create-on-read rule, and the new map compares keys ordinally.
            m = new Dictionary<string, object>(StringComparer.Ordinal); d[k] = m; return m;
        }
        public static void Set(Dictionary<string, object> d, string k, string v)
        {
            // An empty value removes the key instead of storing "", which GetString reads the same
            // way.
            if (string.IsNullOrEmpty(v)) { d.Remove(k); return; }
            d[k] = v;
        }
        public static void Bit(Dictionary<string, object> d, string k, bool on)
        {
            // A set flag is stored as 1L, a form GetBool accepts; clearing removes the key
            // entirely.
            if (on) { d[k] = 1L; return; }
            d.Remove(k);
        }
        public static List<Dictionary<string, object>> Items(List<object> l)
        {
            var r = new List<Dictionary<string, object>>();
            // Entries that are not objects are skipped, so the result can be shorter than l. The
            // dictionaries returned are the same instances, so edits reach the tree.
            foreach (object o in l) { var m = o as Dictionary<string, object>; if (m != null) r.Add(m); }
            return r;
        }
    }

    internal sealed class KeyForm : Form
    {
        private readonly TextBox _tb;
        private readonly Label _msg;
        private readonly Button _ok;
        public string Key = "";
        public string Who = "";
        public KeyForm()
        {
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(Localizer.FontName, 9.5f);
            Text = Localizer.T("플래너V 키 넣기", "Enter your PlannerV key");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(520, 270);
            Icon = Res.AppIcon() ?? Icon;
            var title = new Label { Text = Localizer.AppName, Font = new Font(Localizer.FontName, 14, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) };
            var desc = new Label {
                Text = Localizer.T("앱도구에 로그인한 뒤 플래너V 쪽 'PC 앱(Windows)' 칸에서 키를 만들어 아래에 붙여 넣어 주세요. 웹과 같은 플래너를 함께 사용해요.",
                           "Log in to JalraRix, make a key in the 'PC app (Windows)' box on the PlannerV page and paste it below. The app and the web share one planner."),
                Location = new Point(22, 54), Size = new Size(476, 44) };
            var link = new LinkLabel { Text = Localizer.T("웹에서 키 만들기", "Make a key on the web"), AutoSize = true, Location = new Point(22, 104) };
            link.LinkClicked += (s, e) => Web.Open(Localizer.KeyUrl);
            _tb = new TextBox { Location = new Point(22, 134), Width = 476, MaxLength = 60, Font = new Font("Consolas", 10.5f) };
            _msg = new Label { Location = new Point(22, 170), Size = new Size(476, 40), ForeColor = Color.FromArgb(180, 35, 24) };
            _ok = new Button { Text = Localizer.T("연결", "Connect"), Size = new Size(100, 32), Location = new Point(290, 222) };
            var cancel = new Button { Text = Localizer.T("닫기", "Close"), Size = new Size(100, 32), Location = new Point(400, 222), DialogResult = DialogResult.Cancel };
            _ok.Click += async (s, e) => await Connect();
            // Enter runs Connect, and Escape or Close ends the dialog with Cancel.
            AcceptButton = _ok; CancelButton = cancel;
            Controls.AddRange(new Control[] { title, desc, link, _tb, _msg, _ok, cancel });
        }

        private async System.Threading.Tasks.Task Connect()
        {
            string key = _tb.Text.Trim();
            if (!PlannerUtil.KeyShapeOk(key)) { _msg.Text = Localizer.T("키는 pvk_ 로 시작하는 44자예요. 웹에서 복사한 키를 그대로 붙여 넣어 주세요.", "A key starts with pvk_ and has 44 characters. Paste the key you copied on the web."); _tb.Focus(); return; }
            // The button stays disabled during the request so another click or Enter cannot start
            // a second check.
            _ok.Enabled = false; _msg.ForeColor = SystemColors.GrayText; _msg.Text = Localizer.T("확인하는 중이에요…", "Checking…");
            // The key is sent to the server before it is saved anywhere, and the client is
            // disposed after this single call.
            ApiResult me; using (var api = new PvApi(key, Localizer.Ua, Localizer.Lang)) me = await api.Call("me", new Dictionary<string, object> { { "app", "1.0" } });
            // The dialog may close while the call is awaited, so this stops before any control is
            // touched.
            if (IsDisposed || !Visible) return;
            _ok.Enabled = true; _msg.ForeColor = Color.FromArgb(180, 35, 24);
            // On failure the button is enabled again, so the user can correct the key and retry.
            if (!me.Ok) { _msg.Text = Msg.Err(me.Status, me.Err); return; }
            // A failed save only warns; the key is still handed back for this run.
            if (!KeyStore.Save(key)) Msg.Warn(this, Localizer.T("이 PC 에 키를 저장하지 못했어요. 이번 실행에서만 사용해요.", "Could not save the key on this PC. It works for this session only."));
            Key = key; Who = JsonHelper.GetString(me.J, "name"); DialogResult = DialogResult.OK; Close();
        }
    }
}
