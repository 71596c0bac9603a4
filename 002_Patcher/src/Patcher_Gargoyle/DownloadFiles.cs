/*
 * Downloads the changed files with a small pool of threads and reports progress to the window. Run
 * resets the shared counters and starts a 200 ms UI timer. Up to four workers then claim list
 * indexes through one atomic counter until the list runs out or any file fails. Each file is
 * streamed to a .part file and hashed as it is written. Only after its size and hash match the
 * list is it moved over the real file and recorded in FileCache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Patcher_Gargoyle
{
    internal static class DownloadFiles
    {
        private static readonly HttpClient s_http = CreateClient();

        private const int Workers = 4;

        private const int BufferSize = 256 * 1024;

        /// <summary>
        /// Shared by all workers through Interlocked. It is rolled back whenever a partial download
        /// is thrown away.
        /// </summary>
        private static long s_bytesDone;

        private static long s_bytesTotal;

        private static int s_filesDone;

        private static int s_filesTotal;

        /// <summary>
        /// The next unclaimed index. Interlocked.Increment minus one gives each worker its own
        /// index, e.g. 0, 1, 2 and 3 for the first four calls.
        /// </summary>
        private static int s_next;

        /// <summary>
        /// Error message from a failing worker. Once it is non-null, no worker claims a new file
        /// and running streams abort.
        /// </summary>
        private static volatile string s_error;

        /// <summary>
        /// Byte count and timestamp at the last speed sample. DrawProgress measures throughput from
        /// these over at least 0.5 s.
        /// </summary>
        private static long s_lastBytes;

        private static long s_lastTicks;

        private static double s_speed;

        private static HttpClient CreateClient()
        {
            // Raises the per-host connection limit above the framework's default of 2, so four
            // parallel downloads are not held back.
            ServicePointManager.DefaultConnectionLimit = 8;
            var client = new HttpClient(new HttpClientHandler { UseProxy = false });
            client.Timeout = TimeSpan.FromMinutes(30);
            return client;
        }

        // Returns false when the patch stopped early (UI already shows the problem)
        public static bool Run(List<PatchEntry> list)
        {
            s_bytesDone = 0;
            s_bytesTotal = 0;
            foreach (PatchEntry e in list)
            {
                s_bytesTotal += e.Size;
            }
            s_filesDone = 0;
            s_filesTotal = list.Count;
            s_next = 0;
            s_error = null;
            s_lastBytes = 0;
            s_lastTicks = Stopwatch.GetTimestamp();
            s_speed = 0;
            DeveloperConsole.Write.Log(list.Count + " files to download, " + s_bytesTotal + " bytes");
            DispatcherTimer timer = null;
            // Invoke blocks until the UI thread has created the timer, so timer is already set
            // before the workers start and before it is stopped below.
            Application.Current.Dispatcher.Invoke(delegate {
                MainWindow.WPF.SetStatus(Texts.Downloading);
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                timer.Tick += delegate { DrawProgress(); };
                timer.Start();
            });
            var sw = Stopwatch.StartNew();
            var threads = new List<Thread>();
            for (int t = 0; t < Math.Min(Workers, list.Count); t++)
            {
                var thread = new Thread(delegate () {
                    int i;
                    // Because s_error is checked before each claim, no new file is started after a
                    // failure. An index past the end ends the worker.
                    while (s_error == null && (i = Interlocked.Increment(ref s_next) - 1) < list.Count)
                    {
                        string err = Download(list[i]);
                        if (err != null)
                        {
                            // The first failure is kept; workers cancelled by it fail afterwards.
                            Interlocked.CompareExchange(ref s_error, err, null);
                            return;
                        }
                        Interlocked.Increment(ref s_filesDone);
                    }
                });
                thread.IsBackground = true;
                threads.Add(thread);
                thread.Start();
            }
            foreach (Thread thread in threads)
            {
                // Blocks until every worker has ended. The progress timer keeps ticking on the UI
                // thread in the meantime.
                thread.Join();
            }
            DeveloperConsole.Write.Log("Downloads finished in " + sw.Elapsed +
                (s_error != null ? ", failed: " + s_error : ""));
            Application.Current.Dispatcher.Invoke(delegate {
                timer.Stop();
                DrawProgress();
                if (s_error != null)
                {
                    MainWindow.WPF.SetStartEnabled(true);
                    MainWindow.WPF.SetStatus(Texts.PressStartToRetry);
                    MessageBox.Show(MainWindow.WPF, s_error + "\n" + Texts.PressStartToRetry, Texts.Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            });
            return s_error == null;
        }

        private static string Download(PatchEntry e)
        {
            string err = null;
            // Up to four attempts with 11 s pauses between them. A failure in another worker sets
            // s_error, which ends the retries early, and the last error is returned.
            for (int attempt = 0; attempt < 4 && s_error == null; attempt++)
            {
                if (attempt > 0)
                {
                    DeveloperConsole.Write.Log("Retry " + attempt + ": " + e.Path);
                    Thread.Sleep(11000);
                }
                err = Download(e, Config.Files);
                if (err == null)
                {
                    return null;
                }
            }
            return err;
        }

        private static string Download(PatchEntry e, string root)
        {
            string path = Functions.LocalPath(e);
            string temp = path + ".part";
            long done = 0;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] hash;
                // The file is fetched by its hash under Files. ResponseHeadersRead lets the body
                // be read as a stream in chunks instead of being buffered whole in memory.
                using (HttpResponseMessage response = s_http.GetAsync(root + e.Hash, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream net = response.Content.ReadAsStreamAsync().Result)
                    using (FileStream file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
                    using (SHA256 sha = SHA256.Create())
                    {
                        byte[] buffer = new byte[BufferSize];
                        int read;
                        while ((read = net.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, read);
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            done += read;
                            Interlocked.Add(ref s_bytesDone, read);
                            // A failure in another worker cancels this stream by way of the catch
                            // below.
                            if (s_error != null)
                            {
                                throw new OperationCanceledException();
                            }
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        hash = sha.Hash;
                    }
                }
                // The byte count must equal Size and the lowercase hex SHA-256 must equal Hash.
                // For example, a truncated body gives done smaller than Size and is rejected
                // before the hashes are compared.
                if (done != e.Size || Functions.Hex(hash) != e.Hash)
                {
                    DeveloperConsole.Write.Log("Hash mismatch: " + e.Path);
                    return Texts.FileCorrupt + e.Path;
                }
                // The old file is replaced only after both checks pass, so a failed download
                // leaves the previous file as it was.
                File.Delete(path);
                File.Move(temp, path);
                FileCache.Set(e, path);
                DeveloperConsole.Write.Download("Downloaded: " + e.Path);
                return null;
            }
            catch (Exception ex)
            {
                Exception e2 = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
                DeveloperConsole.Write.Log("Download failed: " + e.Path + " " + e2.Message);
                return Texts.DownloadFailed + e.Path;
            }
            finally
            {
                // On success the .part file was moved, so this runs only after a mismatch or an
                // exception. It deletes the leftover and takes this file's bytes back out of
                // s_bytesDone, so progress counts only data that was kept.
                if (File.Exists(temp))
                {
                    try
                    {
                        File.Delete(temp);
                    }
                    catch (Exception)
                    {
                    }
                    Interlocked.Add(ref s_bytesDone, -done);
                }
            }
        }

        private static void DrawProgress()
        {
            long b = Interlocked.Read(ref s_bytesDone);
            long now = Stopwatch.GetTimestamp();
            double seconds = (double)(now - s_lastTicks) / Stopwatch.Frequency;
            if (seconds >= 0.5)
            {
                // Speed is in MB/s and smoothed: the first sample is used as is, and later samples
                // weigh 60% old and 40% new. For example, 10 MB/s followed by 5 MB/s gives 8 MB/s.
                double speed = (b - s_lastBytes) / seconds / 1000000.0;
                s_speed = s_speed == 0 ? speed : s_speed * 0.6 + speed * 0.4;
                s_lastBytes = b;
                s_lastTicks = now;
            }
            // The fraction is capped at 1 and counts as complete when there is nothing to
            // download. The remaining amount is shown in whole MB.
            double f = s_bytesTotal > 0 ? Math.Min(1.0, (double)b / s_bytesTotal) : 1.0;
            CultureInfo ci = CultureInfo.CurrentUICulture;
            MainWindow.WPF.SetProgress(f);
            MainWindow.WPF.SetStats(s_filesDone + "/" + s_filesTotal, Math.Max(0, s_speed).ToString("0.0", ci),
                Math.Round(Math.Max(0, s_bytesTotal - b) / 1000000.0).ToString("N0", ci));
        }
    }
}
