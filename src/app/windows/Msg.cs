/*
 * Small shared helpers for the Windows client. They show message boxes titled with the app name,
 * map HTTP status codes to bilingual user messages, load the embedded app icon, and open URLs in
 * the default browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PlannerV
{
    // 알림 창과 서버 오류 글.
    internal static class Msg
    {
        public static bool Ask(IWin32Window owner, string text)
        {
            // Returns true only when the user picks Yes.
            return MessageBox.Show(owner, text, Localizer.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        public static void Warn(IWin32Window owner, string text) { MessageBox.Show(owner, text, Localizer.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        public static void Info(IWin32Window owner, string text) { MessageBox.Show(owner, text, Localizer.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information); }

        /// <summary>
        /// Status 0 gets a connection message; 401, 409, 429 and anything at 500 or above get their
        /// own texts. Any other status falls through to a generic line with the code and any server
        /// error text, so 404 with "not found" gives "Server error 404 (not found)".
        /// </summary>
        public static string Err(int status, string err)
        {
            if (status == 0) return Localizer.T("서버에 닿지 못했어요. 인터넷 연결을 확인해 주세요.", "Cannot reach the server. Check your internet connection.");
            if (status == 401) return Localizer.T("키가 맞지 않거나 웹에서 꺼졌어요. 키를 다시 넣어 주세요.", "The key is not valid or was turned off on the web. Please enter a key again.");
            if (status == 409) return Localizer.T("다른 기기에서 먼저 바뀌었어요.", "It was changed on another device first.");
            if (status == 429) return Localizer.T("요청이 너무 많아요. 잠시 뒤 다시 해 주세요.", "Too many requests. Please try again shortly.");
            if (status >= 500) return Localizer.T("서버에 문제가 있어요. 잠시 뒤 다시 해 주세요.", "The server has a problem. Please try again shortly.");
            return Localizer.T("서버 오류 ", "Server error ") + status + (err != "" ? " (" + err + ")" : "");
        }
    }

    internal static class Res
    {
        // 프로그램 아이콘(들어 있는 app.ico), 없으면 null.
        public static Icon AppIcon()
        {
            // The resource name is the namespace plus the file name; when no such resource exists
            // this returns null, and the forms then keep their default icon.
            var s = typeof(Res).Assembly.GetManifestResourceStream("PlannerV.app.ico");
            return s == null ? null : new Icon(s);
        }
    }

    internal static class Web
    {
        // 기본 브라우저로 연다. 열지 못하면 알리기만 한다.
        public static void Open(string url)
        {
            // UseShellExecute lets Windows hand the URL to the default browser; any exception only
            // shows a warning that includes the URL.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { Msg.Warn(null, Localizer.T("브라우저를 열지 못했어요.\n", "Could not open the browser.\n") + url); }
        }
    }
}
