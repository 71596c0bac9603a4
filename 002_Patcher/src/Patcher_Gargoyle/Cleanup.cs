/*
 * Removes local files the server no longer ships and keeps a record of the files the patcher owns.
 * Candidates are the list's explicit deletes plus every path the previous run wrote to
 * UserData\patcher.installed, and anything still on the server list is kept. Afterwards the record
 * is rewritten with the current non-KeepLocal entries plus any files that could not be removed, so
 * those are tried again on the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Patcher_Gargoyle
{
    internal static class Cleanup
    {
        private static string InstalledPath => Functions.GetCurrentFolder() + "UserData\\patcher.installed";

        public static void Run(List<PatchEntry> list, List<string> deletes)
        {
            var serverPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchEntry e in list)
            {
                serverPaths.Add(e.Path);
            }
            var delTodo = new List<string>(deletes);
            try
            {
                delTodo.AddRange(File.ReadAllLines(InstalledPath));
            }
            catch (Exception)
            {
                // first run: nothing tracked yet
            }
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stuck = new List<string>();
            foreach (string p in delTodo)
            {
                // Skips paths the server still ships and duplicates, since one path can appear
                // both in deletes and in the record. It also skips any path that Allowed rejects.
                if (serverPaths.Contains(p) || !tried.Add(p) || !Allowed(p))
                {
                    continue;
                }
                string path = Functions.GetCurrentFolder() + p.Replace('/', '\\');
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    // A delete that returns but leaves the file behind counts as a failure, so the
                    // path lands in stuck and stays tracked.
                    if (File.Exists(path))
                    {
                        throw new IOException("still there");
                    }
                    FileCache.Remove(p);
                    DeveloperConsole.Write.Log("Deleted: " + p);
                }
                catch (Exception ex)
                {
                    stuck.Add(p);
                    DeveloperConsole.Write.Log("Can't delete yet: " + p + " " + ex.Message);
                }
            }
            var tracked = new List<string>();
            foreach (PatchEntry e in list)
            {
                if (!e.KeepLocal)
                {
                    tracked.Add(e.Path);
                }
            }
            tracked.AddRange(stuck);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InstalledPath));
                // Writing to .tmp and then moving it into place means a write that fails partway
                // leaves the old record untouched.
                File.WriteAllLines(InstalledPath + ".tmp", tracked);
                File.Delete(InstalledPath);
                File.Move(InstalledPath + ".tmp", InstalledPath);
            }
            catch (Exception ex)
            {
                DeveloperConsole.Write.Log("Can't save patcher.installed: " + ex.Message);
            }
        }

        private static bool Allowed(string p)
        {
            // Rejects paths under UserData and anything starting with Patcher.exe. It then
            // resolves the full path and requires it to stay inside the install folder; for
            // example, "../x" resolves above the root and returns false.
            if (!PatchList.SafePath(p) ||
                p.StartsWith("UserData/", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith("Patcher.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string root = Path.GetFullPath(Functions.GetCurrentFolder());
            return Path.GetFullPath(root + p.Replace('/', '\\')).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
