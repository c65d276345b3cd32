/*
 * Provides a status window and the shared layout helpers for the program's forms. StatusForm
 * builds all its controls once from Ui factory methods, and Fill then updates texts, visibility
 * and checkboxes from a TrayApp.Snap. Ui keeps the DPI scale and text width in static fields set
 * by SetupForm, so SetupForm must run for a form before Px, Lbl, Column or Buttons are used on it.
 * Column and Buttons name their panels "root" and "bar" so that Fit can find them, and either
 * panel changing size triggers Fit to resize the client area.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MiveVio {

// окно состояния программы
internal class StatusForm : Form {

    readonly TrayApp app;
    readonly Label lblAccount, lblServer, lblTerms, lblQfHead, lblQf, lblQfBad;
    readonly Button btnLogin, btnLogout;
    readonly CheckBox chkAuto;
    readonly CheckBox chkBg;
    /// <summary>
    /// Set while Fill changes checkbox states, so that the CheckedChanged handlers do not call back
    /// into app.
    /// </summary>
    bool filling;

    public StatusForm(TrayApp app) {
        this.app = app;
        // Must come first, because Column and every Lbl below read the scale and text width it
        // sets.
        Ui.SetupForm(this, "Лекало — состояние", 600);
        FlowLayoutPanel root = Ui.Column(this);

        root.Controls.Add(Ui.Lbl("Лекало", Ui.FHead, null, 0));
        lblAccount = Ui.Lbl("", null, null, 8);
        root.Controls.Add(lblAccount);
        lblServer = Ui.Lbl("", null, null, 6);
        root.Controls.Add(lblServer);
        root.Controls.Add(Ui.Lbl("Терминалы MetaTrader 5:", Ui.FBold, null, 10));
        lblTerms = Ui.Lbl("", null, null, 2);
        root.Controls.Add(lblTerms);
        // The three quote-file labels stay hidden until Fill receives a non-empty QfHead.
        lblQfHead = Ui.Lbl("", Ui.FBold, null, 10);
        lblQfHead.Visible = false;
        root.Controls.Add(lblQfHead);
        lblQf = Ui.Lbl("", null, null, 2);
        lblQf.Visible = false;
        root.Controls.Add(lblQf);
        lblQfBad = Ui.Lbl("", null, Ui.COrange, 2);
        lblQfBad.Visible = false;
        root.Controls.Add(lblQfBad);

        chkAuto = new CheckBox {
            Text = "Запускать вместе с Windows", AutoSize = true,
            Margin = new Padding(Ui.Px(4), Ui.Px(12), 0, 0)
        };
        chkAuto.CheckedChanged += (s, e) => { if (!filling) app.SetAutostart(chkAuto.Checked); };
        root.Controls.Add(chkAuto);
        Label hint = Ui.Lbl("Чтобы графики были доступны в браузере и на телефоне, " +
            "пока компьютер включён.", null, Ui.CGray, 0);
        hint.Margin = new Padding(Ui.Px(22), 0, 0, 0);
        root.Controls.Add(hint);
        chkBg = new CheckBox {
            Text = "Работать в фоне после закрытия окна графика", AutoSize = true,
            Margin = new Padding(Ui.Px(4), Ui.Px(8), 0, 0)
        };
        chkBg.CheckedChanged += (s, e) => { if (!filling) app.SetBackground(chkBg.Checked); };
        root.Controls.Add(chkBg);
        Label hint2 = Ui.Lbl("Без галочки крестик окна графика закрывает и программу. " +
            "С галочкой связь с MetaTrader 5 работает дальше, графики этого компьютера видны " +
            "на телефоне; закрыть программу: значок у часов → «Выход».", null, Ui.CGray, 0);
        hint2.Margin = new Padding(Ui.Px(22), 0, 0, 0);
        root.Controls.Add(hint2);
        root.Controls.Add(Ui.Lbl("Программа только читает котировки из запущенных " +
            "терминалов MetaTrader 5 и файлы котировок, которые вы сами выбрали в окне " +
            "графика, и передаёт их на сервер Лекало. Номер счёта, позиции и сделки не " +
            "передаются, торговых действий нет. Терминал программа меняет только по кнопке " +
            "«Исправить» и с вашего согласия: включает в нём связь с внешними программами и " +
            "перезапускает его.", null, Ui.CGray, 12));
        root.Controls.Add(Ui.Lbl("В диспетчере задач у программы несколько процессов: " +
            "«Лекало» (значок у часов), «Лекало - связь с сервером» и по одному " +
            "«Лекало - связь с MetaTrader 5» на каждый подключённый терминал.", null, Ui.CGray, 8));
        root.Controls.Add(Ui.Lbl("Копии построений и настроек со всех ваших устройств хранятся " +
            "в папке «Резервные копии» внутри папки программы, по копии на каждый из последних " +
            "30 дней. Открыть копию: окно графика → ⚙ → «Учётная запись» → " +
            "«Открыть рабочее пространство» или «Открыть настройки».", null, Ui.CGray, 8));
        root.Controls.Add(Ui.Lbl("Версия 2026.10.30.1. Папка программы: " +
            Paths.AppDir + "\r\nУдалить: «Параметры» → «Приложения» → «Установленные приложения» (в Windows 10 - «Приложения и возможности») → Лекало. " +
            "Резервные копии при удалении остаются.", null, Ui.CGray, 8));

        // The bar flows right to left, so the first button added, "Закрыть", ends up rightmost.
        FlowLayoutPanel bar = Ui.Buttons(this);
        bar.Controls.Add(Ui.Btn("Закрыть", (s, e) => Close()));
        bar.Controls.Add(Ui.Btn("Открыть графики", (s, e) => app.OpenCharts()));
        bar.Controls.Add(Ui.Btn("Резервные копии", (s, e) => OpenBackups()));
        // Both buttons are added, and Fill shows at most one of them.
        btnLogout = Ui.Btn("Отключить компьютер", (s, e) => app.Logout());
        btnLogin = Ui.Btn("Войти", (s, e) => app.Login());
        bar.Controls.Add(btnLogout);
        bar.Controls.Add(btnLogin);
        // Sets the initial size. Later size changes reach Fit through the SizeChanged handlers of
        // root and bar.
        Ui.Fit(this);
    }

    public void Fill(TrayApp.Snap n) {
        string account = n.NeedLogin ? "Учётная запись: вход не выполнен"
            : "Учётная запись: " + (n.Login != "" ? n.Login : "—");
        Set(lblAccount, account);
        Set(lblServer, "Связь с сервером " + n.Server + ": " + n.ServerText);
        string terms;
        // NeedLogin wins first, then any Lines become bullets, e.g. ["A","B"] gives "• A\r\n• B".
        // With no lines, the hint to start MetaTrader 5 appears only when ServerText is exactly
        // "на связи".
        if (n.NeedLogin) terms = "• связь начнётся после входа";
        else if (n.Lines.Count > 0) terms = "• " + string.Join("\r\n• ", n.Lines.ToArray());
        else terms = n.ServerText == "на связи"
            ? "• нет запущенных терминалов: запустите MetaTrader 5 и войдите в счёт" : "• —";
        Set(lblTerms, terms);
        bool qfHead = n.QfHead != "";
        Set(lblQfHead, n.QfHead);
        Set(lblQf, string.Join("\r\n", n.Qf.ToArray()));
        Set(lblQfBad, string.Join("\r\n", n.QfBad.ToArray()));
        // The quote-file lines only show under a heading. An empty QfHead hides all three labels
        // even when Qf or QfBad has items.
        lblQfHead.Visible = qfHead;
        lblQf.Visible = qfHead && n.Qf.Count > 0;
        lblQfBad.Visible = qfHead && n.QfBad.Count > 0;
        btnLogin.Visible = n.NeedLogin;
        // When NeedLogin is false and Login is empty, neither button is shown.
        btnLogout.Visible = !n.NeedLogin && n.Login != "";
        // The boxes mirror the real state on every Fill, so a setting that failed to apply reverts
        // on the next refresh.
        bool on = Autostart.IsOn();
        if (chkAuto.Checked != on) { filling = true; chkAuto.Checked = on; filling = false; }
        bool bg = TrayApp.BgMode;
        if (chkBg.Checked != bg) { filling = true; chkBg.Checked = bg; filling = false; }
    }

    /// <summary>
    /// Skips the assignment when the text is unchanged, so a repeated Fill leaves the label
    /// untouched.
    /// </summary>
    static void Set(Label l, string t) { if (l.Text != t) l.Text = t; }

    // открыть папку с копиями в проводнике
    static void OpenBackups() {
        string path = System.IO.Path.Combine(Paths.AppDir, "Резервные копии");
        try {
            // The folder is created first so that Explorer always receives an existing path. Any
            // failure is only logged.
            System.IO.Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "explorer.exe"), Native.Quote(path)) { UseShellExecute = false, WorkingDirectory = Paths.AppDir }).Dispose();
        } catch (Exception ex) { Log.Write("папка копий не открылась: " + ex.Message); }
    }
}

// общие приёмы подгонки и внешнего вида окон «Лекало»
internal static class Ui {
    public static readonly Font FBase = new Font("Segoe UI", 9.75f);
    public static readonly Font FBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
    public static readonly Font FHead = new Font("Segoe UI Semibold", 13f);
    public static readonly Font FBig = new Font("Segoe UI Semibold", 16f);
    public static readonly Color CGray = Color.FromArgb(96, 96, 96);
    public static readonly Color COrange = Color.FromArgb(196, 90, 0);
    /// <summary>
    /// Ratio of screen DPI to 96. At 144 DPI it is 1.5, so Px(20) gives 30.
    /// </summary>
    static float scale = 1f;
    /// <summary>
    /// Used both as the maximum label width and as the minimum column width.
    /// </summary>
    static int textWidth = 560;
    static Icon appIcon;
    /// <summary>
    /// Math.Round rounds halves to even: at scale 1.25, Px(6) = 7.5 becomes 8 and Px(10) = 12.5
    /// becomes 12.
    /// </summary>
    public static int Px(int v) { return (int)Math.Round(v * scale); }
    public static Icon AppIcon() {
        // Extracted once and cached. A failure falls back to the generic application icon.
        if (appIcon == null) {
            try { appIcon = Icon.ExtractAssociatedIcon(Paths.Exe); }
            catch (Exception) { appIcon = SystemIcons.Application; }
        }
        return appIcon;
    }

    public static void SetupForm(Form f, string title, int width) {
        // The scale comes from horizontal DPI. Creating the Graphics requires the form's handle.
        using (Graphics g = f.CreateGraphics()) scale = g.DpiX / 96f;
        textWidth = Px(width);
        f.Text = title;
        f.Font = FBase;
        f.Icon = AppIcon();
        // Automatic scaling is turned off because every size is already scaled through Px.
        f.AutoScaleMode = AutoScaleMode.None;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = true;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ShowInTaskbar = true;
    }

    // корневая колонка формы: сама растягивает форму по содержимому
    public static FlowLayoutPanel Column(Form f) {
        FlowLayoutPanel p = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(Px(20), Px(16)), Margin = Padding.Empty,
            MinimumSize = new Size(textWidth, 0), Name = "root"
        };
        f.Controls.Add(p);
        // Any growth or shrink of the column, such as a label getting longer text, refits the
        // form.
        p.SizeChanged += (s, e) => Fit(f);
        return p;
    }

    // подогнать клиентскую область под колонку и кнопки (их можно прятать)
    public static void Fit(Form f) {
        Control root = f.Controls["root"], bar = f.Controls["bar"];
        // Does nothing until Column has added the root panel.
        if (root == null) return;
        // The width is the wider of root and bar, and bar is right-aligned Px(18) below root. At
        // scale 1, a 560×400 root at (20,16) and a 300×36 bar put the bar at (280,434), giving a
        // client size of 600×484.
        int w = Math.Max(root.Width, bar == null ? 0 : bar.Width);
        int bottom = root.Bottom;
        if (bar != null) {
            bar.Location = new Point(root.Left + w - bar.Width, root.Bottom + Px(18));
            bottom = bar.Bottom;
        }
        Size need = new Size(root.Left + w + Px(20), bottom + Px(14));
        // Assigned only when the size differs.
        if (f.ClientSize != need) f.ClientSize = need;
    }

    public static Panel Page(FlowLayoutPanel root) {
        FlowLayoutPanel p = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, Px(10), 0, 0)
        };
        root.Controls.Add(p);
        return p;
    }

    public static FlowLayoutPanel Row(Control parent, int top) {
        FlowLayoutPanel r = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
            WrapContents = false, Margin = new Padding(0, Px(top), 0, 0)
        };
        parent.Controls.Add(r);
        return r;
    }

    // панель с кнопками внизу формы: ширина подгоняется под то, что видно
    public static FlowLayoutPanel Buttons(Form f) {
        // GrowAndShrink makes hiding a button narrow the bar, which then calls Fit through
        // SizeChanged.
        FlowLayoutPanel bar = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty, Name = "bar"
        };
        f.Controls.Add(bar);
        bar.SizeChanged += (s, e) => Fit(f);
        return bar;
    }

    public static Label Lbl(string text, Font font = null, Color? color = null, int top = 0) {
        Label l = new Label {
            Text = text, AutoSize = true, Margin = new Padding(0, Px(top), 0, 0)
        };
        // Height 0 leaves the height unbounded, so long text wraps at textWidth and grows
        // downward.
        l.MaximumSize = new Size(textWidth, 0);
        if (font != null) l.Font = font;
        if (color != null) l.ForeColor = (Color)color;
        return l;
    }

    public static Button Btn(string text, EventHandler click) {
        Button b = new Button {
            Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(Px(96), Px(30)),
            Padding = new Padding(Px(6), 0, Px(6), 0)
        };
        b.Margin = new Padding(Px(6), Px(3), 0, Px(3));
        b.Click += click;
        return b;
    }

    public static string Cap(string s) {
        // Returns null or empty input unchanged. The first character is upper-cased using the
        // current culture.
        return string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }

    // вывести форму поверх всех окон и сделать активной
    public static void Front(Form f) {
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        // Briefly setting TopMost brings the form above other windows, and clearing it afterwards
        // lets other windows cover it again.
        f.TopMost = true;
        f.Activate();
        f.TopMost = false;   // активна, но позади окна графика не прячется
    }

    // мигнуть в панели задач, если окно ушло за остальные
    public static void Flash(Form f) {
        Native.FLASHWINFO fi = new Native.FLASHWINFO {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(
                typeof(Native.FLASHWINFO)),
            hwnd = f.Handle,
            dwFlags = 0x00000001u | 0x00000002u | 0x0000000Cu,   // ALL | TIMERNOFG
            uCount = 5
        };
        Native.FlashWindowEx(ref fi);
    }

    // открыть меню значка в строке задач по левому щелчку (по правому Windows сам)
    public static void ShowTrayMenu(NotifyIcon icon) {
        try {
            // Calls the non-public NotifyIcon method by reflection. If the method is absent or
            // throws, nothing happens.
            MethodInfo show = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            if (show != null) show.Invoke(icon, null);
        } catch (Exception) { }
    }
}
}
