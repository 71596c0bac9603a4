/*
 * Keeps one hash per patch path in UserData\patcher.cache, stored as one "size ticks hash path"
 * line per file. Load replaces the in-memory map with the file's contents. Get returns the stored
 * hash only while the file's length and UTC write time still match. Set and Put record fresh
 * values, and Save writes the map back. Every access to the map takes s_lock, because the checking
 * and download threads use it in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Patcher_Gargoyle
{
    // A size + mtime match lets the stored hash stand in for reading the whole file again.
    internal static class FileCache
    {
        private static string CachePath => Functions.GetCurrentFolder() + "UserData\\patcher.cache";

        private static readonly object s_lock = new object();

        private static Dictionary<string, string[]> s_entries = new Dictionary<string, string[]>();

        public static void Load()
        {
            var entries = new Dictionary<string, string[]>();
            try
            {
                foreach (string line in File.ReadAllLines(CachePath))
                {
                    // Splitting into at most four parts keeps any spaces inside the path. For
                    // example, "10 637 ab Data/My File.pak" gives the path "Data/My File.pak".
                    // Lines with fewer than four fields are dropped.
                    string[] parts = line.Split(new[] { ' ' }, 4);
                    if (parts.Length == 4)
                    {
                        entries[parts[3]] = parts;
                    }
                }
            }
            catch (Exception)
            {
                // first run
            }
            lock (s_lock)
            {
                // The new map is built outside the lock and swapped in with a single assignment.
                s_entries = entries;
            }
        }

        public static void Save()
        {
            try
            {
                var lines = new List<string>();
                lock (s_lock)
                {
                    foreach (string[] parts in s_entries.Values)
                    {
                        lines.Add(string.Join(" ", parts));
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                // Writing to .tmp and then moving it into place means a failed write never
                // truncates the existing cache.
                File.WriteAllLines(CachePath + ".tmp", lines);
                File.Delete(CachePath);
                File.Move(CachePath + ".tmp", CachePath);
            }
            catch (Exception)
            {
                // not fatal: the cache is rebuilt on the next patch
            }
        }

        public static string Get(PatchEntry e, FileInfo fi)
        {
            string[] parts;
            lock (s_lock)
            {
                if (!s_entries.TryGetValue(e.Path, out parts))
                {
                    return null;
                }
            }
            // Length and ticks are compared as the same decimal strings that Set and Put write.
            if (parts[0] != fi.Length.ToString() || parts[1] != fi.LastWriteTimeUtc.Ticks.ToString())
            {
                return null;
            }
            return parts[2];
        }

        public static void Set(PatchEntry e, string path)
        {
            var fi = new FileInfo(path);
            lock (s_lock)
            {
                // Stores the list's hash without reading the file again, because the download has
                // just checked it. The length and write time come from the file as it is now.
                s_entries[e.Path] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), e.Hash, e.Path };
            }
        }

        public static void Remove(string path)
        {
            lock (s_lock)
            {
                s_entries.Remove(path);
            }
        }

        public static void Put(PatchEntry e, FileInfo fi, string hash)
        {
            lock (s_lock)
            {
                s_entries[e.Path] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), hash, e.Path };
            }
        }
    }
}
