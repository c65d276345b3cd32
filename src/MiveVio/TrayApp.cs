/*
 * Runs the program as one tray icon per user session and keeps a child connection process, the
 * agent, alive while a chart window stays open. Start takes a named mutex: a second copy only
 * signals the first copy through named events and exits, and the first copy builds TrayApp and
 * runs the message loop. A one-second timer drives everything. On each tick it watches the chart
 * windows, notices when the agent exits and picks a retry delay, and reads the agent's status file
 * to update the icon and the status window. Exit ends the loop, and Start may then launch a fresh
 * copy. Autostart edits the per-user Run registry keys, and HostConf keeps small key=value
 * settings in a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MiveVio
{
    // Значок программы в системном трее и её жизненный цикл.
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex and the three events to the current logon session, so
        /// a second copy in the same session finds the first one by these exact names.
        /// </summary>
        const string MutexName = @"Local\MiveVio.App";
        const string OpenEvent = @"Local\MiveVio.Open";
        const string StatusEvent = @"Local\MiveVio.Status";
        const string QuitEvent = @"Local\MiveVio.Quit";

        /// <summary>Что попросить у уже запущенной копии программы.</summary>
        public enum Ask { None, Open, Status }

        /// <summary>
        /// Returns 0 on every path. It starts the tray application only in the copy that created
        /// the mutex, and blocks in Application.Run until Exit ends the message loop.
        /// </summary>
        public static int Start(Ask ask)
        {
            bool first;
            // The mutex is requested as initially owned, and first reports whether this call
            // created it, which makes this copy the only running one.
            var mutex = new Mutex(true, MutexName, out first);
            if (!first)
            {
                // Ask.None maps to no event, so an autostart launch while a copy already runs
                // simply exits without disturbing it.
                var ev = ask == Ask.Status ? StatusEvent : ask == Ask.Open ? OpenEvent : null;
                // This is called before the event is set, so that the running copy is allowed to
                // bring its window to the front when it reacts.
                if (ev != null) Native.AllowSetForegroundWindow(-1);
                if (ev != null) using (var h = new EventWaitHandle(false, EventResetMode.AutoReset, ev)) h.Set();
                return 0;
            }

            // Программу открыли ярлыком (аргумент /open).
            bool open = ask == Ask.Open;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => Log.Write("ошибка окна: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("сбой: " + e.ExceptionObject);

            // These are set before any child process is started, so processes launched later
            // inherit them and can find this host's process id and executable.
            Environment.SetEnvironmentVariable("SP2_HOST", "1");
            Environment.SetEnvironmentVariable("SP2_HOST_PID", Process.GetCurrentProcess().Id.ToString());
            string mt = Path.Combine(Paths.AppDir, "Mirodor MT5.exe");
            // Passing null removes the variable, so a child sees no terminal path at all when the
            // file is missing next to the program.
            Environment.SetEnvironmentVariable("SP2_MT5_EXE", File.Exists(mt) ? mt : null);
            Environment.SetEnvironmentVariable("SP2_HOST_EXE", Paths.Exe);
            Log.Write("программа запущена " + (open ? "(ярлык)" : ask == Ask.Status ? "(состояние)" : "(автозапуск)")
                      + ", версия " + Paths.Version + ", папка " + Paths.AppDir);

            // The constructor already reads the key, may start the agent and may open charts, so
            // all of this happens before the message loop begins.
            var app = new TrayApp(open);
            if (ask == Ask.Status) app.ShowStatus();
            // Blocks until ExitThread is called from Exit.
            Application.Run(app);
            // Программу открыли, пока она закрывалась: запускаем её заново.
            if (app.reopen && !app.noReopen)
            {
                // The mutex is released and disposed before the new process starts, so the new
                // copy can create it and become the first copy instead of just signalling this
                // one.
                try { mutex.ReleaseMutex(); } catch (Exception) { }
                mutex.Dispose();
                Log.Write("программу открыли, пока она закрывалась - запуск заново");
                // Starts the main executable with /open, so the new copy opens charts just as a
                // shortcut launch would; a failure is only logged.
                try { Process.Start(new ProcessStartInfo(Paths.MainExe, "/open") { UseShellExecute = false, WorkingDirectory = Paths.AppDir }); }
                catch (Exception e) { Log.Write("повторный запуск: " + e.Message); }
                return 0;
            }
            // Мьютекс держится до конца процесса.
            GC.KeepAlive(mutex);
            return 0;
        }

        readonly NotifyIcon icon;
        readonly ContextMenuStrip menu;
        readonly ToolStripMenuItem miOpen, miStatus, miLogin, miAuto, miBg, miExit;
        readonly System.Windows.Forms.Timer timer;
        readonly SynchronizationContext ui;
        /// <summary>
        /// These are auto-reset events, so each Set from another copy wakes exactly one wait
        /// callback and then clears.
        /// </summary>
        readonly EventWaitHandle evOpen, evStatus, evQuit;
        readonly AgentProc agent;
        readonly Job job = new Job();
        /// <summary>
        /// NeedLogin, Duplicate, Waiting and Broken come from how the agent exited or failed to
        /// start. Stopped is set only by Exit, and Running only after the agent's status reports
        /// the server as ok.
        /// </summary>
        enum AgentState { Starting, Running, NeedLogin, Duplicate, Waiting, Broken, Stopped }
        AgentState state = AgentState.Starting;
        /// <summary>
        /// Counts quick consecutive agent failures, which the retry backoff in Tick uses.
        /// </summary>
        int fails;
        /// <summary>
        /// MaxValue means no retry is scheduled. statusAt starts at its default, so the first tick
        /// reads the status file right away.
        /// </summary>
        DateTime retryAt = DateTime.MaxValue, statusAt;
        AgentStatus status;
        LoginForm loginForm;
        StatusForm statusForm;
        /// <summary>
        /// These flags are volatile because the thread-pool callbacks for the events read and write
        /// them outside the UI thread.
        /// </summary>
        volatile bool quitting, reopen, noReopen;
        bool loginHinted;
        /// <summary>
        /// chartTick counts timer ticks for WatchCharts. chartGone counts consecutive checks
        /// without a chart window. chartSeen records whether a window has been found since charts
        /// were last opened.
        /// </summary>
        int chartTick, chartGone;
        bool chartSeen;

        TrayApp(bool open)
        {
            // Installing this context on the UI thread lets the thread-pool callbacks below hand
            // their work back to it through ui.Post.
            ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            agent = new AgentProc(job);

            menu = new ContextMenuStrip();
            miOpen = new ToolStripMenuItem("Открыть графики", null, (s, e) => OpenCharts());
            miOpen.Font = new System.Drawing.Font(miOpen.Font, System.Drawing.FontStyle.Bold);
            miStatus = new ToolStripMenuItem("Состояние программы", null, (s, e) => ShowStatus());
            miLogin = new ToolStripMenuItem("Войти в учётную запись…", null, (s, e) => ShowLogin(false));
            miAuto = new ToolStripMenuItem("Запускать вместе с Windows", null, (s, e) => ToggleAutostart());
            miBg = new ToolStripMenuItem("Работать в фоне после закрытия окна графика", null, (s, e) => SetBackground(!BgMode));
            miExit = new ToolStripMenuItem("Выход", null, (s, e) => AskExit());
            menu.Items.AddRange(new ToolStripItem[] { miOpen, miStatus, miLogin, new ToolStripSeparator(), miAuto, miBg, new ToolStripSeparator(), miExit });
            // Check marks and the login item are refreshed each time the menu opens, because
            // autostart can be changed outside the program and the state changes over time.
            menu.Opening += (s, e) =>
            {
                miAuto.Checked = Autostart.IsOn();
                miBg.Checked = BgMode;
                miLogin.Visible = state == AgentState.NeedLogin;
            };

            icon = new NotifyIcon { Icon = Ui.AppIcon(), ContextMenuStrip = menu, Text = "Лекало", Visible = true };
            icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Ui.ShowTrayMenu(icon); };
            // A balloon click goes to the login form only while a login is needed; every other
            // balloon opens the status window.
            icon.BalloonTipClicked += (s, e) => { if (state == AgentState.NeedLogin) ShowLogin(false); else ShowStatus(); };

            // Программу можно открыть ещё раз (второй ярлык, установщик после обновления):
            // новая копия просит эту открыть графики и тут же выходит.
            evOpen = new EventWaitHandle(false, EventResetMode.AutoReset, OpenEvent);
            evStatus = new EventWaitHandle(false, EventResetMode.AutoReset, StatusEvent);
            // The quit event has no Set in this class, so it is signalled from outside, and the
            // callback below handles it.
            evQuit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEvent);
            // События ждутся на пуле потоков, без отдельного потока на каждое.
            ThreadPool.RegisterWaitForSingleObject(evOpen, (o, t) =>
            {
                // This runs on a pool thread. During shutdown it does not post to the UI thread;
                // it only marks that a new copy should be started after Run returns.
                if (quitting) { reopen = true; return; } // программа закрывается - откроется заново
                ui.Post(_ => OpenCharts(), null);
            }, null, -1, false);
            ThreadPool.RegisterWaitForSingleObject(evStatus, (o, t) => ui.Post(_ => ShowStatus(), null), null, -1, false);
            // Событие от установщика: закрыть программу.
            ThreadPool.RegisterWaitForSingleObject(evQuit, (o, t) =>
            {
                // This is set before the exit is posted, so Start sees it after the loop ends and
                // does not relaunch even if an open request arrived during shutdown.
                noReopen = true; // после закрытия по запросу установщика не перезапускаться
                ui.Post(_ => Exit("по запросу установщика"), null);
            }, null, -1, false);

            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
            // Терминалы проверяются сразу и чаще в первые 60 с после запуска.
            Browser.WatchUntil = DateTime.UtcNow.AddSeconds(60);
            Browser.RefreshPidsAsync();

            // Without a stored key the agent is not started, and the state waits for a login
            // instead.
            if (Conf.HasKey()) StartAgent(); else state = AgentState.NeedLogin;
            if (open) OpenCharts();
            else if (state == AgentState.NeedLogin) HintLogin();
            FirstRunHint();
            UpdateIcon();
        }

        void StartAgent()
        {
            // A failed Start schedules a retry in 30 seconds, which Tick carries out. status is
            // cleared either way, so data from an earlier agent is not shown.
            if (agent.Start()) { state = AgentState.Starting; retryAt = DateTime.MaxValue; }
            else { state = AgentState.Waiting; retryAt = DateTime.UtcNow.AddSeconds(30); }
            status = null;
        }

        /// <summary>
        /// Runs once a second on the UI thread. It watches the chart windows, reacts to an agent
        /// exit once, retries when a wait is over, and every two seconds reloads the status file.
        /// </summary>
        void Tick()
        {
            if (quitting) return;
            WatchCharts();
            if (quitting) return; // WatchCharts мог закрыть программу

            // exit stays null while the agent runs or when Pid is 0, so resetting Pid below makes
            // sure each exit is handled on only one tick. A code of -1 is not treated as an exit.
            int? exit = agent.Running ? (int?)null : (agent.Pid == 0 ? (int?)null : agent.ExitCode());
            // Exits are acted on only in Starting or Running, so an agent stopped on purpose by
            // login, logout or Exit does not trigger a retry.
            if (exit != null && exit != -1 && (state == AgentState.Starting || state == AgentState.Running))
            {
                double seconds = (DateTime.UtcNow - agent.Started).TotalSeconds;
                Log.Write("связь закрылась, код " + exit.Value + " через " + (int)seconds + " с");
                agent.Pid = 0;
                if (exit.Value == 2 || exit.Value == 3) // нет ключа / сервер отказал во входе
                {
                    state = AgentState.NeedLogin;
                    if (exit.Value == 3) Balloon("Нужно войти заново", "Сервер не принял вход этого компьютера. Нажмите здесь, чтобы войти.");
                    HintLogin();
                }
                else if (exit.Value == 4) // другая копия связи уже держит вход
                {
                    state = AgentState.Duplicate;
                    retryAt = DateTime.UtcNow.AddSeconds(15);
                }
                else if (exit.Value == 9)
                {
                    if (state != AgentState.Broken) Balloon("Лекало: нужна переустановка",
                        "Файлы программы повреждены или заблокированы антивирусом. Скачайте установщик на сайте mirodor.example и установите программу заново.");
                    state = AgentState.Broken;
                    retryAt = DateTime.UtcNow.AddSeconds(60);
                }
                else
                {
                    // A run longer than 120 seconds resets the count to 1. The delay is 3 shifted
                    // left by the count, capped at 60: counts 1 to 4 give 6, 12, 24 and 48
                    // seconds, and 5 or more gives 60.
                    fails = seconds > 120 ? 1 : fails + 1;
                    int wait = Math.Min(60, 3 << Math.Min(fails, 5));
                    state = AgentState.Waiting;
                    retryAt = DateTime.UtcNow.AddSeconds(wait);
                }
            }
            // A retry fires once its time has passed, for every state that sets retryAt after an
            // exit or a failed start.
            if ((state == AgentState.Waiting || state == AgentState.Duplicate || state == AgentState.Broken) && DateTime.UtcNow >= retryAt)
            {
                // Ключ удалили, пока перезапуск ждал: вход не появится сам.
                if (Conf.HasKey()) StartAgent();
                else state = AgentState.NeedLogin;
            }

            // The status file is read at most every two seconds, even though the timer ticks every
            // second.
            if ((DateTime.UtcNow - statusAt).TotalSeconds >= 2)
            {
                statusAt = DateTime.UtcNow;
                var s = AgentStatus.Read();
                // The status is accepted only when it names the current agent's pid and that agent
                // still runs, so a file left by an earlier process is ignored.
                status = s != null && s.Pid == agent.Pid && agent.Running ? s : null;
                if (status != null && state == AgentState.Starting && status.Server == "ok") state = AgentState.Running;
            }
            UpdateIcon();
            if (statusForm != null && !statusForm.IsDisposed && statusForm.Visible) statusForm.Fill(Snapshot());
        }

        /// <summary>Сегодняшняя дата - только время, остальные - число и время.</summary>
        static string When(long t)
        {
            // The value is Unix seconds converted to local time. For example, a time from today
            // shows as 14:05, and one from another day shows as 03.07 14:05.
            var d = DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime;
            return d.Date == DateTime.Today ? d.ToString("HH:mm") : d.ToString("dd.MM HH:mm");
        }

        /// <summary>
        /// A plain data object that Snapshot fills for StatusForm.Fill. The lists start empty, and
        /// QfHead stays empty unless there are quote files.
        /// </summary>
        public class Snap
        {
            public string State, Login, Server, ServerText, QfHead = "";
            public bool NeedLogin, Running;
            public List<string> Lines = new List<string>(), Qf = new List<string>(), QfBad = new List<string>();
        }

        /// <summary>
        /// The server text is chosen by state first. Only Starting and Running look at the agent's
        /// status, and only those two states add terminal, problem and quote-file lines.
        /// </summary>
        Snap Snapshot()
        {
            var s = new Snap { Login = Conf.Login(), NeedLogin = state == AgentState.NeedLogin, Running = agent.Running };
            // The scheme is stripped only for display.
            s.Server = Conf.Server().Replace("https://", "").Replace("http://", "");
            // A status counts as fresh when its timestamp is less than 120 seconds away from now.
            // An ok status that is older than that is shown as no reply from the agent.
            bool fresh = status != null && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - status.Timestamp) < 120;
            switch (state)
            {
                case AgentState.NeedLogin: s.ServerText = "нужен вход, нажмите «Войти»"; break;
                case AgentState.Duplicate: s.ServerText = "уже работает другая копия связи, повтор через несколько секунд"; break;
                case AgentState.Waiting: s.ServerText = "связь перезапускается…"; break;
                case AgentState.Broken: s.ServerText = "файлы программы повреждены или заблокированы антивирусом - установите программу заново"; break;
                case AgentState.Stopped: s.ServerText = "остановлена"; break;
                default:
                {
                    if (status == null || status.Server == "start") s.ServerText = "подключение…";
                    else if (status.Server == "ok") s.ServerText = fresh ? "на связи" : "нет ответа от программы связи";
                    else if (status.Server == "net") s.ServerText = status.Error.StartsWith("нет связи") ? status.Error : "нет связи: " + status.Error;
                    else if (status.Server == "key") s.ServerText = "сервер не принял вход, войдите заново";
                    else s.ServerText = status.Server;
                    break;
                }
            }
            if (status != null && (state == AgentState.Running || state == AgentState.Starting))
            {
                foreach (string t in status.Terminals) s.Lines.Add(t + ": на связи");
                foreach (var pr in status.Problems) s.Lines.Add(pr.Key + ": " + pr.Value.Replace("Кнопка «Исправить»", @"Кнопка «Исправить» в окне графика (⚙ → «Подключения»)"));
                // Файлы котировок - отдельный блок: обновлённые и проблемные по отдельности.
                foreach (var q in status.QueuedFiles)
                {
                    // At 0 means the file has not been updated yet. State ok or empty goes into
                    // the good list; any other state goes into the problem list with its error,
                    // and the path is added only for the miss state.
                    string rec = "• " + q.Symbol + " - " + (q.At > 0 ? "обновлён " + When(q.At) : "ещё не обновлялся");
                    if (q.State == "ok" || q.State == "") s.Qf.Add(rec);
                    else s.QfBad.Add(rec + ", " + q.Err + (q.State == "miss" && q.Path != "" ? ": " + q.Path : ""));
                }
                // Each list keeps 10 entries plus a closing count line. For example, 14 good files
                // show the first 10 and then a line for the other 4, 11 lines in all.
                if (s.Qf.Count > 10) { int n = s.Qf.Count - 10; s.Qf.RemoveRange(10, n); s.Qf.Add("… и ещё " + n); }
                if (s.QfBad.Count > 10) { int n = s.QfBad.Count - 10; s.QfBad.RemoveRange(10, n); s.QfBad.Add("… и ещё " + n); }
                if (status.QueuedFiles.Count > 0) s.QfHead = "Файлы котировок:";
            }
            s.State = state.ToString();
            return s;
        }

        /// <summary>
        /// Stopped and Running both take the default branch. There, any server value other than
        /// start, ok and net shows login needed.
        /// </summary>
        void UpdateIcon()
        {
            string text;
            switch (state)
            {
                case AgentState.NeedLogin: text = "нужен вход"; break;
                case AgentState.Duplicate: case AgentState.Waiting: text = "перезапуск связи…"; break;
                case AgentState.Broken: text = "нужна переустановка"; break;
                default:
                {
                    if (status == null || status.Server == "start") text = "подключение…";
                    else if (status.Server == "ok") text = status.Terminals.Count > 0 ? "на связи, терминалов MT5: " + status.Terminals.Count : "на связи, MT5 не запущен";
                    else if (status.Server == "net") text = "нет связи с сервером";
                    else text = "нужен вход";
                    break;
                }
            }
            string tip = "Лекало: " + text;
            // A longer tip is cut to 62 characters plus an ellipsis, which is 63 in all.
            if (tip.Length > 63) tip = tip.Substring(0, 62) + "…"; // ограничение NOTIFYICONDATA
            // The tip is assigned only when it changes, even though this runs every tick.
            if (icon.Text != tip) icon.Text = tip;
        }

        void Balloon(string title, string text) => icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);

        void HintLogin()
        {
            // loginHinted is not saved, so this balloon shows at most once per process run.
            if (loginHinted) return;
            loginHinted = true;
            Balloon("Лекало: нужен вход", "Подключите этот компьютер к учётной записи: нажмите здесь или откройте ярлык «Лекало».");
        }

        /// <summary>Первый запуск на этом ПК: подсказка про значок, закрытие и работу в фоне
        /// (не показывается, если нужен вход).</summary>
        void FirstRunHint()
        {
            // The flag is saved before the NeedLogin check, so a first run that needs a login
            // never shows this hint later either.
            if (HostConf.Get("hint") == "1") return;
            HostConf.Set("hint", "1");
            if (state == AgentState.NeedLogin) return; // о входе уже подсказано
            Balloon("Лекало работает", "Значок программы у часов (если его не видно, нажмите стрелку «^» рядом с часами). Закроете окно графика - закроется и программа. Чтобы она работала в фоне, отметьте это в меню значка.");
        }

        /// <summary>Графики этого компьютера с подключёнными MetaTrader 5.</summary>
        public void OpenCharts()
        {
            // Программа закрывается: она откроется заново после выхода.
            if (quitting) { reopen = true; return; }
            // Without a key, the login form opens with thenOpen set, so charts open after a
            // successful login.
            if (!Conf.HasKey()) { ShowLogin(true); return; }
            // A Duplicate agent is not restarted here, so its own 15-second retry is left alone.
            if (!agent.Running && state != AgentState.Duplicate) StartAgent();
            // Окно графика ищется заново.
            chartSeen = false;
            chartGone = 0;
            Browser.Charts(Conf.Charts());
        }

        void ShowLogin(bool thenOpen)
        {
            // Only one login form exists at a time; a repeated request brings the open one to the
            // front.
            if (loginForm != null && !loginForm.IsDisposed) { Ui.Front(loginForm); return; }
            // The running agent is stopped before a new login starts. Because of the state check
            // in Tick, this stop does not count as a failure.
            if (agent.Running) agent.Stop();
            // The callback restarts the agent with the new key and resets chart tracking, so the
            // watcher looks for a chart window again.
            loginForm = new LoginForm(delegate(string login, bool inApp)
            {
                Log.Write("вход: готово, учётная запись " + login + (inApp ? " (подключение в окне графика)" : ""));
                StartAgent();
                chartSeen = false;
                chartGone = 0;
                // При входе в окне графика графики открываются там же.
                if (thenOpen && !inApp) Browser.Charts(Conf.Charts());
            });
            loginForm.FormClosed += (s, e) => loginForm = null;
            loginForm.Show();
            Ui.Front(loginForm);
        }

        /// <summary>Окно состояния программы.</summary>
        public void ShowStatus()
        {
            if (quitting) return;
            // One status form is reused; FormClosed clears the field so that the next call builds
            // a new form.
            if (statusForm == null || statusForm.IsDisposed) { statusForm = new StatusForm(this); statusForm.FormClosed += (s, e) => statusForm = null; }
            statusForm.Fill(Snapshot());
            statusForm.Show();
            Ui.Front(statusForm);
        }

        public void Login() => ShowLogin(false);

        /// <summary>Отвязывает этот компьютер: без удаления ключа он вошёл бы обратно сам.</summary>
        public void Logout()
        {
            // The second button is the default, so pressing Enter keeps the computer connected.
            if (MessageBox.Show("Отключить этот компьютер от учётной записи " + Conf.Login() + "?\r\n\r\nСвязь с MetaTrader 5 остановится; чтобы подключить компьютер снова, понадобится войти.",
                "Лекало", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            agent.Stop();
            // Pid is cleared so that Tick does not handle this stop as an agent exit.
            agent.Pid = 0;
            // Even when the key file could not be changed, the state still becomes NeedLogin; the
            // failure is only logged.
            if (Conf.ForgetKey()) Log.Write("компьютер отключён от учётной записи");
            else Log.Write("выход из учётной записи: ключ не удалён из " + Paths.Conf);
            state = AgentState.NeedLogin;
            status = null;
        }

        public void SetAutostart(bool on)
        {
            Autostart.Set(on);
            Log.Write("автозапуск: " + (on ? "включён" : "выключен"));
        }

        public void SetBackground(bool on)
        {
            // Turning the setting off stores an empty value, and BgMode reads that as off. A
            // failed write is logged and changes nothing.
            if (!HostConf.Set("bg", on ? "1" : "")) { Log.Write("работа в фоне: настройка не сохранилась в " + Paths.HostConf); return; }
            Log.Write("работа в фоне после закрытия окна графика: " + (on ? "включена" : "выключена"));
        }

        void ToggleAutostart() => SetAutostart(!Autostart.IsOn());
        /// <summary>
        /// The value is read from the file on every access, so a change takes effect at the next
        /// check.
        /// </summary>
        public static bool BgMode { get { return HostConf.Get("bg") == "1"; } }

        /// <summary>Программа живёт, пока открыто окно графика. Окно не нашлось две проверки подряд - браузер
        /// закрыли, и программа выходит, если не включена работа в фоне.</summary>
        void WatchCharts()
        {
            // The real check runs on even ticks only, which is about every two seconds.
            if ((++chartTick % 2) != 0) return;
            // Процессы браузера обновляются долгим обходом WMI - поэтому редко.
            if (chartSeen ? (chartTick % 30) == 0 : (DateTime.UtcNow < Browser.WatchUntil && (chartTick % 4) == 0)) Browser.RefreshPidsAsync();
            int[] pids = Browser.ChartPids;
            if (Browser.ChartWindows(pids) > 0)
            {
                if (!chartSeen) BgHint(); // окно появилось впервые
                chartSeen = true; chartGone = 0;
                return;
            }
            // A window that has never been seen does not count as closed, so the program keeps
            // running until charts actually open.
            if (!chartSeen || ++chartGone < 2) return; // 2 проверки = ~3-6 с: вход и смена страницы не выход
            // Сохранённый список процессов мог устареть: обходим процессы браузера заново.
            try { pids = Browser.EdgePids(); Browser.ChartPids = pids; }
            catch (Exception e) { Log.Write("окна графика: список процессов (WMI): " + e.Message); }
            // The fresh process list is checked once more before deciding the window has closed,
            // so a browser that changed processes is not mistaken for a closed one.
            if (Browser.ChartWindows(pids) > 0) { chartGone = 0; return; }
            chartSeen = false; chartGone = 0;
            // The list is emptied so later checks do not rely on the old pids until a refresh
            // fills it again.
            Browser.ChartPids = new int[0];
            // Пока открыто окно входа, программа не закрывается.
            if (loginForm != null && !loginForm.IsDisposed) return;
            if (BgMode) { Log.Write("окно графика закрыто - программа работает в фоне (настройка)"); return; }
            // This runs only when the window is gone, no login form is open and background mode is
            // off.
            Exit("крестиком окна графика");
        }

        /// <summary>Первое появление окна графика: напоминание о работе в фоне.</summary>
        void BgHint()
        {
            // This is skipped in background mode, without a key, or once the saved flag is set, so
            // it shows at most once on this computer.
            if (BgMode || !Conf.HasKey() || HostConf.Get("hintbg") == "1") return;
            HostConf.Set("hintbg", "1");
            Balloon("Лекало: крестик закрывает программу", "Закроете окно графика - закроется и программа. Чтобы графики этого ПК оставались на телефоне, отметьте в меню значка «Работать в фоне после закрытия окна графика».");
        }

        void AskExit()
        {
            if (MessageBox.Show("Закрыть Лекало?\r\n\r\nСвязь с MetaTrader 5 остановится: графики в окне перестанут обновляться, пока вы снова не запустите программу ярлыком «Лекало».",
                "Лекало", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            Exit("кнопкой «Выход»");
        }

        void Exit(string why)
        {
            // Exit can be reached from the menu, from the watcher and from the installer's event;
            // only the first call acts.
            if (quitting) return;
            quitting = true;
            Log.Write("программа закрывается " + why);
            // The timer stops first, so Tick cannot restart the agent or call Exit again while
            // shutdown runs.
            timer.Stop();
            if (loginForm != null && !loginForm.IsDisposed) loginForm.Close();
            if (statusForm != null && !statusForm.IsDisposed) statusForm.Close();
            agent.Stop();
            state = AgentState.Stopped;
            // The icon is hidden before it is disposed, so it does not stay in the tray after the
            // process ends.
            icon.Visible = false;
            icon.Dispose();
            // Ends Application.Run, and control returns to Start, which checks reopen.
            ExitThread();
        }
    }

    /// <summary>Автозапуск при входе в Windows (ключ Run текущего пользователя).</summary>
    static class Autostart
    {
        public const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        /// <summary>
        /// The exe path is quoted and the /autostart argument added, so an autostart launch is
        /// treated like a run with no request.
        /// </summary>
        public static string Command { get { return Native.Quote(Paths.Exe) + " /autostart"; } }

        /// <summary>Запись выключена в диспетчере задач (StartupApproved).</summary>
        static bool DisabledInTaskManager()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Approved))
            {
                byte[] v = k == null ? null : k.GetValue("Mirodor") as byte[];
                // Only the low bit of the first byte is tested; a missing key or value counts as
                // enabled.
                return v != null && v.Length > 0 && (v[0] & 1) == 1; // 02/06 = включено, 03 = выключено
            }
        }

        public static bool IsOn()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                string v = k == null ? null : k.GetValue("Mirodor") as string;
                // On means the Run value contains this exe path, compared without case, and that
                // entry has not been disabled in Task Manager.
                return v != null && v.IndexOf(Paths.Exe, StringComparison.OrdinalIgnoreCase) >= 0 && !DisabledInTaskManager();
            }
        }

        public static void Set(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (on) k.SetValue("Mirodor", Command);
                else if (k.GetValue("Mirodor") != null) k.DeleteValue("Mirodor", false);
            }
            // The approval entry is removed after every change, so an earlier disable in Task
            // Manager does not keep a newly enabled entry off.
            ClearApproved();
            RemoveOld();
        }

        public static void RemoveOld()
        {
            try
            {
                // Запись прежнего выпуска удаляется, только если она указывает в папку программы.
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    string v = run == null ? null : run.GetValue("Skilful Pro 2") as string;
                    // An entry that points anywhere else is left in place, along with its approval
                    // entry.
                    if (v == null || v.IndexOf(Paths.AppDir, StringComparison.OrdinalIgnoreCase) < 0) return;
                    run.DeleteValue("Skilful Pro 2", false);
                }
                using (var ap = Registry.CurrentUser.OpenSubKey(Approved, true))
                    if (ap != null && ap.GetValue("Skilful Pro 2") != null) ap.DeleteValue("Skilful Pro 2", false);
            }
            catch (Exception e) { Log.Write("прежний автозапуск: " + e.Message); }
        }

        public static void ClearApproved()
        {
            using (var ap = Registry.CurrentUser.OpenSubKey(Approved, true))
                if (ap != null && ap.GetValue("Mirodor") != null) ap.DeleteValue("Mirodor", false);
        }
    }

    /// <summary>Настройки программы (папка Data\host.conf).</summary>
    static class HostConf
    {
        public static string Get(string k)
        {
            // The first line that starts with the key and an equals sign wins. Including the
            // equals sign keeps hint from matching hintbg. A missing or unreadable file gives an
            // empty string.
            try { foreach (string l in File.ReadAllLines(Paths.HostConf)) if (l.StartsWith(k + "=")) return l.Substring(k.Length + 1); }
            catch (Exception) { }
            return "";
        }

        public static bool Set(string k, string v)
        {
            try
            {
                var lines = new List<string>();
                // Every existing line for the key is dropped and one new line is appended at the
                // end, so a key appears at most once after a write.
                if (File.Exists(Paths.HostConf)) foreach (string l in File.ReadAllLines(Paths.HostConf)) if (!l.StartsWith(k + "=")) lines.Add(l);
                lines.Add(k + "=" + v);
                // The folder is created first, so the first write works on a new install; any
                // exception returns false.
                Directory.CreateDirectory(Paths.Data);
                File.WriteAllLines(Paths.HostConf, lines.ToArray());
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
