/*
 * Main compatibility window that drives every add-on operation by serializing a Request to JSON,
 * passing it to Worker.Dispatch and reading the reply as a typed Response. Each button goes
 * through Run, which lets only one operation run at a time, locks the controls, reports failures
 * and redraws the list from the current Snapshot. Snapshot is the shared state that every
 * operation replaces. Render shows either installed add-ons or backups, depending on the backups
 * flag. When constructed in test mode, the window checks its own layout and the catalog, sets the
 * process exit code and closes itself.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Circle
{
    public sealed class Classic : Form
    {
        readonly Color surface = Color.FromArgb(29, 25, 22);
        readonly Color accent = Color.FromArgb(255, 118, 30);
        /// <summary>
        /// Shows either installed add-ons or backups. Each row's Tag holds the Backup or the Addon
        /// it came from, and Change reads the Tag to tell which action to send.
        /// </summary>
        readonly ListView list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };
        readonly Label path = new Label { AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Выберите папку WoW Circle 3.3.5a с файлом Wow.exe" };
        readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        Button toggle, change, install, refresh, launch, diagnostics, properties;
        readonly CheckBox asAdmin = new CheckBox { Text = "От администратора", Checked = false, Dock = DockStyle.Right, Width = 180 };
        /// <summary>
        /// Every button created here goes into the top bar, so the smoke check's count of five bar
        /// controls depends on how many times this is called. The handler runs with no arguments;
        /// callers wrap real work in Run themselves.
        /// </summary>
        Button ActionButton(string caption, Action handler, bool primary = false)
        {
            var b = new Button
            {
                Text = caption,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? accent : surface,
                ForeColor = primary ? Color.Black : ForeColor,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 4, 9, 3),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => handler();
            bar.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Reply shape for a game folder. The property names match the JSON member names read from
        /// Worker replies. blockedPath is non-null when writing somewhere under the game folder is
        /// restricted.
        /// </summary>
        sealed class Snapshot
        {
            public string root { get; set; }
            public string blockedPath { get; set; }
            public Addon[] installed { get; set; }
            public Backup[] backups { get; set; }
            public string[] alerts { get; set; }
        }

        /// <summary>
        /// A saved copy of an add-on. Row formats its id for the backup column, and Change sends it
        /// back when restoring.
        /// </summary>
        sealed class Backup
        {
            public string id { get; set; }
            public Addon addon { get; set; }
        }

        /// <summary>
        /// Result of checking an archive or catalog package. hash is passed back unchanged in the
        /// install request, and overlap, when present, is shown to the user for confirmation first.
        /// </summary>
        sealed class Preview
        {
            public string hash { get; set; }
            public string overlap { get; set; }
            public Addon[] items { get; set; }
        }

        sealed class LaunchResult
        {
            public bool started { get; set; }
        }

        /// <summary>
        /// Envelope for every Worker reply. When ok is false, code and error describe the failure
        /// and Send turns it into an exception instead of returning data.
        /// </summary>
        sealed class Response<T>
        {
            public string code { get; set; }
            public bool ok { get; set; }
            public string error { get; set; }
            public T data { get; set; }
        }

        /// <summary>
        /// Set only by the constructor. When true, the Shown handler runs a self-check and closes
        /// the window instead of waiting for the user.
        /// </summary>
        readonly bool smoke;
        Snapshot game;
        /// <summary>
        /// backups selects which view Render draws. busy is set while Run awaits an operation; it
        /// blocks both new operations and closing the main window.
        /// </summary>
        bool backups, busy;

        public Classic(bool test)
        {
            smoke = test;
            if (test) { Opacity = 0; ShowInTaskbar = false; }
            Text = "PlanGames by ObsaVik · Режим совместимости";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            ForeColor = Color.WhiteSmoke; BackColor = Color.FromArgb(15, 13, 12);
            ClientSize = new Size(1000, 620); MinimumSize = new Size(820, 480);
            var layout = new TableLayoutPanel { BackColor = BackColor, Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1, Padding = new Padding(24, 16, 24, 12) };
            // Six rows in the order controls are added below: title 50, path 32, button bar 55,
            // list taking the remaining height (the 0 marker becomes 100 percent), lower buttons
            // 45, status 33.
            foreach (int n in new[] { 50, 32, 55, 0, 45, 33 }) layout.RowStyles.Add(n == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, n));
            Controls.Add(layout);
            var title = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 6) };
            launch = new Button { Text = "▶  Запустить игру", AccessibleDescription = "Запуск Wow.exe", Dock = DockStyle.Right, Width = 186, FlatStyle = FlatStyle.Flat, ForeColor = Color.Black, BackColor = accent, Cursor = Cursors.Hand };
            launch.FlatAppearance.BorderSize = 0; launch.Click += delegate { Run(Launch); };
            title.Controls.Add(new Label { Text = "PlanGames by ObsaVik", ForeColor = accent, Font = new Font("Segoe UI", 21F, FontStyle.Bold), Dock = DockStyle.Fill });
            // Launch is added last, so docking places it at the far right with the checkbox to its
            // left. The title label fills what remains.
            title.Controls.Add(asAdmin); title.Controls.Add(launch); layout.Controls.Add(title);
            layout.Controls.Add(path); layout.Controls.Add(bar);
            // Choosing a folder replaces the whole snapshot and switches back to the installed
            // view. A null reply leaves the previous game in place.
            ActionButton("Выбрать папку игры", delegate { Run(async delegate { var s = await Send<Snapshot>(new Request { action = "chooseGame" }); if (s != null) { game = s; backups = false; } }); }, true);
            ActionButton("Каталог · " + Catalog.Entries.Length, delegate { Run(Browse); });
            install = ActionButton("Из ZIP", delegate { Run(delegate { return Import(); }); });
            // The refresh result is stored even if it is null. The button itself is only enabled
            // by Render while a game is loaded, so game.root is available here.
            refresh = ActionButton("Проверить", delegate { Run(async delegate { var s = await Send<Snapshot>(new Request { action = "scan", root = game.root }); game = s; }); });
            // Flipping the view needs no Worker call; it only redraws from the snapshot already
            // held.
            toggle = ActionButton("Резервные копии", delegate { backups = !backups; Render(); });
            list.BackColor = surface; list.ForeColor = ForeColor; list.Columns.Add("Аддон", 240); list.Columns.Add("Папка", 195); list.Columns.Add("Версия", 140); list.Columns.Add("Интерфейс", 115); list.Columns.Add("Копия", 180);
            // Moving or restoring works on exactly one selected row. Run and Render clear this
            // again after every operation.
            list.SelectedIndexChanged += delegate { if (change != null) change.Enabled = list.SelectedItems.Count == 1; };
            layout.Controls.Add(list);
            change = new Button { Text = "Перенести в копии", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = surface, ForeColor = ForeColor, Padding = new Padding(8, 3, 8, 3), Anchor = AnchorStyles.Right };
            change.FlatAppearance.BorderSize = 0; change.Click += delegate { Run(Change); };
            var low = new Panel { Dock = DockStyle.Fill };
            diagnostics = new Button { Text = "Диагностика", FlatStyle = FlatStyle.Flat, Width = 155, BackColor = surface, ForeColor = accent, Dock = DockStyle.Left };
            diagnostics.Click += delegate { Run(Inspect); };
            properties = new Button { Text = "Свойства Wow.exe", FlatStyle = FlatStyle.Flat, Width = 170, BackColor = surface, ForeColor = ForeColor, Dock = DockStyle.Left };
            properties.Click += delegate { Run(async delegate { await Send<object>(new Request { action = "gameProperties", root = game.root }); }); };
            change.Dock = DockStyle.Right; low.Controls.Add(properties); low.Controls.Add(diagnostics); low.Controls.Add(change);
            layout.Controls.Add(low); layout.Controls.Add(status);
            // Closing is refused while an operation is awaiting, so a change in progress is not
            // abandoned halfway.
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            Shown += delegate
            {
                Render();
                if (smoke)
                {
                    // Expects the five columns and five bar buttons built above, a visible launch
                    // button, and a created window handle.
                    bool ui = list.Columns.Count == 5 && bar.Controls.Count == 5 && launch.Visible && IsHandleCreated;
                    bool cat = Array.TrueForAll(Catalog.Entries, delegate (CatalogEntry p) { return Catalog.Lookup(p.id).modules.Length > 0; });
                    // Exit code 6 means a layout or catalog check failed, 7 means only
                    // FolderPicker.CheckDialog returned false, and 0 means everything passed.
                    Environment.ExitCode = !ui || !cat ? 6 : (FolderPicker.CheckDialog() ? 0 : 7);
                    // Close is posted with BeginInvoke so it runs after the Shown handler has
                    // returned.
                    BeginInvoke((Action)Close);
                }
            };
        }

        /// <summary>
        /// Sends one request and returns its data, throwing instead of returning when the reply is
        /// not ok. MaxJsonLength is 8388608 characters, because snapshots and diagnoses can be
        /// large.
        /// </summary>
        static async Task<T> Send<T>(Request req)
        {
            var codec = new JavaScriptSerializer { MaxJsonLength = 8388608 };
            string json = codec.Serialize(req);
            // Actions starting with "choose", and gameProperties, are dispatched directly on the
            // calling UI thread. Every other action is moved to a thread-pool thread so the window
            // stays responsive while files are processed.
            string raw = req.action.StartsWith("choose") || req.action == "gameProperties" ?
                Worker.Dispatch(json) : await Task.Run(delegate { return Worker.Dispatch(json); });
            var response = codec.Deserialize<Response<T>>(raw);
            // A write-denied reply offers a single retry with askWindows set, and only for
            // requests WindowsAccess.IsChange accepts. The retry already has askWindows true, so a
            // second denial skips this branch and becomes an IOException, which prevents endless
            // prompting.
            if (!response.ok && response.code == "write-denied" && !req.askWindows && WindowsAccess.IsChange(req))
            {
                // Declining throws OperationCanceledException, which Run swallows, so a refusal
                // shows no error box.
                if (MessageBox.Show(response.error + "\n\nРазрешить через Windows? Права администратора будут запрошены только для этого действия.", "Доступ к папке игры", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    throw new OperationCanceledException();
                req.askWindows = true;
                return await Send<T>(req);
            }
            if (!response.ok) throw new IOException(response.error);
            return response.data;
        }

        /// <summary>
        /// Builds the plain-text diagnostic report. When prior is given, each current save mark is
        /// compared with the earlier mark that has the same id. ToDictionary throws if prior
        /// contains two marks with the same id.
        /// </summary>
        static string ReportText(Diagnosis current, Diagnosis prior)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(current.partial ? "Частичная проверка" : "Проверка завершена");
            sb.AppendLine("Файлов — " + current.files + "    Папок — " + current.directories + "    Модулей — " + current.modules);
            sb.AppendLine("Сохранений — " + current.saved + "    Копий .bak — " + current.backups + "    Ссылок TOC — " + current.checkedRefs);
            if (prior != null)
            {
                var old = prior.marks.ToDictionary(delegate (SaveStamp m) { return m.id; });
                sb.AppendLine().AppendLine("После /reload");
                int changed = 0;
                foreach (SaveStamp now in current.marks)
                {
                    SaveStamp then;
                    string detail = null;
                    // Checks run in order and only the first match is reported. For example, a
                    // mark that was 10 bytes and is now 12 reads "content changed" even if its
                    // write time also moved. A hash difference counts only when both hashes are
                    // present.
                    if (!old.TryGetValue(now.id, out then)) detail = "Появился";
                    else if (now.size != then.size || (then.hash != null && now.hash != null && now.hash != then.hash)) detail = "Содержимое изменилось";
                    else if (now.written != then.written) detail = "Обновилось время записи";
                    // Every matched id is removed, so whatever remains in old afterwards existed
                    // only in the earlier snapshot and is listed as missing.
                    old.Remove(now.id);
                    if (detail != null) { sb.AppendLine(now.name + " · " + now.scope + " · " + detail); changed++; }
                }
                foreach (SaveStamp then in old.Values) sb.AppendLine(then.name + " · нет в повторном отчёте");
                // Shown only when nothing appeared, changed or disappeared.
                if (old.Count == 0 && changed == 0) sb.AppendLine("Изменений не видно. Это само по себе не доказывает сбой.");
            }
            foreach (Finding finding in current.findings)
            {
                sb.AppendLine().AppendLine(finding.title + " (" + finding.count + ")").AppendLine(finding.detail);
                foreach (string example in finding.examples) sb.AppendLine("   " + example);
            }
            sb.AppendLine().AppendLine("Проверены доступные пути и файлы. Содержимое MPQ и работа Lua не проверяются.");
            return sb.ToString();
        }

        /// <summary>
        /// Asks for a game folder first if none is loaded, then takes a baseline diagnosis. The
        /// dialog lets the user take more diagnoses, and every one is compared with that first
        /// baseline, never with the previous comparison. The same req object is reused for each
        /// call.
        /// </summary>
        async Task Inspect()
        {
            if (game == null) game = await Send<Snapshot>(new Request { action = "chooseGame" });
            if (game == null) return;
            var req = new Request { action = "diagnose", root = game.root };
            var first = await Send<Diagnosis>(req);
            using (var form = new Form { Text = "Диагностика · " + game.root, Font = Font, BackColor = BackColor, ForeColor = ForeColor, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(740, 540), MinimumSize = new Size(480, 380), Padding = new Padding(16) })
            {
                var report = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = surface, ForeColor = ForeColor, BorderStyle = BorderStyle.None, Text = ReportText(first, null) };
                var again = new Button { Dock = DockStyle.Bottom, Height = 42, Text = "Сравнить после /reload", BackColor = accent, ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
                var intro = new Label { Dock = DockStyle.Top, Height = 54, Text = "Измените настройку аддона в игре, выполните /reload и нажмите «Сравнить». Снимки хранятся в памяти до закрытия отчёта." };
                // The button stays disabled while a comparison is awaiting. A failure is shown
                // over the report dialog, and the earlier report text stays as it was.
                again.Click += async delegate
                {
                    again.Enabled = false;
                    try { var now = await Send<Diagnosis>(req); report.Text = ReportText(now, first); }
                    catch (Exception x) { MessageBox.Show(form, x.Message); }
                    finally { again.Enabled = true; }
                };
                // Blocks closing the report while a comparison is in flight, which uses the same
                // disabled state of the button.
                form.FormClosing += delegate (object s, FormClosingEventArgs e) { if (!again.Enabled) e.Cancel = true; };
                form.Controls.Add(report); form.Controls.Add(intro); form.Controls.Add(again); form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Picks a game folder first if needed. The checkbox is inverted into standardLaunch, so
        /// leaving it unchecked asks for a standard launch. A reply with started false is turned
        /// into a silent cancellation.
        /// </summary>
        async Task Launch()
        {
            if (game == null) game = await Send<Snapshot>(new Request { action = "chooseGame" });
            if (game == null) return;
            var result = await Send<LaunchResult>(new Request { action = "launchGame", root = game.root, standardLaunch = !asAdmin.Checked });
            if (!result.started) throw new OperationCanceledException();
        }
        /// <summary>
        /// Every operation goes through here. A second call while busy is dropped without notice.
        /// Cancellation is silent, and any other exception becomes a warning box. The finally block
        /// always clears busy and calls Render, which then sets the game-dependent buttons from
        /// whether a snapshot is loaded.
        /// </summary>
        async void Run(Func<Task> f)
        {
            if (busy) return;
            busy = true; launch.Enabled = asAdmin.Enabled = diagnostics.Enabled = properties.Enabled = false; bar.Enabled = false; change.Enabled = false; status.Text = "Проверяем файлы…";
            try { await f(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "PlanGames by ObsaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { busy = false; launch.Enabled = asAdmin.Enabled = diagnostics.Enabled = true; bar.Enabled = true; Render(); }
        }
        /// <summary>
        /// The backup column shows characters 0 to 7 and 9 to 14 of the backup id with a gap
        /// between them. The character at index 8 is skipped, and the id must be at least 15
        /// characters long. Installed rows leave this column empty.
        /// </summary>
        void Row(Addon a, Backup b = null)
        {
            string ts = b == null ? "" : b.id.Substring(0, 8) + "  " + b.id.Substring(9, 6);
            list.Items.Add(new ListViewItem(new[] { a.title, a.folder, a.version, a.api, ts }) { Tag = b ?? (object)a });
        }
        void Render()
        {
            // The toggle and action captions show the opposite view and the matching action:
            // "Restore" in backup view, "Move to backups" otherwise.
            list.Items.Clear(); toggle.Enabled = refresh.Enabled = install.Enabled = properties.Enabled = game != null; change.Enabled = false; toggle.Text = backups ? "Мои аддоны" : "Резервные копии"; change.Text = backups ? "Восстановить" : "Перенести в копии";
            if (game == null) { status.Text = "Режим совместимости · Для полного интерфейса нужен работающий Microsoft Edge WebView2."; return; }
            // A restricted folder turns the path line amber and shows the blocked path instead of
            // the root.
            path.ForeColor = game.blockedPath == null ? ForeColor : Color.FromArgb(245, 179, 93); path.Text = game.blockedPath == null ? game.root : "Доступ можно настроить при установке аддона · " + game.blockedPath;
            if (backups) foreach (var b in game.backups) Row(b.addon, b);
            else foreach (var a in game.installed) Row(a, null);
            // The count is the number of rows actually drawn, followed by the snapshot's alerts
            // joined with separators.
            status.Text = (backups ? "Копий — " : "Установлено — ") + list.Items.Count + "    " + string.Join(" · ", game.alerts);
        }
        /// <summary>
        /// The Tag type decides the action. A Backup sends restore with its id, and an Addon sends
        /// remove with no backup id. Either way, the returned snapshot replaces the current one.
        /// </summary>
        async Task Change()
        {
            if (list.SelectedItems.Count == 0) return;
            var tag = list.SelectedItems[0].Tag;
            var b = tag as Backup;
            var a = b != null ? b.addon : (Addon)tag;
            string prompt = b == null ? "Перенести " + a.folder + " в резервные копии?" : "Восстановить " + a.folder + " из копии? Текущая версия будет сохранена.";
            if (MessageBox.Show(this, prompt, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            game = await Send<Snapshot>(new Request { action = b == null ? "remove" : "restore", root = game.root, folder = a.folder, backup = b == null ? null : b.id });
        }
        async Task Browse()
        {
            CatalogEntry selected = null;
            using (var form = new Form { Text = "Каталог · WotLK 3.3.5a", StartPosition = FormStartPosition.CenterParent, Font = Font, ClientSize = new Size(700, 510), MinimumSize = new Size(520, 410), BackColor = BackColor, ForeColor = ForeColor, Padding = new Padding(16) })
            {
                var query = new TextBox { Dock = DockStyle.Top, BackColor = surface, ForeColor = ForeColor, AccessibleName = "Поиск" };
                var results = new ListBox { Dock = DockStyle.Fill, BackColor = surface, ForeColor = ForeColor, BorderStyle = BorderStyle.None, IntegralHeight = false };
                var info = new Label { Dock = DockStyle.Bottom, Height = 88, Padding = new Padding(0, 8, 0, 0) };
                var next = new Button { Dock = DockStyle.Bottom, Height = 42, Text = "Проверить и показать модули", FlatStyle = FlatStyle.Flat, ForeColor = Color.Black, BackColor = accent, DialogResult = DialogResult.OK };
                // Rebuilds the results alphabetically by name from a case-insensitive substring
                // search over name, summary, category, alias and folder. An empty query matches
                // every entry, because IndexOf of an empty string returns 0. The first hit is
                // selected, which enables the install button.
                Action filter = delegate
                {
                    results.Items.Clear(); selected = null; next.Enabled = false; info.Text = "Нет результатов";
                    foreach (CatalogEntry entry in Catalog.Entries.OrderBy(delegate (CatalogEntry x) { return x.name; }))
                    {
                        string hay = entry.name + " " + entry.summary + " " + entry.category + " " + entry.alias + " " + entry.folder;
                        if (hay.IndexOf(query.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) results.Items.Add(entry);
                    }
                    if (results.Items.Count > 0) results.SelectedIndex = 0;
                };
                results.SelectedIndexChanged += delegate
                {
                    selected = results.SelectedItem as CatalogEntry;
                    next.Enabled = selected != null;
                    // Shows the first 12 characters of the entry's SHA-256 value, so that value
                    // must be at least 12 characters long.
                    info.Text = selected == null ? "Нет результатов" : selected.summary + "   ·   Модулей — " + selected.modules.Length + "\n" + selected.repo + "   ·   SHA-256 " + selected.sha256.Substring(0, 12) + "\nПробная установка пройдена. Работа в игре пока не проверена.";
                };
                query.TextChanged += delegate { filter(); };
                // Fill is added first and the edge controls after it. Docking then places the
                // heading label topmost with the search box under it, and the confirm button at
                // the very bottom with the info label above it.
                form.Controls.Add(results); form.Controls.Add(info); form.Controls.Add(next); form.Controls.Add(query);
                form.Controls.Add(new Label { Dock = DockStyle.Top, Height = 32, Text = "Найти аддон по названию, категории или описанию" });
                // The confirm button returns OK, and as the accept button it also responds to
                // Enter from the search box.
                form.AcceptButton = next;
                form.Shown += delegate { query.Focus(); };
                filter();
                if (form.ShowDialog(this) != DialogResult.OK || selected == null) return;
            }
            // The catalog can be browsed without a game folder. Choosing one is only asked for
            // after an entry is confirmed, and if none is chosen nothing is installed.
            if (game == null) game = await Send<Snapshot>(new Request { action = "chooseGame" });
            if (game != null) await Import(selected);
        }
        /// <summary>
        /// Returns Yes to set up access once, No to allow only this install, and Cancel to stop.
        /// Import maps each answer to its own request.
        /// </summary>
        DialogResult ChooseAccess(string root)
        {
            using (var form = new Form { Text = "PlanGames · Доступ к аддонам", StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = BackColor, ForeColor = ForeColor, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(18) })
            {
                var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
                layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(500, 0), UseMnemonic = false, Text = "Windows ограничивает запись в папке игры.\n" + root + "\n\nЕсли настроить доступ один раз, все программы вашей учётной записи Windows смогут изменять содержимое трёх папок этой игры.\n\nInterface\\AddOns\nObsavikBackups\n.ObsavikWork\n\nДля разовой установки Windows запросит права только на это действие.", Margin = new Padding(0, 0, 0, 10) });
                // Each call appends a full-width button with the given dialog result, so the
                // buttons stack in call order.
                Button option(string label, DialogResult result, bool primary) { Button b = new Button { Text = label, DialogResult = result, AutoSize = true, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = primary ? Color.Black : ForeColor, BackColor = primary ? accent : surface, Padding = new Padding(8, 5, 8, 5), Margin = new Padding(0, 6, 0, 0), Cursor = Cursors.Hand }; b.FlatAppearance.BorderSize = 0; layout.Controls.Add(b); return b; }
                option("Настроить один раз и установить", DialogResult.Yes, true);
                option("Разрешить только эту установку", DialogResult.No, false);
                Button cancel = option("Отмена", DialogResult.Cancel, false);
                form.Controls.Add(layout); form.CancelButton = cancel;
                // Focus starts on Cancel, so pressing Enter right away does not grant access.
                form.Shown += delegate { cancel.Focus(); };
                return form.ShowDialog(this);
            }
        }
        /// <summary>
        /// With no entry, an archive is chosen through the Worker, and a null reply stops the
        /// import quietly. Both sources then pass through preview, an overlap confirmation, module
        /// selection, an optional access step, and install. Callers only reach this with a loaded
        /// game, because game.root is read right away.
        /// </summary>
        async Task Import(CatalogEntry entry = null)
        {
            string zip = entry == null ? await Send<string>(new Request { action = "chooseZip" }) : null;
            if (entry == null && zip == null) return;
            if (entry != null) status.Text = "Получаем и проверяем " + entry.name + "…";
            var preview = await Send<Preview>(new Request { action = "preview", zip = zip, packageId = entry == null ? null : entry.id, root = game.root });
            if (preview.overlap != null && MessageBox.Show(this, preview.overlap, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            string[] selected;
            using (var form = new Form { Text = "Проверка ZIP · WotLK 3.3.5a", StartPosition = FormStartPosition.CenterParent, Font = Font, ClientSize = new Size(640, 370), BackColor = BackColor, ForeColor = ForeColor, Padding = new Padding(14) })
            {
                var checks = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = surface, ForeColor = ForeColor, BorderStyle = BorderStyle.None, HorizontalScrollbar = true };
                // Each item starts checked only when its status is "match". Items with status
                // "newer" are labelled as unsupported, and any other status asks the user to check
                // compatibility.
                foreach (Addon a in preview.items) checks.Items.Add(a.folder + "   ·   " + (a.installed ? "Замена " + a.current + " → " : "Установка ") + a.version + "   ·   Interface " + a.api + (a.status == "match" ? "" : a.status == "newer" ? "   ·   Не поддерживается" : "   ·   Проверьте совместимость"), a.status == "match");
                checks.ItemCheck += delegate (object s, ItemCheckEventArgs e)
                {
                    // Catalog packages install every module, so any click leaves an item checked.
                    // For archives, items marked "newer" can never be checked.
                    if (entry != null) e.NewValue = CheckState.Checked;
                    else if (preview.items[e.Index].status == "newer") e.NewValue = CheckState.Unchecked;
                };
                var go = new Button { Dock = DockStyle.Bottom, Text = "Установить выбранные", Height = 42, FlatStyle = FlatStyle.Flat, ForeColor = Color.Black, BackColor = accent, DialogResult = DialogResult.OK };
                form.Controls.Add(checks); form.Controls.Add(go);
                form.Controls.Add(new Label { Dock = DockStyle.Top, Height = 54, Text = (entry == null ? "Используйте только доверенные ZIP." : entry.name + " · SHA-256 совпадает. Установка всех модулей.") + " При замене предыдущая версия сохраняется в ObsavikBackups. Настройки WTF не меняются." });
                // Cancelling the dialog, or confirming with nothing checked, ends the import with
                // no install request.
                if (form.ShowDialog(this) != DialogResult.OK || checks.CheckedIndices.Count == 0) return;
                // Checked positions are turned back into preview folder names, which relies on the
                // list order matching preview.items.
                selected = checks.CheckedIndices.Cast<int>().Select(delegate (int i) { return preview.items[i].folder; }).ToArray();
            }
            // The preview hash is sent back with the chosen folders, which ties the install to the
            // package that was checked.
            var request = new Request { action = "install", root = game.root, zip = zip, packageId = entry == null ? null : entry.id, hash = preview.hash, folders = selected };
            if (game.blockedPath != null)
            {
                // Yes asks Windows to grant lasting access and needs a fresh snapshot for this
                // same root, compared without regard to case. It also aborts if the path is still
                // blocked. No sets askWindows so that only this install is elevated. Cancel
                // returns without installing.
                var answer = ChooseAccess(request.root);
                if (answer == DialogResult.Yes)
                {
                    status.Text = "Подтвердите настройку доступа в Windows…";
                    Snapshot grantedGame = await Send<Snapshot>(new Request { action = "grantAddonAccess", root = request.root });
                    if (grantedGame == null || !string.Equals(grantedGame.root, request.root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Не удалось подтвердить папку игры. Выберите её заново.");
                    game = grantedGame;
                    if (game.blockedPath != null) throw new IOException("Windows по-прежнему ограничивает запись в " + game.blockedPath + ". Установка отменена.");
                }
                else if (answer == DialogResult.No) request.askWindows = true;
                else return;
            }
            status.Text = request.askWindows ? "Подтвердите запрос Windows…" : "Устанавливаем аддоны…";
            // The reply snapshot replaces the game state, and the view switches back to installed
            // add-ons so the new ones are shown.
            game = await Send<Snapshot>(request); backups = false;
        }
    }
}
