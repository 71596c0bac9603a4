/*
 * Runs before the main window opens. A relaunch marked --updated or --installed first polls up to
 * 100 times, 100 ms apart, for the earlier process with the same name to exit. If another copy is
 * still running after that, this one quits at once. Remaining arguments switch on the console or
 * replace the server root, and all are kept for later relaunches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Patcher_Gargoyle
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            string self = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location);
            SelfUpdate.Updated = e.Args.Contains("--updated");
            bool mustWait = SelfUpdate.Updated || e.Args.Contains("--installed");
            for (int i = 0; mustWait && i < 100 && Process.GetProcessesByName(self).Length > 1; i++)
            {
                Thread.Sleep(100);
            }
            if (Process.GetProcessesByName(self).Length > 1)
            {
                Environment.Exit(0);
            }
            SelfUpdate.CleanupOld();
            foreach (string arg in e.Args)
            {
                if (arg == "--console")
                {
                    DeveloperConsole.Create();
                }
                else if (arg.StartsWith("--patch-url="))
                {
                    Config.Root = arg.Substring("--patch-url=".Length).TrimEnd('/') + "/";
                }
                if (arg != "--updated" && arg != "--installed")
                {
                    // Each argument is quoted so values with spaces survive the relaunch. The two
                    // markers are left out so that each relaunch adds its own.
                    SelfUpdate.Args += " \"" + arg + "\"";
                }
            }
        }
    }
}
