/*
 * Checks process discovery and termination on a Linux host through /proc. Ours must find a
 * launched program exe and the python child it starts, and Kill must end both. Helpers must find
 * the bundled python.exe under a given parent. Kill must also skip a process whose recorded start
 * time no longer matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MiveVio.Tests
{
    public class ProcsTests
    {
        /// <summary>
        /// A process counts as gone when its /proc entry is missing or its state, the first field
        /// after the ")" that closes the name, is Z, meaning exited but not yet reaped.
        /// </summary>
        static bool Gone(int pid) => Env.Wait(() => !File.Exists("/proc/" + pid + "/stat")
            || File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] == 'Z', 10);

        [Fact]
        public void OursTakesOurExeAndItsPythonAndKillEndsThem()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lekalo-procs");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "Lecalo Link.exe");
            // The script starts python in the background and then sleeps, so the exe process ends
            // up with exactly one python child for Ours to find.
            File.WriteAllText(exe, "#!/bin/sh\n/usr/bin/python3 -c 'import time; time.sleep(60)' &\nsleep 60\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            using (var p = Env.Start(exe, ""))
            {
                var ours = Procs.Ours(dir, false);
                // Polls because the shell needs a moment to fork python; until then Ours sees only
                // the exe itself.
                Assert.True(Env.Wait(() => (ours = Procs.Ours(dir, false)).Any(o => o.Parent == p.Id), 10));
                Assert.Contains(ours, o => o.Pid == p.Id);
                var py = ours.Single(o => o.Parent == p.Id);
                Assert.StartsWith("python", py.Name);
                // Kill returns how many processes it ended, which here must be every one Ours
                // listed.
                Assert.Equal(ours.Count, Procs.Kill(ours, "проверка"));
                Assert.True(p.WaitForExit(5000));
                Assert.True(Gone(py.Pid));
            }
        }

        [Fact]
        public void HelpersTakeTheBundledPythonOfOurProcess()
        {
            string py = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.AppDir, "python")).FullName, "python.exe");
            File.WriteAllText(py, "#!/bin/sh\nsleep 60\n");
            string root = Path.Combine(Path.GetTempPath(), "lekalo-helpers");
            // The root script runs its first argument in the background and then sleeps, so
            // python.exe becomes a child of p.
            File.WriteAllText(root, "#!/bin/sh\n\"$1\" &\nsleep 60\n");
            Process.Start("chmod", "+x \"" + py + "\" \"" + root + "\"").WaitForExit();
            using (var p = Env.Start(root, Native.Quote(py)))
            {
                Assert.True(Env.Wait(() => Procs.All().Any(o => o.Parent == p.Id && Procs.Same(o.Path, py)), 10));
                // Only helpers under p that started after the cutoff, 10 seconds ago, are returned
                // as handles; the test ends that process and closes its handle itself.
                var helpers = Procs.Helpers(p.Id, DateTime.UtcNow.AddSeconds(-10));
                Assert.Single(helpers);
                Assert.True(Procs.Same(Native.ImagePath(helpers[0]), py));
                Assert.True(Native.TerminateProcess(helpers[0], 1));
                Native.CloseHandle(helpers[0]);
                p.Kill();
            }
        }

        [Fact]
        public void KillLeavesAProcessStartedAtAnotherTime()
        {
            using (var p = Env.Start("sleep", "60"))
            {
                var info = Procs.All().Single(o => o.Pid == p.Id);
                // Moving the recorded start one hour back makes the entry look like another
                // process that reused the pid, so Kill ends none and sleep keeps running.
                info.Created = info.Created.AddHours(-1);
                Assert.Equal(0, Procs.Kill(new[] { info }.ToList(), "проверка"));
                Assert.False(p.HasExited);
                p.Kill();
            }
        }
    }
}
