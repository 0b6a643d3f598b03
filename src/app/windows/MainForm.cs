/*
 * A planner window that keeps day, week, month, goals, base and inbox documents in a Book backed
 * by a PvApi client, with one tab per kind. Switching tabs runs ShowTab, which loads the documents
 * that tab needs by kind and key; RenderTab then redraws the tab while the _painting flag stops
 * the controls' change handlers from writing back. Edits change a document's Body dictionaries in
 * place and go through Touch, which marks the document and restarts a short debounce timer whose
 * tick calls DoFlush; a failed save starts a slower retry timer. Actions that change several
 * documents at once go through Multi, which saves, reloads, applies and saves again, with one
 * retry after a conflict. A 401 from any load or save ends in KeyLost, and closing the window
 * waits for pending saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PlannerV
{
    // 창 하나에 탭 여섯 개 — 오늘, 주간, 월간, 목표, 가치·사명, 할 일 모음.
    // 목표 탭은 장기 목표(잘되면 끝내는 목표)를 다룬다. 가치·사명 탭은 목표가 기대는 밑바탕이다.
    internal sealed class MainForm : Form
    {
        private readonly PvApi _api;
        private readonly Book _book;
        /// <summary>
        /// _save is the 1.2-second debounce that Touch restarts on every edit, so a save runs after
        /// a pause in typing. _retry waits 15 seconds after a failed save and flushes again only if
        /// something is still dirty.
        /// </summary>
        private readonly System.Windows.Forms.Timer _save, _retry;
        private readonly TabControl _tabs;
        private readonly ToolStripStatusLabel _stConn, _stSave, _stVer;
        /// <summary>
        /// _painting is true only while RenderTab runs, so handlers fired by filling controls do
        /// not write back or Touch. _closing lets the next close through without saving, and
        /// _closingSave blocks a second close request while the close-time save is still running.
        /// </summary>
        private bool _painting, _closing, _closingSave;
        private int _seq;                      // ShowTab() 의 비동기 재진입을 거르는 순번
        /// <summary>
        /// Display name for the status bar. It stays empty, which shows "Connecting", until the
        /// "me" call in OnShown returns a name.
        /// </summary>
        private string _who;

        // 지금 보고 있는 날·주·달.
        private string _day, _week, _month;

        private readonly DateTimePicker _dayPick = new DateTimePicker { Format = DateTimePickerFormat.Long, Width = 210 };
        /// <summary>
        /// Columns are the status symbol from Sym, the order label from PlannerUtil.Order, the task
        /// text and the joined marks. List stretches the last column to fill the width.
        /// </summary>
        private readonly ListView _lvTasks = List(("", 34), (Localizer.T("번호", "No."), 54), (Localizer.T("업무", "Task"), 360), (Localizer.T("표시", "Marks"), 220));
        private readonly ListView _lvEv = List((Localizer.T("시작", "Start"), 64), (Localizer.T("끝", "End"), 64), (Localizer.T("일정", "Event"), 230), (Localizer.T("장소", "Place"), 120));
        private readonly ComboBox _addGrade = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 54 };
        private readonly TextBox _addText = new TextBox { MaxLength = 200 };
        private readonly TextBox _tbLog = Area(20000);
        private readonly TextBox _tbGood = Area(4000);
        private readonly TextBox _tbLearn = Area(4000);
        private readonly Label _weekLbl = new Label { AutoSize = true, Font = new Font(Localizer.FontName, 11F, FontStyle.Bold), Margin = new Padding(8, 7, 8, 0) };
        private readonly ListView _lvWg = List((Localizer.T("역할", "Role"), 120), (Localizer.T("이번 주 큰 목표", "Big goal this week"), 320), (Localizer.T("요일", "Day"), 120), (Localizer.T("끝냄", "Done"), 60));
        /// <summary>
        /// The four renewal rows, indexed the same way as ShKeys and the names in TabWeek: body,
        /// mind, social, spirit.
        /// </summary>
        private readonly CheckBox[] _shD = new CheckBox[4];
        private readonly TextBox[] _shT = new TextBox[4];
        private readonly TextBox _tbWrv = Area(4000);
        private readonly Label _monthLbl = new Label { AutoSize = true, Font = new Font(Localizer.FontName, 11F, FontStyle.Bold), Margin = new Padding(8, 7, 8, 0) };
        private readonly ListView _lvMg = List((Localizer.T("이번 달 목표", "Goal this month"), 420), (Localizer.T("끝냄", "Done"), 60));
        private readonly ListView _lvMonthDays = List((Localizer.T("날짜", "Date"), 110), (Localizer.T("업무", "Tasks"), 90), (Localizer.T("끝냄", "Done"), 70), (Localizer.T("일정", "Events"), 70));
        private readonly ListView _lvGoals = List((Localizer.T("목표", "Goal"), 260), (Localizer.T("기한", "Due"), 96), (Localizer.T("진행", "Progress"), 80));
        private readonly ListView _lvSteps = List((Localizer.T("중간 단계", "Step"), 300), (Localizer.T("기한", "Due"), 96), (Localizer.T("끝냄", "Done"), 60));
        private readonly Label _goalWhy = new Label { Dock = DockStyle.Top, AutoSize = false, UseMnemonic = false, Height = 54, ForeColor = SystemColors.GrayText, Padding = new Padding(2, 4, 2, 4) };
        private readonly TextBox _tbMission = Area(20000);
        private readonly ListView _lvValues = List((Localizer.T("가치", "Value"), 160), (Localizer.T("한 줄 설명", "Note"), 320));
        private readonly ListView _lvRoles = List((Localizer.T("역할", "Role"), 300));
        private readonly ListView _lvInbox = List((Localizer.T("등급", "Grade"), 60), (Localizer.T("할 일", "To do"), 380), (Localizer.T("메모", "Note"), 260));

        /// <summary>
        /// Builds the whole UI but makes no network call; the first request and the first load
        /// happen in OnShown. The key goes only to the PvApi client, and who is the first
        /// status-bar name until the server sends its own.
        /// </summary>
        public MainForm(string key, string who)
        {
            _who = who ?? "";
            _api = new PvApi(key, Localizer.Ua, Localizer.Lang);
            // The Book calls AskConflict when a save finds the document already changed elsewhere,
            // so the choice is made in a dialog owned by this form.
            _book = new Book(_api) { AskConflict = AskConflict };
            _save = new System.Windows.Forms.Timer { Interval = 1200 };
            _retry = new System.Windows.Forms.Timer { Interval = 15000 };
            _tabs = new TabControl { Dock = DockStyle.Fill };
            _stConn = new ToolStripStatusLabel();
            _stSave = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _stVer = new ToolStripStatusLabel();

            // Start on today's day key, this week's key and this month in "yyyy-MM" form. The
            // invariant culture keeps the month key in Western digits whatever the user's locale.
            _day = PlannerUtil.Today();
            _week = PlannerUtil.WeekKey(DateTime.Today);
            _month = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);

            // DPI scaling against a 96-DPI baseline, so the pixel sizes used throughout this form
            // grow on high-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(Localizer.FontName, 9.5F);
            Text = Localizer.AppName;
            Icon = Res.AppIcon() ?? Icon;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 740);
            MinimumSize = new Size(900, 600);
            KeyPreview = true;   // F5·Ctrl+S 같은 창 단축키를 칸 입력 중에도 받는다

            // --- 메뉴 ---
            var menu = new MenuStrip();
            var mFile = new ToolStripMenuItem(Localizer.T("파일(&F)", "&File"));
            // F5 runs Reload, which saves pending edits before loading again, so a refresh does
            // not start while unsaved changes are waiting.
            mFile.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("새로 고침", "Refresh"), null, async (s, e) => await Reload(), Keys.F5));
            // Ctrl+S calls DoFlush directly instead of waiting for the debounce timer.
            mFile.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("지금 저장", "Save now"), null, async (s, e) => await DoFlush(),
                Keys.S | Keys.Control));
            mFile.DropDownItems.Add(new ToolStripSeparator());
            mFile.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("웹에서 열기", "Open on the web"), null, (s, e) => Web.Open(Localizer.SiteUrl)));
            mFile.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("키 바꾸기…", "Change key…"), null, (s, e) => ChangeKey()));
            mFile.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("이 PC 에서 키 지우기", "Remove key from this PC"), null, (s, e) => ForgetKey()));
            mFile.DropDownItems.Add(new ToolStripSeparator());
            mFile.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("끝내기", "Exit"), null, (s, e) => Close()));
            var mHelp = new ToolStripMenuItem(Localizer.T("도움말(&H)", "&Help"));
            mHelp.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("사용 안내(웹)", "How to use (web)"), null, (s, e) => Web.Open(Localizer.SiteUrl)));
            mHelp.DropDownItems.Add(new ToolStripMenuItem(Localizer.T("정보", "About"), null, (s, e) => { using (var f = new AboutForm()) f.ShowDialog(this); }));
            menu.Items.AddRange(new ToolStripItem[] { mFile, mHelp });
            MainMenuStrip = menu;

            // --- 상태줄 ---
            var bar = new StatusStrip();
            _stVer.Text = Localizer.T("버전 ", "Version ") + "1.0";
            bar.Items.AddRange(new ToolStripItem[] { _stConn, _stSave, _stVer });

            // --- 탭 ---
            _tabs.TabPages.Add(TabDay());
            _tabs.TabPages.Add(TabWeek());
            _tabs.TabPages.Add(TabMonth());
            _tabs.TabPages.Add(TabGoals());
            _tabs.TabPages.Add(TabBase());
            _tabs.TabPages.Add(TabInbox());
            // Each tab change starts an async load. ShowTab's sequence number makes an older load
            // quietly drop its result if the user switches again before it finishes.
            _tabs.SelectedIndexChanged += async (s, e) => await ShowTab();

            Controls.Add(_tabs);
            Controls.Add(menu);
            Controls.Add(bar);

            // The tick stops the timer before awaiting, so the timer cannot fire again while
            // DoFlush is still running.
            _save.Tick += async (s, e) => { _save.Stop(); await DoFlush(); };
            // The retry only flushes if the Book still reports dirty documents, since an earlier
            // manual or debounced save may already have succeeded.
            _retry.Tick += async (s, e) => { _retry.Stop(); if (_book.AnyDirty) await DoFlush(); };
        }

        /// <summary>
        /// Shown runs once: it sends the app version to "me", takes the display name and any newer
        /// version from the reply, then loads the first tab. A 401 hands control to KeyLost and
        /// skips the load; other failures only show a red status line before loading anyway.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SetConn();
            var me = await _api.Call("me", new Dictionary<string, object> { { "app", "1.0" } });
            if (me.Ok)
            {
                _who = JsonHelper.GetString(me.J, "name");
                SetConn();
                var latest = JsonHelper.GetString(me.J, "latest");
                // An empty "latest" or one that is not newer than the built-in version leaves the
                // version label alone.
                if (latest != "" && Newer(latest, "1.0"))
                    _stVer.Text = Localizer.T("새 버전 ", "New version ") + latest + Localizer.T(" 있어요 · 웹에서 내려받기", " · download on the web");
            }
            else if (me.Status == 401) { KeyLost(me.Err); return; }
            else SetSave(Msg.Err(me.Status, me.Err), true);
            await ShowTab();
        }

        // a 가 b 보다 새 판인가(1.9.1 과 1.10 을 제대로 비교한다).
        private static bool Newer(string a, string b)
        {
            Version va, vb;
            // Version.TryParse needs at least two numeric parts, so a bare "2" or any text that
            // does not parse makes this false and no update notice appears.
            return Version.TryParse(a, out va) && Version.TryParse(b, out vb) && va > vb;
        }

        /// <summary>
        /// Ampersands are doubled as in SetSave, so a name such as "A&amp;B" shows literally
        /// instead of as a mnemonic.
        /// </summary>
        private void SetConn() { _stConn.Text = _who != "" ? Localizer.T("연결됨: ", "Connected: ") + _who.Replace("&", "&&") : Localizer.T("연결 중", "Connecting"); }
        private void SetSave(string s, bool err = false)
        {
            _stSave.Text = s.Replace("&", "&&");   // 상태줄은 & 를 밑줄 표시로 읽는다
            // Errors show in dark red; every other message goes back to the normal control text
            // colour.
            _stSave.ForeColor = err ? Color.FromArgb(180, 35, 24) : SystemColors.ControlText;
        }

        // ==================================================================
        //  공용 부품
        // ==================================================================
        private static ListView List(params (string, int)[] cols)
        {
            // Every list in this form is a single-select details view with full-row selection.
            // HideSelection is off, so the selected row stays visible when focus moves to the
            // buttons.
            var lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, Dock = DockStyle.Fill, GridLines = false };
            foreach (var (h, w) in cols) lv.Columns.Add(h, w);
            // On resize the last column takes whatever width the others leave, minus 4 pixels, and
            // never less than 60. For example, a 700-pixel task list with 34+54+360 = 448 in the
            // first three columns gives 700 − 448 − 4 = 248.
            lv.Resize += (s, e) =>
            {
                if (lv.Columns.Count <= 1) return;
                int used = 0;
                for (int i = 0; i < lv.Columns.Count - 1; i++) used += lv.Columns[i].Width;
                lv.Columns[lv.Columns.Count - 1].Width = Math.Max(60, lv.ClientSize.Width - used - 4);
            };
            return lv;
        }

        // 처음 그림을 잡은 다음 창 크기에 맞춰 가름대 위치를 잡는다.
        // (아직 작은 초기 크기에서 잡은 위치가 나중에 커진 칸을 누르는 일을 막는다.)
        private static void Fit(TabPage page, Action a)
        {
            bool done = false;
            // The layout action runs at most once, and only after the page is at least 200×150.
            // VisibleChanged defers through BeginInvoke so the page has its real size first, and
            // Resize covers a page that is already visible but still growing.
            Action go = () => { if (done || page.Width < 200 || page.Height < 150) return; done = true; a(); };
            page.VisibleChanged += (s, e) => { if (page.Visible) page.BeginInvoke(go); };
            page.Resize += (s, e) => { if (page.Visible) go(); };
        }

        private static void Split(SplitContainer sc, double r)
        {
            // Distance is the given fraction of the container's length along its split axis; a
            // 1000-pixel-wide vertical split at 0.56 gets 560. Values that would break a panel's
            // minimum size are skipped, and the try/catch drops any exception WinForms still
            // raises for the distance.
            int len = sc.Orientation == Orientation.Vertical ? sc.Width : sc.Height;
            int d = (int)(len * r);
            if (d <= sc.Panel1MinSize || d >= len - sc.Panel2MinSize - sc.SplitterWidth) return;
            try { sc.SplitterDistance = d; } catch (Exception) { }
        }

        /// <summary>
        /// Multiline box with vertical scroll that takes Enter as a new line, filling its parent.
        /// max is the character limit the user can type.
        /// </summary>
        private static TextBox Area(int max)
        {
            return new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                MaxLength = max, Dock = DockStyle.Fill };
        }

        /// <summary>
        /// Auto-sized button at least 30 pixels tall, with the click handler wired here so call
        /// sites stay one line.
        /// </summary>
        private static Button Btn(string t, EventHandler fn)
        {
            var b = new Button { Text = t, AutoSize = true, MinimumSize = new Size(0, 30),
                Margin = new Padding(0, 4, 6, 4) };
            b.Click += fn;
            return b;
        }

        /// <summary>
        /// Top-docked, auto-sized row that wraps its controls onto more lines when the window is
        /// narrow.
        /// </summary>
        private static FlowLayoutPanel Bar(params Control[] cs)
        {
            var f = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = new Padding(0, 2, 0, 2) };
            f.Controls.AddRange(cs);
            return f;
        }

        private static GroupBox Group(string t, params Control[] cs)
        {
            var g = new GroupBox { Text = t, Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 8) };
            // Fill-docked controls are added first on purpose. WinForms docks from the last-added
            // control backwards, so the top and bottom bars claim their edges before the filling
            // control takes the space that is left.
            foreach (var c in cs) if (c.Dock == DockStyle.Fill) g.Controls.Add(c);
            foreach (var c in cs) if (c.Dock != DockStyle.Fill) g.Controls.Add(c);
            return g;
        }

        // --- 날짜 표시 ---
        private static string Md(string ymd)
        {
            // Invalid day text gives an empty label instead of throwing. Korean uses the month-day
            // form with the ko-KR culture; other languages use the invariant culture's short month
            // name and day.
            if (!PlannerUtil.IsYmd(ymd)) return "";
            var d = PlannerUtil.ParseYmd(ymd);
            return d.ToString(Localizer.Ko ? "M월 d일" : "MMM d", Localizer.Ko ? CultureInfo.GetCultureInfo("ko-KR") : CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Index 0 is Monday and 6 is Sunday. Callers pass PlannerUtil.Dow results or a 0–6 offset
        /// from the week's Monday.
        /// </summary>
        private static string WdName(int i) { return (Localizer.Ko ? new[] { "월", "화", "수", "목", "금", "토", "일" }
            : new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" })[i]; }

        /// <summary>
        /// Returns the JSON object stored in the first selected row's Tag, or null when nothing is
        /// selected or the Tag is not a dictionary.
        /// </summary>
        private Dictionary<string, object> Sel(ListView lv)
        {
            return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as Dictionary<string, object> : null;
        }

        // id 로 항목을 찾아 고른다(목록이 다시 그려져도 고른 자리를 잃지 않도록).
        private void Reselect(ListView lv, string id)
        {
            // A null id does nothing. Otherwise the first row whose object has that id is
            // selected, focused and scrolled into view, and the search stops there.
            if (id == null) return;
            foreach (ListViewItem it in lv.Items)
            {
                var o = it.Tag as Dictionary<string, object>;
                if (o != null && JsonHelper.GetString(o, "id") == id) { it.Selected = it.Focused = true; it.EnsureVisible(); return; }
            }
        }

        // 불러오지 못한 문서는 고쳐도 저장하지 않는다.
        private void Touch(Doc d)
        {
            // After marking the document, the debounce is restarted, not just started. Each edit
            // therefore pushes the save back another 1.2 seconds, and continuous typing saves once
            // after the pause.
            if (!d.Loaded) { SetSave(Localizer.T("불러오지 못한 내용이라 저장하지 않아요. F5 로 다시 불러와 주세요.", "Not loaded, so not saved. Press F5 to reload."), true); return; }
            _book.Touch(d);
            SetSave(Localizer.T("고친 내용 저장 대기", "Unsaved changes"), false);
            _save.Stop(); _save.Start();
        }

        // 저장하는 사이에 다른 데서 바뀌었을 때 ‥ 어느 쪽으로 할지 묻는다.
        private bool AskConflict(Doc d)
        {
            // Returns true when the user picks Yes, which keeps the server version; No, the
            // default-off choice, returns false and keeps this PC's edits. Yes is the default
            // button.
            string what = DocName(d);
            var r = MessageBox.Show(this, Localizer.T(what + " 을(를) 다른 기기에서 먼저 바꿨어요.\n\n" +
                "예: 서버 내용으로 바꿔요(이 PC 에서 고친 것은 버려요).\n" +
                "아니요: 이 PC 내용으로 덮어요.",
                what + " was changed on another device first.\n\n" +
                "Yes: use the server version (drop changes made here).\nNo: keep this PC's version and overwrite."),
                Localizer.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            return r == DialogResult.Yes;
        }
        private static string DocName(Doc d)
        {
            // Inbox and any kind not listed fall to the default label.
            switch (d.Kind)
            {
                case "day": return Md(d.Dkey) + Localizer.T(" 플래너", " planner");
                case "week": return d.Dkey + Localizer.T(" 주간 계획", " weekly plan");
                case "month": return d.Dkey + Localizer.T(" 월간 목표", " monthly goals");
                case "goals": return Localizer.T("목표", "Goals");
                case "base": return Localizer.T("가치·사명", "Values & mission");
                default: return Localizer.T("할 일 모음", "To-do list");
            }
        }

        // --- 저장 ---
        private async Task<bool> DoFlush()
        {
            // Cancels a pending debounce so this flush is the only one in flight. With nothing
            // dirty it just reports Saved.
            _save.Stop();
            if (!_book.AnyDirty) { SetSave(Localizer.T("저장됨", "Saved")); return true; }
            SetSave(Localizer.T("저장 중…", "Saving…"));
            // Snapshot of the Book's Took counter. A different value after the flush makes the tab
            // redraw, so the screen matches what the Book now holds.
            int took = _book.Took;
            var st = SaveState.Busy;
            // Up to six rounds: each waits for the Book to go idle, then flushes, and stops as
            // soon as the result is neither Busy nor Pending.
            for (int i = 0; i < 6; i++)
            {
                await _book.WaitIdle();
                st = await _book.Flush(false);
                if (st != SaveState.Busy && st != SaveState.Pending) break;
            }
            // The form may have closed during the awaits; then nothing more is touched.
            if (IsDisposed) return false;
            if (_book.Took != took) RenderTab();
            // Saved or Pending with nothing left dirty counts as success and shows the save time.
            if (st == SaveState.Saved || st == SaveState.Pending)
            {
                if (!_book.AnyDirty) { SetSave(Localizer.T("저장됨 ", "Saved ") + DateTime.Now.ToString("HH:mm")); return true; }
            }
            // Still Busy or Pending after six rounds: the debounce is restarted so a later tick
            // tries again, and this call reports false.
            if (st == SaveState.Pending || st == SaveState.Busy)
            {
                SetSave(Localizer.T("고친 내용 저장 대기", "Unsaved changes"));
                _save.Start();
                return false;
            }
            // Any other outcome is an error. 401 means the key no longer works and goes to
            // KeyLost; anything else shows the error and starts the 15-second retry.
            if (_book.LastStatus == 401) { KeyLost(_book.LastErr); return false; }
            SetSave(Msg.Err(_book.LastStatus, _book.LastErr) + Localizer.T(" · 잠시 뒤 다시 저장해요", " · will retry"), true);
            _retry.Stop(); _retry.Start();
            return false;
        }

        /// <summary>
        /// Loads the given kind/key pairs into the Book and reports success. On failure the status
        /// line asks for F5, and a 401 goes to KeyLost instead.
        /// </summary>
        private async Task<bool> LoadDocs(params KeyValuePair<string, string>[] keys)
        {
            SetSave(Localizer.T("불러오는 중…", "Loading…"));
            bool ok = await _book.Load(keys);
            if (IsDisposed) return false;
            if (!ok)
            {
                if (_book.LastStatus == 401) { KeyLost(_book.LastErr); return false; }
                SetSave(Msg.Err(_book.LastStatus, _book.LastErr) + Localizer.T(" · F5 로 다시 불러와 주세요", " · press F5 to reload"), true);
                return false;
            }
            // A successful load can still leave dirty documents, and the status line says so
            // instead of Saved.
            SetSave(_book.AnyDirty ? Localizer.T("고친 내용 저장 대기", "Unsaved changes") : Localizer.T("저장됨", "Saved"));
            return true;
        }

        /// <summary>
        /// Maps error codes returned by the PlannerUtil operations run through Multi. Any other
        /// code, including "gone", gets the item-changed message.
        /// </summary>
        private static string ErrText(string err)
        {
            switch (err)
            {
                case "full": return Localizer.T("그날 업무가 너무 많아요(200개까지).", "That day has too many tasks (200 max).");
                case "none": return Localizer.T("가져올 업무가 없어요.", "Nothing to bring over.");
                case "same": return Localizer.T("같은 날이에요.", "That is the same day.");
                default: return Localizer.T("그 항목이 이미 바뀌었어요. 새로 고침 뒤 다시 해 주세요.", "That item has changed. Refresh and try again.");
            }
        }

        // 다시 읽는 사이 사라진 항목 — 알리고 새로 보여 준다.
        private void Gone()
        {
            Msg.Warn(this, ErrText("gone"));
            RenderTab();
        }

        // 옮기기·돌려놓기로 한꺼번에 건드린 문서를 저장한다. 상대가 먼저 바꿨으면 최신으로 한 번 다시 한다.
        private async Task<bool> Multi(KeyValuePair<string, string>[] load, KeyValuePair<string, string>[] touch,
            Func<string> apply)
        {
            // The page is disabled for the whole operation and re-enabled in finally, so the user
            // cannot start a second change halfway through. The result is true only when the save
            // ends Saved or Pending.
            var page = _tabs.SelectedTab;
            page.Enabled = false;
            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Pending edits must be saved first so the reload and apply start from server
                    // data. If that save fails, nothing is applied and the user is told to try
                    // later.
                    if (_book.AnyDirty && !await DoFlush()) { Msg.Warn(this, Localizer.T("먼저 저장하지 못했어요. 잠시 뒤 다시 해 주세요.", "Could not save first. Please try again shortly.")); return false; }
                    if (!await LoadDocs(load)) return false;
                    // apply returns null on success or an error code. Its changes are made on the
                    // freshly loaded documents held by the Book.
                    string err = apply();
                    if (err != null)
                    {
                        // 서버 내용을 다시 읽어 적용하지 못한 고침을 버린다.
                        await LoadDocs(load);
                        RenderTab();
                        if (err == "none") Msg.Info(this, ErrText(err));
                        else Msg.Warn(this, ErrText(err));
                        return false;
                    }
                    // Only the touch keys are marked for saving. StepSend loads the goals document
                    // to read from but touches only the day.
                    foreach (var t in touch) _book.Touch(_book.Doc(t.Key, t.Value));
                    RenderTab();
                    SetSave(Localizer.T("저장 중…", "Saving…"));
                    await _book.WaitIdle();
                    // A Conflict result falls out of this block and the loop runs once more on
                    // freshly loaded data. Two conflicts in a row reach the final reload and
                    // warning below.
                    var st = await _book.Flush(true);
                    if (IsDisposed) return false;
                    if (st != SaveState.Conflict)
                    {
                        if (st == SaveState.Saved || st == SaveState.Pending)
                        {
                            SetSave(Localizer.T("저장됨 ", "Saved ") + DateTime.Now.ToString("HH:mm"));
                            RenderTab();
                            return true;
                        }
                        if (_book.LastStatus == 401) { KeyLost(_book.LastErr); return false; }
                        SetSave(Msg.Err(_book.LastStatus, _book.LastErr) + Localizer.T(" · 잠시 뒤 다시 저장해요", " · will retry"), true);
                        _retry.Stop(); _retry.Start();
                        RenderTab();
                        return false;
                    }
                }
                await LoadDocs(load);
                RenderTab();
                Msg.Warn(this, Localizer.T("다른 기기에서 먼저 바뀌어 적용하지 못했어요. 다시 해 주세요.", "It changed on another device first, so it was not applied. Please try again."));
                return false;
            }
            finally { if (!IsDisposed) page.Enabled = true; }
        }
        private static KeyValuePair<string, string>[] Ks(params KeyValuePair<string, string>[] k)
        {
            // Removes pairs with an empty key value, such as the day of a weekly goal with no day,
            // and any exact duplicate pairs. DelWg on a goal without a day therefore loads and
            // touches only the week document.
            return k.Where(x => x.Value != "").Distinct().ToArray();
        }
        /// <summary>
        /// Saves first if anything is dirty, then loads the current tab again.
        /// </summary>
        private async Task Reload()
        {
            if (_book.AnyDirty) await DoFlush();
            await ShowTab();
        }

        // ==================================================================
        //  탭 전환
        // ==================================================================
        private string Tab { get { return new[] { "day", "week", "month", "goals", "base", "inbox" }[Math.Max(0, _tabs.SelectedIndex)]; } }

        private async Task ShowTab()
        {
            // Each call takes a new number. After the await, a result whose number is no longer
            // the latest is dropped, so only the last tab switch or navigation draws.
            int my = ++_seq;
            var page = _tabs.SelectedTab;
            if (page == null) return;
            // The page stays disabled while loading. A failed load returns before re-enabling it,
            // leaving it disabled until a later ShowTab succeeds, for example through F5.
            page.Enabled = false;
            var keys = new List<KeyValuePair<string, string>>();
            switch (Tab)
            {
                // The day tab also needs the goals document: RenderDay shows linked goal titles
                // and status changes may update goal steps.
                case "day": keys.Add(Book.K("day", _day)); keys.Add(Book.K("goals", "main")); break;
                // The week tab needs the base document for role names.
                case "week": keys.Add(Book.K("week", _week)); keys.Add(Book.K("base", "main")); break;
                case "month":
                    keys.Add(Book.K("month", _month));
                    var mf = PlannerUtil.ParseYmd(_month + "-01");
                    // The month tab loads every day of the month, 28 to 31 documents, so
                    // RenderMonth can count tasks and events per day. The loop runs from the first
                    // day until the month changes.
                    for (var d = mf; d.Month == mf.Month; d = d.AddDays(1)) keys.Add(Book.K("day", PlannerUtil.Ymd(d)));
                    break;
                case "goals": keys.Add(Book.K("goals", "main")); keys.Add(Book.K("base", "main")); break;
                case "base": keys.Add(Book.K("base", "main")); break;
                default: keys.Add(Book.K("inbox", "main")); break;
            }
            bool ok = await LoadDocs(keys.ToArray());
            // Stale or closed: leave everything, including the page's enabled state, to the newer
            // call.
            if (my != _seq || IsDisposed) return;
            if (!ok) return;
            RenderTab();
            page.Enabled = true;
        }

        private void RenderTab()
        {
            // Set for the whole redraw and cleared in finally even if a render throws, so control
            // events raised while filling are ignored.
            _painting = true;
            try
            {
                switch (Tab)
                {
                    case "day": RenderDay(); break;
                    case "week": RenderWeek(); break;
                    case "month": RenderMonth(); break;
                    case "goals": RenderGoals(); break;
                    case "base": RenderBase(); break;
                    default: RenderInbox(); break;
                }
            }
            finally { _painting = false; }
        }

        // ==================================================================
        //  오늘
        // ==================================================================
        private Doc DayDoc { get { return _book.Doc("day", _day); } }
        private Doc GoalsDoc { get { return _book.Doc("goals", "main"); } }

        // 달력은 2000-01-01 ~ 2100-12-31 만 다룬다.
        private async Task GoDay(string d)
        {
            // The bounds are compared as text, which orders correctly for zero-padded
            // year-month-day strings and matches the picker's MinDate and MaxDate. Anything
            // outside them or malformed is ignored.
            if (!PlannerUtil.IsYmd(d) || string.CompareOrdinal(d, "2000-01-01") < 0 || string.CompareOrdinal(d, "2100-12-31") > 0) return;
            _day = d;
            await ShowTab();
        }

        private TabPage TabDay()
        {
            var p = new TabPage(Localizer.T("오늘", "Today")) { Padding = new Padding(8) };
            _dayPick.MinDate = new DateTime(2000, 1, 1);
            _dayPick.MaxDate = new DateTime(2100, 12, 31);
            // RenderDay sets the picker's Value, and the _painting check keeps that from starting
            // another navigation.
            _dayPick.ValueChanged += async (s, e) => { if (_painting) return; await GoDay(PlannerUtil.Ymd(_dayPick.Value)); };
            var row = Bar(
                Btn("◀", async (s, e) => await GoDay(PlannerUtil.AddDays(_day, -1))), _dayPick,
                Btn("▶", async (s, e) => await GoDay(PlannerUtil.AddDays(_day, 1))),
                Btn(Localizer.T("오늘", "Today"), async (s, e) => await GoDay(PlannerUtil.Today())),
                Btn(Localizer.T("어제 못 끝낸 업무 가져오기", "Bring yesterday's unfinished"), async (s, e) => await Bring()),
                Btn(Localizer.T("이 날 지우기", "Clear this day"), async (s, e) => await ClearDay()));

            _addGrade.Items.AddRange(new object[] { "A", "B", "C" });
            _addGrade.SelectedIndex = 0;
            _addText.Width = 300;
            // Enter in the text box adds the task. SuppressKeyPress stops the key from reaching
            // the box, which would otherwise beep.
            _addText.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddTask(); } };
            var addr = Bar(new Label { Text = Localizer.T("새 업무", "New task"), AutoSize = true, Margin = new Padding(0, 9, 6, 0) },
                _addGrade, _addText, Btn(Localizer.T("넣기", "Add"), (s, e) => AddTask()));

            var editr = Bar(Btn(Localizer.T("상태 바꾸기(Space)", "Status (Space)"), (s, e) => CycleTask()),
                Btn(Localizer.T("고치기", "Edit"), (s, e) => EditTask()),
                Btn("▲", (s, e) => MoveTask(-1)), Btn("▼", (s, e) => MoveTask(1)),
                Btn(Localizer.T("메뉴…", "More…"), (s, e) => { var b = (Control)s; TaskMenu().Show(b, new Point(0, b.Height)); }));
            // Keyboard on the task list: Space cycles status, F2 or Enter edits, Delete removes,
            // and Alt+Up or Alt+Down moves within the grade.
            _lvTasks.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Space) { e.Handled = e.SuppressKeyPress = true; CycleTask(); }
                else if (e.KeyCode == Keys.F2 || e.KeyCode == Keys.Return) { e.Handled = true; EditTask(); }
                else if (e.KeyCode == Keys.Delete) { e.Handled = true; RemoveTask(); }
                else if (e.Alt && e.KeyCode == Keys.Up) { e.Handled = true; MoveTask(-1); }
                else if (e.Alt && e.KeyCode == Keys.Down) { e.Handled = true; MoveTask(1); }
            };
            _lvTasks.DoubleClick += (s, e) => EditTask();
            _lvTasks.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && Sel(_lvTasks) != null) TaskMenu().Show(_lvTasks, e.Location);
            };
            var gT = Group(Localizer.T("우선 업무", "Priority tasks"), addr, _lvTasks, editr);
            // Bar already docks to the top, so Group placed both rows after the list. Docking
            // editr to the bottom afterwards moves it under the list.
            addr.Dock = DockStyle.Top; editr.Dock = DockStyle.Bottom;

            _lvEv.DoubleClick += (s, e) => EditEv(Sel(_lvEv));
            _lvEv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) DelEv(); };
            var evr = Bar(Btn(Localizer.T("일정 넣기", "Add event"), (s, e) => EditEv(null)),
                Btn(Localizer.T("고치기", "Edit"), (s, e) => EditEv(Sel(_lvEv))),
                Btn(Localizer.T("지우기", "Delete"), (s, e) => DelEv()));
            evr.Dock = DockStyle.Bottom;
            var gE = Group(Localizer.T("일정", "Schedule"), _lvEv, evr);

            // Every keystroke writes the trimmed text into the day's Body and Touches it; the
            // debounce turns this into one save. Text filled in by RenderDay is skipped through
            // _painting.
            _tbLog.TextChanged += (s, e) => { if (!_painting) { DayDoc.Body["log"] = PlannerUtil.CutMulti(_tbLog.Text, 20000); Touch(DayDoc); } };
            _tbGood.TextChanged += (s, e) => { if (!_painting) { DayDoc.Body["good"] = PlannerUtil.CutMulti(_tbGood.Text, 4000); Touch(DayDoc); } };
            _tbLearn.TextChanged += (s, e) => { if (!_painting) { DayDoc.Body["learn"] = PlannerUtil.CutMulti(_tbLearn.Text, 4000); Touch(DayDoc); } };
            var logGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            logGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); logGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            logGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); logGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            logGrid.Controls.Add(new Label { Text = Localizer.T("잘한 것", "What went well"), AutoSize = true }, 0, 0);
            logGrid.Controls.Add(new Label { Text = Localizer.T("배운 것", "What I learned"), AutoSize = true }, 1, 0);
            logGrid.Controls.Add(_tbGood, 0, 1); logGrid.Controls.Add(_tbLearn, 1, 1);
            var logSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            logSplit.Panel1.Controls.Add(_tbLog); logSplit.Panel2.Controls.Add(logGrid);
            var gL = Group(Localizer.T("일일 기록", "Daily log"), logSplit);

            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            right.Panel1.Controls.Add(gE); right.Panel2.Controls.Add(gL);
            var main = new SplitContainer { Dock = DockStyle.Fill };
            main.Panel1.Controls.Add(gT); main.Panel2.Controls.Add(right);
            p.Controls.Add(main);
            p.Controls.Add(row);
            // Splitter positions as fractions of the first real page size: tasks take 56% of the
            // width, events 42% of the right side, the free log 55% of the log box.
            Fit(p, () => { Split(main, 0.56); Split(right, 0.42); Split(logSplit, 0.55); });
            return p;
        }

        private void RenderDay()
        {
            var d = DayDoc;
            // Setting Value fires ValueChanged, which _painting turns into a no-op.
            _dayPick.Value = FieldForm.Clamp(PlannerUtil.ParseYmd(_day));

            // The selected task's id is kept so Reselect can restore the selection after the list
            // is rebuilt.
            string keep = JsonHelper.GetString(Sel(_lvTasks), "id");
            _lvTasks.BeginUpdate();
            _lvTasks.Items.Clear();
            var goals = JsonHelper.Items(JsonHelper.GetList(GoalsDoc.Body, "list"));
            // Order yields each task with its display label in the order shown, and the label
            // fills the "No." column.
            foreach (var pair in PlannerUtil.Order(JsonHelper.GetList(d.Body, "tasks")))
            {
                var t = pair.Key;
                string s = JsonHelper.GetString(t, "s");
                var marks = new List<string>();
                // Marks by state code: "f" (moved) shows the target date, "g" (handed over) shows
                // the person, and "fr" shows the day a task came from.
                if (s == "f" && JsonHelper.GetString(t, "to") != "") marks.Add("→ " + Md(JsonHelper.GetString(t, "to")));
                if (s == "g") marks.Add("● " + JsonHelper.GetString(t, "who"));
                if (JsonHelper.GetString(t, "fr") != "") marks.Add("← " + Md(JsonHelper.GetString(t, "fr")));
                if (JsonHelper.GetBool(t, "u")) marks.Add(Localizer.T("긴급", "Urgent"));
                if (JsonHelper.GetBool(t, "i")) marks.Add(Localizer.T("중요", "Important"));
                if (JsonHelper.GetString(t, "gl") != "")
                {
                    // "gl" holds either a goal id or "goalId/stepId", so only the part before the
                    // slash is matched against goal ids; "abc/def" looks up goal "abc". A goal
                    // that no longer exists shows "?".
                    var g = goals.FirstOrDefault(o => JsonHelper.GetString(o, "id") == JsonHelper.GetString(t, "gl").Split('/')[0]);
                    marks.Add(Localizer.T("목표: ", "Goal: ") + (g != null ? JsonHelper.GetString(g, "t") : "?"));
                }
                if (JsonHelper.GetString(t, "wk") != "") marks.Add(Localizer.T("주간 목표", "Weekly goal"));
                var it = new ListViewItem(new[] { Sym.TryGetValue(s, out string sym) ? sym : "", pair.Value,
                    JsonHelper.GetString(t, "t"), string.Join(" · ", marks) }) { Tag = t };
                // Done, won't-do and moved tasks are greyed; grade A tasks are bold.
                if (s == "d" || s == "x" || s == "f") it.ForeColor = SystemColors.GrayText;
                if (PlannerUtil.Grade(t) == "A") it.Font = new Font(_lvTasks.Font, FontStyle.Bold);
                _lvTasks.Items.Add(it);
            }
            _lvTasks.EndUpdate();
            Reselect(_lvTasks, keep);

            string keepEv = JsonHelper.GetString(Sel(_lvEv), "id");
            _lvEv.BeginUpdate();
            _lvEv.Items.Clear();
            // Events sort by their start text with ordinal comparison, so "09:00" comes before
            // "10:30" and events without a start time sort first.
            foreach (var x in JsonHelper.Items(JsonHelper.GetList(d.Body, "ev")).OrderBy(o => JsonHelper.GetString(o, "s"), StringComparer.Ordinal))
                _lvEv.Items.Add(new ListViewItem(new[] { JsonHelper.GetString(x, "s"), JsonHelper.GetString(x, "e"), JsonHelper.GetString(x, "t"), JsonHelper.GetString(x, "at") }) { Tag = x });
            _lvEv.EndUpdate();
            Reselect(_lvEv, keepEv);

            SetText(_tbLog, JsonHelper.GetString(d.Body, "log"));
            SetText(_tbGood, JsonHelper.GetString(d.Body, "good"));
            SetText(_tbLearn, JsonHelper.GetString(d.Body, "learn"));
        }

        private static void SetText(TextBox tb, string v)
        {
            // 서버로 받은 LF 만 있는 글도 그대로 보여 준다(그대로 두면 한 줄로 보인다).
            v = (v ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Assigning only on a real difference leaves the caret and scroll position alone when
            // a redraw brings the same text.
            if (tb.Text != v) tb.Text = v;
        }

        private void AddTask()
        {
            // Text is trimmed to 200 characters; empty input only puts focus back on the box.
            string t = PlannerUtil.Cut(_addText.Text, 200);
            if (t == "") { _addText.Focus(); return; }
            var tasks = JsonHelper.GetList(DayDoc.Body, "tasks");
            if (tasks.Count >= PlannerUtil.MaxTasks) { Msg.Warn(this, Localizer.T("하루 업무는 200개까지예요.", "Up to 200 tasks a day.")); return; }
            var x = PlannerUtil.NewTask(t, (string)_addGrade.SelectedItem);
            tasks.Add(x);
            Touch(DayDoc);
            _addText.Clear();
            RenderTab();
            // The list was just rebuilt, so the new task is selected by its fresh id.
            Reselect(_lvTasks, JsonHelper.GetString(x, "id"));
            _addText.Focus();
        }

        private void CycleTask()
        {
            var t = Sel(_lvTasks);
            if (t == null) return;
            // The old state is captured so StepSync can tell what changed after Cycle.
            string s0 = JsonHelper.GetString(t, "s");
            PlannerUtil.Cycle(t);
            AfterState(t, s0);
        }
        private void SetTaskState(string s)
        {
            var t = Sel(_lvTasks);
            if (t == null) return;
            string s0 = JsonHelper.GetString(t, "s");
            PlannerUtil.SetState(t, s);
            // Goal steps are synced only for not-started, in-progress and done. Won't-do leaves
            // linked goal steps as they are.
            AfterState(t, s0, s == "" || s == "p" || s == "d");
        }
        private void AfterState(Dictionary<string, object> x, string s0, bool sync = true)
        {
            // Step sync runs only when the goals document is loaded; the goals document is touched
            // only when StepSync reports it changed something. The day is touched in every case.
            if (sync && GoalsDoc.Loaded && PlannerUtil.StepSync(x, s0, GoalsDoc)) Touch(GoalsDoc);
            Touch(DayDoc);
            RenderTab();
        }

        private void EditTask()
        {
            var x = Sel(_lvTasks);
            if (x == null) return;
            using (var f = new FieldForm(Localizer.T("업무 고치기", "Edit task"), 440))
            {
                var txt = f.AddText(Localizer.T("업무", "Task"), JsonHelper.GetString(x, "t"), 200, true);
                var gr = f.AddCombo(Localizer.T("등급", "Grade"), new[] { "A", "B", "C" }, "ABC".IndexOf(PlannerUtil.Grade(x)));
                var u = f.AddCheck(Localizer.T("긴급", "Urgent"), JsonHelper.GetBool(x, "u"));
                var im = f.AddCheck(Localizer.T("중요", "Important"), JsonHelper.GetBool(x, "i"));
                string id = JsonHelper.GetString(x, "id");
                if (!f.Run(this)) return;
                var tasks = JsonHelper.GetList(DayDoc.Body, "tasks");
                // The dialog is modal, but the Book may have reloaded in the meantime, so the task
                // is found again by id; Gone handles a task that disappeared.
                x = ById(tasks, id);
                if (x == null) { Gone(); return; }
                x["t"] = PlannerUtil.Cut(txt.Text, 200);
                JsonHelper.Bit(x, "u", u.Checked); JsonHelper.Bit(x, "i", im.Checked);
                string ng = (string)gr.SelectedItem;
                if (ng != PlannerUtil.Grade(x)) { tasks.Remove(x); x["g"] = ng; tasks.Add(x); }   // 순서 첨자는 등급 안 값이라 맨 뒤로
            }
            Touch(DayDoc);
            RenderTab();
        }

        // 위·아래 ‥ 화면에 보이는 같은 등급 안에서 옮긴다.
        private void MoveTask(int dir)
        {
            // The swap is done in the stored list between the selected task and its neighbour in
            // display order within the same grade. If the shown A tasks are [t1, t2, t3] and t2
            // moves up, t1 and t2 trade places in "tasks" and other grades stay put.
            var x = Sel(_lvTasks);
            if (x == null) return;
            var tasks = JsonHelper.GetList(DayDoc.Body, "tasks");
            var show = PlannerUtil.Order(tasks).Select(o => o.Key).Where(o => PlannerUtil.Grade(o) == PlannerUtil.Grade(x)).ToList();
            int i = show.IndexOf(x), j = i + dir;
            if (i < 0 || j < 0 || j >= show.Count) return;
            var y = show[j];
            int a = tasks.IndexOf(x), b = tasks.IndexOf(y);
            if (a < 0 || b < 0) return;
            tasks[a] = y; tasks[b] = x;
            Touch(DayDoc);
            RenderTab();
        }

        // 목록에서만 뺀다 — 다른 데가(옮긴 날 등) 물려 있어도 그대로 둔다.
        private void RemoveTask()
        {
            var x = Sel(_lvTasks);
            // Asks first with the task text. A failed removal means the id is no longer in the
            // list.
            if (x == null || !Msg.Ask(this, Localizer.T("목록에서 뺄까요?\n", "Remove from the list?\n") + JsonHelper.GetString(x, "t"))) return;
            if (!RemoveById(JsonHelper.GetList(DayDoc.Body, "tasks"), JsonHelper.GetString(x, "id"))) { Gone(); return; }
            Touch(DayDoc);
            RenderTab();
        }

        // id 로 찾는다 — 한꺼번에 줄이 새로 그려져 지금 고른 것이 줄의 것과 달라질 수 있다.
        private Dictionary<string, object> TaskById(string id)
        {
            return ById(JsonHelper.GetList(DayDoc.Body, "tasks"), id);
        }
        private ContextMenuStrip TaskMenu()
        {
            var m = new ContextMenuStrip();
            // The menu disposes itself after closing. BeginInvoke delays that until the clicked
            // item's handler has run.
            m.Closed += (a, b) => BeginInvoke(new Action(m.Dispose));
            var t = Sel(_lvTasks);
            if (t == null) return m;
            string id = JsonHelper.GetString(t, "id"), s = JsonHelper.GetString(t, "s");
            // Wraps an edit on one task: it finds the task again by id, applies the change,
            // Touches the day and redraws, or reports Gone.
            Action<Action<Dictionary<string, object>>> onTask = f =>
            {
                var x = TaskById(id);
                if (x == null) { Gone(); return; }
                f(x);
                Touch(DayDoc);
                RenderTab();
            };
            // 옮긴 것은 도착지에서 본다 — 상태를 바꾸지 않는다(원본 기록이 안 사라지게).
            if (s != "f")
            {
                m.Items.Add("•  " + Localizer.T("하는 중", "In progress"), null, (a, b) => SetTaskState("p"));
                m.Items.Add("✓  " + Localizer.T("끝냄", "Done"), null, (a, b) => SetTaskState("d"));
                m.Items.Add("    " + Localizer.T("아직(표시 지우기)", "Not started"), null, (a, b) => SetTaskState(""));
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add("→  " + Localizer.T("다른 날로 넘기기…", "Move to another day…"), null, async (a, b) => await ForwardTask(id));
                if (s == "g") m.Items.Add("●  " + Localizer.T("맡김 풀기", "Take back"), null, (a, b) => SetTaskState(""));
                else m.Items.Add("●  " + Localizer.T("다른 사람에게 맡기기…", "Hand to someone…"), null, (a, b) => Delegate(id));
                // One entry toggles won't-do: on a won't-do task it restores the not-started
                // state, otherwise it sets "x".
                m.Items.Add(s == "x" ? "    " + Localizer.T("되살리기", "Restore") : "✕  " + Localizer.T("안 하기로 함", "Won't do"), null, (a, b) => SetTaskState(s == "x" ? "" : "x"));
                m.Items.Add(new ToolStripSeparator());
            }
            var gr = new ToolStripMenuItem(Localizer.T("등급 바꾸기", "Change grade"));
            foreach (var g in new[] { "A", "B", "C" })
            {
                var mi = new ToolStripMenuItem(g) { Checked = PlannerUtil.Grade(t) == g };
                // A grade change moves the task to the end of the list, as EditTask does, so it
                // lands last within its new grade.
                mi.Click += (a, b) => onTask(x =>
                {
                    if (PlannerUtil.Grade(x) == g) return;
                    var tasks = JsonHelper.GetList(DayDoc.Body, "tasks"); tasks.Remove(x);
                    x["g"] = g; tasks.Add(x);
                });
                gr.DropDownItems.Add(mi);
            }
            m.Items.Add(gr);
            m.Items.Add(JsonHelper.GetString(t, "gl") != "" ? Localizer.T("목표 연결 풀기", "Unlink goal") : Localizer.T("목표 연결…", "Link to goal…"), null, (a, b) => LinkGoal(id));
            m.Items.Add(JsonHelper.GetBool(t, "u") ? Localizer.T("긴급 표시 풀기", "Not urgent") : Localizer.T("긴급 표시", "Mark urgent"), null, (a, b) => onTask(x => JsonHelper.Bit(x, "u", !JsonHelper.GetBool(x, "u"))));
            m.Items.Add(JsonHelper.GetBool(t, "i") ? Localizer.T("중요 표시 풀기", "Not important") : Localizer.T("중요 표시", "Mark important"), null, (a, b) => onTask(x => JsonHelper.Bit(x, "i", !JsonHelper.GetBool(x, "i"))));
            // Moved tasks are left where they are; only others can be sent to the inbox.
            if (s != "f") m.Items.Add(Localizer.T("할 일 모음으로 보내기", "Send to to-do list"), null, async (a, b) => await TaskToInbox(id));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Localizer.T("목록에서 빼기…", "Remove from list…"), null, (a, b) => RemoveTask());
            return m;
        }

        private void Delegate(string id)
        {
            var x = TaskById(id);
            if (x == null) return;
            using (var f = new FieldForm(Localizer.T("다른 사람에게 맡기기", "Hand to someone"), 440))
            {
                var who = f.AddText(Localizer.T("맡은 사람 이름", "Who"), JsonHelper.GetString(x, "who"), 60, true);
                if (!f.Run(this)) return;
                x = TaskById(id);
                // Found again after the dialog. A task moved meanwhile counts as gone, and
                // delegation skips goal-step sync.
                if (x == null || JsonHelper.GetString(x, "s") == "f") { Gone(); return; }
                string s0 = JsonHelper.GetString(x, "s");
                x["s"] = "g"; x["who"] = PlannerUtil.Cut(who.Text, 60);
                AfterState(x, s0, false);
            }
        }

        // 목표 연결 ‥ 오늘의 일을 목표 중간 단계 하나와 묶는다.
        private void LinkGoal(string id)
        {
            var x = TaskById(id);
            if (x == null) return;
            // Acts as a toggle: a linked task is simply unlinked, with no dialog.
            if (JsonHelper.GetString(x, "gl") != "") { x.Remove("gl"); Touch(DayDoc); RenderTab(); return; }
            // Only goals not marked done are offered. labels and values are parallel lists: each
            // goal gives its id, then each of its steps gives "goalId/stepId" under an indented
            // label.
            var open = JsonHelper.Items(JsonHelper.GetList(GoalsDoc.Body, "list")).Where(g => !JsonHelper.GetBool(g, "done")).ToList();
            if (open.Count == 0) { Msg.Info(this, Localizer.T("목표 탭에서 목표를 먼저 넣어 주세요.", "Add a goal on the Goals tab first.")); return; }
            var labels = new List<string>();
            var values = new List<string>();
            foreach (var g in open)
            {
                labels.Add(JsonHelper.GetString(g, "t")); values.Add(JsonHelper.GetString(g, "id"));
                foreach (var st in JsonHelper.Items(JsonHelper.GetList(g, "steps")))
                { labels.Add("    · " + JsonHelper.GetString(st, "t")); values.Add(JsonHelper.GetString(g, "id") + "/" + JsonHelper.GetString(st, "id")); }
            }
            using (var f = new FieldForm(Localizer.T("목표 연결", "Link to goal"), 440))
            {
                var c = f.AddCombo(Localizer.T("목표·단계", "Goal or step"), labels, 0);
                if (!f.Run(this)) return;
                // The combo's index points into values because both lists were filled in the same
                // order.
                string v = values[c.SelectedIndex];
                x = TaskById(id);
                if (x == null) { Gone(); return; }
                x["gl"] = v;
            }
            Touch(DayDoc);
            RenderTab();
        }

        // 날짜 하나를 묻는다 — 취소하면 "" 을 돌려준다.
        private string AskDate(string title, string def)
        {
            using (var f = new FieldForm(title, 440))
            {
                var dp = f.AddDate(Localizer.T("날짜", "Date"), def, false);
                // Cancel yields "" and callers treat that as no choice.
                return f.Run(this) ? FieldForm.DateOf(dp) : "";
            }
        }

        private async Task ForwardTask(string id)
        {
            string day = _day;
            // Defaults to the next day, kept within the picker's range.
            string to = AskDate(Localizer.T("어느 날로 넘길까요?", "Move to which day?"), PlannerUtil.Ymd(FieldForm.Clamp(PlannerUtil.ParseYmd(day).AddDays(1))));
            // Cancel or the same day does nothing.
            if (to == "" || to == day) return;
            var k = Ks(Book.K("day", day), Book.K("day", to));
            // The day is captured before any await, so navigating elsewhere during the save still
            // moves the task from the day it was on.
            await Multi(k, k, () => PlannerUtil.Forward(_book.Doc("day", day), id, _book.Doc("day", to)));
        }

        private async Task TaskToInbox(string id)
        {
            string day = _day;
            var k = Ks(Book.K("day", day), Book.K("inbox", "main"));
            await Multi(k, k, () => PlannerUtil.ToInbox(_book.Doc("day", day), id, _book.Doc("inbox", "main")));
        }

        private async Task Bring()
        {
            // Source is the day before the shown day, not necessarily yesterday's calendar date.
            string day = _day, y = PlannerUtil.AddDays(day, -1);
            int n = 0;
            var k = Ks(Book.K("day", y), Book.K("day", day));
            if (await Multi(k, k, () =>
            {
                n = PlannerUtil.Bring(_book.Doc("day", y), _book.Doc("day", day));
                // Bring's count means: positive is how many were brought, 0 becomes "none", and a
                // negative value becomes "full".
                return n > 0 ? null : n == 0 ? "none" : "full";
            }))
                SetSave(Localizer.T("어제 업무 ", "Brought ") + n + Localizer.T("개를 가져왔어요.", " tasks from yesterday."));
        }

        private async Task ClearDay()
        {
            string day = _day;
            if (!Msg.Ask(this, Localizer.T("이 날의 업무·일정·기록을 모두 지울까요?", "Delete all tasks, events and notes of this day?"))) return;
            var page = _tabs.SelectedTab;
            page.Enabled = false;
            try
            {
                // Pending edits are saved and the Book waits until idle before deleting, so no
                // save of this day is in flight when it is removed.
                if (_book.AnyDirty) await DoFlush();
                await _book.WaitIdle();
                if (!await _book.Delete(_book.Doc("day", day))) { Msg.Warn(this, Msg.Err(_book.LastStatus, _book.LastErr)); return; }
                RenderTab();
                SetSave(Localizer.T("지웠어요", "Deleted"));
            }
            finally { if (!IsDisposed) page.Enabled = true; }
        }

        private void EditEv(Dictionary<string, object> e)
        {
            // A null event means add. The 100-event cap is checked before the dialog and again
            // after it.
            string id = e == null ? null : JsonHelper.GetString(e, "id");
            if (e == null && JsonHelper.GetList(DayDoc.Body, "ev").Count >= 100) { Msg.Warn(this, Localizer.T("하루 일정은 100개까지예요.", "Up to 100 events a day.")); return; }
            string s, en, t, at;
            using (var f = new FieldForm(e == null ? Localizer.T("일정 넣기", "Add event") : Localizer.T("일정 고치기", "Edit event"), 440))
            {
                var fs = f.AddTime(Localizer.T("시작", "Start"), JsonHelper.GetString(e, "s")); var fe = f.AddTime(Localizer.T("끝", "End"), JsonHelper.GetString(e, "e"));
                var ft = f.AddText(Localizer.T("일정", "Event"), JsonHelper.GetString(e, "t"), 200, true); var fp = f.AddText(Localizer.T("장소", "Place"), JsonHelper.GetString(e, "at"), 120, false);
                // 끝 시간은 시작 시간이 있고 그보다 늦거나 같을 때만 받는다.
                f.Check(() =>
                {
                    string a = fs.Text.Trim(), b = fe.Text.Trim();
                    // An empty end is always fine. Otherwise the start must be filled and the end
                    // must sort at or after it: start "09:00" with end "08:30" compares below zero
                    // and the dialog stays open.
                    if (b == "" || a != "" && string.CompareOrdinal(b, a) >= 0) return true;
                    Msg.Warn(f, a == "" ? Localizer.T("끝 시간을 넣으려면 시작 시간도 넣어 주세요.", "Enter a start time to set an end time.")
                                        : Localizer.T("끝 시간이 시작보다 빨라요.", "The end time is before the start time."));
                    fe.Focus(); return false;
                });
                if (!f.Run(this)) return;
                s = fs.Text.Trim(); en = fe.Text.Trim(); t = PlannerUtil.Cut(ft.Text, 200); at = PlannerUtil.Cut(fp.Text, 120);
            }
            var evs = JsonHelper.GetList(DayDoc.Body, "ev");
            if (id == null)
            {
                // 대화를 연 사이에 100개가 됐으면 더 넣지 않는다.
                if (evs.Count >= 100) return;
                // The count is checked again because the list may have reached 100 while the
                // dialog was open.
                e = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; evs.Add(e);
            }
            else { e = ById(evs, id); if (e == null) { Gone(); return; } }
            JsonHelper.Set(e, "s", s); JsonHelper.Set(e, "e", en); e["t"] = t; JsonHelper.Set(e, "at", at);
            Touch(DayDoc);
            RenderTab();
        }
        private void DelEv()
        {
            var x = Sel(_lvEv);
            if (x == null || !Msg.Ask(this, Localizer.T("이 일정을 지울까요?\n", "Delete this event?\n") + JsonHelper.GetString(x, "t"))) return;
            if (!RemoveById(JsonHelper.GetList(DayDoc.Body, "ev"), JsonHelper.GetString(x, "id"))) { Gone(); return; }
            Touch(DayDoc);
            RenderTab();
        }

        // ==================================================================
        //  주간 · 월간 · 목표 · 가치·사명 · 할 일 모음
        // ==================================================================
        private Doc WeekDoc { get { return _book.Doc("week", _week); } }
        private Doc BaseDoc { get { return _book.Doc("base", "main"); } }

        private TabPage TabWeek()
        {
            var p = new TabPage(Localizer.T("주간", "Week")) { Padding = new Padding(8) };
            var row = Bar(Btn("◀", async (s, e) => await GoWeek(-7)), _weekLbl,
                Btn("▶", async (s, e) => await GoWeek(7)),
                Btn(Localizer.T("이번 주", "This week"), async (s, e) => { _week = PlannerUtil.WeekKey(DateTime.Today); await ShowTab(); }));
            var wgr = Bar(Btn(Localizer.T("목표 넣기", "Add goal"), (s, e) => EditWg(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditWg(Sel(_lvWg))),
                Btn(Localizer.T("끝냄 바꾸기", "Toggle done"), (s, e) => ToggleWg()), Btn(Localizer.T("지우기", "Delete"), async (s, e) => await DelWg()));
            wgr.Dock = DockStyle.Bottom;
            _lvWg.DoubleClick += (s, e) => EditWg(Sel(_lvWg));
            _lvWg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; ToggleWg(); } };
            var gW = Group(Localizer.T("역할별 이번 주 큰 목표", "Big goals this week by role"), _lvWg, wgr);

            // 네 칸을 한 표로 — 칸마다 체크·이름·입력 칸이 따로 떠돌지 않게 일렬로 맞춘다.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, AutoSize = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var names = new[] { Localizer.T("몸", "Body"), Localizer.T("생각", "Mind"), Localizer.T("관계", "Social"), Localizer.T("마음", "Spirit") };
            for (int i = 0; i < 4; i++)
            {
                // k copies i so each handler keeps its own row index and does not see the loop's
                // final value.
                int k = i;
                _shD[i] = new CheckBox { AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
                _shT[i] = new TextBox { MaxLength = 200, Dock = DockStyle.Fill };
                // The checkbox stores 1 or 0 as a long under "d" in that area's object inside
                // "sh"; the text box below stores its text under "t". Both skip while _painting.
                _shD[i].CheckedChanged += (s, e) => { if (_painting) return; var b = JsonHelper.GetDictionary(JsonHelper.GetDictionary(WeekDoc.Body, "sh"), ShKeys[k]); b["d"] = _shD[k].Checked ? 1L : 0L; Touch(WeekDoc); };
                _shT[i].TextChanged += (s, e) => { if (_painting) return; var b = JsonHelper.GetDictionary(JsonHelper.GetDictionary(WeekDoc.Body, "sh"), ShKeys[k]); b["t"] = PlannerUtil.Cut(_shT[k].Text, 200); Touch(WeekDoc); };
                grid.Controls.Add(_shD[i], 0, i);
                grid.Controls.Add(new Label { Text = names[i], AutoSize = true, Margin = new Padding(0, 7, 10, 0) }, 1, i);
                grid.Controls.Add(_shT[i], 2, i);
            }
            var gS = Group(Localizer.T("자기 계발 네 칸", "Four areas of renewal"), grid);
            _tbWrv.TextChanged += (s, e) => { if (!_painting) { WeekDoc.Body["rv"] = PlannerUtil.CutMulti(_tbWrv.Text, 4000); Touch(WeekDoc); } };
            var gV = Group(Localizer.T("주간 돌아보기", "Weekly review"), _tbWrv);

            var low = new SplitContainer { Dock = DockStyle.Fill };
            low.Panel1.Controls.Add(gS); low.Panel2.Controls.Add(gV);
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(gW); split.Panel2.Controls.Add(low);
            p.Controls.Add(split);
            p.Controls.Add(row);
            Fit(p, () => { Split(split, 0.55); Split(low, 0.5); });
            return p;
        }

        private async Task GoWeek(int days)
        {
            // Moves by whole weeks from the Monday of the shown week, so ±7 always lands in the
            // neighbouring week.
            _week = PlannerUtil.WeekKey(PlannerUtil.WeekMonday(_week).AddDays(days));
            await ShowTab();
        }

        private List<Dictionary<string, object>> Roles { get { return JsonHelper.Items(JsonHelper.GetList(BaseDoc.Body, "roles")); } }

        private void RenderWeek()
        {
            var mon = PlannerUtil.WeekMonday(_week);
            _weekLbl.Text = _week + "  (" + Md(PlannerUtil.Ymd(mon)) + " ~ " + Md(PlannerUtil.Ymd(mon.AddDays(6))) + ")";

            string keep = JsonHelper.GetString(Sel(_lvWg), "id");
            _lvWg.BeginUpdate();
            _lvWg.Items.Clear();
            foreach (var g in JsonHelper.Items(JsonHelper.GetList(WeekDoc.Body, "wg")))
            {
                // Role looked up by id in the base document; a missing or deleted role shows "No
                // role".
                var r = Roles.FirstOrDefault(o => JsonHelper.GetString(o, "id") == JsonHelper.GetString(g, "r"));
                string day = JsonHelper.GetString(g, "day");
                // Goals with a valid day show a weekday name and date; others leave the column
                // empty.
                string dn = PlannerUtil.IsYmd(day) ? WdName(PlannerUtil.Dow(PlannerUtil.ParseYmd(day))) + " " + Md(day) : "";
                var it = new ListViewItem(new[] { r != null ? JsonHelper.GetString(r, "n") : Localizer.T("역할 없음", "No role"),
                    JsonHelper.GetString(g, "t"), dn, JsonHelper.GetBool(g, "d") ? "✓" : "" }) { Tag = g };
                if (JsonHelper.GetBool(g, "d")) it.ForeColor = SystemColors.GrayText;
                _lvWg.Items.Add(it);
            }
            _lvWg.EndUpdate();
            Reselect(_lvWg, keep);

            var sh = JsonHelper.GetDictionary(WeekDoc.Body, "sh");
            for (int i = 0; i < 4; i++)
            {
                var w = JsonHelper.GetDictionary(sh, ShKeys[i]);
                // Setting Checked and Text here would fire the handlers above; _painting keeps
                // them from Touching.
                _shD[i].Checked = JsonHelper.GetBool(w, "d");
                if (_shT[i].Text != JsonHelper.GetString(w, "t")) _shT[i].Text = JsonHelper.GetString(w, "t");
            }
            SetText(_tbWrv, JsonHelper.GetString(WeekDoc.Body, "rv"));
        }

        // 역할마다 최대 세 개.
        private async void EditWg(Dictionary<string, object> g)
        {
            // The week is captured before the dialog and the await, so later navigation does not
            // redirect the save.
            string week = _week;
            string id = g == null ? null : JsonHelper.GetString(g, "id");
            // At most 21 goals per week, checked before and after the dialog.
            if (g == null && JsonHelper.GetList(WeekDoc.Body, "wg").Count >= 21) { Msg.Warn(this, Localizer.T("주간 목표는 21개까지예요.", "Up to 21 weekly goals.")); return; }
            var roles = Roles;
            var names = new List<string> { Localizer.T("역할 없음", "No role") }; names.AddRange(roles.Select(r => JsonHelper.GetString(r, "n")));
            var mon = PlannerUtil.WeekMonday(week);
            var dayNames = new List<string> { Localizer.T("요일 안 정함", "No day") }; var dayYmd = new List<string> { "" };
            for (int i = 0; i < 7; i++)
            {
                dayNames.Add(WdName(i) + " " + Md(PlannerUtil.Ymd(mon.AddDays(i))));
                dayYmd.Add(PlannerUtil.Ymd(mon.AddDays(i)));
            }
            string rid;
            string txt;
            string day;
            using (var f = new FieldForm(g == null ? Localizer.T("주간 목표 넣기", "Add weekly goal") : Localizer.T("주간 목표 고치기", "Edit weekly goal"), 440))
            {
                if (roles.Count == 0) f.Note(Localizer.T("가치·사명 탭에서 역할을 넣으면 역할을 고를 수 있어요.", "Add roles on the Values tab to pick a role."));
                // Item 0 is "No role", so the role's list position plus one is the combo index. A
                // goal without a role gets FindIndex −1 and lands on 0; a role at position 2 lands
                // on 3.
                var cr = f.AddCombo(Localizer.T("역할", "Role"), names, 1 + roles.FindIndex(r => JsonHelper.GetString(r, "id") == JsonHelper.GetString(g, "r")));
                var ft = f.AddText(Localizer.T("목표", "Goal"), JsonHelper.GetString(g, "t"), 200, true);
                // An unknown or empty day gives IndexOf −1, clamped to 0, "No day".
                var cd = f.AddCombo(Localizer.T("요일", "Day"), dayNames, Math.Max(0, dayYmd.IndexOf(JsonHelper.GetString(g, "day"))));
                f.Note(Localizer.T("요일을 정하면 그날 우선 업무 A 로 들어가요.", "Pick a day and it goes into that day as an A task."));
                if (!f.Run(this)) return;
                rid = cr.SelectedIndex > 0 ? JsonHelper.GetString(roles[cr.SelectedIndex - 1], "id") : "";
                txt = PlannerUtil.Cut(ft.Text, 200);
                day = dayYmd[cd.SelectedIndex];
            }
            var wgs = JsonHelper.GetList(WeekDoc.Body, "wg");
            // An edited goal is found again by id after the dialog; the per-role check below
            // excludes the goal itself by id.
            if (id != null) { g = ById(wgs, id); if (g == null) { Gone(); return; } }
            // 대화를 연 사이 세 개가 됐으면 넣지 않는다.
            if (rid != "" && wgs.Count(o => JsonHelper.GetString(JsonHelper.AsDictionary(o), "r") == rid && JsonHelper.GetString(JsonHelper.AsDictionary(o), "id") != id) >= 3)
                { Msg.Warn(this, Localizer.T("역할마다 3개까지예요.", "Up to 3 goals per role.")); return; }
            // When adding, g is still null here, so oldDay is empty.
            string oldDay = JsonHelper.GetString(g, "day");
            if (g == null) { if (wgs.Count >= 21) return; g = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; wgs.Add(g); id = JsonHelper.GetString(g, "id"); }
            g["t"] = txt; JsonHelper.Set(g, "r", rid);
            // Text and role are touched now; when the day changes, Multi saves this edit first and
            // then places the goal.
            Touch(WeekDoc);
            // The same day needs no day documents, only a redraw.
            if (day == oldDay) { RenderTab(); return; }
            // Keys for the week and for the old and new days. Ks drops the empty ones when either
            // day is unset.
            var k = Ks(Book.K("week", week), Book.K("day", oldDay), Book.K("day", day));
            await Multi(k, k, () => PlannerUtil.PlaceWg(_book.Doc("week", week), id,
                day,
                oldDay != "" ? _book.Doc("day", oldDay) : null,
                day != "" ? _book.Doc("day", day) : null));
        }

        private void ToggleWg()
        {
            var g = Sel(_lvWg);
            if (g == null) return;
            // The done flag is flipped on the selected row's object and the week document is
            // marked.
            JsonHelper.Bit(g, "d", !JsonHelper.GetBool(g, "d"));
            Touch(WeekDoc);
            RenderTab();
        }

        // 요일이 있으면 그날 업무에 묶인 것도 함께 지운다.
        private async Task DelWg()
        {
            var g = Sel(_lvWg);
            if (g == null || !Msg.Ask(this, Localizer.T("이 주간 목표를 지울까요?\n", "Delete this weekly goal?\n") + JsonHelper.GetString(g, "t"))) return;
            string id = JsonHelper.GetString(g, "id"), day = JsonHelper.GetString(g, "day"), week = _week;
            // Without a day, only the week document is loaded and saved.
            var k = Ks(Book.K("week", week), Book.K("day", day));
            await Multi(k, k, () => PlannerUtil.DelWg(_book.Doc("week", week), id,
                day != "" ? _book.Doc("day", day) : null));
        }

        // ---------------- 월간 ----------------
        private Doc MonthDoc { get { return _book.Doc("month", _month); } }

        private TabPage TabMonth()
        {
            var p = new TabPage(Localizer.T("월간", "Month")) { Padding = new Padding(8) };
            var row = Bar(Btn("◀", async (s, e) => await GoMonth(-1)), _monthLbl,
                Btn("▶", async (s, e) => await GoMonth(1)),
                Btn(Localizer.T("이번 달", "This month"), async (s, e) => { _month = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture); await ShowTab(); }));
            var mgr = Bar(Btn(Localizer.T("목표 넣기", "Add goal"), (s, e) => EditMg(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditMg(Sel(_lvMg))),
                Btn(Localizer.T("끝냄 바꾸기", "Toggle done"), (s, e) =>
                {
                    // Done toggle and delete act on the selected month goal. A delete that finds
                    // no matching id counts as gone.
                    var g = Sel(_lvMg); if (g == null) return;
                    JsonHelper.Bit(g, "d", !JsonHelper.GetBool(g, "d")); Touch(MonthDoc); RenderTab();
                }), Btn(Localizer.T("지우기", "Delete"), (s, e) =>
                {
                    var g = Sel(_lvMg); if (g == null || !Msg.Ask(this, Localizer.T("지울까요?\n", "Delete?\n") + JsonHelper.GetString(g, "t"))) return;
                    if (!RemoveById(JsonHelper.GetList(MonthDoc.Body, "mg"), JsonHelper.GetString(g, "id"))) { Gone(); return; }
                    Touch(MonthDoc); RenderTab();
                }));
            mgr.Dock = DockStyle.Bottom;
            _lvMg.DoubleClick += (s, e) => EditMg(Sel(_lvMg));
            var gM = Group(Localizer.T("이번 달 목표", "Goals this month"), _lvMg, mgr);

            // Double-clicking a day row stores that date and switches to the first tab; the tab
            // change then loads and shows that day through ShowTab.
            _lvMonthDays.DoubleClick += (s, e) =>
            {
                if (_lvMonthDays.SelectedItems.Count <= 0) return;
                var d = _lvMonthDays.SelectedItems[0].Tag as string;
                if (d == null) return;
                _day = d;
                _tabs.SelectedIndex = 0;
            };
            var gD = Group(Localizer.T("날짜별 업무(두 번 누르면 그날로)", "Tasks by day (double-click to open)"), _lvMonthDays);
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(gM); split.Panel2.Controls.Add(gD);
            p.Controls.Add(split);
            p.Controls.Add(row);
            Fit(p, () => Split(split, 0.5));
            return p;
        }

        private async Task GoMonth(int n)
        {
            // Steps from the first of the shown month, so adding months never slips across a month
            // boundary.
            var d = PlannerUtil.ParseYmd(_month + "-01").AddMonths(n);
            _month = d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            await ShowTab();
        }

        private void RenderMonth()
        {
            var d = PlannerUtil.ParseYmd(_month + "-01");
            // Korean shows year then month; other languages show the full month name and year.
            _monthLbl.Text = d.ToString(Localizer.Ko ? "yyyy년 M월" : "MMMM yyyy", Localizer.Ko ? CultureInfo.GetCultureInfo("ko-KR") : CultureInfo.InvariantCulture);
            string keep = JsonHelper.GetString(Sel(_lvMg), "id");
            _lvMg.BeginUpdate();
            _lvMg.Items.Clear();
            foreach (var g in JsonHelper.Items(JsonHelper.GetList(MonthDoc.Body, "mg")))
            {
                var it = new ListViewItem(new[] { JsonHelper.GetString(g, "t"), JsonHelper.GetBool(g, "d") ? "✓" : "" }) { Tag = g };
                if (JsonHelper.GetBool(g, "d")) it.ForeColor = SystemColors.GrayText;
                _lvMg.Items.Add(it);
            }
            _lvMg.EndUpdate();
            Reselect(_lvMg, keep);

            _lvMonthDays.BeginUpdate();
            _lvMonthDays.Items.Clear();
            // One row per day of the month, built from the day documents ShowTab loaded. A day
            // with no tasks leaves the task and done columns blank.
            for (var day = d; day.Month == d.Month; day = day.AddDays(1))
            {
                string y = PlannerUtil.Ymd(day);
                var doc = _book.Doc("day", y);
                var tasks = JsonHelper.Items(JsonHelper.GetList(doc.Body, "tasks"));
                int done = tasks.Count(t => JsonHelper.GetString(t, "s") == "d");
                int ev = JsonHelper.GetList(doc.Body, "ev").Count;
                var it = new ListViewItem(new[] { WdName(PlannerUtil.Dow(day)) + " " + Md(y), tasks.Count == 0 ? "" : tasks.Count.ToString(),
                    tasks.Count == 0 ? "" : done.ToString(), ev == 0 ? "" : ev.ToString() }) { Tag = y };
                // Today's row is bold when it falls in the shown month.
                if (y == PlannerUtil.Today()) it.Font = new Font(_lvMonthDays.Font, FontStyle.Bold);
                _lvMonthDays.Items.Add(it);
            }
            _lvMonthDays.EndUpdate();
        }

        private void EditMg(Dictionary<string, object> g)
        {
            string id = g == null ? null : JsonHelper.GetString(g, "id");
            // At most 30 monthly goals, checked before and after the dialog.
            if (g == null && JsonHelper.GetList(MonthDoc.Body, "mg").Count >= 30) { Msg.Warn(this, Localizer.T("월간 목표는 30개까지예요.", "Up to 30 monthly goals.")); return; }
            string txt;
            using (var f = new FieldForm(g == null ? Localizer.T("월간 목표 넣기", "Add monthly goal") : Localizer.T("월간 목표 고치기", "Edit monthly goal"), 440))
            {
                var t = f.AddText(Localizer.T("목표", "Goal"), JsonHelper.GetString(g, "t"), 200, true);
                if (!f.Run(this)) return;
                txt = PlannerUtil.Cut(t.Text, 200);
            }
            var mgs = JsonHelper.GetList(MonthDoc.Body, "mg");
            if (id == null) { if (mgs.Count >= 30) return; g = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; mgs.Add(g); }
            else { g = ById(mgs, id); if (g == null) { Gone(); return; } }
            g["t"] = txt;
            Touch(MonthDoc);
            RenderTab();
        }

        // ---------------- 목표 (장기) ----------------
        // 오늘·주간 계획이 뜀 걸음이라면, 이것은 그것이 향하는 목표다.
        private TabPage TabGoals()
        {
            var p = new TabPage(Localizer.T("목표", "Goals")) { Padding = new Padding(8) };
            var gr = Bar(
                Btn(Localizer.T("목표 넣기", "Add goal"), (s, e) => EditGoal(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditGoal(Sel(_lvGoals))),
                Btn(Localizer.T("끝난 목표로·다시 진행", "Done / reopen"), (s, e) =>
                {
                    var g = Sel(_lvGoals);
                    if (g == null) return;
                    JsonHelper.Bit(g, "done", !JsonHelper.GetBool(g, "done")); Touch(GoalsDoc); RenderTab();
                }),
                Btn(Localizer.T("지우기", "Delete"), (s, e) =>
                {
                    var g = Sel(_lvGoals);
                    if (g == null || !Msg.Ask(this, Localizer.T("이 목표와 단계를 모두 지울까요?\n", "Delete this goal and its steps?\n") + JsonHelper.GetString(g, "t"))) return;
                    if (!RemoveById(JsonHelper.GetList(GoalsDoc.Body, "list"), JsonHelper.GetString(g, "id"))) { Gone(); return; }
                    Touch(GoalsDoc); RenderTab();
                }));
            gr.Dock = DockStyle.Bottom;
            // Choosing another goal redraws only its steps. The _painting check skips selection
            // events raised while RenderGoals fills the list, since RenderGoals calls RenderSteps
            // itself at the end.
            _lvGoals.SelectedIndexChanged += (s, e) => { if (!_painting) { _painting = true; try { RenderSteps(); } finally { _painting = false; } } };
            _lvGoals.DoubleClick += (s, e) => EditGoal(Sel(_lvGoals));
            var gG = Group(Localizer.T("장기 목표", "Long-term goals"), _lvGoals, gr);

            var sr = Bar(Btn(Localizer.T("단계 넣기", "Add step"), (s, e) => EditStep(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditStep(Sel(_lvSteps))),
                Btn(Localizer.T("끝냄 바꾸기", "Toggle done"), (s, e) =>
                {
                    var st = Sel(_lvSteps);
                    if (st == null) return;
                    // Un-marking a step also removes its "by" entry; marking it sets "d" to 1.
                    if (JsonHelper.GetBool(st, "d")) { st.Remove("d"); st.Remove("by"); }
                    else st["d"] = 1L;
                    Touch(GoalsDoc); RenderTab();
                }), Btn(Localizer.T("업무로 보내기…", "Send as task…"), async (s, e) => await StepSend()),
                Btn(Localizer.T("지우기", "Delete"), (s, e) =>
                {
                    var g = Sel(_lvGoals);
                    var st = Sel(_lvSteps);
                    if (g == null || st == null || !Msg.Ask(this, Localizer.T("이 단계를 지울까요?\n", "Delete this step?\n") + JsonHelper.GetString(st, "t"))) return;
                    // Goal and step are found again by id in the goals document before removing,
                    // so a stale selection reports Gone.
                    var go = ById(JsonHelper.GetList(GoalsDoc.Body, "list"), JsonHelper.GetString(g, "id"));
                    if (go == null || !RemoveById(JsonHelper.GetList(go, "steps"), JsonHelper.GetString(st, "id"))) { Gone(); return; }
                    Touch(GoalsDoc); RenderTab();
                }));
            sr.Dock = DockStyle.Bottom;
            _lvSteps.DoubleClick += (s, e) => EditStep(Sel(_lvSteps));
            // _goalWhy and the buttons dock top and bottom around the steps list; Group added the
            // list first so it fills what is left.
            var gS = Group(Localizer.T("중간 단계", "Steps"), _lvSteps, _goalWhy, sr);
            _goalWhy.Dock = DockStyle.Top;

            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(gG); split.Panel2.Controls.Add(gS);
            p.Controls.Add(split);
            Fit(p, () => Split(split, 0.45));
            return p;
        }

        private void RenderGoals()
        {
            string keep = JsonHelper.GetString(Sel(_lvGoals), "id");
            _lvGoals.BeginUpdate();
            _lvGoals.Items.Clear();
            // OrderBy is stable, so open goals come first and done ones last, each group keeping
            // its stored order.
            foreach (var g in JsonHelper.Items(JsonHelper.GetList(GoalsDoc.Body, "list")).OrderBy(o => JsonHelper.GetBool(o, "done") ? 1 : 0))
            {
                var steps = JsonHelper.Items(JsonHelper.GetList(g, "steps"));
                // Progress rounds half away from zero: 1 of 3 steps done gives 33.3 and shows
                // "33%", 1 of 8 gives 12.5 and shows "13%". A goal with no steps shows nothing.
                string pct = steps.Count == 0 ? "" : (int)Math.Round(steps.Count(o => JsonHelper.GetBool(o, "d")) * 100.0 / steps.Count, MidpointRounding.AwayFromZero) + "%";
                var it = new ListViewItem(new[] { JsonHelper.GetString(g, "t"), JsonHelper.GetString(g, "due"), JsonHelper.GetBool(g, "done") ? "✓" : pct }) { Tag = g };
                if (JsonHelper.GetBool(g, "done")) it.ForeColor = SystemColors.GrayText;
                _lvGoals.Items.Add(it);
            }
            _lvGoals.EndUpdate();
            Reselect(_lvGoals, keep);
            // With no kept selection, the first goal is selected so the steps pane is not empty.
            if (_lvGoals.SelectedItems.Count == 0 && _lvGoals.Items.Count > 0) _lvGoals.Items[0].Selected = true;
            RenderSteps();
        }

        private void RenderSteps()
        {
            var g = Sel(_lvGoals);
            string keep = JsonHelper.GetString(Sel(_lvSteps), "id");
            _lvSteps.BeginUpdate();
            _lvSteps.Items.Clear();
            if (g != null)
                foreach (var st in JsonHelper.Items(JsonHelper.GetList(g, "steps")))
                {
                    var it = new ListViewItem(new[] { JsonHelper.GetString(st, "t"), JsonHelper.GetString(st, "due"), JsonHelper.GetBool(st, "d") ? "✓" : "" }) { Tag = st };
                    if (JsonHelper.GetBool(st, "d")) it.ForeColor = SystemColors.GrayText;
                    _lvSteps.Items.Add(it);
                }
            _lvSteps.EndUpdate();
            Reselect(_lvSteps, keep);
            // Without a goal selected, the label prompts to pick one; a goal with no "why" clears
            // it.
            _goalWhy.Text = g == null ? Localizer.T("왼쪽에서 목표를 고르면 단계가 보여요.", "Pick a goal on the left to see its steps.")
                : (JsonHelper.GetString(g, "why") == "" ? "" : Localizer.T("왜 중요한지: ", "Why: ") + JsonHelper.GetString(g, "why"));
        }

        private void EditGoal(Dictionary<string, object> g)
        {
            string id = g == null ? null : JsonHelper.GetString(g, "id");
            // At most 100 goals. New goals start with an empty steps list and are inserted at the
            // top.
            if (g == null && JsonHelper.GetList(GoalsDoc.Body, "list").Count >= 100) { Msg.Warn(this, Localizer.T("목표는 100개까지예요.", "Up to 100 goals.")); return; }
            string txt, due, why;
            using (var f = new FieldForm(g == null ? Localizer.T("목표 넣기", "Add goal") : Localizer.T("목표 고치기", "Edit goal"), 440))
            {
                var t = f.AddText(Localizer.T("목표", "Goal"), JsonHelper.GetString(g, "t"), 200, true);
                var dp = f.AddDate(Localizer.T("기한", "Due"), JsonHelper.GetString(g, "due"), true);
                var w = f.AddText(Localizer.T("왜 중요한지", "Why it matters"), JsonHelper.GetString(g, "why"), 2000, false, true);
                if (!f.Run(this)) return;
                txt = PlannerUtil.Cut(t.Text, 200);
                due = FieldForm.DateOf(dp);
                why = PlannerUtil.CutMulti(w.Text, 2000);
            }
            var gs = JsonHelper.GetList(GoalsDoc.Body, "list");
            if (id == null)
            {
                if (gs.Count >= 100) return;
                g = new Dictionary<string, object> { { "id", PlannerUtil.NewId() }, { "steps", new List<object>() } };
                gs.Insert(0, g);
            }
            else { g = ById(gs, id); if (g == null) { Gone(); return; } }
            g["t"] = txt; JsonHelper.Set(g, "due", due); JsonHelper.Set(g, "why", why);
            Touch(GoalsDoc);
            RenderTab();
            // The new or edited goal is selected after the redraw so its steps show.
            Reselect(_lvGoals, JsonHelper.GetString(g, "id"));
        }

        private void EditStep(Dictionary<string, object> st)
        {
            var g = Sel(_lvGoals);
            if (g == null) { Msg.Info(this, Localizer.T("목표를 먼저 골라 주세요.", "Pick a goal first.")); return; }
            string gid = JsonHelper.GetString(g, "id"), id = st == null ? null : JsonHelper.GetString(st, "id");
            // The goal id is captured before the dialog; after it the goal is found again by id so
            // the step lands in the right goal. At most 50 steps per goal.
            if (st == null && JsonHelper.GetList(g, "steps").Count >= 50) { Msg.Warn(this, Localizer.T("단계는 50개까지예요.", "Up to 50 steps.")); return; }
            string txt, due;
            using (var f = new FieldForm(st == null ? Localizer.T("단계 넣기", "Add step") : Localizer.T("단계 고치기", "Edit step"), 440))
            {
                var t = f.AddText(Localizer.T("단계", "Step"), JsonHelper.GetString(st, "t"), 200, true);
                var dp = f.AddDate(Localizer.T("기한", "Due"), JsonHelper.GetString(st, "due"), true);
                if (!f.Run(this)) return;
                txt = PlannerUtil.Cut(t.Text, 200);
                due = FieldForm.DateOf(dp);
            }
            g = ById(JsonHelper.GetList(GoalsDoc.Body, "list"), gid);
            if (g == null) { Gone(); return; }
            var steps = JsonHelper.GetList(g, "steps");
            if (id == null)
            {
                if (steps.Count >= 50) return;
                st = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; steps.Add(st);
            }
            else { st = ById(steps, id); if (st == null) { Gone(); return; } }
            st["t"] = txt; JsonHelper.Set(st, "due", due);
            Touch(GoalsDoc);
            RenderTab();
        }

        private async Task StepSend()
        {
            var g = Sel(_lvGoals); var st = Sel(_lvSteps);
            if (g == null || st == null) return;
            string day = AskDate(Localizer.T("어느 날 업무로 보낼까요?", "Send to which day?"), PlannerUtil.Today());
            if (day == "") return;
            string gid = JsonHelper.GetString(g, "id"), sid = JsonHelper.GetString(st, "id"), title = JsonHelper.GetString(st, "t");
            // Loads the target day and the goals document but touches only the day; the goals
            // document is only read.
            if (await Multi(Ks(Book.K("day", day), Book.K("goals", "main")), Ks(Book.K("day", day)), () =>
            {
                var go = ById(JsonHelper.GetList(GoalsDoc.Body, "list"), gid);
                var s = go == null ? null : ById(JsonHelper.GetList(go, "steps"), sid);  // 고르던 사이 사라졌을 수 있다
                // Goal and step are found again on the reloaded data. A missing one returns
                // "gone", which ErrText shows as the changed-item message.
                return s != null ? PlannerUtil.StepToDay(go, s, _book.Doc("day", day)) : "gone";
            }))
                SetSave(Md(day) + " · " + title);
        }

        // ---------------- 가치·사명 ----------------
        private TabPage TabBase()
        {
            // "&&" makes the tab title show a single ampersand.
            var p = new TabPage(Localizer.T("가치·사명", "Values && mission")) { Padding = new Padding(8) };
            // The mission is trimmed to 20,000 characters and saved through the debounce like the
            // day log.
            _tbMission.TextChanged += (s, e) => { if (!_painting) { BaseDoc.Body["mission"] = PlannerUtil.CutMulti(_tbMission.Text, 20000); Touch(BaseDoc); } };
            var gM = Group(Localizer.T("사명서", "Mission statement"), _tbMission);

            var vR = Bar(Btn(Localizer.T("가치 넣기", "Add value"), (s, e) => EditValue(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditValue(Sel(_lvValues))),
                Btn(Localizer.T("지우기", "Delete"), (s, e) =>
                {
                    var v = Sel(_lvValues);
                    if (v == null || !Msg.Ask(this, Localizer.T("지울까요?\n", "Delete?\n") + JsonHelper.GetString(v, "n"))) return;
                    if (!RemoveById(JsonHelper.GetList(BaseDoc.Body, "values"), JsonHelper.GetString(v, "id"))) { Gone(); return; }
                    Touch(BaseDoc); RenderTab();
                }));
            vR.Dock = DockStyle.Bottom;
            _lvValues.DoubleClick += (s, e) => EditValue(Sel(_lvValues));
            var gV = Group(Localizer.T("가치", "Values"), _lvValues, vR);

            var rR = Bar(Btn(Localizer.T("역할 넣기", "Add role"), (s, e) => EditRole(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditRole(Sel(_lvRoles))),
                Btn(Localizer.T("지우기", "Delete"), (s, e) =>
                {
                    var r = Sel(_lvRoles);
                    if (r == null || !Msg.Ask(this, Localizer.T("지울까요?\n", "Delete?\n") + JsonHelper.GetString(r, "n"))) return;
                    if (!RemoveById(JsonHelper.GetList(BaseDoc.Body, "roles"), JsonHelper.GetString(r, "id"))) { Gone(); return; }
                    Touch(BaseDoc); RenderTab();
                }));
            rR.Dock = DockStyle.Bottom;
            _lvRoles.DoubleClick += (s, e) => EditRole(Sel(_lvRoles));
            var gR = Group(Localizer.T("역할", "Roles"), _lvRoles, rR);

            var low = new SplitContainer { Dock = DockStyle.Fill };
            low.Panel1.Controls.Add(gV); low.Panel2.Controls.Add(gR);
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(gM); split.Panel2.Controls.Add(low);
            p.Controls.Add(split);
            Fit(p, () => { Split(split, 0.40); Split(low, 0.60); });
            return p;
        }

        private void RenderBase()
        {
            var b = BaseDoc.Body;
            SetText(_tbMission, JsonHelper.GetString(b, "mission"));

            string keepV = JsonHelper.GetString(Sel(_lvValues), "id"), keepR = JsonHelper.GetString(Sel(_lvRoles), "id");
            _lvValues.BeginUpdate();
            _lvValues.Items.Clear();
            foreach (var v in JsonHelper.Items(JsonHelper.GetList(b, "values")))
                _lvValues.Items.Add(new ListViewItem(new[] { JsonHelper.GetString(v, "n"), JsonHelper.GetString(v, "d") }) { Tag = v });
            _lvValues.EndUpdate();
            _lvRoles.BeginUpdate();
            _lvRoles.Items.Clear();
            foreach (var r in JsonHelper.Items(JsonHelper.GetList(b, "roles")))
                _lvRoles.Items.Add(new ListViewItem(new[] { JsonHelper.GetString(r, "n") }) { Tag = r });
            _lvRoles.EndUpdate();
            Reselect(_lvValues, keepV);
            Reselect(_lvRoles, keepR);
        }

        private void EditValue(Dictionary<string, object> v)
        {
            string id = v == null ? null : JsonHelper.GetString(v, "id");
            // At most 12 values, checked before and after the dialog.
            if (v == null && JsonHelper.GetList(BaseDoc.Body, "values").Count >= 12) { Msg.Warn(this, Localizer.T("가치는 12개까지예요.", "Up to 12 values.")); return; }
            string n, d;
            using (var f = new FieldForm(v == null ? Localizer.T("가치 넣기", "Add value") : Localizer.T("가치 고치기", "Edit value"), 440))
            {
                var tn = f.AddText(Localizer.T("가치 이름", "Value"), JsonHelper.GetString(v, "n"), 60, true);
                var td = f.AddText(Localizer.T("한 줄 설명", "Note"), JsonHelper.GetString(v, "d"), 200, false);
                if (!f.Run(this)) return;
                n = PlannerUtil.Cut(tn.Text, 60);
                d = PlannerUtil.Cut(td.Text, 200);
            }
            var vs = JsonHelper.GetList(BaseDoc.Body, "values");
            if (id == null)
            {
                if (vs.Count >= 12) return;
                v = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; vs.Add(v);
            }
            else { v = ById(vs, id); if (v == null) { Gone(); return; } }
            v["n"] = n; JsonHelper.Set(v, "d", d);
            Touch(BaseDoc);
            RenderTab();
        }

        private void EditRole(Dictionary<string, object> r)
        {
            string id = r == null ? null : JsonHelper.GetString(r, "id");
            // At most 7 roles, checked before and after the dialog. Deleting a role leaves weekly
            // goals that used it showing "No role".
            if (r == null && JsonHelper.GetList(BaseDoc.Body, "roles").Count >= 7) { Msg.Warn(this, Localizer.T("역할은 7개까지예요.", "Up to 7 roles.")); return; }
            string n;
            using (var f = new FieldForm(r == null ? Localizer.T("역할 넣기", "Add role") : Localizer.T("역할 고치기", "Edit role"), 440))
            {
                var tn = f.AddText(Localizer.T("역할 이름", "Role"), JsonHelper.GetString(r, "n"), 40, true);
                if (!f.Run(this)) return;
                n = PlannerUtil.Cut(tn.Text, 40);
            }
            var rs = JsonHelper.GetList(BaseDoc.Body, "roles");
            if (id == null)
            {
                if (rs.Count >= 7) return;
                r = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; rs.Add(r);
            }
            else { r = ById(rs, id); if (r == null) { Gone(); return; } }
            r["n"] = n;
            Touch(BaseDoc);
            RenderTab();
        }

        // ---------------- 할 일 모음 ----------------
        private Doc InboxDoc { get { return _book.Doc("inbox", "main"); } }

        private TabPage TabInbox()
        {
            var p = new TabPage(Localizer.T("할 일 모음", "To-do list")) { Padding = new Padding(8) };
            var note = new Label { Text = Localizer.T("날짜를 아직 정하지 않은 일을 모아 두고, 할 날이 정해지면 그날로 보내요.", "Keep tasks without a date here and send them to a day when you decide."),
                AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 2, 0, 6), ForeColor = SystemColors.GrayText };
            var row = Bar(Btn(Localizer.T("넣기", "Add"), (s, e) => EditItem(null)), Btn(Localizer.T("고치기", "Edit"), (s, e) => EditItem(Sel(_lvInbox))),
                Btn(Localizer.T("날짜로 보내기…", "Send to a day…"), async (s, e) => await SendItem()),
                Btn(Localizer.T("지우기", "Delete"), (s, e) =>
                {
                    var x = Sel(_lvInbox);
                    if (x == null || !Msg.Ask(this, Localizer.T("지울까요?\n", "Delete?\n") + JsonHelper.GetString(x, "t"))) return;
                    if (!RemoveById(JsonHelper.GetList(InboxDoc.Body, "items"), JsonHelper.GetString(x, "id"))) { Gone(); return; }
                    Touch(InboxDoc); RenderTab();
                }));
            row.Dock = DockStyle.Bottom;
            _lvInbox.DoubleClick += (s, e) => EditItem(Sel(_lvInbox));
            var gI = Group(Localizer.T("할 일 모음", "To-do list"), _lvInbox, note, row);
            note.Dock = DockStyle.Top;
            p.Controls.Add(gI);
            return p;
        }

        private void RenderInbox()
        {
            string keep = JsonHelper.GetString(Sel(_lvInbox), "id");
            _lvInbox.BeginUpdate();
            _lvInbox.Items.Clear();
            foreach (var x in JsonHelper.Items(JsonHelper.GetList(InboxDoc.Body, "items")))
                _lvInbox.Items.Add(new ListViewItem(new[] { PlannerUtil.Grade(x), JsonHelper.GetString(x, "t"), JsonHelper.GetString(x, "note").Replace("\n", " ") }) { Tag = x });
            _lvInbox.EndUpdate();
            Reselect(_lvInbox, keep);
        }

        private void EditItem(Dictionary<string, object> it)
        {
            string id = it == null ? null : JsonHelper.GetString(it, "id");
            // The limit comes from PlannerUtil.MaxItems; the message text says 500.
            if (it == null && JsonHelper.GetList(InboxDoc.Body, "items").Count >= PlannerUtil.MaxItems) { Msg.Warn(this, Localizer.T("모음은 500개까지예요.", "Up to 500 items.")); return; }
            string t, g, note;
            using (var f = new FieldForm(it == null ? Localizer.T("할 일 넣기", "Add to-do") : Localizer.T("할 일 고치기", "Edit to-do"), 440))
            {
                var ft = f.AddText(Localizer.T("할 일", "To do"), JsonHelper.GetString(it, "t"), 200, true);
                // New items default to grade B; edited ones keep their grade.
                var cg = f.AddCombo(Localizer.T("등급", "Grade"), new[] { "A", "B", "C" }, it == null ? 1 : "ABC".IndexOf(PlannerUtil.Grade(it)));
                var fn = f.AddText(Localizer.T("메모", "Note"), JsonHelper.GetString(it, "note"), 1000, false, true);
                if (!f.Run(this)) return;
                t = PlannerUtil.Cut(ft.Text, 200); g = (string)cg.SelectedItem; note = PlannerUtil.CutMulti(fn.Text, 1000);
            }
            var items = JsonHelper.GetList(InboxDoc.Body, "items");
            if (id == null)
            {
                if (items.Count >= PlannerUtil.MaxItems) return;
                it = new Dictionary<string, object> { { "id", PlannerUtil.NewId() } }; items.Add(it);
            }
            else { it = ById(items, id); if (it == null) { Gone(); return; } }
            it["t"] = t; it["g"] = g; JsonHelper.Set(it, "note", note);
            Touch(InboxDoc);
            RenderTab();
        }

        /// <summary>
        /// Null id gives null; otherwise the first item whose "id" matches.
        /// </summary>
        private static Dictionary<string, object> ById(List<object> l, string id)
        {
            return id == null ? null : JsonHelper.Items(l).FirstOrDefault(o => JsonHelper.GetString(o, "id") == id);
        }

        private static bool RemoveById(List<object> l, string id)
        {
            // Removes every item with that id and reports whether at least one was removed; a null
            // id removes nothing.
            return id != null && l.RemoveAll(o => JsonHelper.GetString(JsonHelper.AsDictionary(o), "id") == id) > 0;
        }
        private async Task SendItem()
        {
            var x = Sel(_lvInbox);
            if (x == null) return;
            string day = AskDate(Localizer.T("어느 날 업무로 보낼까요?", "Send to which day?"), PlannerUtil.Today());
            if (day == "") return;
            string id = JsonHelper.GetString(x, "id"), t = JsonHelper.GetString(x, "t");
            var k = Ks(Book.K("inbox", "main"), Book.K("day", day));
            // The inbox and target day are loaded and saved together; on success the status line
            // shows the date and title.
            if (await Multi(k, k, () => PlannerUtil.SendDay(_book.Doc("inbox", "main"), id, _book.Doc("day", day))))
                SetSave(Md(day) + " · " + t);
        }

        // 저장하지 못한 것이 남아 있으면 묻고 나서 키를 바꾼다(프로그램을 다시 연다).
        private async void ChangeKey()
        {
            // Tries to save first. dirty ends true only if there were changes and the save failed,
            // and only then is the user asked.
            bool dirty = _book.AnyDirty;
            if (dirty) dirty = !await DoFlush();
            if (dirty && !Msg.Ask(this, Localizer.T("저장하지 못한 내용이 있어요. 그래도 키를 바꿀까요?", "Some changes are not saved. Change the key anyway?"))) return;
            using (var f = new KeyForm())
                if (f.ShowDialog(this) != DialogResult.OK) return;
            // _closing lets the restart's close pass through OnFormClosing without another save
            // attempt.
            _closing = true;
            Application.Restart();
        }
        private async void ForgetKey()
        {
            if (!Msg.Ask(this, Localizer.T("이 PC 에서 키를 지울까요? 다음에 열 때 키를 다시 넣어야 해요. 웹에서 키를 끄지는 않아요.", "Remove the key from this PC? You will need to enter it again next time. This does not turn the key off on the web."))) return;
            bool dirty = _book.AnyDirty;
            // Same save-then-ask step as ChangeKey, after the user has already agreed to remove
            // the key.
            if (dirty) dirty = !await DoFlush();
            if (dirty && !Msg.Ask(this, Localizer.T("저장하지 못한 내용이 있어요. 그래도 지울까요?", "Some changes are not saved. Remove anyway?"))) return;
            // 저장을 기다린 사이 창이 닫혔으면 더 하지 않는다.
            if (IsDisposed) return;
            // The stored key is cleared, then the window closes without another save attempt.
            KeyStore.Clear();
            _closing = true;
            Close();
        }

        private bool _keyLostShown;
        private void KeyLost(string err)
        {
            // Runs once per window; later 401s from parallel loads or saves return here.
            if (_keyLostShown || IsDisposed) return;
            _keyLostShown = true;   // 불러오기와 저장이 동시에 도니 한 번만 연다
            Msg.Warn(this, Msg.Err(401, err));
            KeyStore.Clear();
            using (var f = new KeyForm())
                if (f.ShowDialog(this) == DialogResult.OK) { _closing = true; Application.Restart(); }
                else { _closing = true; Close(); }
        }

        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // Closes that were already cleared through _closing proceed at once.
            if (_closing) { base.OnFormClosing(e); return; }
            if (_closingSave) { e.Cancel = true; return; }   // 저장하는 사이 또 눌러도 중복 저장하지 않는다
            // Nothing dirty and the Book idle: close right away.
            if (!_book.AnyDirty && _book.Idle) { base.OnFormClosing(e); return; }
            // Otherwise this close is cancelled, the save runs, and Close is called again at the
            // end with _closing set.
            e.Cancel = true;
            _closingSave = true;
            try
            {
                SetSave(Localizer.T("닫기 전에 저장하는 중…", "Saving before closing…"));
                bool ok = false;
                // Up to three tries; success needs DoFlush to succeed and nothing to be left
                // dirty.
                for (int i = 0; i < 3 && !ok; i++)
                    ok = await DoFlush() && !_book.AnyDirty;
                // A close that happened while saving, such as KeyLost, is left alone.
                if (IsDisposed || _closing) return;   // 저장을 기다린 사이 창이 닫혔으면 그대로 닫는다
                if (!ok && !Msg.Ask(this, Localizer.T("저장하지 못한 내용이 있어요. 그래도 닫을까요?", "Some changes are not saved. Close anyway?"))) return;
                _closing = true;
            }
            finally { _closingSave = false; }
            if (!IsDisposed) Close();
        }

        /// <summary>
        /// The API client and both timers are released with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _api.Dispose();
                _save.Dispose();
                _retry.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Storage keys of the four renewal areas under "sh", in the same order as _shD, _shT and
        /// the row names.
        /// </summary>
        private static readonly string[] ShKeys = { "body", "mind", "social", "spirit" };
        // 업무 상태를 나타내는 글자
        private static readonly Dictionary<string, string> Sym = new Dictionary<string, string>
            { { "", "" }, { "p", "•" }, { "d", "✓" }, { "f", "→" }, { "g", "●" }, { "x", "✕" } };
    }
}
