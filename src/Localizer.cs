using System;
using System.Globalization;

namespace PlannerV
{
    // 화면 글은 한국어 PC 에서 한국어로, 그 밖에서는 영어로.
    internal static class Localizer
    {
        /// <summary>
        /// This is read once at type load, so changing the UI language while running has no effect.
        /// </summary>
        public static readonly bool Ko = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko";
        public static string T(string ko, string en) { return Ko ? ko : en; }
        public static string AppName { get { return T("플래너V", "PlannerV"); } }
        public static string FontName { get { return Ko ? "Malgun Gothic" : "Segoe UI"; } }
        public static string Lang { get { return Ko ? "ko" : "en"; } }
        public static string Ua { get { return "PlannerV-Windows/1.0"; } }

        // 플래너V 웹 페이지이자 API 의 바탕 주소. PLANNERV_SITE 가 있으면 그 서버를 쓴다.
        public static string SiteUrl
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("PLANNERV_SITE");
                // Any number of trailing slashes becomes exactly one, so "api/" and "key" append
                // cleanly.
                return string.IsNullOrEmpty(s) ? "https://jalrarix.com/plannerv/" : s.TrimEnd('/') + "/";
            }
        }
        public static string KeyUrl { get { return SiteUrl + "key"; } }
    }
}
