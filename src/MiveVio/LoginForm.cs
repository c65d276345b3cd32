/*
 * Runs a sign-in flow where a hidden helper process issues a connection code and URL, the form
 * opens that URL, and the user confirms on the web page. Each stdout line from the helper is
 * passed to the UI thread, where its JSON events move a string state ("intro", "starting", "wait",
 * "expired", "error", "done") and switch between three panels. A 250 ms timer drives a countdown
 * against a local deadline and closes the form shortly after success. A new code is requested by
 * writing "new" to the running helper, or by restarting it if that fails. Closing the form stops
 * the timer and the helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace MiveVio {

internal class LoginForm : Form {

	// Вход: код подключения от программы входа, подтверждение на сайте.

	private const string WaitApp =
		"Открыто окно Лекало: войдите своим логином и паролем, если оно попросит,"
		+ " и нажмите «Подключить этот компьютер». В этом же окне откроются графики.";
	private const string WaitBrowser =
		"В браузере открыт сайт Лекало. Войдите, если сайт попросит,"
		+ " и нажмите «Подключить этот компьютер».";

	/// <summary>
	/// Called once when the helper reports "done"; any exception it throws is logged and does not
	/// stop the form from closing.
	/// </summary>
	private readonly Action<string, bool> onDone; // логин и признак окна Лекало
	/// <summary>
	/// Marks the current helper; output and exit handlers compare against it, so events from a
	/// replaced or stopped helper are ignored.
	/// </summary>
	private Process proc;
	private string url = "", state = "intro", netMsg = "", waitMsg = "";
	/// <summary>
	/// Example: a ttl of 600 gives a deadline 595 s ahead, so the countdown starts at 9:55; a ttl
	/// of 0 or less still gives 10 s.
	/// </summary>
	private DateTime deadline;        // срок кода по своим часам: на 5 с раньше, чем по ответу сервера
	private int ttl;                  // срок кода по ответу с сервера
	/// <summary>
	/// openOnCode makes the next "code" event open the link once; warned limits the two-minute
	/// flash to once per code; inApp records how the link was last opened.
	/// </summary>
	private bool openOnCode, warned, inApp;
	/// <summary>
	/// Set after success; OnTick closes the form when this moment passes.
	/// </summary>
	private DateTime? closeAt;

	// страница 1 - объяснение перед работой; 2 - ожидание подтверждения;
	// 3 - сообщение о завершении, об истекшем коде и об ошибке
	private readonly Panel pIntro, pWait, pMsg;
	private readonly Label lblIntroStatus, lblCountdown, lblWaitStatus, lblMsg, lblHead, lblWaitText;
	private readonly TextBox txtUrl;
	private readonly Button btnMain, btnCancel;
	private readonly System.Windows.Forms.Timer tick;

	public LoginForm(Action<string, bool> onDone) {
		this.onDone = onDone;
		Ui.SetupForm(this, "Лекало — вход в учётную запись", 560);
		var col = Ui.Column(this);

		lblHead = Ui.Lbl("Вход в учётную запись", Ui.FHead);
		col.Controls.Add(lblHead);

		// страница 1 - объяснение перед работой
		pIntro = Ui.Page(col);
		pIntro.Controls.Add(Ui.Lbl("Этот компьютер нужно подключить к учётной записи Лекало."));
		pIntro.Controls.Add(Ui.Lbl(
			"1. Откроется окно Лекало: войдите своим логином и паролем, если оно попросит."
			+ "\r\n2. Нажмите «Подключить этот компьютер». В этом же окне откроются графики.", null, null, 10));
		pIntro.Controls.Add(Ui.Lbl(
			"На подтверждение даётся 10 минут. Не успеете - получите новый код.", Ui.FBold, null, 12));
		// Shown only when Browser.EdgePath is null, which is the case where OpenLink uses the
		// plain OpenUrl path.
		if (Browser.EdgePath() == null)
			pIntro.Controls.Add(Ui.Lbl(
				"Если Windows спросит, в какой программе открыть ссылку, выберите браузер.",
				null, Ui.CGray, 12));
		lblIntroStatus = Ui.Lbl("", null, Ui.CGray, 12);
		pIntro.Controls.Add(lblIntroStatus);

		// страница 2 - ожидание подтверждения
		pWait = Ui.Page(col);
		lblWaitText = Ui.Lbl(WaitApp);
		pWait.Controls.Add(lblWaitText);
		lblCountdown = Ui.Lbl("Осталось: 10:00", Ui.FBig, null, 12);
		pWait.Controls.Add(lblCountdown);
		pWait.Controls.Add(Ui.Lbl(
			"Если окно закрылось, нажмите «Открыть ещё раз» или откройте этот адрес в браузере:", null, null, 12));
		var urlRow = Ui.Row(pWait, 4);
		txtUrl = new TextBox { ReadOnly = true, Width = Ui.Px(400), BackColor = SystemColors.Window };
		var copy = Ui.Btn("Копировать", delegate {
			// Clipboard failures are swallowed, so a busy clipboard just leaves nothing copied.
			try { if (url != "") Clipboard.SetText(url); } catch (Exception) { }
		});
		urlRow.Controls.Add(txtUrl);
		urlRow.Controls.Add(copy);

		var linkRow = Ui.Row(pWait, 8);
		linkRow.Controls.Add(Ui.Btn("Открыть ещё раз", delegate {
			// The failure text only goes into waitMsg; OnTick shows it on the next tick unless a
			// network message takes priority.
			if (url != "" && !OpenLink())
				waitMsg = "Окно не открылось: скопируйте адрес выше и откройте его в браузере.";
		}));
		linkRow.Controls.Add(Ui.Btn("Получить новый код", delegate {
			waitMsg = "Получение нового кода…";
			RequestCode();
		}));

		lblWaitStatus = Ui.Lbl("", null, Ui.COrange, 12);
		pWait.Controls.Add(lblWaitStatus);

		// страница 3 - сообщение о завершении, об истекшем коде и об ошибке
		pMsg = Ui.Page(col);
		lblMsg = Ui.Lbl("");
		pMsg.Controls.Add(lblMsg);

		var buttons = Ui.Buttons(this);
		btnCancel = Ui.Btn("Отмена", delegate { Close(); });
		btnMain = Ui.Btn("Открыть окно входа", delegate { DoMain(); });
		buttons.Controls.Add(btnCancel);
		buttons.Controls.Add(btnMain);
		AcceptButton = btnMain;

		tick = new System.Windows.Forms.Timer { Interval = 250 };
		tick.Tick += delegate { OnTick(); };
		tick.Start();

		ShowPage(pIntro);
		Ui.Fit(this);
		FormClosed += delegate { tick.Stop(); StopProc(); };
		// Starting in Shown means the window handle already exists, which BeginInvokeSafe needs
		// before helper output can reach the form.
		Shown += delegate { DoMain(); }; // страница входа открывается сразу
	}

	// В окне Microsoft Edge страница входа выглядит как приложение, а адресная
	// строка и вкладки не показываются; без Microsoft Edge страница входа открывается
	// в обычном доступном браузере.
	private bool OpenLink() {
		// Adds app=1 with "&" or "?" depending on whether the URL already has a query, e.g.
		// "…/c?k=1" becomes "…/c?k=1&app=1".
		if (Browser.EdgePath() != null
				&& Browser.OpenApp(url + (url.Contains("?") ? "&" : "?") + "app=1")) {
			inApp = true;
			return true;
		}
		inApp = false;
		return Browser.OpenUrl(url);
	}

	private void ShowPage(Panel p) {
		pIntro.Visible = (p == pIntro);
		pWait.Visible = (p == pWait);
		pMsg.Visible = (p == pMsg);
	}

	/// <summary>
	/// null hides the main button; text shows it and re-enables it, because DoMain disables it
	/// while a code is being requested.
	/// </summary>
	private void SetMain(string text) {
		btnMain.Visible = (text != null);
		if (text != null) { btnMain.Text = text; btnMain.Enabled = true; }
	}

	private void DoMain() {
		// In "starting", "wait" and "done" the call does nothing, so repeated clicks or Enter
		// presses cannot start a second request.
		if (state == "intro") {
			btnMain.Enabled = false;
			lblIntroStatus.ForeColor = Ui.CGray;
			lblIntroStatus.Text = "Получение кода…";
			RequestCode();
		} else if (state == "expired" || state == "error") {
			state = "starting";
			lblMsg.Text = "Получение кода…";
			btnMain.Enabled = false;
			RequestCode();
		}
		// в остальных состояниях кнопка скрыта или недоступна
	}

	private void RequestCode() {
		// Set before either path, so the next code is opened whether it comes from the running
		// helper or a new one.
		openOnCode = true;
		if (proc != null && !proc.HasExited) {
			try {
				proc.StandardInput.WriteLine("new");
				proc.StandardInput.Flush();
				return;
			} catch (Exception e) {
				Log.Write("вход: команда new: " + e.Message);
			}
		}
		StartProc();
	}

	private void StartProc() {
		// Stops any earlier helper first, so only one helper runs at a time.
		StopProc();
		try {
			var psi = new ProcessStartInfo(Paths.RoleExe("Lecalo Link.exe"),
					"-I -B -m sp2.agent login --json") {
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Paths.AppDir,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			var p = new Process { StartInfo = psi };
			// обработчики вызываются в служебном потоке: интерфейс трогаем только в потоке формы
			p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
				string line = e.Data;
				BeginInvokeSafe(delegate {
					if (line != null) OnLine(p, line); else OnExit(p);
				});
			};
			// stderr is only logged and never changes the form's state.
			p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
				if (!string.IsNullOrEmpty(e.Data)) Log.Write("вход: " + e.Data);
			};
			p.Start();
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			// Assigned only after a successful start; if Start throws, proc stays null because
			// StopProc has already cleared it.
			proc = p;
		} catch (Exception e) {
			Log.Write("вход: не запустился: " + e.Message);
			ShowError("Не удалось начать вход: программа входа не запустилась.");
		}
	}

	private void BeginInvokeSafe(Action a) {
		try {
			// When the form is disposed or has no handle, the action is dropped rather than
			// queued.
			if (!IsDisposed && IsHandleCreated) BeginInvoke(a);
		} catch (Exception) { }
	}

	// Попросить программу входа завершиться; не завершилась за 2 с - остановить принудительно.
	private void StopProc() {
		var old = proc;
		// Cleared before waiting, so late output from the old helper fails the p != proc check.
		proc = null;
		if (old == null) return;
		try {
			if (!old.HasExited) {
				old.StandardInput.WriteLine("stop");
				old.StandardInput.Close();
			}
		} catch (Exception) { }
		try {
			// Blocks the UI thread for up to 2 s while the helper exits.
			if (!old.WaitForExit(2000)) { old.Kill(); Log.Write("вход: остановлен принудительно"); }
		} catch (Exception) { }
		old.Dispose();
	}

	private void OnExit(Process p) {
		if (p != proc) return;
		proc = null;
		// Waiting lets ExitCode be read for the log; SafeCode returns "?" if it still cannot be
		// read.
		try { p.WaitForExit(3000); } catch (Exception) { }
		Log.Write("вход: программа входа завершилась, код " + SafeCode(p));
		p.Dispose();
		// After "done" the helper exiting is expected; in every other state it ends on the error
		// page.
		if (state != "done") ShowError("Не удалось начать вход: программа входа завершилась.");
	}

	private static string SafeCode(Process p) {
		try { return p.ExitCode.ToString(); } catch (Exception) { return "?"; }
	}

	// строки программы входа: JSON-события code/net/wait/done/expired/error; остальное — в журнал
	private void OnLine(Process p, string line) {
		if (p != proc) return;
		line = line.Trim();
		// Non-JSON lines are logged and blank ones skipped; unparsable JSON or a non-object value
		// is ignored.
		if (!line.StartsWith("{")) {
			if (line != "") Log.Write("вход: " + line);
			return;
		}
		Dictionary<string, object> o;
		try { o = Json.Parse(line) as Dictionary<string, object>; } catch (Exception) { return; }
		if (o == null) return;

		switch (Json.Str(o, "ev")) {
		case "code":
			url = Json.Str(o, "url");
			ttl = (int)Json.Long(o, "ttl");
			deadline = DateTime.UtcNow.AddSeconds(Math.Max(10, ttl - 5));
			warned = false;
			Log.Write("вход: код " + Json.Str(o, "code") + ", действует " + ttl + " с");
			txtUrl.Text = url;
			// Stays true when the link is not opened automatically, so no failure message appears
			// in that case.
			bool opened = true;
			if (openOnCode) {
				openOnCode = false;
				opened = OpenLink(); // страница подтверждения открывается сразу
			}
			// текст ожидания зависит от того, где открыта страница: в окне Лекало или в браузере
			lblWaitText.Text = inApp ? WaitApp : WaitBrowser;
			state = "wait";
			netMsg = "";
			waitMsg = "";
			if (!opened) waitMsg = "Окно не открылось: скопируйте адрес выше и откройте его в браузере.";
			lblHead.Text = "Вход в учётную запись";
			SetMain(null);
			ShowPage(pWait);
			// Refreshes the countdown and status at once instead of waiting for the next tick.
			OnTick();
			break;
		case "net":
			netMsg = Ui.Cap(Json.Str(o, "text")) + ". Повторная попытка через несколько секунд.";
			// OnTick returns early outside "wait", so on the intro page the message has to be
			// written to the label directly.
			if (state == "intro") { // ошибка сети ещё до получения кода - показать на первой странице
				lblIntroStatus.ForeColor = Ui.COrange;
				lblIntroStatus.Text = netMsg;
			}
			Log.Write("вход: " + Json.Str(o, "text"));
			break;
		case "wait":
			netMsg = ""; // сервер ответил - сеть снова работает
			break;
		case "done":
			string login = Json.Str(o, "login");
			state = "done";
			lblMsg.Text = "Готово: этот компьютер подключён к учётной записи " + login + "."
				+ (inApp ? " Графики открываются в окне Лекало." : "");
			lblHead.Text = "Компьютер подключён";
			SetMain(null);
			btnCancel.Text = "Закрыть";
			ShowPage(pMsg);
			// Set before onDone runs, so the form still closes 1.5 s later even if onDone throws.
			closeAt = DateTime.UtcNow.AddMilliseconds(1500); // показать сообщение, потом закрыть
			try {
				onDone(login, inApp);
			} catch (Exception e) {
				Log.Write("после входа: " + e);
			}
			break;
		case "expired":
			// учитывается только на странице ожидания; если до своего срока
			// ещё больше 30 с, сообщение не называет срок действия кода.
			if (state == "wait") ShowExpired((deadline - DateTime.UtcNow).TotalSeconds > 30);
			break;
		case "error":
			string text = Json.Str(o, "text");
			Log.Write("вход: ошибка " + Json.Str(o, "status") + " " + text);
			// на странице подтверждения нельзя портить уже читаемый
			// код ошибкой «Не удалось начать вход»: сообщение идёт в строку ожидания.
			if (state == "wait" && Json.Long(o, "waiting") > 0) {
				waitMsg = "Не удалось получить новый код: " + text + ". Прежний код ещё действует.";
				break;
			}
			ShowError("Не удалось начать вход: " + text + ".");
			break;
		}
	}

	private void OnTick() {
		// Checked before the state test, so the delayed close also works in "done".
		if (closeAt.HasValue && DateTime.UtcNow >= closeAt.Value) { closeAt = null; Close(); return; }
		if (state != "wait") return;
		double rest = (deadline - DateTime.UtcNow).TotalSeconds;
		// Local expiry passes false, so the message names the code's lifetime.
		if (rest <= 0) { ShowExpired(false); return; }

		// Rounds up: 59.2 s left shows "1:00" and 0.3 s shows "0:01".
		int s = (int)Math.Ceiling(rest);
		string txt = "Осталось: " + (s / 60) + ":" + (s % 60).ToString("00");
		if (lblCountdown.Text != txt) lblCountdown.Text = txt;

		// Under two minutes the countdown turns orange and the window flashes once for this code.
		bool soon = rest < 120;
		lblCountdown.ForeColor = soon ? Ui.COrange : SystemColors.ControlText;
		if (soon && !warned) { warned = true; Ui.Flash(this); }

		// A network message outranks waitMsg, which outranks the two-minute hint.
		string status = netMsg != "" ? netMsg : waitMsg != "" ? waitMsg
			: (soon ? "Осталось меньше 2 минут." : "");
		if (lblWaitStatus.Text != status) lblWaitStatus.Text = status;
	}

	private void ShowExpired(bool early) {
		// Stops a server "expired" event and local expiry from both rebuilding the page and
		// flashing.
		if (state == "expired") return;
		state = "expired";
		// Rounds to the nearest minute: 600 gives 10 min, 90 gives 2 min, 45 gives "45 с".
		string span = ttl >= 60 ? ((ttl + 30) / 60) + " мин" : ttl + " с";
		lblMsg.Text = (early || ttl <= 0
				? "Код подключения больше не действует."
				: "Код подключения действовал " + span + " и больше не действует.")
			+ " Нажмите «Получить новый код», и откроется окно с новым кодом.";
		lblHead.Text = "Время на подтверждение вышло";
		// The button runs DoMain, which requests a new code in the "expired" state.
		SetMain("Получить новый код");
		ShowPage(pMsg);
		Ui.Flash(this);
	}

	private void ShowError(string text) {
		// The helper is left running, so "Повторить" can reuse it through RequestCode or start a
		// new one.
		state = "error";
		lblMsg.Text = text;
		lblHead.Text = "Вход не начат";
		SetMain("Повторить");
		ShowPage(pMsg);
	}
}

}
