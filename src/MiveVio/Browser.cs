using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;

namespace MiveVio {

internal static class Browser {

	// ----------------------------------------------------------------
	// Окно графиков (приложение «Лекало»).
	//
	// Открывается отдельной программой Microsoft Edge в режиме окна приложения
	// (--app) со своей служебной папкой профиля (--user-data-dir). По этой папке
	// в командной строке процессов агент находит процессы окна графиков и при
	// повторном открытии показывает уже открытое окно.
	// Если Edge не найден, адрес открывается в браузере по умолчанию.
	// ----------------------------------------------------------------

	public static string EdgePath() {
		string[] paths = {
			"C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe",
			"C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe"
		};
		foreach (var path in paths) if (File.Exists(path)) return path;
		return null;
	}

	// Для локальных проверок: окна не открывать, только писать в журнал.
	private static bool NoBrowser {
		get { return Environment.GetEnvironmentVariable("SP2_TEST_NOBROWSER") == "1"; }
	}

	private static volatile int[] chartPids = new int[0];
	public static DateTime WatchUntil = DateTime.MinValue;

	public static int[] ChartPids {
		get { return chartPids; }
		set { chartPids = value ?? new int[0]; }
	}

	public static int[] EdgePids() {
		var list = new List<int>();
		var options = new EnumerationOptions {
			Timeout = TimeSpan.FromSeconds(5), // при заблокированном WMI не ждать вечно
			ReturnImmediately = true,
			Rewindable = false
		};
		using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\cimv2"),
			new ObjectQuery("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='msedge.exe'"), options))
		foreach (ManagementObject p in searcher.Get())
			using (p) {
				string cmd = Convert.ToString(p["CommandLine"]) ?? "";
				if (cmd.IndexOf(Paths.Edge, StringComparison.OrdinalIgnoreCase) >= 0)
					list.Add(Convert.ToInt32(p["ProcessId"]));
			}
		return list.ToArray();
	}

	private static int refreshing;
	private static bool wmiFailed;

	public static void RefreshPidsAsync() {
		if (NoBrowser || Interlocked.Exchange(ref refreshing, 1) == 1) return;
		ThreadPool.QueueUserWorkItem(delegate {
			try {
				chartPids = EdgePids();
				wmiFailed = false;
			} catch (Exception e) { // повторяющуюся ошибку WMI пишем в журнал только один раз
				if (!wmiFailed) Log.Write("окна графика: список процессов (WMI): " + e.Message);
				wmiFailed = true;
			} finally {
				Interlocked.Exchange(ref refreshing, 0);
			}
		});
	}

	public static int ChartWindows(int[] pids) {
		if (pids.Length == 0) return 0;
		var set = new HashSet<int>(pids);
		int matchCount = 0;
		var classNameBuffer = new StringBuilder(64);
		Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
			uint pid;
			Native.GetWindowThreadProcessId(h, out pid);
			if (!set.Contains((int)pid) || !Native.IsWindowVisible(h) || Native.GetWindowTextLength(h) == 0) return true;
			classNameBuffer.Length = 0;
			Native.GetClassName(h, classNameBuffer, classNameBuffer.Capacity);
			if (classNameBuffer.ToString() == "Chrome_WidgetWin_1") matchCount++;
			return true;
		}, IntPtr.Zero);
		return matchCount;
	}

	public static bool OpenApp(string url) {
		if (NoBrowser) {
			Log.Write("(проверка) окно графика: " + url);
			return true;
		}
		try {
			string edge = EdgePath();
			if (edge != null) {
				// user-data-dir - служебная папка окна графиков: по ней EdgePids
				// находит процессы этого окна.
				var psi = new ProcessStartInfo(edge, "--app=" + url
					+ " --user-data-dir=" + Native.Quote(Paths.Edge)
					+ " --start-maximized --no-first-run --no-default-browser-check");
				psi.UseShellExecute = false;
				psi.WorkingDirectory = WorkDir;
				Process.Start(psi);
				Log.Write("окно графика: " + url);
				WatchUntil = DateTime.UtcNow.AddSeconds(60); // после запуска браузер запускает ещё служебные процессы (GPU, сеть)
				return true;
			}
			return OpenUrl(url); // Edge не найден - обычное окно браузера
		} catch (Exception e) {
			Log.Write("окно графика не открылось: " + e.Message);
			return false;
		}
	}

	// Показать уже открытое окно графиков, а если его нет - открыть новое.
	public static bool Charts(string url) {
		return ShowOpen() || OpenApp(url);
	}

	private static bool ShowOpen() {
		if (NoBrowser) return false;
		HashSet<int> pids;
		try {
			pids = new HashSet<int>(EdgePids());
		} catch (Exception e) {
			Log.Write("окно графика: список процессов (WMI): " + e.Message);
			return false;
		}
		if (pids.Count == 0) return false;
		chartPids = new List<int>(pids).ToArray();
		// после запуска браузер запускает ещё служебные процессы (GPU, сеть)
		WatchUntil = DateTime.UtcNow.AddSeconds(60);

		// Перебираем окна Microsoft Edge от передних к задним. Невидимые
		// и безымянные окна пропускаем.
		IntPtr found = IntPtr.Zero;
		var cls = new StringBuilder(64);
		Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
			uint pid;
			Native.GetWindowThreadProcessId(h, out pid);
			if (!pids.Contains((int)pid) || !Native.IsWindowVisible(h) || Native.GetWindowTextLength(h) == 0) return true;
			cls.Length = 0;
			Native.GetClassName(h, cls, cls.Capacity);
			if (cls.ToString() != "Chrome_WidgetWin_1") return true;
			found = h;
			return false; // окно Microsoft Edge найдено - остальные окна обходить не нужно
		}, IntPtr.Zero);
		if (found == IntPtr.Zero) return false;

		// Свёрнутое окно сначала разворачиваем, затем выводим на передний план.
		if (Native.IsIconic(found)) Native.ShowWindow(found, 9);
		Native.SetForegroundWindow(found);
		// Если Windows не дала вывести окно на передний план, временно присоединяем
		// ввод к потоку окна, которое держит фокус, и повторяем.
		if (Native.GetForegroundWindow() != found) {
			uint ourThread = Native.GetCurrentThreadId();
			uint foregroundPid;
			uint holderThread = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out foregroundPid);
			if (holderThread != 0 && holderThread != ourThread
					&& Native.AttachThreadInput(ourThread, holderThread, true)) {
				Native.BringWindowToTop(found);
				Native.SetForegroundWindow(found);
				Native.AttachThreadInput(ourThread, holderThread, false);
			}
		}
		Log.Write("окно графика уже открыто - показано");
		return true;
	}

	public static bool OpenUrl(string url) {
		if (NoBrowser) {
			Log.Write("(проверка) браузер: " + url);
			return true;
		}
		try {
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, WorkingDirectory = WorkDir });
			return true;
		} catch (Exception e) {
			Log.Write("браузер не открылся: " + e.Message);
			return false;
		}
	}

	// рабочая папка запускаемого браузера - профиль пользователя
	public static string WorkDir {
		get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
	}
}

}
