/*
 * Holds every string the player sees as a static field. Each field is chosen once by T between a
 * Hungarian and an English text, according to Hu. The fields are plain strings afterwards, so
 * changing the culture while running doesn't switch the language.
 */
using System.Globalization;

namespace Patcher_Gargoyle
{
    /// <summary>
    /// Every string the patcher shows, in both languages.
    /// </summary>
    ///
    /// <remarks>
    /// Hungarian when the Windows display language is Hungarian, English everywhere else.
    /// </remarks>
    internal static class Texts
    {
        /// <summary>
        /// Returns the first argument when Hu is set, otherwise the second.
        /// </summary>
        private static string T(string hu, string en) { return Hu ? hu : en; }

        // Decided once, at startup, from the operating system's display language.
        private static readonly bool Hu = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "hu";

        /// <summary>
        /// Starts with a space so it can follow a name directly.
        /// </summary>
        public static readonly string NotFound = T(" nem található", " not found");
        public static readonly string Error = T("Hiba", "Error");
        public static readonly string CheckingLocal = T("Fájlok ellenőrzése", "Checking the files");
        public static readonly string Connecting = T("Kapcsolódás a frissítő szerverhez", "Connecting to the patch server");
        public static readonly string Downloading = T("Letöltés folyamatban", "Downloading");
        public static readonly string Finished = T("Minden fájl naprakész", "Everything is up to date");
        // The motto shown above the status panel.
        public static readonly string CoverLine = T("A világ, amit ismersz. Gányolás nélkül.", "The world you know. Without the jank.");
        public static readonly string Play = T("Játék indítása", "Play");
        public static readonly string Settings = T("Beállítások", "Settings");
        public static readonly string FilesLabel = T("fájl", "files");
        /// <summary>
        /// The MB unit is part of the label, so the value shown beside it is a bare number.
        /// </summary>
        public static readonly string LeftLabel = T("MB van hátra", "MB left");
        public static readonly string ClientWillUpdated = T("Frissítés alatt, próbáld újra később...", "Update in progress, try again later...");
        // Shown when the patcher runs under Mono.
        public static readonly string MonoHint = T("Gyorsabban: winetricks dotnet48", "Faster: winetricks dotnet48");
        public static readonly string ServerUnreachable = T("A frissítő szerver nem érhető el. Próbáld újra később.", "The patch server can't be reached. Try again later.");
        /// <summary>
        /// This and FileCorrupt end in a colon and a space, ready for a detail to follow.
        /// </summary>
        public static readonly string DownloadFailed = T("Letöltés sikertelen: ", "Download failed: ");
        public static readonly string FileCorrupt = T("Hibás fájl érkezett: ", "Downloaded file is damaged: ");
        public static readonly string ListInvalid = T("A frissítő szerver hibás listát küldött. Próbáld újra később.", "The patch server sent a damaged list. Try again later.");
        /// <summary>
        /// Unlike InstallNotWritable, this one tells the player to move the game, not just to pick
        /// another folder.
        /// </summary>
        public static readonly string FolderNotWritable = T(
            "A frissítő nem tud írni ebbe a mappába. Tedd a játékot egy saját mappába (pl. C:\\Games\\Gargoyle), ne a Program Files-ba.",
            "The patcher can't write to this folder. Put the game in a folder of your own (e.g. C:\\Games\\Gargoyle), not in Program Files.");
        public static readonly string UpdatingPatcher = T("A frissítő frissül...", "Updating the patcher...");

        // First start, with nothing installed yet: ask where the game should live.
        public static readonly string InstallTitle = T("Hova kerüljön a játék?", "Where should the game go?");
        public static readonly string Browse = T("Tallózás", "Browse");
        public static readonly string Shortcut = T("Parancsikon az asztalra", "Shortcut on the desktop");
        /// <summary>
        /// The Hungarian and English texts carry the same figures; keep them in step when either
        /// changes.
        /// </summary>
        public static readonly string InstallHint = T(
            "Kb. 3 GB szabad hely kell. Saját mappát válassz, ne a Program Files-t.",
            "Needs about 3 GB of free space. Pick a folder of your own, not Program Files.");
        public static readonly string Install = T("Telepítés", "Install");
        public static readonly string InstallHere = T("Telepítés ide", "Install here");
        public static readonly string InstallNotWritable = T(
            "Ebbe a mappába nem lehet írni. Válassz másikat (pl. C:\\Games\\Gargoyle).",
            "Can't write to that folder. Pick another one (e.g. C:\\Games\\Gargoyle).");
        public static readonly string InstallBadFolder = T(
            "Adj meg egy teljes mappát, pl. C:\\Games\\Gargoyle.",
            "Enter a full folder path, e.g. C:\\Games\\Gargoyle.");
        /// <summary>
        /// Matches StartClick, which runs the file check again whenever Patched is false.
        /// </summary>
        public static readonly string PressStartToRetry = T(
            "Nyomd meg a Start gombot az újrapróbáláshoz.",
            "Press Start to try again.");
    }
}
