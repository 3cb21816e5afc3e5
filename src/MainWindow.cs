/*
 * Builds the main window of the maintenance utility: a cleanup tab, a restart-marker tab, a
 * licensing tab and a journal tab. Every scan, diagnosis or change goes through Work, which runs
 * one Engine operation on a worker thread under the shared busy flag and streams its messages into
 * the journal through Trace. Without administrator rights, actions relaunch the program elevated
 * through Elevate and wait for that child to exit. After any change, InvalidatePlans drops all
 * cached results, so buttons act only on fresh data. UpdateButtons and UpdateLicenseButtons derive
 * every enabled state from these fields.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management.Automation;

namespace CleanupApp {
    sealed class MainWindow : Form {
        static readonly Color Ink = Color.FromArgb(25, 38, 55);
        static readonly Color Blue = Color.FromArgb(35, 76, 175);
        static readonly Color Muted = Color.FromArgb(71, 86, 104);
        TabControl tabs = new TabControl();
        ListView list = new ListView();
        TextBox journal = new TextBox();
        Label status = new Label();
        Label diagnosis = new Label();
        Button scan = new Button();
        Button apply = new Button();
        Button checkRestart = new Button();
        Button fix = new Button();
        /// <summary>
        /// Rows from the last cleanup preview; empty until a scan succeeds and cleared again
        /// whenever system state may have changed.
        /// </summary>
        PSObject[] plan = new PSObject[0];
        /// <summary>
        /// First row of the last diagnosis. Repair needs its Ready and Stamp fields, so it is
        /// nulled before each new diagnosis or repair.
        /// </summary>
        PSObject report;
        /// <summary>
        /// Single flag shared by every operation and by elevation; while it is set, handlers return
        /// early and closing the window is refused.
        /// </summary>
        bool busy;
        TabPage logPage = new TabPage("Журнал"), licensePage = new TabPage("Лицензирование");
        Label packagesText = new Label(), serverText = new Label();
        ComboBox servers = new ComboBox();
        Button refreshLicense = new Button(), installNlm = new Button(), installAls = new Button();
        Button removeNlm = new Button(), removeBoth = new Button(), lmtools = new Button();
        Button firstStart = new Button(), startServer = new Button(), stopServer = new Button(), restartServer = new Button();
        /// <summary>
        /// Inventory rows that carry a Component value; service rows without one go into the
        /// servers list instead.
        /// </summary>
        PSObject[] packages = new PSObject[0];
        /// <summary>
        /// True only after a license inventory has completed since the last invalidation; removal
        /// and service buttons depend on it.
        /// </summary>
        bool licenseReady;
        /// <summary>
        /// Set when a first start fails, so the next attempt skips the automatic license search and
        /// opens the file dialog.
        /// </summary>
        bool pickLicenseOnRetry;
        const string UncheckedPackages = "Состояние компонентов ещё не проверено.";

        /// <summary>
        /// Combo box entry wrapping a service row. ToString shows "DisplayName (Name)", or only
        /// Name when the display name is empty or identical; for example, display "Srv" and name
        /// "svc" give "Srv (svc)".
        /// </summary>
        sealed class ServerChoice {
            public PSObject Row;
            public override string ToString() {
                string display = Engine.Field(Row, "DisplayName"), name = Engine.Field(Row, "Name");
                return display.Length == 0 || display == name ? name : display + " (" + name + ")";
            }
        }

        /// <summary>
        /// initialAction comes from the command line. "home" only opens the licensing tab. "repair"
        /// and "cleanup" start a diagnosis or scan. Any other value is passed with the service name
        /// and target to OpenLicenseAction.
        /// </summary>
        public MainWindow(string initialAction, string serviceName, string serviceTarget) {
            Text = "Autodesk Cleanup 1.3 Offline  ·  AlreTo";
            Font = new Font("Segoe UI", 10);
            ForeColor = Ink; BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi; MinimumSize = new System.Drawing.Size(650, 470);
            Size = new System.Drawing.Size(930, 640); StartPosition = FormStartPosition.CenterScreen;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = "Обслуживание Autodesk", AutoSize = true,
                Font = new Font("Segoe UI", 17, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 12) }, 0, 0);
            tabs.Dock = DockStyle.Fill; tabs.TabPages.Add(CleanupPage());
            tabs.TabPages.Add(RestartPage()); tabs.TabPages.Add(LicensingPage());
            logPage.BackColor = Color.White; logPage.Padding = new Padding(12);
            journal.Multiline = true; journal.ScrollBars = ScrollBars.Both;
            journal.WordWrap = false; journal.ReadOnly = true; journal.Dock = DockStyle.Fill;
            journal.Font = new Font("Consolas", 9.5F); logPage.Controls.Add(journal);
            tabs.TabPages.Add(logPage); root.Controls.Add(tabs, 0, 1);
            status.Dock = DockStyle.Fill; status.AutoSize = true; status.ForeColor = Muted;
            status.Margin = new Padding(0, 10, 0, 0); root.Controls.Add(status, 0, 2);
            Controls.Add(root);
            scan.Click += async (s, e) => await Scan(); apply.Click += async (s, e) => await Clean();
            checkRestart.Click += async (s, e) => await Diagnose(); fix.Click += async (s, e) => await Repair();
            if (initialAction == "home") tabs.SelectedTab = licensePage;
            else Shown += async delegate {
                if (initialAction == "repair") { tabs.SelectedIndex = 1; await Diagnose(); }
                else if (initialAction == "cleanup") await Scan();
                else await OpenLicenseAction(initialAction, serviceName, serviceTarget);
            };
            // Only a close by the user is cancelled while busy; closes for other reasons, such as
            // Windows shutdown, go through.
            FormClosing += (s, e) => { if (busy && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true; status.Text = "Дождитесь окончания текущей операции."; } };
            UpdateButtons();
        }

        TabPage Page(string title) => new TabPage(title) {
            BackColor = Color.White, Padding = new Padding(12) };

        /// <summary>
        /// Three-row page layout: an auto-sized note, a body row that fills the space, and an
        /// auto-sized action row. Callers fill rows 1 and 2.
        /// </summary>
        TableLayoutPanel PageLayout(string note) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = note, Dock = DockStyle.Top, AutoSize = true,
                ForeColor = Muted, Margin = new Padding(0, 0, 0, 12) }, 0, 0); return layout;
        }

        void StyleButton(Button b, string caption, bool primary) {
            b.Text = caption; b.AutoSize = true; b.Padding = new Padding(10, 4, 10, 4);
            b.FlatStyle = FlatStyle.Flat; b.Margin = new Padding(0, 6, 8, 0);
            b.ForeColor = primary ? Color.White : Ink; b.BackColor = primary ? Blue : Color.White;
            b.FlatAppearance.BorderColor = primary ? Blue : Color.Silver;
        }

        Control Actions(Button first, Button second) {
            var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            panel.Controls.Add(first); panel.Controls.Add(second); return panel;
        }

        TabPage CleanupPage() {
            var page = Page("Удаление"); var layout = PageLayout("Нажмите «Найти программы Autodesk», чтобы увидеть план удаления. Перед удалением сохраните проекты и дождитесь синхронизации Fusion.");
            list.View = View.Details; list.FullRowSelect = true; list.GridLines = false;
            list.Dock = DockStyle.Fill; list.ShowItemToolTips = true;
            list.Columns.Add("Этап", 135); list.Columns.Add("Компонент", 255);
            list.Columns.Add("Расположение", 400); layout.Controls.Add(list, 0, 1);
            StyleButton(scan, "Найти программы Autodesk", false);
            StyleButton(apply, "Удалить по плану…", true);
            layout.Controls.Add(Actions(scan, apply), 0, 2); page.Controls.Add(layout); return page;
        }

        TabPage RestartPage() {
            var page = Page("Ошибка перезагрузки"); var layout = PageLayout("Для сообщения установщика «An operating system restart is pending», если вы уже перезагрузили Windows.");
            diagnosis.Dock = DockStyle.Fill;
            diagnosis.Text = "Нажмите «Проверить причину». Проверка только читает состояние Windows.";
            diagnosis.Font = new Font("Segoe UI", 11); layout.Controls.Add(diagnosis, 0, 1);
            StyleButton(checkRestart, "Проверить причину", false);
            StyleButton(fix, "Исправить маркер", true);
            layout.Controls.Add(Actions(checkRestart, fix), 0, 2); page.Controls.Add(layout); return page;
        }

        /// <summary>
        /// Maps a plan phase to its display group by thresholds. For example, 10 falls in the first
        /// group, 15 in programs, 45 in components, 55 in services, 92 and 60–89 in leftovers, 90,
        /// 91, 93 and 94 in their own group, and 95 and above in disk check.
        /// </summary>
        string Group(int phase) {
            if (phase <= 10) return "Проводник";
            if (phase < 30) return "Программы"; if (phase < 50) return "Компоненты";
            if (phase < 60) return "Службы и сеть";
            if (phase < 90 || phase == 92) return "Остатки"; if (phase < 95) return "Genuine Service"; return "Проверка диска";
        }

        /// <summary>
        /// Recomputes the cleanup and restart buttons from plan, report and busy, then the
        /// licensing buttons.
        /// </summary>
        void UpdateButtons() {
            scan.Enabled = checkRestart.Enabled = !busy;
            // Phase 15 rows are the per-profile uninstall stage. Clean runs them only without
            // administrator rights.
            bool hasProfileStage = plan.Any(row => Engine.Phase(row) == 15);
            bool hasRemovalStep = plan.Any(row => Engine.Phase(row) > 10 && Engine.Phase(row) < 95);
            bool blockedRemote = plan.Any(row => Engine.Field(row, "Kind") == "ProductOtherUser");
            // Apply needs at least one real removal step (phases 11–94). It is blocked by installs
            // in another profile, and an elevated window may not run a plan that contains the
            // per-profile stage.
            apply.Enabled = !busy && hasRemovalStep && !blockedRemote && (!Engine.Admin || !hasProfileStage);
            apply.Text = plan.Length == 0 ? "Удалить по плану…" : Engine.Admin ? "Удалить Autodesk…"
                : hasProfileStage ? "Удалить из моего профиля…" : "Продолжить с правами администратора";
            fix.Text = Engine.Admin ? "Исправить маркер…" : "Продолжить с правами администратора";
            fix.Enabled = !busy && report != null && Engine.Field(report, "Ready") == "True";
            UpdateLicenseButtons();
        }

        /// <summary>
        /// Engine calls this from its worker thread, so the call is re-posted to the UI thread with
        /// BeginInvoke; after the form is disposed, messages are dropped.
        /// </summary>
        void Trace(string message) {
            if (IsDisposed) return; if (InvokeRequired) { BeginInvoke(new Action<string>(Trace), message); return; }
            journal.AppendText(message + Environment.NewLine);
        }

        /// <summary>
        /// Runs one Engine operation off the UI thread. It returns null when another operation is
        /// running or when the operation throws. The error then goes to the journal and a warning
        /// box, so every caller treats null as failure. Destructive operations switch to the
        /// journal tab first, so their progress stays visible.
        /// </summary>
        async Task<PSObject[]> Work(string operation, object argument, string title, bool destructive) {
            if (busy) return null; busy = true; UpdateButtons(); status.Text = title; UseWaitCursor = true;
            if (destructive) { tabs.SelectedTab = logPage; Trace(title); }
            try { return await Task.Run(() => Engine.Run(operation, argument, Trace)); }
            catch (Exception error) {
                Trace(error.Message); status.Text = "Операция остановлена. Подробности в журнале.";
                MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return null;
            } finally { busy = false; UseWaitCursor = false; UpdateButtons(); }
        }

        async Task Scan() {
            // The old plan is cleared before scanning, so a failed scan leaves nothing that Apply
            // could act on.
            plan = new PSObject[0]; list.Items.Clear();
            var rows = await Work("preview", null, "Проверяем установленные продукты и системные компоненты…", false);
            if (rows == null) return; plan = rows;
            foreach (var row in rows) {
                var item = new ListViewItem(Group(Engine.Phase(row))); item.SubItems.Add(Engine.Field(row, "Name"));
                item.SubItems.Add(Engine.Field(row, "Target")); item.ToolTipText = Engine.Field(row, "Target");
                list.Items.Add(item);
            }
            status.Text = "Шагов в плане: " + rows.Length + ".  " + (Engine.Admin ? "Права администратора." : "Обычные права. Системный этап потребует подтверждения Windows.");
            // Installs in another profile take precedence in the status text, because they block
            // Apply entirely.
            if (rows.Any(row => Engine.Field(row, "Kind") == "ProductOtherUser")) status.Text = "Сначала удалите пользовательские установки Autodesk из другого профиля Windows.";
            else if (Engine.Admin && rows.Any(row => Engine.Phase(row) == 15)) status.Text = "Закройте это окно и откройте утилиту обычным щелчком для удаления Autodesk из вашего профиля.";
            UpdateButtons();
        }

        /// <summary>
        /// Relaunches the executable through the "runas" verb with "--elevated", the Sid, the
        /// action and optional extra arguments. The window hides until the child exits, then all
        /// cached results are dropped, since the child may have changed the system. A
        /// Win32Exception with native code 1223 is reported as a cancelled elevation; other Win32
        /// errors show their message.
        /// </summary>
        async Task Elevate(string action, string extraArgs) {
            if (busy) return; bool done = false;
            try {
                string child = "--elevated " + Engine.Sid + " " + action + (extraArgs.Length > 0 ? " " + extraArgs : "");
                var info = new ProcessStartInfo(Application.ExecutablePath, child) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.SystemDirectory };
                busy = true; UpdateButtons();
                using (var process = Process.Start(info)) {
                    Hide();
                    await Task.Run(() => { process.WaitForExit(); });
                }
                InvalidatePlans(); done = true;
            } catch (System.ComponentModel.Win32Exception error) {
                status.Text = error.NativeErrorCode == 1223 ? "Повышение прав отменено." : error.Message;
            }
            finally { busy = false; Show(); Activate(); UpdateButtons(); }
            // The closing-window message is shown only after a successful launch; on failure, the
            // catch block's status text is kept.
            if (!done) return;
            status.Text = tabs.SelectedTab == licensePage ? "Окно администратора закрыто. Список можно обновить кнопкой «Проверить компоненты»." : "Окно администратора закрыто. Выберите дальнейшее действие.";
        }

        /// <summary>
        /// Runs in two stages. Without rights, a plan with phase 15 runs the "user" stage and then
        /// elevates for "cleanup". Without rights and without phase 15, it elevates at once. With
        /// rights and phase 15, it refuses, because that stage must run in the user's own profile.
        /// </summary>
        async Task Clean() {
            var hasProfileStage = Array.Exists(plan, row => Engine.Phase(row) == 15);
            if (Engine.Admin && hasProfileStage) {
                MessageBox.Show(this, "Продукт в вашем профиле использует пользовательский деинсталлятор. Откройте утилиту обычным двойным щелчком для первого этапа.", Text); return;
            }
            if (!Engine.Admin && !hasProfileStage) { await Elevate("cleanup", ""); return; }
            string message = Engine.Admin ? "Удалить все перечисленные продукты и компоненты Autodesk, очистить остатки и проверить диск?"
                : "Удалить Autodesk из текущего профиля штатным деинсталлятором? После этого Windows запросит права для системного этапа.";
            if (Engine.Admin && Array.Exists(plan, row => Engine.Field(row, "Kind") == "NlmStop"))
                message += Environment.NewLine + "Работающий сетевой сервер лицензий будет остановлен. Его клиенты могут потерять доступ.";
            // No is the default button, so pressing Enter cancels the removal.
            if (MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The plan is captured before InvalidatePlans clears it, because Work receives the
            // captured rows.
            bool user = !Engine.Admin; var selected = plan; InvalidatePlans();
            var rows = await Work(user ? "user" : "system", selected, "Выполняется удаление. Окна деинсталляторов могут требовать ответа.", true);
            // The elevated stage starts only after the user stage returned rows; after a failure,
            // the process stops at the first stage.
            if (rows != null) { status.Text = "Этап завершён. Путь к журналу указан выше."; if (user) await Elevate("cleanup", ""); }
        }

        async Task Diagnose() {
            report = null; var rows = await Work("diagnose", null, "Проверяем признаки незавершённых обновлений…", false);
            // Null or empty rows both count as an unfinished check; report stays null, so Repair
            // remains disabled.
            if (rows == null || rows.Length == 0) { diagnosis.Text = "Проверка не завершена. Подробности в журнале."; return; }
            report = rows[0]; diagnosis.Text = Engine.Field(report, "Message");
            status.Text = "Диагностика завершена."; UpdateButtons();
        }

        /// <summary>
        /// Without rights, the same action reopens elevated, and that instance diagnoses on
        /// startup. With rights, it proceeds only on a report marked Ready.
        /// </summary>
        async Task Repair() {
            if (!Engine.Admin) { await Elevate("repair", ""); return; }
            if (report == null || Engine.Field(report, "Ready") != "True") return;
            if (MessageBox.Show(this, "Вы завершили обновления, перезагрузили Windows, и установщик снова просит перезагрузку? Сохранить резервную копию и удалить только маркер RebootRequired?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The Stamp from the diagnosis goes to the repair operation. report is cleared so the
            // fix button stays disabled until a new diagnosis.
            long stamp = long.Parse(Engine.Field(report, "Stamp")); report = null;
            var rows = await Work("repair", stamp, "Исправляем ошибку перезагрузки установщика…", true);
            // After repairing, the marker is diagnosed again; success is reported only when the
            // fresh report's State is "Absent".
            if (rows != null) { tabs.SelectedIndex = 1; await Diagnose(); if (report != null && Engine.Field(report, "State") == "Absent") status.Text = "Маркер удалён. Повторите установку Autodesk."; }
        }

        static FlowLayoutPanel ButtonRow(params Control[] controls) {
            var panel = new FlowLayoutPanel {
                AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty,
                WrapContents = true
            };
            panel.Controls.AddRange(controls); return panel;
        }

        /// <summary>
        /// Appends one auto-sized row and places the control in it. Content starts with RowCount 0,
        /// so the first call fills row 0.
        /// </summary>
        static void AddLine(TableLayoutPanel content, Control item) { content.RowCount++; content.RowStyles.Add(new RowStyle(SizeType.AutoSize)); content.Controls.Add(item, 0, content.RowCount - 1); }

        static Label SectionTitle(string text) => new Label {
            Text = text, AutoSize = true, Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Margin = new Padding(0, 8, 0, 4)
        };

        TabPage LicensingPage() {
            licensePage.BackColor = Color.White; licensePage.Padding = new Padding(12);
            licensePage.AutoScroll = true;
            // The content is docked to the top and auto-sized rather than filling the page, so the
            // page's AutoScroll can scroll it when the window is short.
            var content = new TableLayoutPanel {
                ColumnCount = 1, RowCount = 0, AutoSize = true, Dock = DockStyle.Top,
                Margin = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            AddLine(content, SectionTitle("Установка из комплекта"));
            AddLine(content, new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = Muted,
                Text = "NLM — сервер сетевых лицензий. ALS — служба лицензирования на этом компьютере." });
            StyleButton(installNlm, "Установить NLM", true);
            StyleButton(installAls, "Установить ALS", true);
            AddLine(content, ButtonRow(installNlm, installAls));

            AddLine(content, SectionTitle("Установленные компоненты"));
            packagesText.AutoSize = true; packagesText.Dock = DockStyle.Fill;
            packagesText.ForeColor = Muted; packagesText.Text = UncheckedPackages;
            AddLine(content, packagesText);
            StyleButton(removeNlm, "Удалить только NLM…", false);
            StyleButton(removeBoth, "Удалить ALS и NLM…", false);
            StyleButton(refreshLicense, "Проверить компоненты", false);
            AddLine(content, ButtonRow(refreshLicense, removeNlm, removeBoth));

            AddLine(content, SectionTitle("Сетевой сервер лицензий"));
            servers.DropDownStyle = ComboBoxStyle.DropDownList;
            servers.Dock = DockStyle.Top;
            servers.Margin = new Padding(0, 4, 0, 4);
            servers.SelectedIndexChanged += delegate { UpdateLicenseButtons(); };
            AddLine(content, servers);
            serverText.AutoSize = true; serverText.Dock = DockStyle.Fill; serverText.ForeColor = Muted;
            AddLine(content, serverText);
            StyleButton(startServer, "Запустить", false); StyleButton(stopServer, "Остановить…", false);
            StyleButton(restartServer, "Перезапустить…", false);
            StyleButton(firstStart, "Первый запуск NLM…", true);
            StyleButton(lmtools, "Открыть LMTOOLS", false);
            AddLine(content, ButtonRow(firstStart, startServer, stopServer, restartServer, lmtools));

            licensePage.Controls.Add(content);
            refreshLicense.Click += async delegate { await RefreshLicensing(); };
            installNlm.Click += async delegate { await InstallLicense("NLM"); };
            installAls.Click += async delegate { await InstallLicense("ALS"); };
            removeNlm.Click += async delegate { await RemoveLicense("NLM"); };
            removeBoth.Click += async delegate { await RemoveLicense("ALS+NLM"); };
            startServer.Click += async delegate { await ChangeService("Start"); };
            stopServer.Click += async delegate { await ChangeService("Stop"); };
            restartServer.Click += async delegate { await ChangeService("Restart"); };
            firstStart.Click += async delegate { await FirstStart(); };
            lmtools.Click += async delegate { await OpenLmtools(); };
            return licensePage;
        }

        /// <summary>
        /// True when any inventory row belongs to the component, including a leftover service
        /// without its product.
        /// </summary>
        bool HasPackage(string component) => Array.Exists(packages, p => Engine.Field(p, "Component") == component);
        /// <summary>
        /// Example: an NLM row whose Kind starts with "Product" reports installed; NLM rows of
        /// other kinds report that only a service remains; no NLM rows report not found.
        /// </summary>
        string PackageStatus(string component) {
            var rows = packages.Where(p => Engine.Field(p, "Component") == component).ToArray();
            if (rows.Any(p => Engine.Field(p, "Kind").StartsWith("Product", StringComparison.Ordinal))) return "установлен";
            return rows.Length > 0 ? "осталась служба" : "не обнаружен";
        }
        /// <summary>
        /// Derives every licensing control from the selected service row, the inventory and busy.
        /// Service buttons need a completed inventory and a selected service with an empty Issue.
        /// Start needs State "Stopped", while Stop and Restart need "Running".
        /// </summary>
        void UpdateLicenseButtons() {
            var server = servers.SelectedItem as ServerChoice;
            string state = server == null ? "" : Engine.Field(server.Row, "State");
            string serverIssue = server == null ? "" : Engine.Field(server.Row, "Issue");
            bool serverReady = !busy && licenseReady && server != null && serverIssue.Length == 0;
            // The first-start button appears only while no server service is listed; after that,
            // the service controls take its place.
            bool installedAny = servers.Items.Count > 0; firstStart.Visible = !installedAny;
            firstStart.Text = pickLicenseOnRetry ? "Выбрать лицензию и повторить…" : "Первый запуск NLM…";
            // Before any inventory, first start stays available because FirstStart runs the
            // inventory itself.
            firstStart.Enabled = !busy && (!licenseReady || HasPackage("NLM"));
            servers.Visible = startServer.Visible = stopServer.Visible = restartServer.Visible = installedAny;
            servers.Enabled = !busy && servers.Items.Count > 0;
            startServer.Enabled = serverReady && state == "Stopped";
            stopServer.Enabled = restartServer.Enabled = serverReady && state == "Running";
            // NLM can be installed only when it is not already present; the inventory note asks
            // the user to remove it before updating.
            installNlm.Enabled = !busy && (!licenseReady || !HasPackage("NLM"));
            installAls.Enabled = !busy; installAls.Text = HasPackage("ALS") ? "Установить ALS заново" : "Установить ALS";
            lmtools.Enabled = !busy;
            removeNlm.Enabled = !busy && licenseReady && HasPackage("NLM");
            removeBoth.Enabled = !busy && licenseReady && HasPackage("ALS");
            removeBoth.Text = HasPackage("ALS") && !HasPackage("NLM") ? "Удалить ALS…" : "Удалить ALS и NLM…";
            refreshLicense.Enabled = !busy;
            if (server != null) {
                string displayState = state == "Running" ? "Работает" : state == "Stopped" ? "Остановлена" : state;
                serverText.Text = displayState + " · " + Engine.Field(server.Row, "Target") + (serverIssue.Length == 0 ? "" : Environment.NewLine + serverIssue);
            } else serverText.Text = licenseReady && !HasPackage("NLM") ? "Для запуска сервера установите NLM из комплекта." : "При первом запуске понадобится сетевая лицензия Autodesk. Затем сервер будет запускаться вместе с Windows.";
        }

        /// <summary>
        /// Drops the cleanup plan, the diagnosis and the license inventory together, so no button
        /// can act on results from before a change.
        /// </summary>
        void InvalidatePlans() {
            plan = new PSObject[0]; list.Items.Clear(); report = null;
            diagnosis.Text = "Нажмите «Проверить причину». Проверка только читает состояние Windows.";
            licenseReady = false; packages = new PSObject[0];
            servers.Items.Clear(); packagesText.Text = UncheckedPackages;
        }

        async Task RefreshLicensing() {
            if (busy) return;
            // The selected service's Name is remembered, so the same service stays selected after
            // the list is rebuilt.
            string selected = servers.SelectedItem is ServerChoice ? Engine.Field(((ServerChoice)servers.SelectedItem).Row, "Name") : "";
            licenseReady = false; packages = new PSObject[0]; servers.Items.Clear();
            packagesText.Text = "Проверяем установленные компоненты…";
            var rows = await Work("license-inventory", null, "Проверяем компоненты и службы Autodesk…", false);
            if (rows == null) { packagesText.Text = "Проверка не завершена. Подробности в журнале."; UpdateLicenseButtons(); return; }
            // Inventory rows split by Component: rows with one are packages, and rows without one
            // become selectable server services.
            packages = rows.Where(p => Engine.Field(p, "Component").Length > 0).ToArray();
            foreach (var row in rows.Where(p => Engine.Field(p, "Component").Length == 0)) {
                var choice = new ServerChoice { Row = row }; servers.Items.Add(choice);
                if (Engine.Field(row, "Name") == selected) servers.SelectedItem = choice;
            }
            // When the old selection is gone, the first service is chosen, so the service buttons
            // have a target.
            if (servers.Items.Count > 0 && servers.SelectedIndex < 0) servers.SelectedIndex = 0;
            packagesText.Text = "NLM · " + PackageStatus("NLM") + "       ALS · " + PackageStatus("ALS");
            if (HasPackage("NLM")) packagesText.Text += Environment.NewLine + "Чтобы обновить NLM, сначала удалите установленный компонент.";
            licenseReady = true; UpdateLicenseButtons(); status.Text = "Проверка лицензирования завершена.";
        }

        /// <summary>
        /// Carries out an action handed over on the command line, normally by a window that
        /// elevated itself. Install, first start and the licensing tool run directly. Removal and
        /// service actions first need a fresh inventory. A service action runs only if a service
        /// with the same Name and a case-insensitively equal Target still exists.
        /// </summary>
        async Task OpenLicenseAction(string action, string name, string expectedPath) {
            tabs.SelectedTab = licensePage;
            if (action == "first-start-nlm") { await FirstStart(expectedPath); return; }
            if (action == "lmtools") { await OpenLmtools(expectedPath); return; }
            if (action == "install-nlm" || action == "install-als") { await InstallLicense(action == "install-nlm" ? "NLM" : "ALS"); return; }
            await RefreshLicensing(); if (!licenseReady) return;
            if (action == "remove-all" || action == "remove-nlm") { await RemoveLicense(action == "remove-all" ? "ALS+NLM" : "NLM"); return; }
            var choice = servers.Items.Cast<ServerChoice>().FirstOrDefault(c =>
                Engine.Field(c.Row, "Name") == name && string.Equals(Engine.Field(c.Row, "Target"), expectedPath, StringComparison.OrdinalIgnoreCase));
            if (choice == null) { status.Text = "Выбранная служба изменилась. Проверьте обновлённый список."; return; }
            // The remaining actions are "Start", "Stop" or "Restart", the same strings
            // ChangeService passes to Elevate.
            servers.SelectedItem = choice; await ChangeService(action);
        }

        /// <summary>
        /// Without rights, it asks Engine for the tool's path and elevates only when exactly one
        /// path is found, passing it Base64-encoded. With rights, it runs the tool through
        /// RunLicenseChange using the path handed over.
        /// </summary>
        async Task OpenLmtools(string expectedPath = "") {
            if (busy) return;
            if (!Engine.Admin) {
                var paths = await Work("lmtools-path", null, "Ищем установленную LMTOOLS…", false);
                if (paths != null && paths.Length == 1) await Elevate("lmtools", EncodeArgument(Convert.ToString(paths[0])));
            } else await RunLicenseChange("lmtools", expectedPath, "Открываем проверенную LMTOOLS. Закройте её для возврата в утилиту.");
        }

        async Task InstallLicense(string component) {
            if (busy) return;
            if (!Engine.Admin) { await Elevate(component == "NLM" ? "install-nlm" : "install-als", ""); return; }
            await RunLicenseChange("license-install", component, "Проверяем установщик " + component + " из комплекта и устанавливаем компонент…");
        }

        /// <summary>
        /// In "ALS+NLM" mode every inventory package is removed; in "NLM" mode only rows whose
        /// Component is NLM. Rows are sent by SelectionId. The confirmation lists each row's name
        /// and target, with No as the default button.
        /// </summary>
        async Task RemoveLicense(string mode) {
            if (busy || !licenseReady) return;
            var rows = packages.Where(p => mode == "ALS+NLM" || Engine.Field(p, "Component") == "NLM").ToArray();
            if (rows.Length == 0) { status.Text = "Выбранные компоненты уже отсутствуют."; return; }
            if (!Engine.Admin) { await Elevate(mode == "NLM" ? "remove-nlm" : "remove-all", ""); return; }
            string list = string.Join(Environment.NewLine, rows.Select(p => "• " + Engine.Field(p, "Name") + Environment.NewLine + "   " + Engine.Field(p, "Target")));
            string consequence = mode == "ALS+NLM" ? "После удаления ALS продукты Autodesk на этом ПК могут запросить восстановление лицензирования." : "Клиенты сетевой лицензии могут потерять доступ к серверу.";
            if (MessageBox.Show(this, list + Environment.NewLine + Environment.NewLine + consequence + Environment.NewLine + "Продолжить удаление?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var data = new System.Collections.Hashtable { { "Mode", mode }, { "Targets", rows.Select(p => Engine.Field(p, "SelectionId")).ToArray() } };
            await RunLicenseChange("license-remove", data, "Удаляем выбранные компоненты лицензирования…");
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes keeps names and paths with spaces or quotes as one
        /// command-line token; for example, "a b" becomes "YSBi".
        /// </summary>
        static string EncodeArgument(string value) {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// A ticket means this instance was elevated for a first start, and the license bytes come
        /// from LicenseTransfer. Otherwise, unless a retry is pending, Engine searches for a
        /// license file, and exactly one match is used. An elevated instance with a found path
        /// passes the path itself; in every other case the file is read into bytes. Without rights,
        /// the bytes travel to the elevated child through a LicenseTransfer ticket.
        /// </summary>
        async Task FirstStart(string ticket = null) {
            if (busy) return;
            if (!licenseReady) await RefreshLicensing();
            if (!licenseReady) return;
            // When services already exist, first start becomes a plain Start, but only for a
            // single service that can be started and only when no ticket was handed over.
            if (servers.Items.Count > 0) {
                if (ticket == null && servers.Items.Count == 1 && startServer.Enabled) await ChangeService("Start");
                else status.Text = "Служба уже настроена. Её состояние показано в разделе сетевого сервера.";
                return;
            }
            if (!HasPackage("NLM")) { status.Text = "Для первого запуска сначала установите NLM из комплекта."; return; }
            try {
                string sourcePath = null; byte[] bytes;
                if (ticket != null) bytes = LicenseTransfer.Receive(ticket);
                else {
                if (!pickLicenseOnRetry) {
                    var licenses = await Work("first-start-license", null, "Ищем файл сетевой лицензии Autodesk…", false);
                    if (licenses == null) return;
                    if (licenses.Length == 1) sourcePath = Convert.ToString(licenses[0]);
                }
                if (string.IsNullOrEmpty(sourcePath) || !Engine.Admin) {
                    if (string.IsNullOrEmpty(sourcePath)) using (var dialog = new OpenFileDialog {
                        Title = "Выберите сетевую лицензию из Autodesk Account", CheckFileExists = true,
                        RestoreDirectory = true, Filter = "Сетевая лицензия Autodesk (*.lic;*.dat)|*.lic;*.dat",
                        Multiselect = false }) {
                        if (dialog.ShowDialog(this) != DialogResult.OK) { status.Text = "Настройка отменена до создания службы."; return; }
                        sourcePath = dialog.FileName;
                    }
                    bytes = LicenseTransfer.ReadFile(sourcePath);
                } else {
                    await RunLicenseChange("first-start-nlm", new System.Collections.Hashtable { { "Path", sourcePath } }, "Настраиваем автозапуск NLM и проверяем сервер лицензий…");
                    return;
                }
                }
                if (!Engine.Admin) {
                    // The transfer is disposed only after Elevate has waited for the child to
                    // exit, so the ticket stays valid for the child's whole run.
                    using (var transfer = new LicenseTransfer(bytes)) await Elevate("first-start-nlm", transfer.Ticket);
                    return;
                }
                await RunLicenseChange("first-start-nlm", new System.Collections.Hashtable { { "Bytes", bytes } }, "Настраиваем автозапуск NLM и проверяем сервер лицензий…");
            } catch (Exception error) { pickLicenseOnRetry = true; UpdateLicenseButtons(); Trace(error.Message); status.Text = "Первый запуск не завершён."; MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// The button's enabled state is checked again, so an action arriving from the command line
        /// cannot act on a service in the wrong state or with an Issue. An enabled button also
        /// implies a selected service for the cast. Without rights, the name and target are passed
        /// encoded to the elevated instance.
        /// </summary>
        async Task ChangeService(string action) {
            if (busy) return;
            bool enabled = action == "Start" ? startServer.Enabled : action == "Stop" ? stopServer.Enabled : restartServer.Enabled;
            if (!enabled) return;
            PSObject row = ((ServerChoice)servers.SelectedItem).Row;
            string name = Engine.Field(row, "Name"), target = Engine.Field(row, "Target");
            if (!Engine.Admin) { await Elevate(action, EncodeArgument(name) + " " + EncodeArgument(target)); return; }
            string verb = action == "Start" ? "Запустить" : action == "Stop" ? "Остановить" : "Перезапустить";
            string message = verb + " службу «" + name + "»?" + (action == "Start" ? "" : Environment.NewLine + "Во время остановки пользователи сервера могут потерять сетевую лицензию.");
            if (MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var data = new System.Collections.Hashtable { { "Name", name }, { "Target", target }, { "Action", action } };
            await RunLicenseChange("license-service", data, "Управление службой «" + name + "»…");
        }

        /// <summary>
        /// Every licensing change first invalidates all cached results. A first start that returns
        /// null sets the retry flag. On success, each result row goes to the journal. An install
        /// shows its last row as status; other changes reload the inventory and then show the last
        /// row once that succeeds.
        /// </summary>
        async Task RunLicenseChange(string operation, object data, string title) {
            InvalidatePlans();
            var result = await Work(operation, data, title, true);
            if (operation == "first-start-nlm") {
                pickLicenseOnRetry = result == null;
                if (pickLicenseOnRetry) { tabs.SelectedTab = licensePage; UpdateLicenseButtons(); }
            }
            if (result != null) {
                foreach (var row in result) Trace(Convert.ToString(row));
                tabs.SelectedTab = licensePage;
                if (operation == "license-install" && result.Length > 0) status.Text = Convert.ToString(result[result.Length - 1]);
                else await RefreshLicensing();
                if (licenseReady && result.Length > 0) status.Text = Convert.ToString(result[result.Length - 1]);
            }
        }
    }
}
