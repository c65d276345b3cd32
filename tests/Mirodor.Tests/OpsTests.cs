/*
 * Exercises the installer commands against the real HKCU registry and the test program folder.
 * Migrate must refuse unsafe targets and remove a previous release registered under the old
 * uninstall key, unless its install.json names another folder. Uninstall must clear autostart,
 * host.conf and agent.json. It must keep the edge profile and backup folders when Data holds a
 * file the program did not make. The last test opens the status window and clicks its backups
 * button.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiveVio.Tests
{
    // Команды установщика и папка резервных копий.
    public class OpsTests
    {
        const string OldKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiveVio";
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Прежний выпуск в другой папке: запись в «Установленных приложениях» и файлы.</summary>
        static string OldRelease(params string[] files)
        {
            // Recreates a fake previous release in a fixed temp folder on each call, with empty
            // Python and agent files plus any extras, and registers it under the uninstall key
            // with InstallLocation pointing to it.
            string d = Path.Combine(Path.GetTempPath(), "lekalo-old");
            if (Directory.Exists(d)) Directory.Delete(d, true);
            foreach (var f in new[] { "sp2/agent.py", "sp2/__pycache__/agent.pyc", "python/python313.dll", "python/python.exe" }.Concat(files))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, f)));
                File.WriteAllText(Path.Combine(d, f), "");
            }
            using (var k = Registry.CurrentUser.CreateSubKey(OldKey))
            {
                k.SetValue("InstallLocation", d);
                k.SetValue("UninstallString", "powershell -File \"" + d + "\\uninstall.ps1\"");
            }
            return d;
        }

        [Fact]
        public void MigrateRefusesSharedFoldersAndTheDataFolder()
        {
            Env.Fresh();
            // Each refused target returns 2: the drive root and the user profile are Forbidden
            // folders, and a folder inside Data is refused with its own log line.
            Assert.Equal(2, Ops.Migrate(Path.GetPathRoot(Paths.AppDir), null));
            Assert.Equal(2, Ops.Migrate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), null));
            Assert.Equal(2, Ops.Migrate(Path.Combine(Paths.Data, "edge"), null));
            Assert.Contains("папка данных программы, ставить сюда нельзя", Env.HostLog);
        }

        [Fact]
        public void MigrateRemovesThePreviousReleaseAndWritesMain()
        {
            Env.Fresh();
            // After a successful migrate, res holds "main", and both the old folder and its
            // registry key must be gone.
            string old = OldRelease(), res = Path.Combine(Paths.Data, "res.txt");
            Assert.Equal(0, Ops.Migrate(Paths.AppDir, res));
            Assert.False(Directory.Exists(old));
            Assert.Null(Registry.CurrentUser.OpenSubKey(OldKey));
            Assert.Equal("main", File.ReadAllText(res));
        }

        [Fact]
        public void MigrateLeavesAFolderWhoseInstallJsonNamesAnother()
        {
            Env.Fresh();
            string old = OldRelease("install.json");
            // install.json names a different dir, so the old release stays on disk while migrate
            // still returns 0.
            File.WriteAllText(Path.Combine(old, "install.json"), "{\"dir\": \"/elsewhere\", \"files\": [\"sp2/agent.py\"]}");
            Assert.Equal(0, Ops.Migrate(Paths.AppDir, null));
            Assert.True(File.Exists(Path.Combine(old, "python/python313.dll")));
            Assert.Contains("install.json от другой папки - не трогаем", Env.HostLog);
        }

        /// <summary>
        /// Prepares autostart, a host.conf hint, non-empty edge and backup folders and agent.json,
        /// then runs Uninstall and checks the results both cases share; foreign adds notes.txt, a
        /// file the program does not create.
        /// </summary>
        static void AfterRun(bool foreign)
        {
            Env.Fresh();
            Autostart.Set(true);
            HostConf.Set("hint", "1");
            foreach (var d in new[] { "edge", "backup" }) Directory.CreateDirectory(Path.Combine(Paths.Data, d, "x"));
            File.WriteAllText(Paths.Conf, "{}");
            if (foreign) File.WriteAllText(Path.Combine(Paths.Data, "notes.txt"), "");
            Assert.Equal(0, Ops.Uninstall());
            using (var k = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(k.GetValue("Mirodor"));
            Assert.False(File.Exists(Paths.HostConf));
            Assert.False(File.Exists(Paths.Conf));
        }

        [Fact]
        public void UninstallRemovesAutostartAndTheDataFolder()
        {
            AfterRun(false);
            // With no foreign file, the whole Data folder is removed.
            Assert.False(Directory.Exists(Paths.Data));
        }

        [Fact]
        public void UninstallWithAForeignFileKeepsProfileAndBackups()
        {
            AfterRun(true);
            // With a foreign file, Data survives together with the edge profile and the backups,
            // while host.conf and agent.json are still deleted.
            Assert.True(Directory.Exists(Paths.Edge));
            Assert.True(Directory.Exists(Path.Combine(Paths.Data, "backup")));
        }

        [Fact]
        public void BackupsButtonCreatesTheFolder()
        {
            Env.Fresh();
            string dir = Path.Combine(Paths.AppDir, "Резервные копии");
            // Non-recursive Delete removes only an empty folder; the button must create the folder
            // again without logging the failure text.
            if (Directory.Exists(dir)) Directory.Delete(dir);
            Env.Tray(app => Env.Ui(() =>
            {
                app.ShowStatus();
                var bar = Env.Field<Form>(app, "statusForm").Controls["bar"];
                // Single fails the test when the bar has no button with this text, or more than
                // one.
                bar.Controls.OfType<Button>().Single(c => c.Text == "Резервные копии").PerformClick();
                Assert.True(Directory.Exists(dir));
                Assert.DoesNotContain("папка копий не открылась", Env.HostLog);
            }));
        }
    }
}
