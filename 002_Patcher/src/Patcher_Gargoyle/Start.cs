/*
 * What the window's buttons start: the patch run on a background thread, the game and the
 * settings program, both from the patcher's folder and only once the patch run has finished.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace Patcher_Gargoyle
{
    internal static class Start
    {
        public static void Patchlist_Thread()
        {
            new Thread(DownloadPatchlist.WC_DownloadPatchlist) { IsBackground = true }.Start();
        }

        public static void Start_EXE()
        {
            Run(Config.StartExe);
        }

        public static void Config_EXE()
        {
            Run(Config.ConfigExe);
        }

        private static void Run(string exe)
        {
            string path = Functions.GetCurrentFolder() + exe;
            if (!MainWindow.Patched)
            {
                MessageBox.Show(MainWindow.WPF, Texts.ClientWillUpdated, Texts.Error, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!File.Exists(path))
            {
                MessageBox.Show(MainWindow.WPF, exe + Texts.NotFound, Texts.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Functions.GetCurrentFolder(), UseShellExecute = true });
        }
    }
}
