/*
 * Picks, prepares and switches to the install folder. Needed treats a folder as not installed when
 * it has neither the game executable nor a UserData folder, and Normalize turns user input into a
 * full rooted path. To creates UserData, proves the folder is writable, copies the running
 * executable in as Patcher.exe and optionally adds a desktop shortcut. It then restarts from the
 * copy and ends this process. When the chosen folder is the one the patcher already runs from,
 * there is no copy and no restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Patcher_Gargoyle
{
    // First start: copy the patcher into the chosen folder, optionally drop a desktop shortcut
    // and restart from there.
    internal static partial class Install
    {
        public const string PatcherName = "Patcher.exe";

        public const string ShortcutName = "Gargoyle.lnk";

        private static string Own => Assembly.GetEntryAssembly().Location;

        public static bool Needed(string folder)
        {
            return !File.Exists(Path.Combine(folder, "Gargoyle.exe")) && !Directory.Exists(Path.Combine(folder, "UserData"));
        }

        public static string DefaultFolder()
        {
            // Built on the root of the drive that holds the system directory, so a system
            // directory on D: gives a Games folder under D:\.
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Games", "Gargoyle");
        }

        // null for an empty or relative path; an existing, non-empty folder without an install
        // gets a Gargoyle subfolder
        public static string Normalize(string folder)
        {
            // Trailing separators are removed so that "D:\Games\" and "D:\Games" combine and
            // compare the same way.
            folder = folder.Trim().TrimEnd('\\', '/');
            if (folder.Length == 0 || !Path.IsPathRooted(folder))
            {
                return null;
            }
            // A bare "D:" means the current directory on that drive to GetFullPath, so the
            // separator is added to point at the drive's root.
            if (folder.EndsWith(":"))
            {
                folder += "\\";
            }
            try
            {
                folder = Path.GetFullPath(folder);
                // For example, an existing D:\Data that holds other files gets a subfolder added.
                // An empty D:\Data, or one that is already installed, is used as it is.
                if (Directory.Exists(folder) && Needed(folder) && Directory.GetFileSystemEntries(folder).Length > 0)
                {
                    return Path.Combine(folder, "Gargoyle");
                }
                return folder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Returns an error message, or null when installed
        public static string To(string folder, bool shortcut)
        {
            string here = Path.GetFullPath(Own);
            string current = Path.GetFullPath(Functions.GetCurrentFolder());
            // Each side gets exactly one trailing backslash before a case-insensitive compare, so
            // "D:\G" and "d:\g\" count as the same folder.
            bool samePlace = string.Equals(Path.GetFullPath(folder).TrimEnd('\\') + "\\", current.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            string patcher = samePlace ? here : Path.Combine(folder, PatcherName);
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "UserData"));
                File.WriteAllText(Path.Combine(folder, ".gargoyle_write_test"), "");
                File.Delete(Path.Combine(folder, ".gargoyle_write_test"));
                // A Patcher.exe that already exists in the target is kept and not overwritten.
                if (!samePlace && !File.Exists(patcher))
                {
                    File.Copy(here, patcher);
                }
            }
            catch (Exception Ex)
            {
                DeveloperConsole.Write.Log("Install to " + folder + " failed: " + Ex.Message);
                return Texts.InstallNotWritable;
            }
            if (shortcut)
            {
                DesktopShortcut(patcher);
            }
            DeveloperConsole.Write.Log("Installing to " + folder);
            if (samePlace)
            {
                return null;
            }
            // The copy starts in the target folder with the saved arguments plus --installed. That
            // marker makes its startup wait until this process has exited, and Exit then ends this
            // process.
            Process.Start(new ProcessStartInfo(patcher, (SelfUpdate.Args + " --installed").Trim())
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            });
            Environment.Exit(0);
            return null;
        }

        private static void DesktopShortcut(string exe)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);
                // A ShellLink instance is filled in through IShellLinkW, and the .lnk is written
                // to the desktop through IPersistFile. Any failure is only logged, so a missing
                // shortcut never stops the install.
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(exe);
                link.SetWorkingDirectory(Path.GetDirectoryName(exe));
                link.SetIconLocation(exe, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
            }
            catch (Exception Ex)
            {
                DeveloperConsole.Write.Log("Desktop shortcut failed: " + Ex.Message);
            }
        }

        /// <summary>
        /// The method order must match the interface's vtable exactly, because COM calls methods by
        /// slot. Unused methods still have to keep their places.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath(IntPtr pszFile, int cch, IntPtr pfd, uint fFlags);

            void GetIDList(out IntPtr ppidl);

            void SetIDList(IntPtr pidl);

            void GetDescription(IntPtr pszName, int cch);

            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

            void GetWorkingDirectory(IntPtr pszDir, int cch);

            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

            void GetArguments(IntPtr pszArgs, int cch);

            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

            void GetHotkey(out short pwHotkey);

            void SetHotkey(short wHotkey);

            void GetShowCmd(out int piShowCmd);

            void SetShowCmd(int iShowCmd);

            void GetIconLocation(IntPtr pszIconPath, int cch, out int piIcon);

            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);

            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);

            void Resolve(IntPtr hwnd, uint fFlags);

            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
