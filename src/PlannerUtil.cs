/*
 * Helpers over the loosely typed document bodies: date keys, text trimming, id and key checks, and
 * the rules that move tasks between day, inbox, week and goal documents. Each move edits the Body
 * dictionaries of the Docs it is given in place and leaves saving to the caller, who must Touch
 * every changed doc and then Flush. Moves that add to a list check its size limit before changing
 * anything, so a refused move leaves both sides as they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PlannerV
{
    // 날짜·글·키, 그리고 업무를 이 쪽 저 쪽으로 옮기는 규칙.
    // 옮기기는 끝나면 null, 아니면 화면에 알릴 낱말("full", "none", "same", 그 밖은 "gone")을 돌려준다.
    internal static class PlannerUtil
    {
        /// <summary>
        /// Caps for a day's task list and for the inbox item list; a move into a list already at
        /// its cap returns full.
        /// </summary>
        public const int MaxTasks = 200, MaxItems = 500;

        // --- 날짜 ---
        public static string Today() { return Ymd(DateTime.Today); }
        public static string Ymd(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The regex requires exactly four, two and two digits, and TryParseExact then rejects
        /// impossible dates such as 2030-02-30.
        /// </summary>
        public static bool IsYmd(string s)
        {
            DateTime d;
            return s != null && Regex.IsMatch(s, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$")
                && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }
        public static DateTime ParseYmd(string s) { return DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
        public static string AddDays(string ymd, int n) { return Ymd(ParseYmd(ymd).AddDays(n)); }
        /// <summary>
        /// DayOfWeek starts with Sunday = 0, so Sunday maps to (0 + 6) % 7 = 6 and Monday to (1 +
        /// 6) % 7 = 0.
        /// </summary>
        public static int Dow(DateTime d) { return ((int)d.DayOfWeek + 6) % 7; }   // 0 = 월요일

        // ISO 8601 주 — 그 주의 목요일이 든 해의 몇째 주.
        public static string WeekKey(DateTime d)
        {
            // Moves to the Thursday of d's Monday-based week; that Thursday's year and day of year
            // give the ISO year and week. Monday 2024-12-30 has Thursday 2025-01-02, day 2, so (2
            // - 1) / 7 + 1 gives 2025-W01.
            var thu = d.Date.AddDays(3 - Dow(d));
            return thu.Year.ToString("0000", CultureInfo.InvariantCulture) + "-W" + ((thu.DayOfYear - 1) / 7 + 1).ToString("00", CultureInfo.InvariantCulture);
        }
        public static DateTime WeekMonday(string weekKey)
        {
            // January 4 always lies in ISO week 1, so the Monday before it starts week 1 and each
            // later week adds 7 days. Expects the yyyy-Www form: the year comes from the first
            // four characters and the week from index 6 on. For 2030-W20, January 4 is a Friday
            // (Dow 4), so week 1 starts 2029-12-31 and week 20 starts 2030-05-13.
            var jan4 = new DateTime(int.Parse(weekKey.Substring(0, 4), CultureInfo.InvariantCulture), 1, 4);
            return jan4.AddDays(-Dow(jan4) + 7 * (int.Parse(weekKey.Substring(6), CultureInfo.InvariantCulture) - 1));
        }

        // --- 글 ---
        public static string Cut(string s, int max)
        {
            // Flattens every line break to a space, and trims again after cutting so the result
            // does not end in a space; it can therefore come out shorter than max.
            s = (s ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length > max ? s.Substring(0, max).Trim() : s;
        }
        public static string CutMulti(string s, int max)
        {
            // Keeps line breaks but turns each \r\n into \n, so a break counts as one character
            // against max; nothing is trimmed.
            s = (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            return s.Length > max ? s.Substring(0, max) : s;
        }
        /// <summary>
        /// First twelve hex digits of a fresh GUID.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }
        /// <summary>
        /// Checks only the length and the prefix.
        /// </summary>
        public static bool KeyShapeOk(string key) { return key != null && key.Length == 44 && key.StartsWith("pvk_", StringComparison.Ordinal); }

        // --- 하루 업무 ---
        public static Dictionary<string, object> NewTask(string text, string grade)
        {
            return new Dictionary<string, object>(StringComparer.Ordinal) { { "id", NewId() }, { "t", text }, { "g", grade } };
        }
        public static string Grade(Dictionary<string, object> x)
        {
            string g = JsonHelper.GetString(x, "g");
            // Any value other than A or C counts as B.
            return g == "A" || g == "C" ? g : "B";
        }

        // A 먼저, 그다음 B, C — 등급 안에서는 목록 차례대로 A1, A2, B1 …
        public static List<KeyValuePair<Dictionary<string, object>, string>> Order(List<object> tasks)
        {
            // Walks the list once per grade, so the result is sorted by grade and keeps list order
            // within a grade. The counter restarts for each grade, so tasks B, A, A give A1, A2,
            // B1.
            var r = new List<KeyValuePair<Dictionary<string, object>, string>>();
            foreach (var g in new[] { "A", "B", "C" })
            {
                int n = 0;
                foreach (var x in JsonHelper.Items(tasks).Where(o => Grade(o) == g))
                    r.Add(new KeyValuePair<Dictionary<string, object>, string>(x, g + ++n));
            }
            return r;
        }

        // 아직 → 하는 중 → 끝냄 → 아직. 맡김·안 하기는 아직으로, 넘긴 것은 그대로.
        public static void Cycle(Dictionary<string, object> x)
        {
            switch (JsonHelper.GetString(x, "s"))
            {
                case "": SetState(x, "p"); break;
                case "p": SetState(x, "d"); break;
                default: SetState(x, ""); break;
            }
        }
        public static void SetState(Dictionary<string, object> x, string s)
        {
            // A task in state f is left unchanged. Every other new state except g drops who, so
            // who survives only on a g task.
            if (JsonHelper.GetString(x, "s") == "f") return;
            if (s != "g") x.Remove("who");
            JsonHelper.Set(x, "s", s);
        }

        // 목표 단계에 묶인 업무를 끝내면 단계도 끝낸다. 그 업무가 끝낸 단계만 다시 연다.
        public static bool StepSync(Dictionary<string, object> x, string s0, Doc goalsDoc)
        {
            // gl holds the goal id and step id joined by a slash, as StepToDay writes it; any
            // value that does not split into exactly two parts is treated as unlinked.
            var gl = JsonHelper.GetString(x, "gl").Split('/');
            if (gl.Length != 2) return false;
            var g = ById(JsonHelper.GetList(goalsDoc.Body, "list"), gl[0]);
            var st = g == null ? null : ById(JsonHelper.GetList(g, "steps"), gl[1]);
            if (st == null) return false;
            string s = JsonHelper.GetString(x, "s"), id = JsonHelper.GetString(x, "id");
            // Ticks the step only when the task moves into d and the step is not ticked yet, and
            // records this task's id in by.
            if (s0 != "d" && s == "d" && !JsonHelper.GetBool(st, "d"))
            {
                st["d"] = 1L; st["by"] = id;
                return true;
            }
            // Unticks only when the task leaves d for empty or p and this same task ticked the
            // step, so a step ticked another way stays done.
            if (s0 == "d" && (s == "" || s == "p") && JsonHelper.GetBool(st, "d") && JsonHelper.GetString(st, "by") == id)
            {
                st.Remove("d"); st.Remove("by");
                return true;
            }
            return false;
        }

        // --- 쪽 사이 옮기기 ---
        public static string Forward(Doc dayDoc, string id, Doc toDoc)
        {
            // Forwarding a day to itself is refused before anything is looked up.
            if (dayDoc.Dkey == toDoc.Dkey) return "same";
            var x = ById(JsonHelper.GetList(dayDoc.Body, "tasks"), id);
            if (x == null || JsonHelper.GetString(x, "s") == "f") return "gone";
            var to = JsonHelper.GetList(toDoc.Body, "tasks");
            if (to.Count >= MaxTasks) return "full";
            // The original stays on its day with state f and to set to the target date. The copy
            // gets a new id and no state, and fr points back to the source date.
            x["s"] = "f"; x["to"] = toDoc.Dkey;
            var y = Copy(x, "t", "g", "u", "i", "gl", "note");
            y["fr"] = dayDoc.Dkey;
            to.Add(y);
            return null;
        }

        // 어제 아직·하는 중인 업무를 오늘로 — 옮긴 개수, 넘치면 -1.
        public static int Bring(Doc yesterday, Doc today)
        {
            // Collects open tasks in display order (A1, A2, B1 …), so they arrive on the target in
            // that order. The total is checked before anything moves, so either every open task
            // moves or none does; 195 tasks today plus 6 open gives -1.
            var open = Order(JsonHelper.GetList(yesterday.Body, "tasks")).Select(p => p.Key)
                .Where(x => JsonHelper.GetString(x, "s") == "" || JsonHelper.GetString(x, "s") == "p").ToList();
            if (open.Count == 0) return 0;
            if (JsonHelper.GetList(today.Body, "tasks").Count + open.Count > MaxTasks) return -1;
            foreach (var x in open) Forward(yesterday, JsonHelper.GetString(x, "id"), today);
            return open.Count;
        }

        public static string ToInbox(Doc dayDoc, string id, Doc inboxDoc)
        {
            return Move(JsonHelper.GetList(dayDoc.Body, "tasks"), id, JsonHelper.GetList(inboxDoc.Body, "items"), MaxItems);
        }

        public static string SendDay(Doc inboxDoc, string id, Doc dayDoc)
        {
            return Move(JsonHelper.GetList(inboxDoc.Body, "items"), id, JsonHelper.GetList(dayDoc.Body, "tasks"), MaxTasks);
        }

        // 업무와 할 일 사이 — 글·등급·메모만 옮긴다.
        private static string Move(List<object> from, string id, List<object> to, int max)
        {
            var x = ById(from, id);
            if (x == null) return "gone";
            if (to.Count >= max) return "full";
            // Unlike Forward, the source entry is removed rather than marked, and its state, id
            // and links are not carried over.
            from.Remove(x);
            to.Add(Copy(x, "t", "g", "note"));
            return null;
        }

        public static string StepToDay(Dictionary<string, object> goal, Dictionary<string, object> step, Doc dayDoc)
        {
            var tasks = JsonHelper.GetList(dayDoc.Body, "tasks");
            if (tasks.Count >= MaxTasks) return "full";
            // The step becomes a grade A task whose gl points back to the goal and step; StepSync
            // later reads that link.
            var x = NewTask(JsonHelper.GetString(step, "t"), "A");
            x["gl"] = JsonHelper.GetString(goal, "id") + "/" + JsonHelper.GetString(step, "id");
            tasks.Add(x);
            return null;
        }

        // 요일을 정하면 그날 우선 업무 A 로 들어가요 — 전 요일의 것은 뺀다.
        public static string PlaceWg(Doc weekDoc, string id, string day, Doc oldDayDoc, Doc newDayDoc)
        {
            var g = ById(JsonHelper.GetList(weekDoc.Body, "wg"), id);
            if (g == null) return "gone";
            // The capacity check runs before any edit, so a full new day leaves the week goal and
            // the old day unchanged. Passing null for either day skips that side.
            if (newDayDoc != null && JsonHelper.GetList(newDayDoc.Body, "tasks").Count >= MaxTasks) return "full";
            JsonHelper.Set(g, "day", day);
            // The old day's task is found by its wk link, not its text, and every task carrying
            // that link is removed.
            if (oldDayDoc != null) RemoveWk(oldDayDoc, id);
            if (newDayDoc != null)
            {
                var x = NewTask(JsonHelper.GetString(g, "t"), "A");
                x["wk"] = id;
                JsonHelper.GetList(newDayDoc.Body, "tasks").Add(x);
            }
            return null;
        }

        public static string DelWg(Doc weekDoc, string id, Doc dayDoc)
        {
            var wgs = JsonHelper.GetList(weekDoc.Body, "wg");
            var g = ById(wgs, id);
            if (g == null) return "gone";
            wgs.Remove(g);
            if (dayDoc != null) RemoveWk(dayDoc, id);
            return null;
        }

        private static void RemoveWk(Doc dayDoc, string id)
        {
            JsonHelper.GetList(dayDoc.Body, "tasks").RemoveAll(o => JsonHelper.GetString(JsonHelper.AsDictionary(o), "wk") == id);
        }

        private static Dictionary<string, object> ById(List<object> l, string id)
        {
            return JsonHelper.Items(l).FirstOrDefault(o => JsonHelper.GetString(o, "id") == id);
        }

        // 새 id 를 단 복사본 — 있는 값만 옮긴다.
        private static Dictionary<string, object> Copy(Dictionary<string, object> x, params string[] keys)
        {
            // Values are assigned as-is, so a nested list or dictionary would be shared by the
            // original and the copy.
            var y = new Dictionary<string, object>(StringComparer.Ordinal) { { "id", NewId() } };
            foreach (var k in keys) if (x.ContainsKey(k)) y[k] = x[k];
            return y;
        }
    }
}
