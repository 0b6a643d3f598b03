/*
 * End-to-end tests that drive Book, PlannerUtil and MainForm against the server reached through
 * the Server helper. Each data test loads a fresh Book and edits bodies the way the form does,
 * then touches the docs and flushes them. It then loads the same keys with a second Book to check
 * what was kept. UI tests start MainForm inside Server.OnUi, read its private controls by
 * reflection on a 50 ms timer, and close it once the expected text appears or 20 seconds pass. The
 * xUnit collection keeps these tests from running in parallel with others in the same collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PlannerV.Tests
{
    // 일 하나에 시험 하나 — MainForm 이 부르는 그대로 고치고 저장한 뒤, 새 Book 으로 읽어 본다.
    [Collection("server")]
    public sealed class JobTests
    {
        private static List<object> Tasks(Doc d) { return JsonHelper.GetList(d.Body, "tasks"); }
        /// <summary>
        /// Returns the first entry whose t equals the given text; each test gives its entries
        /// distinct texts so this finds the intended one.
        /// </summary>
        private static Dictionary<string, object> Find(List<object> l, string t)
        {
            return JsonHelper.Items(l).FirstOrDefault(x => JsonHelper.GetString(x, "t") == t);
        }

        /// <summary>
        /// Every Book from NewBook starts with an empty cache, so Loaded shows what the server
        /// holds at that moment.
        /// </summary>
        private static async Task<Book> Loaded(params KeyValuePair<string, string>[] keys)
        {
            var b = Server.NewBook();
            Assert.True(await b.Load(keys));
            return b;
        }

        /// <summary>
        /// Flushes without together, so any 409 goes through AskConflict. Any result other than
        /// Saved fails, with the status and error in the message.
        /// </summary>
        private static async Task Save(Book b, params Doc[] docs)
        {
            foreach (var d in docs) b.Touch(d);
            var st = await b.Flush(false);
            Assert.True(st == SaveState.Saved, st + " " + b.LastStatus + " " + b.LastErr);
        }

        [Fact]
        public async Task StartShowsTodayAndConnects()
        {
            var k = Book.K("day", PlannerUtil.Today());
            var b = await Loaded(k);
            Tasks(b.Doc(k.Key, k.Value)).Add(PlannerUtil.NewTask("start task", "A"));
            await Save(b, b.Doc(k.Key, k.Value));

            // The row check joins sub-items 1 and 2, so the A1 label comes from Order numbering.
            // The status text is passed through Drawn because it is compared as it would be drawn.
            string want = "A1 start task [" + Localizer.T("연결됨: ", "Connected: ") + Server.Name + "]";
            Assert.Equal(want, Shown(0, f => Field<ListView>(f, "_lvTasks").Items.Cast<ListViewItem>().Select(it => it.SubItems[1].Text + " " + it.SubItems[2].Text)
                .FirstOrDefault(t => t.EndsWith("start task")) + " [" + Drawn(Field<ToolStripStatusLabel>(f, "_stConn").Text) + "]", want));
        }

        // 밑줄 표시(&)를 읽는 칸에 그려지는 글 — & 하나는 빠지고 && 는 & 가 된다.
        private static string Drawn(string text) { return Regex.Replace(text, "&(.)", "$1"); }

        /// <summary>
        /// Reads a private instance field of MainForm by name; if no such field exists, GetField
        /// returns null and GetValue throws NullReferenceException.
        /// </summary>
        private static T Field<T>(MainForm f, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        // Program 처럼 Application.Run 으로 띄우고, 탭을 고른 뒤 read 가 want 를 보이면(늦어도 20초) 닫는다. 마지막으로 읽은 글을 돌려준다.
        private static string Shown(int tab, Func<MainForm, string> read, string want)
        {
            // seen is written by the timer and returned after OnUi finishes, so on a timeout the
            // caller still gets the last text read, and the assertion shows what was on screen.
            string seen = null;
            Server.OnUi(() =>
            {
                using (var f = new MainForm(Server.Key, ""))
                using (var timer = new Timer { Interval = 50 })
                {
                    var tabs = Field<TabControl>(f, "_tabs");
                    var end = DateTime.Now.AddSeconds(20);
                    timer.Tick += (s, e) =>
                    {
                        // The tab is set from inside the tick, once the message loop is running,
                        // and again on any later tick where it differs.
                        if (tabs.SelectedIndex != tab) tabs.SelectedIndex = tab;
                        seen = read(f);
                        // The timer is stopped before Close so no later tick reads a closing form.
                        // Application.Run then returns and the using blocks dispose the form and
                        // the timer.
                        if (seen == want || DateTime.Now > end) { timer.Stop(); f.Close(); }
                    };
                    timer.Start();
                    Application.Run(f);
                }
            });
            return seen;
        }

        [Fact]
        public async Task MonthCountsTasksDoneAndEventsOfEachDay()
        {
            // Takes the first two of days 1 to 3 of this month that are not today; on the 2nd this
            // gives the 1st and the 3rd.
            var first = DateTime.Today.AddDays(1 - DateTime.Today.Day);
            var ks = Enumerable.Range(0, 3).Select(i => Book.K("day", PlannerUtil.Ymd(first.AddDays(i)))).Where(k => k.Value != PlannerUtil.Today()).Take(2).ToArray();
            var b = await Loaded(ks);
            Doc d1 = b.Doc("day", ks[0].Value), d2 = b.Doc("day", ks[1].Value);
            d1.Body["tasks"] = new List<object> { PlannerUtil.NewTask("t1", "A"), PlannerUtil.NewTask("t2", "B") };
            PlannerUtil.SetState(Find(Tasks(d1), "t2"), "d");
            Dictionary<string, object> Ev(string t) { return new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "t", t } }; }
            d1.Body["ev"] = new List<object> { Ev("e1") };
            d2.Body["tasks"] = new List<object> { PlannerUtil.NewTask("t3", "A") };
            d2.Body["ev"] = new List<object> { Ev("e2"), Ev("e3") };
            await Save(b, d1, d2);

            // Each part holds sub-items 1 to 3 for one day. Day one has t1 and t2 with t2 done and
            // one event, giving 2 1 1. Day two has t3 and two events, giving 1 0 2.
            const string want = "2 1 1|1 0 2";
            Assert.Equal(want, Shown(2, f => string.Join("|", ks.Select(k => Field<ListView>(f, "_lvMonthDays").Items.Cast<ListViewItem>().Where(it => (string)it.Tag == k.Value)
                .Select(it => it.SubItems[1].Text + " " + it.SubItems[2].Text + " " + it.SubItems[3].Text).FirstOrDefault())), want));
        }

        [Fact]
        public async Task ValuesAndMissionShowsTheMissionValuesAndRoles()
        {
            var k = Book.K("base", "main");
            var b = await Loaded(k);
            var d = b.Doc(k.Key, k.Value);
            d.Body["mission"] = "my mission";
            d.Body["values"] = new List<object> { new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "n", "honesty" }, { "d", "say it" } } };
            d.Body["roles"] = new List<object> { new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "n", "father" } } };
            await Save(b, d);

            // Tab 4 must show the mission box, each value as its n and d, and each role by name.
            // The three parts are joined with | and items within a part with commas.
            const string want = "my mission|honesty say it|father";
            Assert.Equal(want, Shown(4, f => Field<TextBox>(f, "_tbMission").Text + "|"
                + string.Join(",", Field<ListView>(f, "_lvValues").Items.Cast<ListViewItem>().Select(it => it.SubItems[0].Text + " " + it.SubItems[1].Text)) + "|"
                + string.Join(",", Field<ListView>(f, "_lvRoles").Items.Cast<ListViewItem>().Select(it => it.Text)), want));
        }

        [Fact]
        public async Task ConnectNamesTheOwnerRefusesAnUnknownKeyAndWarnsWhenTheKeyIsNotKept()
        {
            // With the test key, me must answer 200 with the account name.
            var me = new Dictionary<string, object> { { "app", "1.0" } };
            using (var api = new PvApi(Server.Key, Localizer.Ua, Localizer.Lang))
            {
                var r = await api.Call("me", me);
                Assert.True(r.Ok);
                Assert.Equal(Server.Name, JsonHelper.GetString(r.J, "name"));
            }
            // This key has the prefix and length that KeyShapeOk accepts, so it reaches the
            // server, which must refuse it with 401; the message from Msg.Err must mention the
            // word key in the UI language.
            using (var api = new PvApi("pvk_" + new string('x', 40), Localizer.Ua, Localizer.Lang))
            {
                var r = await api.Call("me", me);
                Assert.Equal(401, r.Status);
                Assert.Contains(Localizer.T("키", "key"), Msg.Err(r.Status, r.Err));
            }

            // 키 폴더 자리에 파일이 있어 저장하지 못한다 — 키 창은 연결하고, 닫기 전에 알린다.
            string cfg = Path.Combine(Path.GetTempPath(), PlannerUtil.NewId()), xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), who = null;
            Directory.CreateDirectory(cfg);
            // A plain file takes the key folder's name, so creating that folder throws and the key
            // cannot be saved.
            File.WriteAllText(Path.Combine(cfg, "PlannerV"), "");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
            int warned = 0;
            // The finally restores XDG_CONFIG_HOME and removes the temp folder even if the dialog
            // code throws.
            try
            {
                Server.OnUi(() =>
                {
                    using (var f = new KeyForm())
                    using (var timer = new Timer { Interval = 50 })
                    {
                        var end = DateTime.Now.AddSeconds(20);
                        timer.Tick += (s, e) =>
                        {
                            // Each tick closes every other open form and counts it; exactly one,
                            // the warning that the key was not kept, must appear.
                            foreach (var o in Application.OpenForms.Cast<Form>().Where(o => o != f).ToList()) { warned++; o.Close(); }
                            // After 20 seconds the dialog is closed anyway; who then stays null
                            // and the assertion fails.
                            if (DateTime.Now > end) f.Close();
                        };
                        // Once the dialog is shown, it gets the server key in its only text box
                        // and its accept button pressed; Single throws if there is not exactly one
                        // text box.
                        f.Shown += (s, e) => { f.Controls.OfType<TextBox>().Single().Text = Server.Key; ((Button)f.AcceptButton).PerformClick(); };
                        timer.Start();
                        if (f.ShowDialog() == DialogResult.OK) who = f.Who;
                    }
                });
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg); Directory.Delete(cfg, true); }
            Assert.Equal(Server.Name, who);
            Assert.Equal(1, warned);
        }

        [Fact]
        public async Task TodayKeepsGradesStatesAndOrder()
        {
            // Each data test uses fixed dates that no other test uses, so no two tests write the
            // same doc.
            var k = Book.K("day", "2030-01-02");
            var b = await Loaded(k);
            var tasks = Tasks(b.Doc(k.Key, k.Value));
            tasks.Add(PlannerUtil.NewTask("b", "B"));
            tasks.Add(PlannerUtil.NewTask("a1", "A"));
            tasks.Add(PlannerUtil.NewTask("a2", "A"));
            var a1 = Find(tasks, "a1");
            PlannerUtil.Cycle(a1);
            // Two cycles take a1 from empty through p to d.
            PlannerUtil.Cycle(a1);
            int i = tasks.IndexOf(a1), j = tasks.IndexOf(Find(tasks, "a2"));   // ▼ 처럼 자리를 바꾼다
            tasks[i] = tasks[j]; tasks[j] = a1;
            await Save(b, b.Doc(k.Key, k.Value));

            var f = await Loaded(k);
            var shown = PlannerUtil.Order(Tasks(f.Doc(k.Key, k.Value)))
                .Select(p => p.Value + " " + JsonHelper.GetString(p.Key, "t") + " " + JsonHelper.GetString(p.Key, "s"));
            // a2 now comes first in the list, so Order labels it A1; a1 keeps d and becomes A2,
            // and b is B1.
            Assert.Equal(new[] { "A1 a2 ", "A2 a1 d", "B1 b " }, shown);
        }

        [Fact]
        public async Task ForwardAndBringMoveTasksBetweenDays()
        {
            var k1 = Book.K("day", "2030-02-01"); var k2 = Book.K("day", "2030-02-02"); var k5 = Book.K("day", "2030-02-05");
            var b = await Loaded(k1, k2, k5);
            Doc d1 = b.Doc("day", k1.Value), d2 = b.Doc("day", k2.Value), d5 = b.Doc("day", k5.Value);
            Tasks(d1).Add(PlannerUtil.NewTask("fwd", "A"));
            Tasks(d1).Add(PlannerUtil.NewTask("open", "B"));
            Tasks(d1).Add(PlannerUtil.NewTask("done", "B"));
            PlannerUtil.SetState(Find(Tasks(d1), "open"), "p");
            PlannerUtil.SetState(Find(Tasks(d1), "done"), "d");
            Assert.Null(PlannerUtil.Forward(d1, JsonHelper.GetString(Find(Tasks(d1), "fwd"), "id"), d5));
            // fwd is already f after forwarding, and done is d, so only open qualifies and Bring
            // returns 1.
            Assert.Equal(1, PlannerUtil.Bring(d1, d2));
            foreach (var d in new[] { d1, d2, d5 }) b.Touch(d);
            Assert.Equal(SaveState.Saved, await b.Flush(true));

            var f = await Loaded(k1, k2, k5);
            Assert.Equal("2030-02-05", JsonHelper.GetString(Find(Tasks(f.Doc("day", k1.Value)), "fwd"), "to"));
            Assert.Equal("f", JsonHelper.GetString(Find(Tasks(f.Doc("day", k1.Value)), "open"), "s"));
            Assert.Equal("d", JsonHelper.GetString(Find(Tasks(f.Doc("day", k1.Value)), "done"), "s"));
            Assert.Equal("2030-02-01", JsonHelper.GetString(Find(Tasks(f.Doc("day", k5.Value)), "fwd"), "fr"));
            var brought = Tasks(f.Doc("day", k2.Value));
            Assert.Single(brought);
            Assert.Equal("2030-02-01", JsonHelper.GetString(Find(brought, "open"), "fr"));
            // The copy keeps fr but not the state, so open arrives on day 2 not started while its
            // original on day 1 became f.
            Assert.Equal("", JsonHelper.GetString(Find(brought, "open"), "s"));
        }

        [Fact]
        public async Task ToDoListSendsToADayAndTakesTasksBack()
        {
            var ki = Book.K("inbox", "main"); var kd = Book.K("day", "2030-03-01");
            var b = await Loaded(ki, kd);
            Doc inbox = b.Doc("inbox", "main"), day = b.Doc("day", kd.Value);
            JsonHelper.GetList(inbox.Body, "items").Add(new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "t", "item" }, { "g", "C" }, { "note", "n" } });
            Tasks(day).Add(PlannerUtil.NewTask("back", "A"));
            await Save(b, inbox, day);
            // SendDay moves item to the day, and ToInbox then moves back to the inbox; both lists
            // change in memory before the single together flush.
            Assert.Null(PlannerUtil.SendDay(inbox, JsonHelper.GetString(Find(JsonHelper.GetList(inbox.Body, "items"), "item"), "id"), day));
            Assert.Null(PlannerUtil.ToInbox(day, JsonHelper.GetString(Find(Tasks(day), "back"), "id"), inbox));
            b.Touch(inbox); b.Touch(day);
            Assert.Equal(SaveState.Saved, await b.Flush(true));

            var f = await Loaded(ki, kd);
            var items = JsonHelper.GetList(f.Doc("inbox", "main").Body, "items");
            Assert.Null(Find(items, "item"));
            // The moved task keeps its grade A as an inbox item, and the sent item keeps grade C
            // and its note as a task.
            Assert.Equal("A", JsonHelper.GetString(Find(items, "back"), "g"));
            var sent = Find(Tasks(f.Doc("day", kd.Value)), "item");
            Assert.Equal("C", PlannerUtil.Grade(sent));
            Assert.Equal("n", JsonHelper.GetString(sent, "note"));
            Assert.Null(Find(Tasks(f.Doc("day", kd.Value)), "back"));

            // 창에서 고르고 "날짜로 보내기…" — 날짜 창은 기본값(오늘)으로 받고, 상태줄에 보낸 글이 그대로 보인다.
            JsonHelper.GetList(f.Doc("inbox", "main").Body, "items").Add(new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "t", "R&D" } });
            await Save(f, f.Doc("inbox", "main"));
            bool asked = false;
            // Drawn collapses & markers, so this passes only if the status label's text escapes
            // the & in R&D as &&.
            const string want = " · R&D";
            Assert.Equal(want, Shown(5, w =>
            {
                // Each tick first accepts any open FieldForm. Then, once only, it selects the R&D
                // row and calls the private SendItem through BeginInvoke, so the prompt's modal
                // loop runs after this tick returns.
                var ask = Application.OpenForms.OfType<FieldForm>().FirstOrDefault();
                if (ask != null) ((Button)ask.AcceptButton).PerformClick();
                var it = Field<ListView>(w, "_lvInbox").Items.Cast<ListViewItem>().FirstOrDefault(o => o.SubItems[1].Text == "R&D");
                if (!asked && ask == null && it != null)
                {
                    asked = it.Selected = true;
                    w.BeginInvoke(new Action(() => typeof(MainForm).GetMethod("SendItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null)));
                }
                string st = Drawn(Field<ToolStripStatusLabel>(w, "_stSave").Text);
                // LastIndexOf gives -1 when no separator is present, and Math.Max turns that into
                // 0 so the whole text is returned.
                return st.Substring(Math.Max(0, st.LastIndexOf(" · ")));
            }, want));
        }

        [Fact]
        public async Task StepSentToADayIsTickedByItsTask()
        {
            var kg = Book.K("goals", "main"); var kd = Book.K("day", "2030-04-01");
            var b = await Loaded(kg, kd);
            Doc goals = b.Doc("goals", "main"), day = b.Doc("day", kd.Value);
            var step = new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "t", "step" } };
            var goal = new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "t", "goal" }, { "why", "R&D" }, { "steps", new List<object> { step } } };
            JsonHelper.GetList(goals.Body, "list").Add(goal);
            await Save(b, goals);
            Assert.Null(PlannerUtil.StepToDay(goal, step, day));
            b.Touch(day);
            Assert.Equal(SaveState.Saved, await b.Flush(true));

            // The first pass marks the linked task d and expects the step ticked on the server.
            // The second pass returns it to empty and expects the tick removed, because this task
            // set it.
            foreach (var s in new[] { "d", "" })
            {
                var x = Find(Tasks(day), "step");
                string s0 = JsonHelper.GetString(x, "s");
                PlannerUtil.SetState(x, s);
                Assert.True(PlannerUtil.StepSync(x, s0, goals));
                await Save(b, goals, day);

                var f = await Loaded(kg);
                var g = Find(JsonHelper.GetList(f.Doc("goals", "main").Body, "list"), "goal");
                Assert.Equal(s == "d", JsonHelper.GetBool(Find(JsonHelper.GetList(g, "steps"), "step"), "d"));
            }

            string why = Localizer.T("왜 중요한지: ", "Why: ") + "R&D";
            // When the label uses mnemonics, & markers are collapsed before comparing, so R&D
            // matches only if the text escapes it.
            Assert.Equal(why, Shown(3, f => { var l = Field<Label>(f, "_goalWhy"); return l.UseMnemonic ? Drawn(l.Text) : l.Text; }, why));
        }

        [Fact]
        public async Task WeeklyGoalPlacedMovedAndDeletedTakesItsTask()
        {
            // 2030-05-14 and 2030-05-16 are the Tuesday and Thursday of ISO week 2030-W20, which
            // starts on 2030-05-13.
            var kw = Book.K("week", "2030-W20"); var k14 = Book.K("day", "2030-05-14"); var k16 = Book.K("day", "2030-05-16");
            var b = await Loaded(kw, k14, k16);
            Doc week = b.Doc("week", kw.Value), d14 = b.Doc("day", k14.Value), d16 = b.Doc("day", k16.Value);
            string id = PlannerUtil.NewId();
            JsonHelper.GetList(week.Body, "wg").Add(new Dictionary<string, object> { { "id", id }, { "t", "wg" } });
            await Save(b, week);

            // Asserts the move returned null, saves all three docs together, reloads them, and
            // counts on each day the tasks whose wk link is this week goal's id.
            async Task<int[]> After(string err)
            {
                Assert.Null(err);
                foreach (var d in new[] { week, d14, d16 }) b.Touch(d);
                Assert.Equal(SaveState.Saved, await b.Flush(true));
                var f = await Loaded(kw, k14, k16);
                return new[] { k14, k16 }.Select(k => Tasks(f.Doc("day", k.Value)).Count(o => JsonHelper.GetString((Dictionary<string, object>)o, "wk") == id)).ToArray();
            }

            Assert.Equal(new[] { 1, 0 }, await After(PlannerUtil.PlaceWg(week, id, k14.Value, null, d14)));
            // Reads the in-memory d14, where PlaceWg added its task with grade A.
            Assert.Equal("A", PlannerUtil.Grade(Find(Tasks(d14), "wg")));
            // Moving to the 16th removes the task from the 14th and adds one on the 16th.
            Assert.Equal(new[] { 0, 1 }, await After(PlannerUtil.PlaceWg(week, id, k16.Value, d14, d16)));
            // Deleting the week goal also removes its task from the 16th.
            Assert.Equal(new[] { 0, 0 }, await After(PlannerUtil.DelWg(week, id, d16)));
            Assert.Empty(JsonHelper.GetList((await Loaded(kw)).Doc("week", kw.Value).Body, "wg"));
        }

        [Fact]
        public async Task SavingAsksOnConflictAndTogetherDropsTheChange()
        {
            var k = Book.K("day", "2030-06-01");
            Book a = await Loaded(k), b = await Loaded(k);
            Doc da = a.Doc("day", k.Value), db = b.Doc("day", k.Value);
            int askedA = 0, askedB = 0;
            bool takeB = true;
            a.AskConflict = d => { askedA++; return true; };
            b.AskConflict = d => { askedB++; return takeB; };

            da.Body["log"] = "A1"; await Save(a, da);
            // b still holds the version both Books read, so after a's save its put gets 409.
            // AskConflict answers true, so b takes the server body A1 and Took counts it.
            db.Body["log"] = "B1"; await Save(b, db);          // 예: 서버 내용으로
            Assert.Equal(1, askedB);
            Assert.Equal("A1", JsonHelper.GetString(db.Body, "log"));
            Assert.Equal(1, b.Took);

            da.Body["log"] = "A2"; await Save(a, da);
            takeB = false;
            // Answering false adopts the server version and resends, so B2 overwrites A2.
            db.Body["log"] = "B2"; await Save(b, db);          // 아니요: 이 PC 내용으로 덮는다
            Assert.Equal(2, askedB);
            Assert.Equal("B2", JsonHelper.GetString((await Loaded(k)).Doc("day", k.Value).Body, "log"));
            // a's version is now older than b's overwrite, so a is asked; it takes the server body
            // B2, and A3 is not written.
            da.Body["log"] = "A3"; await Save(a, da);          // 이제 다른 쪽이 묻는다
            Assert.Equal(1, askedA);

            da.Body["log"] = "A4"; await Save(a, da);
            db.Body["log"] = "B4"; b.Touch(db);
            // With together the 409 is not asked about: b's edit is dropped and no doc stays
            // dirty. The Load then brings in A4 because V was left at the older version.
            Assert.Equal(SaveState.Conflict, await b.Flush(true));
            Assert.Equal(2, askedB);
            Assert.False(b.AnyDirty);
            Assert.True(await b.Load(new[] { k }));
            Assert.Equal("A4", JsonHelper.GetString(db.Body, "log"));
        }

        [Fact]
        public async Task ClearDayEmptiesItOnTheServer()
        {
            var k = Book.K("day", "2030-07-01");
            var b = await Loaded(k);
            Tasks(b.Doc("day", k.Value)).Add(PlannerUtil.NewTask("gone soon", "A"));
            await Save(b, b.Doc("day", k.Value));
            Assert.True(await b.Delete(b.Doc("day", k.Value)));
            var d = (await Loaded(k)).Doc("day", k.Value);
            Assert.Empty(d.Body);
            // The reloaded doc must be empty with a version above 1, so the delete is expected to
            // advance the version past the one from the save.
            Assert.True(d.V > 1);
        }
    }
}
