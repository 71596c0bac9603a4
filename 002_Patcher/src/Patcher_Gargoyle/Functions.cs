/*
 * Shared helpers for local paths, hashing, and deciding which list entries need to be downloaded.
 * GetNeeded loads the cache and runs NeedsDownload on up to four threads. The threads claim
 * indexes through one counter and each writes only its own slot of the need array. The calling
 * thread reports their progress every 100 ms, then saves the cache and returns the needed entries
 * in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;

namespace Patcher_Gargoyle
{
    internal class Functions
    {
        public static string GetCurrentFolder()
        {
            // Callers append relative paths directly, relying on this folder path ending with a
            // separator.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string LocalPath(PatchEntry e)
        {
            return GetCurrentFolder() + e.Path.Replace('/', '\\');
        }

        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                return Hex(sha.ComputeHash(fs));
            }
        }

        public static bool CanWriteFolder()
        {
            string test = GetCurrentFolder() + ".gargoyle_write_test";
            try
            {
                File.WriteAllText(test, "");
                File.Delete(test);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string Hex(byte[] b)
        {
            // For example, the bytes 0xAB 0x01 give "ab01", the lowercase form that list hashes
            // are compared against.
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A missing file is always fetched, and a KeepLocal file that is present is never
        /// replaced. Otherwise a size mismatch decides without hashing. Only files of the right
        /// size are hashed, and the cached hash is used while size and write time still match.
        /// </summary>
        private static bool NeedsDownload(PatchEntry e)
        {
            string path = LocalPath(e);
            if (!File.Exists(path))
            {
                return true;
            }
            if (e.KeepLocal)
            {
                return false;
            }
            var fi = new FileInfo(path);
            if (fi.Length != e.Size)
            {
                return true;
            }
            string hash = FileCache.Get(e, fi);
            if (hash == null)
            {
                try
                {
                    hash = Sha256File(path);
                }
                catch (IOException)
                {
                    return true;
                }
                FileCache.Put(e, fi, hash);
            }
            return hash != e.Hash;
        }

        public static List<PatchEntry> GetNeeded(List<PatchEntry> list)
        {
            Application.Current.Dispatcher.Invoke(delegate {
                MainWindow.WPF.SetProgress(0.0);
                MainWindow.WPF.SetStatus(Texts.CheckingLocal);
            });
            FileCache.Load();
            var need = new bool[list.Count];
            int next = 0, done = 0;
            var threads = new List<Thread>();
            for (int t = 0; t < Math.Min(4, list.Count); t++)
            {
                var thread = new Thread(delegate () {
                    int i;
                    while ((i = Interlocked.Increment(ref next) - 1) < list.Count)
                    {
                        need[i] = NeedsDownload(list[i]);
                        Interlocked.Increment(ref done);
                    }
                });
                thread.IsBackground = true;
                threads.Add(thread);
                thread.Start();
            }
            // Polling instead of joining lets this thread push progress every 100 ms. d is copied
            // first so that each update shows a single count.
            while (threads.Exists(delegate (Thread th) { return th.IsAlive; }))
            {
                int d = Volatile.Read(ref done);
                double frac = list.Count > 0 ? (double)d / list.Count : 1;
                Application.Current.Dispatcher.Invoke(delegate {
                    MainWindow.WPF.SetProgress(frac);
                    MainWindow.WPF.SetStats(d + "/" + list.Count, "", "");
                });
                Thread.Sleep(100);
            }
            FileCache.Save();
            Application.Current.Dispatcher.Invoke(delegate {
                MainWindow.WPF.SetProgress(1.0);
                MainWindow.WPF.SetStats(list.Count + "/" + list.Count, "", "");
            });
            // Filtering by index keeps the result in list order, whichever thread checked each
            // entry.
            var result = new List<PatchEntry>();
            for (int i = 0; i < list.Count; i++)
            {
                if (need[i])
                {
                    result.Add(list[i]);
                }
            }
            return result;
        }
    }
}
