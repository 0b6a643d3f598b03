using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PlannerV
{
    // 부르기 한 번의 결과. J 는 언제나 객체다(빈 객체일 수 있다).
    internal sealed class ApiResult
    {
        public int Status;
        public string Err = "";
        public Dictionary<string, object> J = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Only 200 counts as success. Any other status, including other 2xx codes, is a failure.
        /// </summary>
        public bool Ok { get { return Status == 200; } }
    }

    // 플래너V 웹 서비스 API — POST {SiteUrl}api/{name}, 인자와 답은 JSON 객체.
    internal sealed class PvApi : IDisposable
    {
        /// <summary>
        /// A timeout surfaces as an exception and so becomes Status 0, "net".
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly string _base = Localizer.SiteUrl + "api/";

        public PvApi(string key, string ua, string lang)
        {
            // Key and headers are fixed for this instance's lifetime, so a different key needs a
            // new PvApi.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", ua);
            _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", lang);
        }

        // 던지지 않는다 — 닿지 못하거나 시간이 다 되면 Status 0, Err "net".
        public async Task<ApiResult> Call(string name, Dictionary<string, object> args)
        {
            // 보내는 글은 부른 그 순간의 내용으로 만든다.
            var body = new StringContent(Json.Write(args), Encoding.UTF8, "application/json");
            var r = new ApiResult();
            try
            {
                using (var resp = await _http.PostAsync(_base + name, body))
                {
                    r.Status = (int)resp.StatusCode;
                    string text = await resp.Content.ReadAsStringAsync();
                    // A body that is not JSON, or not an object, leaves J empty but keeps the
                    // status.
                    try { r.J = Json.Parse(text) as Dictionary<string, object> ?? r.J; }
                    catch (FormatException) { }
                }
            }
            catch (Exception) { return new ApiResult { Err = "net" }; }
            // This is "" when the reply has no "err" string.
            r.Err = JsonHelper.GetString(r.J, "err");
            return r;
        }

        public void Dispose() { _http.Dispose(); }
    }
}
