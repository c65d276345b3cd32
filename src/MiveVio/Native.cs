/*
 * Declares the user32 and kernel32 functions and structures the program calls, plus small helpers
 * built on them. Snapshot walks a toolhelp process snapshot into managed rows of id, parent id and
 * executable name. ImagePath and Created read a process's full image path and creation time from
 * an open handle, returning "" or DateTime.MinValue when the call fails. The job-limit structures
 * use sequential layout so that SetInformationJobObject receives the extended-limit layout the API
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MiveVio
{
    /// <summary>Вызовы Windows (user32, kernel32).</summary>
    internal static class Native
    {
        /// <summary>
        /// Callback for EnumWindows; returning false from it stops the enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            /// <summary>
            /// Byte size of the structure, which FlashWindowEx expects the caller to fill in.
            /// </summary>
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct JOBOBJECT_BASIC_LIMIT_INFORMATION
        {
            /// <summary>
            /// Field order and types follow the native structure. The UIntPtr fields take pointer
            /// width, so the layout matches in both 32-bit and 64-bit processes.
            /// </summary>
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
        {
            public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
            /// <summary>
            /// These six counters are declared inline in place of the nested IO_COUNTERS structure,
            /// which keeps the sequential layout identical.
            /// </summary>
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount,
                ReadTransferCount, WriteTransferCount, OtherTransferCount; // IO_COUNTERS
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PROCESSENTRY32W
        {
            /// <summary>
            /// dwSize must hold the structure size before Process32FirstW is called; Snapshot sets
            /// it.
            /// </summary>
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// A 260-character field matches the fixed-size name buffer of the native entry.
            /// Marshaling copies it into a managed string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int dwProcessId);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")] public static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("user32.dll")] public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", SetLastError = true)] public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern IntPtr CreateJobObjectW(IntPtr lpJobAttributes, string lpName);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetInformationJobObject(IntPtr hJob, int infoClass, ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION info, uint cbInfoLength);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);
        /// <summary>
        /// These toolhelp and process-query imports are private; only the helpers below use them.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);
        [DllImport("kernel32.dll")] static extern bool GetProcessTimes(IntPtr hProcess, out long lpCreationTime, out long lpExitTime, out long lpKernelTime, out long lpUserTime);

        /// <summary>Один аргумент командной строки в кавычках.</summary>
        public static string Quote(string s) => "\"" + s + "\"";

        /// <summary>
        /// One row of a process snapshot. Exe holds the executable's file name as the toolhelp
        /// entry reports it, not a full path.
        /// </summary>
        public class SnapEntry
        {
            public int Pid, Parent;
            public string Exe;
        }

        /// <summary>Снимок процессов: номер, родитель, имя файла.</summary>
        public static List<SnapEntry> Snapshot()
        {
            var list = new List<SnapEntry>();
            IntPtr snap = CreateToolhelp32Snapshot(2, 0); // TH32CS_SNAPPROCESS
            // Both zero and -1 (INVALID_HANDLE_VALUE) count as failure, and an empty list is
            // returned instead of an error.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return list;
            // The finally block closes the snapshot handle even if reading an entry throws.
            try
            {
                var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W)) };
                // Process32FirstW fills the entry with the first process, and each Process32NextW
                // overwrites it with the next one. Each row is therefore copied into a new
                // SnapEntry before the next call. The loop ends as soon as either call returns
                // false.
                for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                    list.Add(new SnapEntry { Pid = (int)e.th32ProcessID, Parent = (int)e.th32ParentProcessID, Exe = e.szExeFile ?? "" });
            }
            finally { CloseHandle(snap); }
            return list;
        }

        /// <summary>Полный путь к файлу процесса; "" - не удалось.</summary>
        public static string ImagePath(IntPtr h)
        {
            // The buffer holds 1024 characters. n passes that capacity in and receives the written
            // length back, so a longer path makes the call fail and yields "".
            var sb = new StringBuilder(1024);
            uint n = (uint)sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : "";
        }

        /// <summary>Время запуска процесса (UTC); DateTime.MinValue - не удалось.</summary>
        public static DateTime Created(IntPtr h)
        {
            long c, x, k, u;
            // The creation time arrives as a FILETIME, a count of 100-ns ticks since 1601 UTC,
            // which FromFileTimeUtc converts directly. The exit, kernel and user times are
            // discarded.
            return GetProcessTimes(h, out c, out x, out k, out u) ? DateTime.FromFileTimeUtc(c) : DateTime.MinValue;
        }
    }
}
