/*
 * Drives sign-in, the status window, disconnect and login-window events against stubs. Server
 * plays the site, the Lecalo Link.exe stub plays the agent or the login program, and state is read
 * through TrayApp's private fields on the UI thread. The last tests replace Lecalo Link.exe with a
 * shell script whose echo lines feed the login window one line at a time. Those lines can be JSON
 * events, plain text or broken JSON.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MiveVio.Tests
{
    // Вход, окно состояния и связь - на заглушках агента, сервера и MetaTrader 5.
    public class SignInTests
    {
        /// <summary>
        /// Reads a label of a form kept in a TrayApp field, on the UI thread; it gives null when
        /// the form was never made or is disposed, so callers add ?? "" before StartsWith.
        /// </summary>
        static string Text(TrayApp app, string form, string label)
        {
            string t = null;
            Env.Ui(() =>
            {
                var f = Env.Field<Form>(app, form);
                t = f == null || f.IsDisposed ? null : Env.Field<Label>(f, label).Text;
            });
            return t;
        }

        [Fact]
        public void SignInEndsDoneAndStartsTheAgent()
        {
            Env.Fresh();
            using (var srv = new Server(600))
            {
                Env.Tray(app =>
                {
                    Env.Ui(app.Login);
                    Assert.True(Env.Wait(() => Env.HostLog.Contains("(проверка) браузер: " + srv.Url + "/connect?code="), 20));
                    // The code is cut from the logged connect URL as the 9 characters after
                    // "/connect?code=", so a code of another length breaks this test.
                    string code = Env.HostLog.Split(new[] { "/connect?code=" }, System.StringSplitOptions.None)[1].Substring(0, 9);
                    // Posting the code the way the site does confirms login ivan; the login window
                    // must then show the done text, and the agent must start.
                    Assert.Contains("Готово", Env.Post(srv.Url + "/connect", "code=" + code + "&login=ivan"));
                    Assert.True(Env.Wait(() => (Text(app, "loginForm", "lblMsg") ?? "").StartsWith("Готово: этот компьютер подключён к учётной записи ivan."), 20));
                    Assert.True(Env.Wait(() => Env.Field<AgentProc>(app, "agent").Running, 10));
                    Assert.Equal("ivan", Conf.Login());
                    Assert.True(Conf.HasKey());
                });
            }
        }

        [Fact]
        public void StatusWindowShowsWhatTheAgentWrote()
        {
            Env.Fresh();
            // One watched file exists and one does not, so the status window gets one good line
            // and one line for a missing file.
            string have = Path.Combine(Paths.Data, "EURUSD.csv"), miss = Path.Combine(Paths.Data, "GBPUSD.csv");
            File.WriteAllText(have, "1");
            File.WriteAllText(Path.Combine(Paths.Data, "qf_watch.json"),
                "[{\"symbol\": \"EURUSD\", \"path\": \"" + have + "\"}, {\"symbol\": \"GBPUSD\", \"path\": \"" + miss + "\"}]");
            using (var srv = new Server(600))
            {
                Env.SignIn(srv.Url, "ivan");
                Env.Tray(app =>
                {
                    Assert.True(Env.Wait(() => Env.Field<NotifyIcon>(app, "icon").Text == "Лекало: на связи, терминалов MT5: 1", 20));
                    Env.Ui(app.ShowStatus);
                    Assert.Equal("Связь с сервером " + srv.Url.Substring(7) + ": на связи", Text(app, "statusForm", "lblServer"));
                    Assert.Equal("• MetaTrader 5 - Demo: на связи\r\n• MetaTrader 5 - Broker: не разрешён импорт DLL. Кнопка «Исправить» в окне графика (⚙ → «Подключения») включит его и перезапустит терминал",
                        Text(app, "statusForm", "lblTerms"));
                    Assert.StartsWith("• EURUSD - обновлён ", Text(app, "statusForm", "lblQf"));
                    Assert.Equal("• GBPUSD - ещё не обновлялся, файл не найден: " + miss, Text(app, "statusForm", "lblQfBad"));
                });
            }
        }

        [Fact]
        public void DisconnectStopsTheAgentAndForgetsOnlyTheKey()
        {
            Env.Fresh();
            using (var srv = new Server(600))
            {
                Env.SignIn(srv.Url, "ivan");
                Env.Tray(app =>
                {
                    var agent = Env.Field<AgentProc>(app, "agent");
                    Assert.True(Env.Wait(() => agent.Running, 10));
                    // AnswerYes is armed before Logout opens its confirmation; afterwards only the
                    // key is gone, while the login and server stay in agent.json.
                    Env.Ui(() => { Env.AnswerYes(); app.Logout(); });
                    Assert.False(agent.Running);
                    Assert.False(Conf.HasKey());
                    Assert.Equal("ivan", Conf.Login());
                    Assert.Equal(srv.Url, Conf.Server());
                });
            }
        }

        [Fact]
        public void RefusedKeyExitsWith3AndAsksToSignIn()
        {
            Env.Fresh();
            using (var srv = new Server(600))
            {
                // The stub server refuses this key, so the agent exits with code 3 and the tray
                // falls back to asking for sign-in.
                File.WriteAllText(Paths.Conf, "{\"server\": \"" + srv.Url + "\", \"login\": \"ivan\", \"key\": \"чужой\"}");
                Env.Tray(app =>
                {
                    Assert.True(Env.Wait(() => Env.HostLog.Contains("связь закрылась, код 3"), 20));
                    Assert.True(Env.Wait(() => Env.Field<NotifyIcon>(app, "icon").Text == "Лекало: нужен вход", 5));
                });
            }
        }

        [Fact]
        public void StatusOfAnotherPidIsIgnored()
        {
            Env.Fresh();
            using (var srv = new Server(600))
            {
                Env.SignIn(srv.Url, "ivan");
                Env.Tray(app =>
                {
                    var agent = Env.Field<AgentProc>(app, "agent");
                    var icon = Env.Field<NotifyIcon>(app, "icon");
                    Assert.True(Env.Wait(() => icon.Text.StartsWith("Лекало: на связи"), 20));
                    Process.Start("kill", "-STOP " + agent.Pid).WaitForExit(); // агент больше не пишет своё состояние
                    // A status written with a pid one above the agent's is treated as not the
                    // agent's, so the icon shows connecting; the same content with the agent's pid
                    // gives three terminals.
                    string status = Path.Combine(Paths.Data, "agent_status.json"), ts = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                    File.WriteAllText(status, "{\"pid\": " + (agent.Pid + 1) + ", \"server\": \"ok\", \"timestamp\": " + ts + ", \"terminals\": [\"A\", \"B\", \"C\"]}");
                    Assert.True(Env.Wait(() => icon.Text == "Лекало: подключение…", 10));
                    File.WriteAllText(status, "{\"pid\": " + agent.Pid + ", \"server\": \"ok\", \"timestamp\": " + ts + ", \"terminals\": [\"A\", \"B\", \"C\"]}");
                    Assert.True(Env.Wait(() => icon.Text == "Лекало: на связи, терминалов MT5: 3", 10));
                    Process.Start("kill", "-CONT " + agent.Pid).WaitForExit();
                });
            }
        }
    
        static LoginForm Login(string lines)
        {
            // Replaces the login program with a shell script that prints the given lines and then
            // sleeps 30 seconds, so the window keeps a live process; the LoginForm callback does
            // nothing.
            File.WriteAllText(Paths.RoleExe("Lecalo Link.exe"), "#!/bin/sh\n" + lines + "exec sleep 30\n");
            LoginForm f = null;
            Env.Ui(() => { f = new LoginForm((l, i) => { }); f.Show(); });
            return f;
        }

        static string Lbl(Form f, string name)
        {
            string t = null;
            Env.Ui(() => t = Env.Field<Control>(f, name).Text);
            return t;
        }

        /// <summary>
        /// One code event with a 600-second ttl and an address on port 9 of the local host.
        /// </summary>
        const string Code = "echo '{\"ev\": \"code\", \"code\": \"AB\", \"url\": \"http://127.0.0.1:9/c\", \"ttl\": 600}'\n";

        [Fact]
        public void LoginErrorWhileTheOldCodeHoldsKeepsWaitingAndOtherLinesGoToTheLog()
        {
            Env.Fresh();
            // Plain text and broken JSON go to the log with the "вход: " prefix, and a 429 error
            // while the old code is still valid keeps the waiting view.
            var f = Login("echo 'просто строка'\necho '{не json'\n" + Code
                + "echo '{\"ev\": \"error\", \"status\": 429, \"text\": \"слишком часто\", \"waiting\": 300}'\n");
            Assert.True(Env.Wait(() => Lbl(f, "lblWaitStatus") == "Не удалось получить новый код: слишком часто. Прежний код ещё действует.", 10));
            Assert.Contains("вход: просто строка", Env.HostLog);
            Assert.Contains("вход: ошибка 429 слишком часто", Env.HostLog);
            Env.Ui(f.Close);
        }

        [Fact]
        public void ExpiredCodeOffersANewOne()
        {
            Env.Fresh();
            // "read cmd" holds the script until the window writes a line to it, and only then is
            // the second code, with ttl 300, printed.
            var f = Login(Code + "echo '{\"ev\": \"expired\"}'\nread cmd\n" + Code.Replace("600", "300"));
            Assert.True(Env.Wait(() => Lbl(f, "lblHead") == "Время на подтверждение вышло", 10));
            Assert.StartsWith("Код подключения больше не действует.", Lbl(f, "lblMsg"));
            Assert.Equal("Получить новый код", Lbl(f, "btnMain"));
            Env.Ui(Env.Field<Button>(f, "btnMain").PerformClick); // программа входа получает «new» и даёт новый код
            Assert.True(Env.Wait(() => Lbl(f, "lblCountdown").StartsWith("Осталось: 4:"), 10)); // новый код: 300 с
            Assert.Equal("Вход в учётную запись", Lbl(f, "lblHead"));
            Env.Ui(f.Close);
        }
    }
}
