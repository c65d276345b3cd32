/*
 * Starts the link agent as a hidden child process with standard input redirected, and adds it to
 * the shared Job so it closes together with this program. Start records the process, its id and
 * its UTC start time. Stop uses that id and time to collect helper handles first, then asks the
 * agent to quit over stdin, waits two seconds and kills it if it is still running. Finally it
 * terminates any helpers still alive. Running and ExitCode catch exceptions from the process
 * object and report false or -1 instead.
 */
using System;
using System.Diagnostics;

namespace MiveVio
{
    /// <summary>Программа связи с сервером (агент sp2.agent): запуск и остановка.</summary>
    internal class AgentProc
    {
        readonly Job job;
        Process proc;
        public int Pid;
        public DateTime Started;

        public AgentProc(Job job) { this.job = job; }

        public bool Running
        {
            // Any exception while querying the process counts as not running.
            get { try { return proc != null && !proc.HasExited; } catch (Exception) { return false; } }
        }

        public bool Start()
        {
            try
            {
                // Standard input is redirected so that Stop can send the stop command. Redirection
                // requires UseShellExecute to be false.
                var psi = new ProcessStartInfo(Paths.RoleExe("Lecalo Link.exe"), "-I -B -m sp2.agent")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Paths.AppDir,
                    RedirectStandardInput = true
                };
                var p = Process.Start(psi);
                // A failure to join the job is only logged inside Job.Add, so Start still returns
                // true and the agent runs outside the job.
                job.Add(p);
                proc = p;
                Pid = p.Id;
                Started = DateTime.UtcNow;
                Log.Write("связь запущена, процесс " + Pid);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("связь не запустилась: " + e.Message);
                return false;
            }
        }

        /// <summary>Код выхода; -1 - пока неизвестен.</summary>
        public int ExitCode()
        {
            try { return proc != null && proc.HasExited ? proc.ExitCode : -1; }
            catch (Exception) { return -1; }
        }

        /// <summary>Просит агента завершиться (stop), не завершился за 2 с - закрывает принудительно,
        /// затем закрывает его помощников, которые ещё работают.</summary>
        public void Stop()
        {
            var p = proc;
            if (p == null) return;
            // Помощники собираются заранее: после выхода агента их уже не найти по родителю.
            var helpers = Procs.Helpers(Pid, Started);
            try
            {
                if (!p.HasExited)
                {
                    p.StandardInput.WriteLine("stop");
                    p.StandardInput.Close();
                }
            }
            catch (Exception) { }
            // Kill runs only when the agent is still alive after two seconds. Exceptions from the
            // wait or the kill are ignored so that the helper cleanup below still runs.
            try { if (!p.WaitForExit(2000)) { p.Kill(); Log.Write("связь остановлена принудительно"); } }
            catch (Exception) { }
            foreach (IntPtr h in helpers)
            {
                // A zero-timeout wait that returns non-zero means the helper has not exited, so
                // only live helpers are terminated. Every handle is closed in either case.
                if (Native.WaitForSingleObject(h, 0) != 0 && Native.TerminateProcess(h, 1)) Log.Write("связь: закрыт помощник");
                Native.CloseHandle(h);
            }
            Log.Write("связь остановлена");
        }
    }
}
