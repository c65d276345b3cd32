/*
 * Resolves each program location from the folder of the running assembly, so the exe, the Data
 * folder, the settings files and the chart browser profile all sit beside the binary. Under and
 * Forbidden first normalize their paths through Full and return false instead of throwing on bad
 * input. Under compares case-insensitively. Forbidden matches the drive root case-sensitively and
 * the shared folders case-insensitively, and only on exact equality.
 */
using System;
using System.IO;
using System.Reflection;

namespace MiveVio
{
    /// <summary>Папки и файлы программы.</summary>
    internal static class Paths
    {
        public static readonly string Exe = typeof(Paths).Assembly.Location;
        public static readonly string AppDir = Path.GetDirectoryName(Exe);
        public static readonly string MainExe = Path.Combine(AppDir, "Mirodor.exe");
        public static readonly string Version = typeof(Paths).Assembly.GetName().Version.ToString();
        // Данные программы - в папке Data внутри папки программы.
        public static readonly string Data = Path.Combine(AppDir, "Data");
        public static readonly string Conf = Path.Combine(Data, "agent.json");
        public static readonly string HostConf = Path.Combine(Data, "host.conf");
        // Профиль окна графика (Microsoft Edge).
        public static readonly string Edge = Path.Combine(Data, "edge");
        public static readonly string[] ExeNames = { "Mirodor.exe", "Lecalo Link.exe", "Mirodor MT5.exe" };
        public static readonly string[] OldExeNames = { "Skilful Pro 2.exe" };

        public static string RoleExe(string name) => Path.Combine(AppDir, name);

        /// <summary>
        /// GetFullPath resolves relative parts, and the trailing separators are then trimmed so
        /// that "C:\A\" and "C:\A" compare equal; a root such as "C:\" becomes "C:".
        /// </summary>
        static string Full(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

        /// <summary>Путь - сама папка dir или лежит внутри неё.</summary>
        public static bool Under(string path, string dir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
            try
            {
                string p = Full(path), d = Full(dir);
                // The separator is appended before StartsWith so that a sibling such as
                // "...\lekalo-underx" does not count as inside "...\lekalo-under"; the comparison
                // ignores case, so "D:\A" and "d:\a" match.
                return p.Equals(d, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Корень диска или общая папка Windows: ставить и удалять здесь нельзя.</summary>
        public static bool Forbidden(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                string d = Full(dir);
                // Both sides go through Full, so "C:\" and "C:" are both refused as the root,
                // while any folder below the root passes this check.
                if (d == Full(Path.GetPathRoot(Path.GetFullPath(dir)))) return true;
                var shared = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                    Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolder.Desktop, Environment.SpecialFolder.DesktopDirectory,
                    Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData,
                    Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.Programs,
                    Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.CommonPrograms };
                // Only an exact match with a shared folder is refused, so the profile itself is
                // forbidden but "profile\Лекало" is allowed; folders the system does not define
                // come back empty and are skipped.
                foreach (var sf in shared)
                {
                    string p = Environment.GetFolderPath(sf);
                    if (p != "" && d.Equals(Full(p), StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }
    }
}
