/*
 * Shared test fixture that treats the test build folder as the program folder. Fresh wipes Data
 * and lays out Python stubs, Server and SignIn bring up a stub server and write agent.json, and Ui
 * and Tray run WinForms code on one long-lived message-loop thread. Field and Call reach private
 * members by their names through reflection. Renaming a private field or method in TrayApp or a
 * form therefore breaks the tests at run time, not at compile time. Wait polls a condition until a
 * deadline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiveVio.Tests
{
    // Общее для тестов: папка программы - папка сборки тестов, заглушки - из stubs/.
    static class Env
    {
        public static readonly string Stubs = FindStubs();

        static string FindStubs()
        {
            // Walks up from the program folder through each parent until one holds
            // stubs/python.py, and throws at the filesystem root, so every test fails early when
            // the stubs tree is missing.
            for (var d = new DirectoryInfo(Paths.AppDir); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "python.py"))) return Path.Combine(d.FullName, "stubs");
            throw new InvalidOperationException("нет stubs/");
        }

        /// <summary>
        /// Gives "" when no log exists yet, so Contains checks fail plainly instead of throwing.
        /// </summary>
        public static string HostLog => File.Exists(Path.Combine(Paths.Data, "host.log")) ? File.ReadAllText(Path.Combine(Paths.Data, "host.log")) : "";

        public static bool Wait(Func<bool> ok, int seconds)
        {
            // Polls every 200 ms until the deadline, then makes one last call after the loop so
            // that a condition which came true during the final sleep still counts; for 10 seconds
            // that is about 50 polls plus the final one.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(200))
                if (ok()) return true;
            return ok();
        }

        /// <summary>Чистая папка данных и заглушки Python в папке программы, как раскладывает установщик.</summary>
        public static void Fresh()
        {
            // These variables are inherited by every process the test starts afterwards, including
            // the stub agent and the program started under mono.
            Environment.SetEnvironmentVariable("SP2_HOST_PID", Process.GetCurrentProcess().Id.ToString());
            Environment.SetEnvironmentVariable("SP2_MT5_EXE", Paths.RoleExe("Mirodor MT5.exe"));
            Environment.SetEnvironmentVariable("SP2_TEST_NOBROWSER", "1");
            if (Directory.Exists(Paths.Data)) Directory.Delete(Paths.Data, true);
            Directory.CreateDirectory(Paths.Data);
            foreach (var n in new[] { "Lecalo Link.exe", "Mirodor MT5.exe" })
            {
                // Both role executables are the same Python script, marked executable with chmod,
                // so the tests depend on a Unix host where the shebang line runs it.
                File.Copy(Path.Combine(Stubs, "python.py"), Paths.RoleExe(n), true);
                Process.Start("chmod", "+x \"" + Paths.RoleExe(n) + "\"").WaitForExit();
            }
            string sp2 = Path.Combine(Paths.AppDir, "sp2");
            Directory.CreateDirectory(sp2);
            foreach (var f in Directory.GetFiles(Path.Combine(Stubs, "sp2"))) File.Copy(f, Path.Combine(sp2, Path.GetFileName(f)), true);
        }

        public static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Paths.AppDir });
        }

        public static string Post(string url, string body) =>
            new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 }.UploadString(url, body);

        /// <summary>Вход, как его делает агент: код, подтверждение на сайте, ключ - в Data\agent.json.</summary>
        public static void SignIn(string url, string login)
        {
            // Follows the agent's order of steps: get a code, confirm it on the stub site under
            // the given login, then poll once with no retry and write server, login and key into
            // agent.json.
            string code = Json.Str((System.Collections.Generic.Dictionary<string, object>)Json.Parse(Post(url + "/api/code", "")), "code");
            Post(url + "/connect", "code=" + code + "&login=" + login);
            var done = (System.Collections.Generic.Dictionary<string, object>)Json.Parse(new System.Net.WebClient().DownloadString(url + "/api/poll?code=" + code));
            File.WriteAllText(Paths.Conf, "{\"server\": \"" + url + "\", \"login\": \"" + login + "\", \"key\": \"" + Json.Str(done, "key") + "\"}");
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field makes this throw rather
        /// than return a default.
        /// </summary>
        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

        /// <summary>Отвечает «Да» на окно вопроса (MessageBox), когда оно появится.</summary>
        public static void AnswerYes()
        {
            // The timer ticks on the UI thread, so AnswerYes must be armed on that thread before
            // the code that opens the message box. The ticks keep firing inside the modal loop,
            // and the first form whose type name is MessageBoxForm is closed with Yes.
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                    if (f.GetType().Name == "MessageBoxForm") { t.Stop(); f.DialogResult = DialogResult.Yes; f.Close(); return; }
            };
            t.Start();
        }

        static SynchronizationContext loop;

        /// <summary>Выполнить в потоке окон: он один на все тесты (WinForms в Mono держится одного потока).</summary>
        public static void Ui(Action a)
        {
            // The loop thread is created on the first call, and ready blocks until the
            // synchronization context is assigned, so Post never runs against null.
            if (loop == null)
            {
                var ready = new ManualResetEvent(false);
                var th = new Thread(() => { loop = new WindowsFormsSynchronizationContext(); ready.Set(); Application.Run(); }) { IsBackground = true };
                th.SetApartmentState(ApartmentState.STA);
                th.Start();
                ready.WaitOne();
            }
            var done = new ManualResetEvent(false);
            Exception err = null;
            // An exception from the action is caught on the loop thread and rethrown here with the
            // same message, so the test reports it; a 60-second wait fails the test if the loop is
            // stuck.
            loop.Post(_ => { try { a(); } catch (Exception e) { err = e; } done.Set(); }, null);
            Assert.True(done.WaitOne(60000), "поток окон занят");
            if (err != null) throw new Exception(err.Message, err);
        }

        /// <summary>Программа в трее, как её создаёт TrayApp.Start (без мьютекса одной копии).</summary>
        public static void Tray(Action<TrayApp> act)
        {
            TrayApp app = null;
            // Builds TrayApp through its non-public constructor with false, on the UI thread. Exit
            // runs in finally even when the action failed, so the next test starts without a live
            // tray app.
            Ui(() => app = (TrayApp)Activator.CreateInstance(typeof(TrayApp), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { false }, null));
            try { act(app); }
            finally { Ui(() => Call(app, "Exit", "(проверка)")); }
        }
    }

    /// <summary>Заглушка сервера Лекало на свободном порту; адрес - в Data\agent.json.</summary>
    sealed class Server : IDisposable
    {
        readonly Process p;
        public readonly string Url;

        public Server(int ttl)
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // Python server can bind that port.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            // Overwrites agent.json with only the server address, so tests that need a login and a
            // key call SignIn afterwards or write the file themselves.
            File.WriteAllText(Paths.Conf, "{\"server\": \"" + Url + "\"}");
            p = Env.Start("python3", "\"" + Path.Combine(Env.Stubs, "server.py") + "\" " + port + " " + ttl);
            // The constructor blocks for up to 10 seconds until /charts answers; ttl is passed on
            // to the server script as its second argument.
            Assert.True(Env.Wait(() => { try { new System.Net.WebClient().DownloadString(Url + "/charts"); return true; } catch (Exception) { return false; } }, 10));
        }

        public void Dispose() { if (!p.HasExited) p.Kill(); }
    }
}
