/*
 * Drives the patcher window from the outside, calling its private members by name through the
 * Private helper, against a local PatchServer that serves a release folder built in a temporary
 * directory. Window prepares a form the way the program does: game folder, loaded config, controls
 * filled from it. The patch tests then compare the game folder byte for byte with the release. The
 * remaining tests cover status texts, the server badge, settings, starting the client and
 * self-update. The rule tests feed malformed manifest, cache and config input straight to the
 * parsing methods. Each test body runs through Programs.OnOwnThread because the window is a
 * WinForms control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CaltaZa;
using Xunit;

namespace Security.Tests
{
    public class CaltaZaTests
    {
        // A release of three files, one in a subfolder and one with a space in its name.
        private static TempDir Release()
        {
            // The caller owns the returned folder and disposes it through using, which ends each
            // test with a clean slate.
            var release = new TempDir();
            Directory.CreateDirectory(release["pack"]);
            File.WriteAllText(release["metin2.dat"], "client data");
            File.WriteAllText(release["pack/root index.eix"], "root index");
            // A 100000-byte file makes the release hold a large binary file next to the two small
            // text ones.
            File.WriteAllBytes(release["pack/root.epk"], new byte[100000]);
            return release;
        }

        // The window as Program opens it, working on a game folder.
        private static PatcherForm Window(string game)
        {
            var form = new PatcherForm(new[] { "--server", "127.0.0.1" });
            // baseDir is set before the config is loaded and the controls are filled, so every
            // later path the form builds lands in the temporary game folder.
            Private.Set(form, "baseDir", game);
            Private.Get<GameConfig>(form, "gameCfg").Load(Path.Combine(game, "metin2.cfg"));
            // Without this step the combo boxes and check boxes keep their defaults instead of the
            // values from metin2.cfg, and the settings test would read the wrong selections.
            Private.Call(form, "PopulateControlsFromConfig");
            // No game is started on its own once the update ends.
            Private.Get<CheckBox>(form, "chkAutoStart").Checked = false;
            return form;
        }

        private static string Status(PatcherForm form)
        {
            return Private.Get<Label>(form, "lblStatus").Text;
        }

        /// <summary>
        /// Walks every release file, subfolders included, and needs each to exist in the game
        /// folder with identical bytes; extra files in the game folder, such as the cache, do not
        /// matter.
        /// </summary>
        private static bool SameFiles(string release, string game)
        {
            foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
            {
                // Cutting release.Length + 1 characters drops the release root and its separator,
                // so "<release>/pack/root.epk" maps to "<game>/pack/root.epk".
                string local = Path.Combine(game, file.Substring(release.Length + 1));
                if (!File.Exists(local) || !System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(local), File.ReadAllBytes(file)))
                    return false;
            }
            return true;
        }

        [Fact]
        public void UpdatesThenFindsEverythingCurrentThenFetchesAChangedFile()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = new TempDir())
                using (new PatchServer(release.Path))
                using (var form = Window(game.Path))
                {
                    // PatchWorker is called on the test thread, so it has finished by the time the
                    // assertions run.
                    Private.Call(form, "PatchWorker");
                    // StartsWith is used because the completion text can go on after the fixed
                    // prefix.
                    Assert.StartsWith("✔ Güncelleme tamamlandı!", Status(form));
                    Assert.True(Private.Get<Button>(form, "btnStart").Enabled);
                    Assert.True(SameFiles(release.Path, game.Path));
                    // The cache gets one line per release file, three here, and nothing for the
                    // cache file itself.
                    Assert.Equal(3, File.ReadAllLines(game["patcher_cache.txt"]).Length);

                    // A second run with nothing changed should take the already-current branch
                    // instead of downloading again.
                    Private.Call(form, "PatchWorker");
                    Assert.Equal("✔ Tüm oyun dosyaları güncel!", Status(form));

                    // Changing the local copy of the file whose name has a space makes the third
                    // run fetch exactly that one file again.
                    File.WriteAllText(game["pack/root index.eix"], "changed");
                    Private.Call(form, "PatchWorker");
                    // The reported size is the release copy's size: "root index" is 10 bytes,
                    // hence "1 dosya güncellendi (10 B)."
                    Assert.Equal("1 dosya güncellendi (10 B).", Private.Get<Label>(form, "lblCurrentFile").Text);
                    Assert.True(SameFiles(release.Path, game.Path));
                }
            });
        }

        [Fact]
        public void VerifyDropsTheCacheAndRehashesEveryFile()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = new TempDir())
                using (new PatchServer(release.Path))
                using (var form = Window(game.Path))
                {
                    string data = game["metin2.dat"];
                    // A fixed UTC time lets the test give a changed file the same timestamp the
                    // cache already holds.
                    var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    Private.Call(form, "PatchWorker");
                    // Moving the timestamp and running again makes the cache record this fixed
                    // time for the data file.
                    File.SetLastWriteTimeUtc(data, time);
                    // This run is expected to rehash the file because its time no longer matches,
                    // find the content unchanged and store the new time in the cache.
                    Private.Call(form, "PatchWorker");
                    // Same size and time: only a rehash finds the change.
                    File.WriteAllText(data, "client DATA");
                    File.SetLastWriteTimeUtc(data, time);
                    // "client DATA" has the same 11 bytes as "client data" and the same time, so
                    // this ordinary run is expected to trust the cache and leave the local change
                    // in place.
                    Private.Call(form, "PatchWorker");
                    Assert.Equal("client DATA", File.ReadAllText(data));

                    // Passing true asks for a full verify, which runs in the background, so the
                    // test polls isPatching until the run ends.
                    Private.Call(form, "StartPatchAsync", true);
                    Assert.True(Private.WaitFor(() => !Private.Get<bool>(form, "isPatching")));
                    // Only a rehash could tell the files apart, so the restored text shows that
                    // the verify ignored the cache.
                    Assert.Equal("client data", File.ReadAllText(data));
                }
            });
        }

        [Fact]
        public void ServerBadgeShowsTheOpenChannel()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (new PatchServer(release.Path))
                using (var form = new PatcherForm(new[] { "--server", "127.0.0.1" }))
                {
                    Label badge = Private.Get<Label>(form, "lblServerBadge");
                    // No update run happens here: only the status check is started, and its result
                    // arrives later on the badge.
                    Private.Call(form, "CheckServerStatusAsync");
                    Assert.True(Private.WaitFor(() => badge.Text.Contains("CH1 AÇIK")), badge.Text);
                    // The badge must carry a whole number of milliseconds in parentheses after the
                    // channel text.
                    Assert.Matches(@"CH1 AÇIK \(\d+ ms\)", badge.Text);
                }
            });
        }

        [Fact]
        public void SettingsReadSaveApplyPresetsAndCleanLogs()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                {
                    // WINDOWED 0 and SHADOW_LEVEL 4 are read into combo box indexes; GPU_VENDOR_ID
                    // is a line the form has no control for and must keep on save.
                    File.WriteAllText(game["metin2.cfg"], "WIDTH 1280\r\nHEIGHT 720\r\nWINDOWED 0\r\nSHADOW_LEVEL 4\r\nDOG_MODE_ON 1\r\nSHOW_DAMAGE 0\r\nGPU_VENDOR_ID 4318\r\n");
                    foreach (string log in new[] { "syserr.txt", "syslog.txt", "packet_info.txt" })
                        File.WriteAllText(game[log], "old log");
                    using (var form = Window(game.Path))
                    {
                        Assert.Equal("1280x720", Private.Get<ComboBox>(form, "cmbResolution").SelectedItem);
                        // WINDOWED 0 maps to index 1 of the window mode list, not index 0.
                        Assert.Equal(1, Private.Get<ComboBox>(form, "cmbWindowMode").SelectedIndex);
                        Assert.Equal(4, Private.Get<ComboBox>(form, "cmbShadow").SelectedIndex);
                        Assert.True(Private.Get<CheckBox>(form, "chkDogMode").Checked);
                        Assert.False(Private.Get<CheckBox>(form, "chkShowDamage").Checked);

                        // The form is shown before the clicks so that PerformClick, which acts
                        // only on a visible and enabled button, reaches the save handler.
                        form.Show();
                        Private.Get<ComboBox>(form, "cmbShadow").SelectedIndex = 1;
                        Private.Get<CheckBox>(form, "chkShowDamage").Checked = true;
                        // The save writes the file straight away, so it can be read back on the
                        // next line.
                        Private.Get<Button>(form, "btnSaveSettings").PerformClick();
                        string saved = File.ReadAllText(game["metin2.cfg"]);
                        Assert.Matches(@"WIDTH\s+1280\r\nHEIGHT\s+720\r\n", saved);
                        Assert.Matches(@"SHADOW_LEVEL\s+1\r\n", saved);
                        Assert.Matches(@"SHOW_DAMAGE\s+1\r\n", saved);
                        Assert.Matches(@"WINDOWED\s+0\r\n", saved);
                        // The trailing $ checks that the kept GPU_VENDOR_ID line is followed by
                        // USE_DEFAULT_IME 1 as the file's last line.
                        Assert.Matches(@"GPU_VENDOR_ID\s+4318\r\nUSE_DEFAULT_IME\s+1\r\n$", saved);

                        // Preset 2 is expected to write the file by itself, without another save
                        // click, setting shadows to 5 and turning DOG_MODE_ON off.
                        Private.Call(form, "ApplyPreset", 2);
                        Assert.Matches(@"SHADOW_LEVEL\s+5\r\n", File.ReadAllText(game["metin2.cfg"]));
                        Assert.Matches(@"DOG_MODE_ON\s+0\r\n", File.ReadAllText(game["metin2.cfg"]));

                        Private.Call(form, "CleanTempAndLogs");
                        // The three logs are expected to stay in place but be emptied, so reading
                        // them throws nothing and their joined text is empty.
                        Assert.Equal("", File.ReadAllText(game["syslog.txt"]) + File.ReadAllText(game["syserr.txt"]) + File.ReadAllText(game["packet_info.txt"]));
                    }
                }
            });
        }

        [Fact]
        public void StartSavesTheSettingsRunsTheGameAndCloses()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var form = Window(game.Path))
                {
                    // The copied program is renamed to the client name the window looks for in the
                    // game folder.
                    Private.CopyBeside(game.Path, "GameClient.exe");
                    File.Move(game["GameClient.exe"], game["Metin2Client.exe"]);
                    form.Show();
                    // The click handler is called directly with the form as sender and empty event
                    // arguments.
                    Private.Call(form, "OnStartClicked", form, EventArgs.Empty);
                    Assert.True(Private.WaitFor(() => Programs.HasLines(game["game-client.log"], 1)));
                    // The log line holds the program name, an empty argument field and the game
                    // folder, so the client ran from that folder with no arguments.
                    Assert.Equal("Metin2Client.exe||" + game.Path, File.ReadAllText(game["game-client.log"]).Trim());
                    Assert.True(File.Exists(game["metin2.cfg"]));
                    // Either outcome of closing passes: the form may be disposed or only hidden
                    // once the client has started.
                    Assert.True(form.IsDisposed || !form.Visible);
                }
            });
        }

        [Fact]
        public void ServerDownLeavesStartUsable()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var form = Window(game.Path))
                {
                    Private.Call(form, "PatchWorker");
                    Assert.Equal("✕ Güncelleme sunucusuna ulaşılamadı.", Status(form));
                    // A failed update still enables the start button, so the game can be played on
                    // the current files.
                    Assert.True(Private.Get<Button>(form, "btnStart").Enabled);
                }
            });
        }

        [Fact]
        public void DraggingTheBodyMovesTheWindow()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = new TempDir())
                using (new PatchServer(release.Path))
                using (var form = Window(game.Path))
                {
                    form.Show();
                    // Showing the form starts an update on its own; the drag is tried only once
                    // the status reports success, so no run is still going on.
                    Assert.True(Private.WaitFor(() => Status(form).StartsWith("✔")), Status(form));
                    // Programs.Drag returns how far the window moved; the test expects a move of
                    // 50 by 30 for the last argument 1 and no move for 3.
                    Assert.Equal(new Size(50, 30), Programs.Drag(form, new Point(5, 5), 1));
                    Assert.Equal(Size.Empty, Programs.Drag(form, new Point(5, 5), 3));
                }
            });
        }

        [Fact]
        public void SelfUpdateSwapsInTheNewPatcherWhichRunsTheGame()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = new TempDir())
                {
                    // The real patcher build and its runtime files are copied in and renamed so
                    // that the running program is called Patcher.exe, the name the release ships
                    // an update for.
                    Private.CopyBeside(game.Path, "CaltaZa.exe", "CaltaZa.exe.config", "libwinapi.so", "GameClient.exe");
                    File.Move(game["GameClient.exe"], game["Metin2Client.exe"]);
                    File.Move(game["CaltaZa.exe"], game["Patcher.exe"]);
                    File.Move(game["CaltaZa.exe.config"], game["Patcher.exe.config"]);
                    // The new patcher: the same program with one more byte.
                    byte[] newer = File.ReadAllBytes(game["Patcher.exe"]);
                    Array.Resize(ref newer, newer.Length + 1);
                    // The release copy differs from the running one only in length, so the patcher
                    // must treat its own file as outdated and replace it.
                    File.WriteAllBytes(release["Patcher.exe"], newer);

                    // Another program whose name holds the word is left running.
                    File.Copy("/bin/sleep", game["OtherPatcher"]);
                    // Started before the patcher, this process has "Patcher" in its name; it must
                    // still be running after the update, so the old patcher may not end other
                    // processes by name alone.
                    using (var other = Process.Start(new ProcessStartInfo(game["OtherPatcher"], "120") { UseShellExecute = false }))
                    using (new PatchServer(release.Path))
                    using (var old = Process.Start(new ProcessStartInfo("mono", "Patcher.exe --server 127.0.0.1") { WorkingDirectory = game.Path, UseShellExecute = false }))
                    {
                        // The client log appears only after the swap, the new patcher's update and
                        // the client start, which can take up to a minute under mono.
                        Assert.True(Private.WaitFor(() => Programs.HasLines(game["game-client.log"], 1), 60000));
                        // The old patcher process must exit on its own once it has handed over.
                        Assert.True(old.WaitForExit(10000));
                        Assert.False(other.HasExited);
                        other.Kill();
                    }
                    // The game folder ends up with the longer release copy, and with every other
                    // release file as well.
                    Assert.Equal(newer, File.ReadAllBytes(game["Patcher.exe"]));
                    Assert.True(SameFiles(release.Path, game.Path));
                }
            });
        }
    }

    /// <summary>
    /// Calls the manifest, cache and config parsers with hand-made input, each case chosen to hit
    /// one rule for bad data.
    /// </summary>
    public class CaltaZaRuleTests
    {
        [Fact]
        public void PatchListSkipsBadLinesAndRefusesABadHeader()
        {
            Programs.OnOwnThread(() =>
            {
                using (var form = new PatcherForm(new[] { "--server", "127.0.0.1" }))
                using (var web = new TestWeb(8085))
                {
                    // Kept: "ok.txt" and the last line. Skipped: a size of "x", a line with two
                    // fields, a path climbing out with "..", an absolute path and the empty line.
                    web.Routes["/manifest"] = Encoding.UTF8.GetBytes("AVES2PATCH 1\r\nabc|1|ok.txt\r\nabc|x|size.txt\r\nabc|1\r\nabc|1|../up.txt\r\nabc|1|/etc/rooted\r\nABC|2|pack\\sub.txt\r\n\r\n");
                    var list = (List<ManifestEntry>)Private.Call(form, "DownloadManifest");
                    // The backslash in "pack\sub.txt" comes back as a forward slash.
                    Assert.Equal(new[] { "ok.txt", "pack/sub.txt" }, list.ConvertAll(e => e.RelativePath));
                    // The hash "ABC" comes back as "abc", so hashes are lowercased on read.
                    Assert.Equal("abc", list[1].Md5);

                    web.Routes["/manifest"] = Encoding.UTF8.GetBytes("OTHER 1\nabc|1|ok.txt\n");
                    // A wrong first line rejects the whole list with InvalidDataException instead
                    // of skipping it like a bad entry line.
                    Assert.Throws<InvalidDataException>(() => Private.Call(form, "DownloadManifest"));
                }
            });
        }

        [Fact]
        public void CacheSkipsShortLinesAndDropsAllOnABadNumber()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var form = new PatcherForm())
                {
                    Private.Set(form, "baseDir", game.Path);
                    // Cache lines are path|size|time|hash; "short|1" has too few fields and is
                    // skipped without affecting the rest.
                    File.WriteAllText(game["patcher_cache.txt"], "a.txt|6|100|md5a\nshort|1\n");
                    var cache = (Dictionary<string, CacheEntry>)Private.Call(form, "LoadCache");
                    Assert.Equal(new[] { "a.txt" }, cache.Keys);
                    // Looking up "A.TXT" finds "a.txt", so the cache dictionary ignores case;
                    // MTime is the third field, 100.
                    Assert.Equal(100, cache["A.TXT"].MTime);

                    File.WriteAllText(game["patcher_cache.txt"], "a.txt|6|100|md5a\nb.txt|x|1|md5b\n");
                    // One bad size anywhere drops the whole cache, even the good line before it.
                    Assert.Empty((Dictionary<string, CacheEntry>)Private.Call(form, "LoadCache"));
                }
            });
        }

        [Fact]
        public void GameConfigKeepsUnknownTagsAndReadsBothDecimalMarks()
        {
            Programs.OnOwnThread(() =>
            {
                using (var dir = new TempDir())
                {
                    // Mixed input: a comma decimal, a dot decimal, a zero width, a tag with no
                    // value and a tag with two values.
                    File.WriteAllText(dir["metin2.cfg"], "music_volume 0,500\nFIELD_OF_VIEW 45.5\nWIDTH 0\nSAVE_ID\nSERVICE_INFO a b\nUSE_DEFAULT_IME 1\n");
                    var config = new GameConfig();
                    config.Load(dir["metin2.cfg"]);
                    // "0,500" is read as 0.5, so a comma counts as a decimal mark.
                    Assert.Equal(0.5f, config.MusicVolume);
                    Assert.Equal(45.5f, config.FieldOfView);
                    // A width of 0 is replaced, and the test only needs the result to be at least
                    // 1024.
                    Assert.True(config.Width >= 1024);
                    // SAVE_ID with nothing after it is read as "0".
                    Assert.Equal("0", config.SaveID);

                    config.Save(dir["metin2.cfg"]);
                    string saved = File.ReadAllText(dir["metin2.cfg"]);
                    Assert.Matches(@"^WIDTH\s+\d+\r\n", saved);
                    // The lowercase tag is written in uppercase, with a dot and three decimals:
                    // 0.5 becomes "0.500".
                    Assert.Matches(@"MUSIC_VOLUME\s+0\.500\r\n", saved);
                    // Only the first value of SERVICE_INFO, "a", survives, and USE_DEFAULT_IME
                    // ends the file.
                    Assert.Matches(@"SERVICE_INFO\s+a\r\nUSE_DEFAULT_IME\s+1\r\n$", saved);
                    // USE_DEFAULT_IME was already in the input, yet appears only once after the
                    // save.
                    Assert.Single(System.Text.RegularExpressions.Regex.Matches(saved, "USE_DEFAULT_IME"));
                }
            });
        }

        [Fact]
        public void StartWithoutAGameSaysSo()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var form = new PatcherForm())
                {
                    Private.Set(form, "baseDir", game.Path);
                    string box = null;
                    // CloseBox runs on its own thread, waits for a message box with this title,
                    // records its text and closes it; Join waits until that has happened.
                    Thread closer = Programs.CloseBox("Evnonix Patcher", text => box = text);
                    Private.Call(form, "OnStartClicked", form, EventArgs.Empty);
                    closer.Join();
                    Assert.NotNull(box);
                    // With no client to start, the window stays open instead of closing.
                    Assert.False(form.IsDisposed);
                }
            });
        }
    }
}
