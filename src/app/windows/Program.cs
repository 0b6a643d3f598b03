/*
 * Entry point: if the saved key fails the shape check, KeyForm must return OK with a key and a
 * name, or the app exits; the main window then runs with that key.
 */
using System;
using System.Windows.Forms;

namespace PlannerV
{
    internal static class Program
    {
        // 저장한 키가 있으면 바로 본 창을, 없으면 키 넣는 창부터 연다.
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // who stays empty when the stored key is used, because only KeyForm supplies it.
            string key = KeyStore.Load(), who = "";
            if (!PlannerUtil.KeyShapeOk(key))
            {
                using (var f = new KeyForm())
                {
                    if (f.ShowDialog() != DialogResult.OK) return;
                    key = f.Key; who = f.Who;
                }
            }
            Application.Run(new MainForm(key, who));
        }
    }
}
