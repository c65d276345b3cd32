/*
 * Maps the first command-line argument, compared without regard to case, to a tray start mode or
 * an installer operation, and returns that operation's result as the process exit code.
 */
using System;

namespace MiveVio
{
    // Точка входа: ярлыки, автозапуск и команды установщика.
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (cmd)
            {
                case "/open": return TrayApp.Start(TrayApp.Ask.Open);
                case "/status": return TrayApp.Start(TrayApp.Ask.Status);
                case "/quit": return Ops.Quit() ? 0 : 1;
                // /migrate needs a target folder and returns 2 without one; the result-file
                // argument is optional and is passed as null when absent, while /quit turns
                // success into 0 and failure into 1.
                case "/migrate": return args.Length > 1 ? Ops.Migrate(args[1], args.Length > 2 ? args[2] : null) : 2;
                case "/uninstall": return Ops.Uninstall();
                default: return TrayApp.Start(TrayApp.Ask.None); // без аргументов или /autostart
            }
        }
    }
}
