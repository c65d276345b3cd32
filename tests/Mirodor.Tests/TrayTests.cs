/*
 * Clicks tray menu items through private fields and checks what they change: the HKCU Run value,
 * host.conf and the check marks. After each click, Click also calls the menu's OnOpening, as
 * opening the menu would, before the test reads Checked.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiveVio.Tests
{
    public class TrayTests
    {
        static string RunValue()
        {
            // Gives null when the Run key is missing or the Mirodor value is absent or not a
            // string.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k == null ? null : k.GetValue("Mirodor") as string;
        }

        static void Click(TrayApp app, string item)
        {
            Env.Field<ToolStripMenuItem>(app, item).PerformClick();
            Env.Call(Env.Field<ContextMenuStrip>(app, "menu"), "OnOpening", new CancelEventArgs());
        }

        [Fact]
        public void MenuAutostartFlipsRunValueAndCheckMark()
        {
            Env.Fresh();
            Autostart.Set(false);
            Env.Tray(app => Env.Ui(() =>
            {
                var item = Env.Field<ToolStripMenuItem>(app, "miAuto");
                Click(app, "miAuto");
                // Turning autostart on writes the quoted exe path followed by /autostart, and a
                // second click removes the value entirely.
                Assert.Equal("\"" + Paths.Exe + "\" /autostart", RunValue());
                Assert.True(item.Checked);
                Click(app, "miAuto");
                Assert.Null(RunValue());
                Assert.False(item.Checked);
            }));
        }

        [Fact]
        public void MenuBackgroundFlipsHostConfAndCheckMark()
        {
            Env.Fresh();
            Env.Tray(app => Env.Ui(() =>
            {
                var item = Env.Field<ToolStripMenuItem>(app, "miBg");
                Click(app, "miBg");
                Assert.Contains("bg=1", File.ReadAllLines(Paths.HostConf));
                Assert.True(item.Checked);
                Click(app, "miBg");
                // Turning background off leaves an empty "bg=" line instead of removing the key.
                Assert.Contains("bg=", File.ReadAllLines(Paths.HostConf));
                Assert.False(item.Checked);
            }));
        }

        [Fact]
        public void ExitAsksAndYesEndsTheProgram()
        {
            Env.Fresh();
            Env.Tray(app => Env.Ui(() =>
            {
                // The Yes answer is armed before the exit item opens its question; the log line
                // shows the exit came from the button and not from Tray's own Exit in finally.
                Env.AnswerYes();
                Env.Field<ToolStripMenuItem>(app, "miExit").PerformClick();
            }));
            Assert.Contains("программа закрывается кнопкой «Выход»", Env.HostLog);
        }
    }
}
