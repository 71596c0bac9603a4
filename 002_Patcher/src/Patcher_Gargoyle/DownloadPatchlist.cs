/*
 * Runs one whole patch pass. It disables Start, checks that the folder is writable, then fetches
 * and parses the list and lets SelfUpdate take over if it needs to. After that it downloads what
 * differs, cleans up and marks the patch as finished. Every early exit re-enables Start, either
 * through Fail or through DownloadFiles' own message, so the user can retry. All UI changes go
 * through Dispatcher.Invoke, so this can run on a worker thread.
 */
using System.Net;
using System.Windows;

namespace Patcher_Gargoyle
{
    internal class DownloadPatchlist
    {
        public static void WC_DownloadPatchlist()
        {
            Application.Current.Dispatcher.Invoke(delegate {
                MainWindow.WPF.SetStartEnabled(false);
                MainWindow.WPF.SetStatus(Texts.Connecting);
            });
            if (!Functions.CanWriteFolder())
            {
                Fail(Texts.FolderNotWritable);
                return;
            }
            byte[] data;
            try
            {
                using (WebClient WC = new WebClient { Proxy = null })
                {
                    // Only a WebException is caught here. The bytes go to PatchList.Parse, which
                    // rejects them by returning null.
                    data = WC.DownloadData(Config.Patchlist);
                }
            }
            catch (WebException Ex)
            {
                DeveloperConsole.Write.Log("Patchlist download failed: " + Ex.Message);
                Fail(Texts.ServerUnreachable);
                return;
            }
            var list = PatchList.Parse(data);
            if (list == null)
            {
                DeveloperConsole.Write.Log("Patchlist rejected (signature or format)");
                Fail(Texts.ListInvalid);
                return;
            }
            // A true result means SelfUpdate handles everything from here, so this process does
            // nothing more.
            if (SelfUpdate.Run(PatchList.Patcher))
            {
                return;
            }
            var needed = Functions.GetNeeded(list);
            if (needed.Count > 0)
            {
                bool ok = DownloadFiles.Run(needed);
                // The cache is saved even after a failed pass, so the hashes of files that did
                // arrive are kept.
                FileCache.Save();
                if (!ok)
                {
                    return;
                }
            }
            Cleanup.Run(list, PatchList.Deletes);
            FileCache.Save();
            MainWindow.Patched = true;
            Application.Current.Dispatcher.Invoke(delegate {
                MainWindow.WPF.SetProgress(1.0);
                MainWindow.WPF.SetStatus(Texts.Finished);
                MainWindow.WPF.SetStats(null, "", "0");
                MainWindow.WPF.SetStartEnabled(true);
            });
        }

        private static void Fail(string message)
        {
            Application.Current.Dispatcher.Invoke(delegate {
                MainWindow.WPF.SetStartEnabled(true);
                MainWindow.WPF.SetStatus(Texts.PressStartToRetry);
                MessageBox.Show(MainWindow.WPF, message, Texts.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            });
        }
    }
}
