/*
 * Builds a list of every process on the machine, picks out this program's processes and their
 * descendants, and either terminates them or returns handles to helper children. All prefers WMI,
 * which supplies the parent, path, command line and UTC start time, and falls back to
 * Native.Snapshot only when WMI yields nothing. Ours and Helpers grow a set of process ids outward
 * from root processes, one pass at a time, until a pass adds nothing. Kill and Helpers re-check
 * each process on an open handle, by start time or image path, before acting on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace MiveVio {

// один процесс Windows со всем, что нужно для суждения о нём
internal class ProcInfo {
    /// <summary>
    /// Parent is only a number and may name a process that has exited and whose id was reused; Ours
    /// guards against this with Created.
    /// </summary>
    public int Pid, Parent;
    public string Path = "", Cmd = "", Name = "";
    /// <summary>
    /// MinValue means the start time could not be read. Ours then never adopts the process as a
    /// child, and Kill compares image paths instead.
    /// </summary>
    public DateTime Created = DateTime.MinValue;
}

internal static class Procs {

    /// <summary>
    /// Matches a standalone "-m sp2.agent" argument, with optional quotes around the value, in any
    /// letter case. "python -m \"sp2.agent\" x" matches. "-msp2.agent" does not, because whitespace
    /// is required after -m, and neither does "x-m sp2.agent".
    /// </summary>
    static readonly Regex AgentCmd = new Regex(@"(^|\s)-m\s+""?sp2\.agent""?(\s|$)",
        RegexOptions.IgnoreCase);

    // все процессы машины; если WMI недоступен - обычный снимок без дат и строк запуска
    public static List<ProcInfo> All() {
        List<ProcInfo> list = new List<ProcInfo>();
        try {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine, CreationDate FROM Win32_Process"))
            foreach (ManagementObject o in s.Get()) using (o) {
                ProcInfo p = new ProcInfo {
                    Pid = Convert.ToInt32(o["ProcessId"]),
                    Parent = Convert.ToInt32(o["ParentProcessId"]),
                    Name = Convert.ToString(o["Name"]) ?? "",
                    Path = Convert.ToString(o["ExecutablePath"]) ?? "",
                    Cmd = Convert.ToString(o["CommandLine"]) ?? ""
                };
                string cd = Convert.ToString(o["CreationDate"]);
                // A malformed date leaves Created at MinValue instead of dropping the process from
                // the list.
                try { if (!string.IsNullOrEmpty(cd)) p.Created = ManagementDateTimeConverter.ToDateTime(cd).ToUniversalTime(); }
                catch (Exception) { }
                list.Add(p);
            }
        } catch (Exception ex) {
            // If the failure happens partway through, the entries already added are kept and the
            // fallback below is skipped, because the list is no longer empty.
            Log.Write("список процессов (WMI): " + ex.Message);
        }
        // Fallback entries never have a command line, so AgentCmd never matches them in Ours.
        if (list.Count == 0) {
            foreach (Native.SnapEntry e in Native.Snapshot()) {
                ProcInfo p = new ProcInfo { Pid = e.Pid, Parent = e.Parent, Name = e.Exe };
                // If the open fails, Path stays empty and Created stays at MinValue.
                IntPtr h = Native.OpenProcess(0x1000u, false, e.Pid);   // QUERY_LIMITED_INFORMATION
                if (h != IntPtr.Zero) {
                    p.Path = Native.ImagePath(h);
                    p.Created = Native.Created(h);
                    Native.CloseHandle(h);
                }
                list.Add(p);
            }
        }
        return list;
    }

    // два пути указывают на один и тот же файл
    public static bool Same(string a, string b) {
        // An empty path on either side returns false, so two unknown paths never count as the same
        // file.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // Paths are compared after full-path normalisation and without regard to case. A path that
        // GetFullPath rejects returns false.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// True when the path is the bundled python or pythonw.exe under dir, or any current or old
    /// program exe name placed directly in dir.
    /// </summary>
    static bool OurExe(string path, string dir) {
        if (string.IsNullOrEmpty(dir)) return false;
        if (Same(path, Path.Combine(dir, "python\\python.exe"))) return true;
        if (Same(path, Path.Combine(dir, "python\\pythonw.exe"))) return true;
        foreach (string n in Paths.ExeNames) if (Same(path, Path.Combine(dir, n))) return true;
        foreach (string n in Paths.OldExeNames) if (Same(path, Path.Combine(dir, n))) return true;
        return false;
    }

    /// <summary>
    /// Compares bare file names only, so a same-named exe in any folder matches.
    /// </summary>
    static bool OurName(string exe) {
        foreach (string n in Paths.ExeNames) if (n.Equals(exe, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (string n in Paths.OldExeNames) if (n.Equals(exe, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // процессы из папки программы (и агенты) вместе с их потомками
    public static List<ProcInfo> Ours(string dir, bool anyAgent) {
        // The current process is excluded, so a caller can never kill itself through this list.
        int me = System.Diagnostics.Process.GetCurrentProcess().Id;
        List<ProcInfo> all = All();
        Dictionary<int, ProcInfo> root = new Dictionary<int, ProcInfo>();
        foreach (ProcInfo p in all) {
            if (p.Pid == me || p.Pid == 0) continue;
            if (OurExe(p.Path, dir) || (anyAgent && AgentCmd.IsMatch(p.Cmd)))
                root[p.Pid] = p;
        }
        // Repeated passes let grandchildren join after their parent does. The loop ends because
        // every pass that sets grew adds a new pid from a finite list.
        bool grew = true;
        while (grew) {
            grew = false;
            foreach (ProcInfo p in all) {
                if (p.Pid == me || root.ContainsKey(p.Pid)) continue;
                ProcInfo parent;
                if (!root.TryGetValue(p.Parent, out parent)) continue;
                // Both dates must be known, and the child must not start before its parent. For
                // example, a parent started at 10:00:05 with a child from 10:00:03 means the
                // parent's number was reused, so the child is skipped.
                if (p.Created == DateTime.MinValue || parent.Created == DateTime.MinValue
                    || p.Created < parent.Created) continue;   // дата другая - номер перезанят
                if (p.Name.StartsWith("python", StringComparison.OrdinalIgnoreCase)
                        || OurName(p.Name)) {
                    root[p.Pid] = p;
                    grew = true;
                }
            }
        }
        return new List<ProcInfo>(root.Values);
    }

    // закрыть процессы по списку: номер + дата, запущенными дважды не считаются
    public static int Kill(List<ProcInfo> list, string why) {
        // Every process is verified before any is terminated. Only verified handles go into keep,
        // and they stay open until the wait below.
        List<KeyValuePair<ProcInfo, IntPtr>> keep = new List<KeyValuePair<ProcInfo, IntPtr>>();
        foreach (ProcInfo p in list) {
            IntPtr h = Native.OpenProcess(0x101001u, false, p.Pid);   // SYNCHRONIZE | QUERY_LIMITED_INFORMATION | TERMINATE
            if (h == IntPtr.Zero) { Log.Write(why + ": процесс " + p.Pid + " " + p.Name + " уже закрылся сам"); continue; }
            DateTime created = Native.Created(h);
            // With a known date, up to 2 s of difference is accepted: 10:00:00.4 against
            // 10:00:01.9 gives 1.5 s, which counts as the same process. Without a date the image
            // paths must match, and an empty recorded Path never matches.
            bool same = p.Created != DateTime.MinValue
                ? Math.Abs((created - p.Created).TotalSeconds) < 2
                : Same(Native.ImagePath(h), p.Path);
            if (!same) { Native.CloseHandle(h); Log.Write(why + ": номер " + p.Pid + " уже у другого процесса - не трогаем"); continue; }
            keep.Add(new KeyValuePair<ProcInfo, IntPtr>(p, h));
        }
        int killed = 0;
        foreach (KeyValuePair<ProcInfo, IntPtr> kv in keep) {
            if (Native.TerminateProcess(kv.Value, 1)) {
                killed++;
                Log.Write(why + ": закрыт процесс " + kv.Key.Pid + " " + kv.Key.Name + " | "
                    + (kv.Key.Cmd != "" ? kv.Key.Cmd : kv.Key.Path));
            } else Log.Write(why + ": процесс " + kv.Key.Pid + " " + kv.Key.Name + " уже закрылся сам");
        }
        // All waits share one 5-second deadline, so the total wait stays near 5 s however many
        // processes there are. Later handles get whatever time remains, down to 0 ms.
        DateTime until = DateTime.UtcNow.AddSeconds(5);
        foreach (KeyValuePair<ProcInfo, IntPtr> kv in keep) {
            Native.WaitForSingleObject(kv.Value, (uint)Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds));
            Native.CloseHandle(kv.Value);
        }
        // Counts successful TerminateProcess calls, not confirmed exits.
        return killed;
    }

    // потомки нашего процесса, запущенные после него
    public static List<IntPtr> Helpers(int root, DateTime since) {
        // The returned handles are left open, and the caller must close them.
        List<IntPtr> alive = new List<IntPtr>();
        if (root == 0) return alive;
        // The snapshot has no dates, so id reuse is not checked during the walk. Each candidate is
        // checked on its handle afterwards.
        List<Native.SnapEntry> snap = Native.Snapshot();
        HashSet<int> set = new HashSet<int>(); set.Add(root);
        bool grew = true;
        while (grew) {
            grew = false;
            foreach (Native.SnapEntry e in snap)
                if (!set.Contains(e.Pid) && set.Contains(e.Parent)
                        && (e.Exe.StartsWith("python", StringComparison.OrdinalIgnoreCase) || OurName(e.Exe))) {
                    set.Add(e.Pid); grew = true;
                }
        }
        // The root itself is never returned.
        set.Remove(root);
        foreach (int pid in set) {
            IntPtr h = Native.OpenProcess(0x101001u, false, pid);   // SYNCHRONIZE | QUERY_LIMITED_INFORMATION | TERMINATE
            if (h == IntPtr.Zero) continue;
            // Keeps only program exes from AppDir that started no more than 5 s before since. With
            // since at 12:00:10, a start at 12:00:06 is kept and a start at 12:00:04 has its
            // handle closed.
            if (OurExe(Native.ImagePath(h), Paths.AppDir) && Native.Created(h) >= since.AddSeconds(-5)) alive.Add(h);
            else Native.CloseHandle(h);
        }
        return alive;
    }
}
}
