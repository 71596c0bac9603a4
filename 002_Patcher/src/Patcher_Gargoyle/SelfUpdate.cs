/*
 * Keeps the launcher's own executable in step with the list's patcher entry. Run hashes the
 * running file. On a mismatch it downloads the new file beside it as .part, checks its size and
 * hash, renames the running file to .old and moves the new one into its place. It then starts the
 * new file with --updated and exits. On a later start, CleanupOld deletes the .old leftover, and
 * the Updated flag stops a replaced run from trying again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using static Patcher_Gargoyle.DeveloperConsole;

namespace Patcher_Gargoyle
{
    /// <summary>
    /// Replaces the running patcher with the one the patch list names.
    /// </summary>
    internal static class SelfUpdate
    {
        /// <summary>Arguments the replacement is started with; --updated is appended to them.</summary>
        public static string Args = "";
        /// <summary>Set when this run came from a replacement, so a second mismatch never
        ///     loops back out.</summary>
        public static bool Updated;

        /// <summary>
        /// The .part and .old names are built from this path, so those files sit next to the
        /// running executable.
        /// </summary>
        private static string Own => Assembly.GetEntryAssembly()!.Location;

        /// <summary>
        /// Deletes a previous run's displaced executable once it's off the lock, on a
        /// background thread so the patcher's own start isn't waiting on the disk.
        /// </summary>
        public static void CleanupOld()
        {
            new Thread(() =>
            {
                // Up to 50 attempts, sleeping 200 ms only after a failed delete, so it gives up
                // after roughly ten seconds of the file staying locked.
                for (int i = 0; i < 50 && File.Exists(Own + ".old"); i++)
                {
                    try { File.Delete(Own + ".old"); }
                    catch (Exception) { Thread.Sleep(200); }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// True when the running file had to be replaced and the process was restarted (the
        /// caller then simply stops). Hash is the gate: a damaged or unexpected download
        /// never becomes the new file, the old one keeps running.
        /// </summary>
        public static bool Run(PatchEntry? patcher)
        {
            // No patcher entry in the list, or a matching hash, means there is nothing to do.
            if (patcher == null || Functions.Sha256File(Own) == patcher.Hash)
                return false;

            if (Updated)
            {
                // Already replaced once in this run: go on rather than loop.
                Write.Log("Patcher still differs from the list after an update: going on");
                return false;
            }

            Write.Log("Patcher update: " + patcher.Hash);
            // Invoke blocks until the status is shown, before the download starts.
            Application.Current.Dispatcher.Invoke(() => MainWindow.WPF.SetStatus(Texts.UpdatingPatcher));

            string newfile = Own + ".part";
            try
            {
                using (var http = new WebClient())
                {
                    // No proxy: the request goes straight to the server.
                    http.Proxy = null;
                    http.DownloadFile(Config.Files + patcher.Hash, newfile);
                }
                if (new FileInfo(newfile).Length != patcher.Size || Functions.Sha256File(newfile) != patcher.Hash)
                    throw new IOException("hash mismatch");
                // The running file can't be deleted, but it can be renamed out of the way;
                // CleanupOld removes the leftover on a later start.
                File.Delete(Own + ".old");
                File.Move(Own, Own + ".old");
                try
                {
                    File.Move(newfile, Own);   // same directory: atomic
                }
                catch (Exception)
                {
                    File.Move(Own + ".old", Own);   // roll back, fail safely
                    throw;
                }
            }
            catch (Exception e)
            {
                Write.Log("Patcher update failed: " + e.Message);
                // The partial download is removed on every failure. Errors from that delete are
                // ignored because the current patcher keeps running either way.
                try { File.Delete(newfile); } catch (Exception) { }
                return false;
            }

            // Trim keeps the command line clean when Args is empty, leaving just --updated.
            Process.Start(new ProcessStartInfo(Own, (Args + " --updated").Trim())
            {
                WorkingDirectory = Functions.GetCurrentFolder(),
                UseShellExecute = false
            });
            Environment.Exit(0);
            return true;
        }
    }
}
