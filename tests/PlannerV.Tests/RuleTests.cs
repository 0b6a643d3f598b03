/*
 * Pins down the planner's rules through PlannerUtil, Json, Book and FieldForm: task ordering and
 * status cycling, goal-step syncing, moving tasks between day, inbox and week pages with their
 * same, gone and full refusals, ISO week keys, text cutting, key shape, JSON round trips, the
 * server's error codes and form validation. Small builders make loaded day Docs and tasks in
 * memory. The server collection fixture supplies Server.Key, NewBook and OnUi. Window tests run
 * their body through OnUi on the single UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PlannerV.Tests
{
    // 일들이 기대는 규칙과 오류 길.
    [Collection("server")]
    public sealed class RuleTests
    {
        /// <summary>
        /// Builds a day Doc marked Loaded, with the given tasks appended to the list GetList
        /// returns for the body's tasks key.
        /// </summary>
        private static Doc Day(string ymd, params Dictionary<string, object>[] tasks)
        {
            var d = new Doc { Kind = "day", Dkey = ymd, Loaded = true };
            JsonHelper.GetList(d.Body, "tasks").AddRange(tasks);
            return d;
        }
        /// <summary>
        /// Makes a task with NewTask and then overwrites its status field s, so a test can start a
        /// task in any state; the empty default is the open state that the cycle test starts from.
        /// </summary>
        private static Dictionary<string, object> T(string t, string g = "B", string s = "")
        {
            var x = PlannerUtil.NewTask(t, g);
            JsonHelper.Set(x, "s", s);
            return x;
        }
        /// <summary>
        /// Gives n open tasks titled t0 up to t(n-1); 200 of them fill a day and 500 fill the inbox
        /// in the refusal tests.
        /// </summary>
        private static Dictionary<string, object>[] Many(int n) { return Enumerable.Range(0, n).Select(i => T("t" + i)).ToArray(); }
        private static string Id(Dictionary<string, object> x) { return JsonHelper.GetString(x, "id"); }

        [Fact]
        public void OrderNumbersEachGradeAndTakesNoGradeAsB()
        {
            // This task has no grade key g, which shows that Order files it under B.
            var none = new Dictionary<string, object> { { "id", "n" }, { "t", "none" } };
            var l = new List<object> { T("c", "C"), T("a", "A"), none, T("b"), T("a2", "A") };
            // Tasks sort by grade and are numbered from 1 within each grade in list order, so the
            // gradeless task, listed before b, becomes B1 and b becomes B2.
            Assert.Equal(new[] { "A1 a", "A2 a2", "B1 none", "B2 b", "C1 c" },
                PlannerUtil.Order(l).Select(p => p.Value + " " + JsonHelper.GetString(p.Key, "t")));
        }

        [Fact]
        public void CycleAndSetStateFollowTheStatusRules()
        {
            var x = T("x");
            var seen = new List<string>();
            // Three cycles from open walk through p, then d, then back to empty.
            for (int i = 0; i < 3; i++) { PlannerUtil.Cycle(x); seen.Add(JsonHelper.GetString(x, "s")); }
            Assert.Equal(new[] { "p", "d", "" }, seen);

            // A g task that carries a who field goes back to open on a cycle and loses who.
            var g = T("g", s: "g"); g["who"] = "Lee";
            PlannerUtil.Cycle(g);
            Assert.Equal("", JsonHelper.GetString(g, "s"));
            Assert.False(g.ContainsKey("who"));
            // An x task also cycles back to open rather than moving on to p.
            var no = T("x", s: "x");
            PlannerUtil.Cycle(no);
            Assert.Equal("", JsonHelper.GetString(no, "s"));

            var f = T("f", s: "f");
            // After a Cycle and then a SetState to d, the task still reads f.
            PlannerUtil.Cycle(f);
            PlannerUtil.SetState(f, "d");
            Assert.Equal("f", JsonHelper.GetString(f, "s"));
            // SetState to d also drops who from a g task, as Cycle does.
            g["s"] = "g"; g["who"] = "Lee";
            PlannerUtil.SetState(g, "d");
            Assert.False(g.ContainsKey("who"));
        }

        [Fact]
        public void StepSyncReopensOnlyWhatItsTaskClosed()
        {
            // A goal g1 whose step s1 is already done (d = 1) and was marked by something other
            // than this task.
            var goals = new Doc { Kind = "goals", Dkey = "main", Loaded = true };
            var step = new Dictionary<string, object> { { "id", "s1" }, { "d", 1L }, { "by", "other" } };
            JsonHelper.GetList(goals.Body, "list").Add(new Dictionary<string, object> { { "id", "g1" }, { "steps", new List<object> { step } } });
            var x = T("x", s: ""); x["gl"] = "g1/s1";
            // Marking the linked task done while the step is already done returns false and leaves
            // d set.
            Assert.False(PlannerUtil.StepSync(x, "d", goals));
            Assert.True(JsonHelper.GetBool(step, "d"));
            // This task links to the whole goal g1 rather than to a step.
            var whole = T("w", s: "d"); whole["gl"] = "g1";
            step.Remove("d");
            // Reopening a task linked to the whole goal returns false and leaves the step, whose d
            // was just removed, still not done.
            Assert.False(PlannerUtil.StepSync(whole, "", goals));
            Assert.False(JsonHelper.GetBool(step, "d"));
        }

        [Fact]
        public void ForwardRefusesSameDayMissingForwardedAndFull()
        {
            var x = T("x"); var f = T("f", s: "f");
            var d = Day("2030-08-01", x, f);
            // Forward returns same when the target has the source's date, gone for an unknown id
            // or a task in status f, and full when the target already holds 200 tasks.
            Assert.Equal("same", PlannerUtil.Forward(d, Id(x), Day("2030-08-01")));
            Assert.Equal("gone", PlannerUtil.Forward(d, "nope", Day("2030-08-02")));
            Assert.Equal("gone", PlannerUtil.Forward(d, Id(f), Day("2030-08-02")));
            Assert.Equal("full", PlannerUtil.Forward(d, Id(x), Day("2030-08-02", Many(200))));
            // A refused forward leaves the source task's status open.
            Assert.Equal("", JsonHelper.GetString(x, "s"));
        }

        [Fact]
        public void BringCountsNoneAndRefusesToOverfill()
        {
            // Tasks in d and x count as nothing to bring, so the result is 0.
            Assert.Equal(0, PlannerUtil.Bring(Day("2030-08-01", T("d", s: "d"), T("x", s: "x")), Day("2030-08-02")));
            var open = T("open");
            var today = Day("2030-08-02", Many(200));
            // A full target gives -1, and neither the open task nor the target's 200 tasks change.
            Assert.Equal(-1, PlannerUtil.Bring(Day("2030-08-01", open), today));
            Assert.Equal("", JsonHelper.GetString(open, "s"));
            Assert.Equal(200, JsonHelper.GetList(today.Body, "tasks").Count);
        }

        [Fact]
        public void MovesRefuseMissingItemsAndFullPages()
        {
            var inbox = new Doc { Kind = "inbox", Dkey = "main", Loaded = true };
            var week = new Doc { Kind = "week", Dkey = "2030-W31", Loaded = true };
            JsonHelper.GetList(week.Body, "wg").Add(new Dictionary<string, object> { { "id", "w" }, { "t", "wg" } });
            var x = T("x");
            Assert.Equal("gone", PlannerUtil.ToInbox(Day("2030-08-01"), "nope", inbox));
            Assert.Equal("gone", PlannerUtil.SendDay(inbox, "nope", Day("2030-08-01")));
            // StepToDay reports full for a 200-task day even when it is given empty goal and step
            // dictionaries.
            Assert.Equal("full", PlannerUtil.StepToDay(new Dictionary<string, object>(), new Dictionary<string, object>(), Day("2030-08-01", Many(200))));
            // PlaceWg gives gone for an unknown week goal id, and full when the target day holds
            // 200 tasks.
            Assert.Equal("gone", PlannerUtil.PlaceWg(week, "nope", "2030-08-01", null, Day("2030-08-01")));
            Assert.Equal("full", PlannerUtil.PlaceWg(week, "w", "2030-08-01", null, Day("2030-08-01", Many(200))));
            Assert.Equal("gone", PlannerUtil.DelWg(week, "nope", null));
            // With 500 items the inbox is full, so moving a real day task there is refused.
            JsonHelper.GetList(inbox.Body, "items").AddRange(Many(500));
            Assert.Equal("full", PlannerUtil.ToInbox(Day("2030-08-01", x), Id(x), inbox));
        }

        [Fact]
        public void WeeksFollowIsoAcrossTheYearsEnd()
        {
            // The last days of a year can fall in that year's week 53, and the Monday before a new
            // year can already open week 1 of the next year. WeekMonday inverts WeekKey, and seven
            // days past the Monday of week 53 lands in week 1.
            Assert.Equal("2026-W53", PlannerUtil.WeekKey(new DateTime(2026, 12, 31)));
            Assert.Equal("2026-W53", PlannerUtil.WeekKey(new DateTime(2027, 1, 1)));
            Assert.Equal("2025-W01", PlannerUtil.WeekKey(new DateTime(2024, 12, 30)));
            Assert.Equal(new DateTime(2026, 12, 28), PlannerUtil.WeekMonday("2026-W53"));
            Assert.Equal(new DateTime(2024, 12, 30), PlannerUtil.WeekMonday("2025-W01"));
            Assert.Equal("2027-W01", PlannerUtil.WeekKey(PlannerUtil.WeekMonday("2026-W53").AddDays(7)));
        }

        [Fact]
        public void CutKeepsOneLineAndCutMultiKeepsLines()
        {
            // Cut trims both ends, turns each line break of either kind into a single space and
            // cuts to the limit; CutMulti turns CRLF and lone CR into LF and keeps the lines.
            Assert.Equal("a b c", PlannerUtil.Cut(" a\r\nb\nc ", 100));
            Assert.Equal("abc", PlannerUtil.Cut("abcdef", 3));
            Assert.Equal("a\nb\nc", PlannerUtil.CutMulti("a\r\nb\rc", 100));
            // CutMulti counts after converting newlines: a\nb is three characters, so the c is
            // cut.
            Assert.Equal("a\nb", PlannerUtil.CutMulti("a\r\nbc", 3));
        }

        [Fact]
        public void KeyShapeIsPvkAnd44Characters()
        {
            // The fixture key is pvk_ plus 40 characters, 44 in all; a key one character short,
            // one with another four-character prefix, or one with an extra character each fails.
            Assert.True(PlannerUtil.KeyShapeOk(Server.Key));
            Assert.False(PlannerUtil.KeyShapeOk(Server.Key.Substring(1)));
            Assert.False(PlannerUtil.KeyShapeOk("abc_" + Server.Key.Substring(4)));
            Assert.False(PlannerUtil.KeyShapeOk(Server.Key + "x"));
        }

        [Fact]
        public void JsonRoundTripsAndRefusesMalformedText()
        {
            // The values cover quotes, backslashes, newlines, tabs, a control character, non-ASCII
            // text, int, long, double, bool, null and nested lists and maps.
            var o = new Dictionary<string, object>
            {
                { "t", "한글 \"따옴표\" \\ \n\t\u0001" }, { "n", 3 }, { "l", 12345678901L }, { "f", 1.5 }, { "b", true }, { "z", null },
                { "list", new List<object> { new Dictionary<string, object> { { "k", "v" } }, new List<object>() } },
            };
            var back = (Dictionary<string, object>)Json.Parse(Json.Write(o));
            Assert.Equal(o["t"], back["t"]);
            // An int comes back as long, and a number written with an exponent parses as double.
            Assert.Equal(3L, back["n"]);
            Assert.Equal(12345678901L, back["l"]);
            Assert.Equal(1.5, back["f"]);
            Assert.IsType<double>(Json.Parse("1e3"));
            Assert.Equal(true, back["b"]);
            Assert.Null(back["z"]);
            Assert.Equal("v", JsonHelper.GetString((Dictionary<string, object>)((List<object>)back["list"])[0], "k"));
            // Writing the parsed copy gives the same text as the first write, so the round trip is
            // stable.
            Assert.Equal(Json.Write(o), Json.Write(back));
            // An unclosed brace, a trailing comma, trailing text, a bad escape, a cut-off literal
            // and single quotes must each throw FormatException.
            foreach (var bad in new[] { "{", "[1,]", "{\"a\":1} x", "\"\\q\"", "tru", "{'a':1}" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
        }

        [Fact]
        public async Task ServerRefusesABadNameAndAnUnreachableServerIsNet()
        {
            var b = Server.NewBook();
            // A day key with month 13 is refused by the server with status 400 and code bad, and
            // Load returns false.
            Assert.False(await b.Load(new[] { Book.K("day", "2030-13-01") }));
            Assert.Equal(400, b.LastStatus);
            Assert.Equal("bad", b.LastErr);

            // The current site is saved and written back in finally, so later tests keep the
            // fixture's address.
            string site = Localizer.SiteUrl;
            Environment.SetEnvironmentVariable("PLANNERV_SITE", "http://127.0.0.1:9/");
            try
            {
                var dead = Server.NewBook();
                // Touch marks a day as dirty so that Flush has something to send.
                dead.Touch(dead.Doc("day", "2030-08-01"));
                // With no server reachable, Flush fails with status 0 and code net, and the Book
                // still reports dirty data.
                Assert.Equal(SaveState.Failed, await dead.Flush(false));
                Assert.Equal(0, dead.LastStatus);
                Assert.Equal("net", dead.LastErr);
                Assert.True(dead.AnyDirty);
            }
            finally { Environment.SetEnvironmentVariable("PLANNERV_SITE", site); }
        }

        [Fact]
        public void FieldFormRefusesEmptyRequiredTextAndBadTime()
        {
            // The form runs on the shared UI thread; a timer closes every other open form every 50
            // ms and counts each one it closes as a warning shown.
            Server.OnUi(() =>
            {
                using (var f = new FieldForm("test", 440))
                using (var timer = new Timer { Interval = 50 })
                {
                    var text = f.AddText("Task", "", 200, true);
                    var time = f.AddTime("Start", "");
                    int warned = 0;
                    timer.Tick += (s, e) => { foreach (var o in Application.OpenForms.Cast<Form>().Where(o => o != f).ToList()) { warned++; o.Close(); } };
                    timer.Start();
                    f.Show();
                    var ok = (Button)f.AcceptButton;
                    // Blank required text, and then 24:00, each keep the dialog open with
                    // DialogResult None and raise one warning, so warned ends at 2; 23:59 is then
                    // accepted as OK.
                    text.Text = "  ";
                    ok.PerformClick();
                    Assert.Equal(DialogResult.None, f.DialogResult);
                    text.Text = "x"; time.Text = "24:00";
                    ok.PerformClick();
                    Assert.Equal(DialogResult.None, f.DialogResult);
                    Assert.Equal(2, warned);
                    time.Text = "23:59";
                    ok.PerformClick();
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
            });
        }
    }
}
