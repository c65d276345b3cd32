/*
 * Runs the built Mirodor.exe under mono as a separate process and checks it only through the host
 * log and host.conf. The tests cover a /status start with its first-run hint, and /quit ending a
 * copy that is already running.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MiveVio.Tests
{
    // Программа целиком: mono Mirodor.exe из папки сборки тестов.
    public class ProgramTests
    {
        static Process Mirodor(string args) => Env.Start("mono", "\"" + Paths.MainExe + "\" " + args);

        [Fact]
        public void StatusStartsInTrayAndShowsFirstRunHint()
        {
            Env.Fresh();
            using (var p = Mirodor("/status"))
            {
                try
                {
                    // Waits up to 30 seconds for the start line carrying the assembly version,
                    // then for hint=1 in host.conf; the process must still be alive, and finally
                    // kills it either way.
                    Assert.True(Env.Wait(() => Env.HostLog.Contains("программа запущена (состояние), версия 2026.10.30.1"), 30));
                    Assert.True(Env.Wait(() => File.Exists(Paths.HostConf) && File.ReadAllText(Paths.HostConf).Contains("hint=1"), 10));
                    Assert.False(p.HasExited);
                }
                finally { if (!p.HasExited) p.Kill(); }
            }
        }

        [Fact]
        public void QuitEndsTheRunningCopy()
        {
            Env.Fresh();
            using (var p = Mirodor("/autostart"))
            {
                Assert.True(Env.Wait(() => Env.HostLog.Contains("программа запущена (автозапуск)"), 30));
                using (var q = Mirodor("/quit"))
                {
                    // The /quit copy must exit with 0 within 30 seconds, and the autostarted copy
                    // must then end within 5 seconds, with its pid logged as closed.
                    Assert.True(q.WaitForExit(30000));
                    Assert.Equal(0, q.ExitCode);
                }
                Assert.True(p.WaitForExit(5000));
                Assert.Contains("закрытие: закрыт процесс " + p.Id + " Mirodor.exe", Env.HostLog);
            }
        }
    }
}
