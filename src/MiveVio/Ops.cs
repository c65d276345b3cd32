/*
 * Handles install-time migration, quitting and uninstalling. This covers stopping running copies,
 * removing shortcuts, an earlier uninstall registry entry, a previous installation's files, and
 * data-folder contents. StopRunning is the shared first step: when the named mutex exists it sets
 * a named quit event and polls up to ten seconds for the mutex to disappear, then kills whatever
 * Procs.Ours still returns for the folder. File removal checks that each path lies inside a given
 * root and does not descend through reparse points. Links reads shortcut targets through the
 * WScript.Shell COM object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace MiveVio
{
    /// <summary>
    /// Finds, classifies and deletes shortcut files in the user's desktop, Start-menu Programs and
    /// Startup folders.
    /// </summary>
    internal static class Links
    {
        /// <summary>
        /// Returns the shortcut's target path and arguments as a two-element array, using "" for
        /// absent values. Returns null when the COM object cannot be created or the shortcut cannot
        /// be read.
        /// </summary>
        public static string[] Read(string lnk)
        {
            try
            {
                var sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                var sc = sh.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                string tg = (string)(sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) ?? "");
                string ar = (string)(sc.GetType().InvokeMember("Arguments", BindingFlags.GetProperty, null, sc, null) ?? "");
                Marshal.FinalReleaseComObject(sc);
                Marshal.FinalReleaseComObject(sh);
                return new[] { tg, ar };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A shortcut belongs to dir when its target is under dir, or its arguments mention the
        /// agent module or contain dir followed by a backslash. For example, dir C:\App\ gives sl
        /// C:\App\, so arguments containing C:\App\x match while C:\Apps\x do not. A shortcut that
        /// cannot be read never matches.
        /// </summary>
        public static bool Ours(string lnk, string dir)
        {
            var rd = Read(lnk);
            if (rd == null) return false;
            string sl = dir.TrimEnd('\\') + "\\";
            return Paths.Under(rd[0], dir) || rd[1].IndexOf("sp2.agent", StringComparison.OrdinalIgnoreCase) >= 0
                || rd[1].IndexOf(sl, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Yields .lnk files whose names contain one of three markers, searched in the desktop,
        /// Programs, a product subfolder of Programs, and Startup. Missing or unreadable folders
        /// are skipped.
        /// </summary>
        static IEnumerable<string> Candidates()
        {
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string programsDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            var searchDirs = new[] { desktopDir, programsDir, Path.Combine(programsDir, "Skilful Pro 2"), startupDir };
            foreach (string searchDir in searchDirs)
            {
                if (!Directory.Exists(searchDir)) continue;
                string[] files;
                try { files = Directory.GetFiles(searchDir, "*.lnk"); }
                catch (Exception) { continue; }
                foreach (var currentFile in files)
                {
                    string fileName = Path.GetFileName(currentFile);
                    if (fileName.IndexOf("Skilful", StringComparison.OrdinalIgnoreCase) >= 0
                        || fileName.IndexOf("Лекало", StringComparison.OrdinalIgnoreCase) >= 0
                        || fileName.IndexOf("Mirodor", StringComparison.OrdinalIgnoreCase) >= 0) yield return currentFile;
                }
            }
        }

        public static void RemoveOld(string dir, bool keepExe)
        {
            string ourExe = Path.Combine(dir, "Mirodor.exe");
            // Candidates is a lazy iterator; copying it into a list finishes the directory scans
            // before any shortcut is deleted.
            foreach (var lnk in new List<string>(Candidates()))
            {
                if (!Ours(lnk, dir)) continue;
                var rd = Read(lnk);
                // With keepExe, a shortcut whose target is exactly the executable in dir is kept;
                // every other matching shortcut is deleted. Callers in this file pass false.
                if (keepExe && rd != null && rd[0].Equals(ourExe, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(lnk); Log.Write("ярлык убран: " + lnk); }
                catch (Exception e) { Log.Write("ярлык не убран: " + lnk + ": " + e.Message); }
            }
            string prog2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Skilful Pro 2");
            try
            {
                // The product subfolder in Programs is removed only when it is empty after the
                // deletions above.
                if (Directory.Exists(prog2) && Directory.GetFileSystemEntries(prog2).Length == 0) Directory.Delete(prog2);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the suffixed shortcut name when a shortcut with the plain name exists on the
        /// desktop or in Programs and belongs to a different folder. Otherwise it returns the plain
        /// name.
        /// </summary>
        public static string DeskName(string dir)
        {
            var boxes = new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs };
            foreach (var sf in boxes)
            {
                string lnk = Path.Combine(Environment.GetFolderPath(sf), "Лекало.lnk");
                if (File.Exists(lnk) && !Ours(lnk, dir)) return "Лекало Online";
            }
            return "Лекало";
        }
    }

    internal static class Ops
    {
        /// <summary>
        /// Session-local named objects shared with the running program. The code treats the mutex's
        /// existence as a running instance, and setting the event asks that instance to quit.
        /// </summary>
        const string QuitEvent = @"Local\MiveVio.Quit";
        const string MutexName = @"Local\MiveVio.App";
        /// <summary>
        /// Per-user uninstall registry key of an earlier installation.
        /// </summary>
        const string OldKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiveVio";
        /// <summary>
        /// Names the program keeps in the data folder. Uninstall treats any other entry there as
        /// belonging to another program and then leaves the shared data in place.
        /// </summary>
        static readonly string[] OurFiles = { "agent.json", "agent.json.tmp", "agent.log", "agent_status.json",
            "agent_status.json.tmp", "install.log", "install.log.1", "host.log", "host.log.1", "host.json",
            "backup_state.json", "backup_state.json.tmp", "qf_watch.json", "qf_watch.json.tmp", "host.conf" };
        static readonly string[] OurDirs = { "edge", "backup" };

        /// <summary>
        /// Always reports success; failures inside StopRunning are only logged or ignored.
        /// </summary>
        public static bool Quit()
        {
            StopRunning(Paths.AppDir, "закрытие");
            return true;
        }

        static void StopRunning(string dir, string why)
        {
            bool running = false;
            // OpenExisting throws when no mutex of that name exists, leaving running false. The
            // handle is disposed at once because only its existence matters.
            try { using (var m = Mutex.OpenExisting(MutexName)) running = true; }
            catch (Exception) { }
            if (running)
            {
                try
                {
                    // Creates or opens the event by name and sets it; AutoReset means a single
                    // waiting thread is released.
                    using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEvent)) ev.Set();
                }
                catch (Exception) { }
                // Polls up to 100 times at 100 ms intervals, about ten seconds, and stops early
                // once the mutex no longer exists. The log line below is written whether or not
                // the wait ended early.
                for (int i = 0; i < 100; i++)
                {
                    bool run = false;
                    try { using (var m = Mutex.OpenExisting(MutexName)) run = true; }
                    catch (Exception) { }
                    if (!run) break;
                    Thread.Sleep(100);
                }
                Log.Write(why + ": программа закрыта по просьбе");
            }
            // Whatever the quit request achieved, the processes Procs.Ours returns for dir are
            // then killed.
            var procs = Procs.Ours(dir, true);
            if (procs.Count > 0) Procs.Kill(procs, why);
        }

        /// <summary>
        /// Prepares dir for installation. Returns 2 when the folder is refused and 0 otherwise;
        /// later steps log their failures and continue.
        /// </summary>
        public static int Migrate(string dir, string outFile)
        {
            Log.Write("установка в " + dir + ": проверка прежних версий");
            if (Paths.Forbidden(dir)) { Log.Write("установка: папка " + dir + " - общая папка Windows, ставить сюда нельзя"); return 2; }
            if (Paths.Under(dir, Paths.Data)) { Log.Write("установка: папка " + dir + " - папка данных программы, ставить сюда нельзя"); return 2; }
            // prevLoc stays null when the key is absent. prevUn defaults to "", so IndexOf below
            // always has a string to search.
            string prevLoc = null, prevUn = "";
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(OldKey))
                    if (k != null)
                    {
                        prevLoc = Convert.ToString(k.GetValue("InstallLocation")) ?? "";
                        prevUn = Convert.ToString(k.GetValue("UninstallString")) ?? "";
                    }
            }
            catch (Exception e) { Log.Write("установка: запись прежней версии: " + e.Message); }
            // An earlier install is handled only when its uninstall command mentions
            // uninstall.ps1. It counts as a separate old folder only when that folder exists and
            // Paths.Under places neither folder under the other.
            bool newPs = prevUn.IndexOf("uninstall.ps1", StringComparison.OrdinalIgnoreCase) >= 0;
            bool old = newPs && !string.IsNullOrEmpty(prevLoc) && Directory.Exists(prevLoc)
                && !Paths.Under(prevLoc, dir) && !Paths.Under(dir, prevLoc);
            // Running copies in dir are stopped before anything is removed; a separate old folder
            // then gets its own stop.
            StopRunning(dir, "установка");
            if (old)
            {
                Log.Write("установка: прежняя версия в другой папке - " + prevLoc);
                StopRunning(prevLoc, "установка");
                Links.RemoveOld(prevLoc, false);
                RemoveOldFiles(prevLoc);
            }
            Links.RemoveOld(dir, false);
            if (newPs)
            {
                // The old uninstall key is deleted whenever it referred to uninstall.ps1, even
                // when its folder was not separate or no longer exists.
                try { Registry.CurrentUser.DeleteSubKeyTree(OldKey, false); Log.Write("установка: убрана запись прежней версии в «Установленных приложениях»"); }
                catch (Exception e) { Log.Write("установка: запись прежней версии не убрана: " + e.Message); }
            }
            if (!string.IsNullOrEmpty(outFile))
            {
                // outFile receives the ASCII word online or main, depending on whether DeskName
                // chose the suffixed name.
                string kind = Links.DeskName(dir).EndsWith(" Online") ? "online" : "main";
                try { File.WriteAllText(outFile, kind, Encoding.ASCII); }
                catch (Exception e) { Log.Write("установка: итог не записан: " + e.Message); }
            }
            return 0;
        }

        /// <summary>
        /// Deletes a previous installation's files from d only after checks: d is not refused by
        /// Paths.Forbidden, it contains sp2\agent.py, and any install.json names d itself. The file
        /// list comes from install.json. Without a usable list, a folder holding the specific
        /// Python DLL loses its python and sp2 trees and two known files; any other folder is left
        /// untouched. Caches, empty folders and installer files are removed afterwards, and d
        /// itself only if nothing remains.
        /// </summary>
        static void RemoveOldFiles(string d)
        {
            try
            {
                if (Paths.Forbidden(d)) { Log.Write("прежняя папка " + d + ": общая папка Windows - не трогаем"); return; }
                // Normalizing and trimming the trailing backslash makes the root + "\" prefix test
                // in DeleteFileUnder work; C:\Old\ becomes C:\Old.
                d = Path.GetFullPath(d).TrimEnd('\\');
                if (!File.Exists(Path.Combine(d, @"sp2\agent.py"))) { Log.Write("прежняя папка " + d + ": не похожа на программу - не трогаем"); return; }
                var names = new List<string>();
                string mf = Path.Combine(d, "install.json");
                if (File.Exists(mf))
                {
                    var mj = Json.Parse(File.ReadAllText(mf, Encoding.UTF8)) as Dictionary<string, object>;
                    string mdir = Json.Str(mj, "dir");
                    // Procs.Same decides whether install.json describes this folder; an empty dir
                    // value is accepted.
                    if (mdir != "" && !Procs.Same(mdir, d)) { Log.Write("прежняя папка " + d + ": install.json от другой папки - не трогаем"); return; }
                    // The files value is read as any enumerable so that a JSON array (object[])
                    // works; non-string entries are ignored.
                    var fl = Json.Get(mj, "files") as System.Collections.IEnumerable;
                    if (fl != null)
                        foreach (var o in fl)
                            if (o is string) names.Add((string)o);
                }
                // An install.json without usable names falls through to the layout check below
                // instead of deleting by name.
                if (names.Count > 0)
                {
                    foreach (var nm in names)
                        DeleteFileUnder(d, Path.Combine(d, nm));
                }
                else if (File.Exists(Path.Combine(d, "python\\python313.dll")))
                {
                    DeleteTree(Path.Combine(d, "python"), d);
                    DeleteTree(Path.Combine(d, "sp2"), d);
                    foreach (var nm in new[] { "icon.ico", "requirements.txt" })
                        DeleteFileUnder(d, Path.Combine(d, nm));
                }
                else return;
                // The installer files are deleted after caches and empty folders, and the final
                // non-recursive delete leaves d in place if anything unknown remains.
                RemoveCaches(d);
                RemoveEmptyDirs(d);
                foreach (var nm in new[] { "install.json", "uninstall.ps1" })
                    DeleteFileUnder(d, Path.Combine(d, nm));
                try { Directory.Delete(d, false); Log.Write("прежняя папка удалена: " + d); }
                catch (Exception) { Log.Write("прежняя папка не удалена (остались чужие или занятые файлы): " + d); }
            }
            catch (Exception e) { Log.Write("прежняя папка " + d + ": " + e.Message); }
        }

        /// <summary>
        /// A path whose attributes cannot be read counts as a link, so callers skip it rather than
        /// delete through it.
        /// </summary>
        static bool IsLink(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Walks up the parent folders of full while they are longer than root and returns true if
        /// any is a reparse point. Example: root C:\Old with full C:\Old\a\b\f.txt checks
        /// C:\Old\a\b and C:\Old\a, but not C:\Old itself.
        /// </summary>
        static bool LinkAbove(string root, string full)
        {
            string d = Path.GetDirectoryName(full);
            while (d != null && d.Length > root.Length)
            {
                if (IsLink(d)) return true;
                d = Path.GetDirectoryName(d);
            }
            return false;
        }

        static void DeleteFileUnder(string root, string full)
        {
            try
            {
                full = Path.GetFullPath(full);
                // The file must resolve inside root, exist, and have no linked folder between it
                // and root. For root C:\Old, the path C:\Old\..\x.txt normalizes to C:\x.txt and
                // is skipped.
                if (!full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) || !File.Exists(full) || LinkAbove(root, full)) return;
                // Attributes are reset first because File.Delete refuses read-only files.
                File.SetAttributes(full, FileAttributes.Normal);
                File.Delete(full);
            }
            catch (Exception e) { Log.Write("не удалён " + full + ": " + e.Message); }
        }

        /// <summary>
        /// Recursively deletes dir when Paths.Under places it inside root. A linked folder is
        /// removed only as the link itself, non-recursively, so the contents of its target stay.
        /// Failures are logged or ignored, leaving behind whatever could not be removed.
        /// </summary>
        static void DeleteTree(string dir, string root)
        {
            if (!Directory.Exists(dir) || !Paths.Under(dir, root)) return;
            if (IsLink(dir))
            {
                try { Directory.Delete(dir, false); }
                catch (Exception) { }
                return;
            }
            // If listing fails, the empty arrays make both loops do nothing, and only the final
            // removal of dir is attempted.
            string[] files = new string[0], subs = new string[0];
            try { files = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch (Exception e) { Log.Write("не прочитана папка " + dir + ": " + e.Message); }
            foreach (var f in files)
            {
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch (Exception e) { Log.Write("не удалён " + f + ": " + e.Message); }
            }
            foreach (var s in subs) DeleteTree(s, root);
            // The non-recursive delete succeeds only when every child was removed; otherwise the
            // folder stays.
            try { Directory.Delete(dir, false); }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes every __pycache__ folder below dir at any depth, skipping linked folders.
        /// </summary>
        static void RemoveCaches(string dir)
        {
            foreach (string s in Directory.GetDirectories(dir))
            {
                if (IsLink(s)) continue;
                if (Path.GetFileName(s).Equals("__pycache__", StringComparison.OrdinalIgnoreCase)) DeleteTree(s, dir);
                else RemoveCaches(s);
            }
        }

        /// <summary>
        /// Children are emptied depth-first before each folder is checked, so a chain of empty
        /// folders disappears in one pass. dir itself is never removed.
        /// </summary>
        static void RemoveEmptyDirs(string dir)
        {
            foreach (string s in Directory.GetDirectories(dir))
            {
                if (IsLink(s)) continue;
                RemoveEmptyDirs(s);
                try { if (Directory.GetFileSystemEntries(s).Length == 0) Directory.Delete(s, false); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Removes the program for the current user. It stops the program, clears the Run autostart
        /// value when that value points into the app folder, removes shortcuts, and then cleans the
        /// data folder. Always returns 0; individual failures are logged or ignored.
        /// </summary>
        public static int Uninstall()
        {
            Log.Write("удаление программы из " + Paths.AppDir);
            StopRunning(Paths.AppDir, "удаление");
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    string v = rk == null ? null : rk.GetValue("Mirodor") as string;
                    // The Run value is deleted only when it contains the app folder path, so an
                    // autostart entry for another location stays.
                    if (v != null && v.IndexOf(Paths.AppDir, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rk.DeleteValue("Mirodor", false);
                        Autostart.ClearApproved();
                    }
                }
                Autostart.RemoveOld();
            }
            catch (Exception e) { Log.Write("удаление: автозапуск: " + e.Message); }
            Links.RemoveOld(Paths.AppDir, false);
            string d = Paths.Data;
            if (!Directory.Exists(d)) return 0;
            bool foreign = false;
            // Any entry not listed in OurFiles or OurDirs, compared in lower case, marks the data
            // folder as shared with another program.
            foreach (var nm in Directory.GetFileSystemEntries(d))
            {
                string lo = Path.GetFileName(nm);
                if (Array.IndexOf(OurFiles, lo.ToLowerInvariant()) < 0 && Array.IndexOf(OurDirs, lo.ToLowerInvariant()) < 0) { foreign = true; break; }
            }
            // The known files other than the two logs are deleted in both cases. The logs are
            // deleted last because each Log.Write call recreates host.log.
            foreach (var f in OurFiles)
                if (!f.StartsWith("host.log"))
                    try { File.Delete(Path.Combine(d, f)); } catch (Exception) { }
            if (foreign)
            {
                Log.Write("удаление: в " + d + " есть файлы домашней программы - профиль окна и копии настроек терминалов оставлены");
                try { File.Delete(Path.Combine(d, "host.log")); File.Delete(Path.Combine(d, "host.log.1")); }
                catch (Exception) { }
                return 0;
            }
            // Before the data subfolders are removed, processes with this executable name whose
            // command line contains Paths.Edge are killed, followed by a half-second pause.
            foreach (ProcInfo p in Procs.All())
                if (p.Name.Equals("msedge.exe", StringComparison.OrdinalIgnoreCase) && p.Cmd.IndexOf(Paths.Edge, StringComparison.OrdinalIgnoreCase) >= 0)
                    try { using (Process pr = Process.GetProcessById(p.Pid)) pr.Kill(); } catch (Exception) { }
            Thread.Sleep(500);
            foreach (var nm in OurDirs)
            {
                string sub = Path.Combine(d, nm);
                // Each subfolder gets up to five deletion attempts, with a 400 ms pause after each
                // attempt that leaves it in place.
                for (int t = 0; t < 5 && Directory.Exists(sub); t++)
                {
                    DeleteTree(sub, d);
                    if (Directory.Exists(sub)) Thread.Sleep(400);
                }
            }
            try { File.Delete(Path.Combine(d, "host.log")); File.Delete(Path.Combine(d, "host.log.1")); } catch (Exception) { }
            // The data folder itself is removed only when nothing at all is left in it.
            try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); }
            catch (Exception) { }
            return 0;
        }
    }
}
