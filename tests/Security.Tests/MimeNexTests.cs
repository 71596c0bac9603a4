/*
 * Tests the MimeNex patcher through its built MimeNex.exe under mono, through a PatcherWindow
 * shown in the test process, and through UpdateCore's static checks directly. The manifest address
 * comes from MIMENEX_MANIFEST_URL: Run sets it for the child process only, while Open and the
 * download test set it for the whole test process, where it stays for later tests. Release builds
 * a folder for PatchServer to serve, Game builds an outdated game folder, and the window tests
 * compare the two after a run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    public class MimeNexTests
    {
        private const string Url = "http://127.0.0.1:8085/manifest.json";

        // A release of every client file, config.exe among them, and a game folder with old copies.
        internal static TempDir Release()
        {
            var release = new TempDir();
            Directory.CreateDirectory(release["pack"]);
            // Every allowed path but the first gets text naming it; the two executables below are
            // copies of the GameClient.exe binary, which writes to game-client.log when started.
            foreach (string path in UpdateCore.Allowed.Skip(1))
                File.WriteAllText(release[path], "new " + path);
            string client = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe");
            File.Copy(client, release["metin2client.exe"]);
            File.Copy(client, release["config.exe"]);
            // Appending makes config.exe differ byte for byte from metin2client.exe.
            File.AppendAllText(release["config.exe"], "settings");
            return release;
        }

        // A manifest of one file whose download fails its hash; gives the file's route.
        internal static string ServeBrokenFile(TestWeb web)
        {
            // The manifest lists pack/root.index with size 3 and a hash of 64 b digits; the three
            // served bytes fit the size but not the hash, so the download is refused on its hash.
            string hash = new string('b', 64), route = "/files/" + hash + ".index";
            web.Routes["/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1\",\"files\":[{\"path\":\"pack/root.index\",\"size\":3,\"sha256\":\"" + hash + "\",\"url\":\"files/" + hash + ".index\"}]}");
            web.Routes[route] = new byte[] { 1, 2, 3 };
            return route;
        }

        private static TempDir Game(bool withClient = true)
        {
            var game = new TempDir();
            Directory.CreateDirectory(game["pack"]);
            File.WriteAllText(game["pack/root.index"], "old");
            if (withClient)
                File.WriteAllText(game["metin2client.exe"], "old client");
            return game;
        }

        private static Process Run(TempDir dir, string args, string manifestUrl = Url)
        {
            // Copies the whole build output, then starts MimeNex.exe with the given arguments in
            // that folder; the manifest address is set only in the child's environment.
            Programs.CopyFolder(Programs.BuildOf("002_Patcher/src"), dir.Path);
            var start = new ProcessStartInfo("mono", "MimeNex.exe " + args) { WorkingDirectory = dir.Path, UseShellExecute = false };
            start.EnvironmentVariables["MIMENEX_MANIFEST_URL"] = manifestUrl;
            return Process.Start(start);
        }

        private static int Exit(Process process)
        {
            using (process)
            {
                // Allows up to a minute for the exit; the process is disposed once its exit code
                // is read.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        private static PatcherWindow Open(TempDir game, string manifestUrl = Url)
        {
            Environment.SetEnvironmentVariable("MIMENEX_MANIFEST_URL", manifestUrl);
            var window = new PatcherWindow(game.Path, false);
            window.Show();
            return window;
        }

        private static string Status(PatcherWindow window) { return Private.Get<Label>(window, "status").Text; }

        /// <summary>
        /// A run is over when the window's private busy flag is false; the status text becomes the
        /// failure message if it never clears.
        /// </summary>
        private static void Finish(PatcherWindow window) { Assert.True(Private.WaitFor(() => !Private.Get<bool>(window, "busy")), Status(window)); }

        private static bool SameAsRelease(TempDir release, TempDir game)
        {
            // Passes only if every allowed path and config.exe exist in the game folder with the
            // release's exact bytes.
            return UpdateCore.Allowed.Concat(new[] { "config.exe" }).All(p => File.Exists(game[p]) && File.ReadAllBytes(game[p]).SequenceEqual(File.ReadAllBytes(release[p])));
        }

        [Fact]
        public void SelfTestPasses()
        {
            Programs.OnOwnThread(() =>
            {
                using (var dir = new TempDir())
                {
                    Assert.Equal(0, Exit(Run(dir, "--self-test")));
                    Assert.StartsWith("PASS", File.ReadAllText(dir["self-test.txt"]));
                }
            });
        }

        [Fact]
        public void OnlineCheckPassesAgainstTheServerAndReportsItDown()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var dir = new TempDir())
                {
                    using (new PatchServer(release.Path))
                        Assert.Equal(0, Exit(Run(dir, "--verify-online")));
                    Assert.StartsWith("PASS HTTPS manifest", File.ReadAllText(dir["online-check.txt"]));
                    Assert.Equal(1, Exit(Run(dir, "--verify-online")));
                    Assert.Contains("Exception", File.ReadAllText(dir["online-check.txt"]));
                }
            });
        }

        [Fact]
        public void PreviewWritesAPicture()
        {
            Programs.OnOwnThread(() =>
            {
                using (var dir = new TempDir())
                {
                    Assert.Equal(0, Exit(Run(dir, "--preview shot.png")));
                    // A PNG: its width stands big-endian at bytes 16 to 19.
                    byte[] png = File.ReadAllBytes(dir["shot.png"]);
                    Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
                    // Example: width bytes 00 00 03 C0 give 3 × 256 + 192 = 960, the smallest
                    // width accepted.
                    Assert.True((png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]) >= 960);
                }
            });
        }

        [Fact]
        public void WindowBringsTheClientUpToDateThenFindsItCurrent()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = Game())
                using (new PatchServer(release.Path))
                {
                    using (PatcherWindow window = Open(game))
                    {
                        Finish(window);
                        Assert.Equal("Klient aktualny. Widzimy się w grze!", Status(window));
                        Assert.True(Private.Get<Button>(window, "start").Enabled);
                        Assert.True(SameAsRelease(release, game));
                        // The run makes one backup folder under Aktualizacje-kopie, holding the
                        // replaced root.index under its bare file name with its old text.
                        string[] stages = Directory.GetDirectories(game["Aktualizacje-kopie"]);
                        Assert.Single(stages);
                        Assert.Equal("old", File.ReadAllText(Path.Combine(stages[0], "root.index")));

                        // A second check finds nothing to change and makes no further backup
                        // folder.
                        Private.Get<Button>(window, "check").PerformClick();
                        Finish(window);
                        Assert.Equal("Klient aktualny. Widzimy się w grze!", Status(window));
                        Assert.Single(Directory.GetDirectories(game["Aktualizacje-kopie"]));
                    }
                }
            });
        }

        [Fact]
        public void CorruptedDownloadIsRefusedAndNothingInstalled()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = Game())
                using (var web = new TestWeb(8095))
                {
                    ServeBrokenFile(web);
                    string box = null;
                    // The refusal shows a message box that would hold the run up; CloseBox closes
                    // it and keeps its text.
                    Thread closer = Programs.CloseBox("MimeNex — aktualizacja", text => box = text);
                    using (PatcherWindow window = Open(game, web.Url + "/manifest.json"))
                    {
                        Assert.True(Private.WaitFor(() => !closer.IsAlive));
                        Finish(window);
                        Assert.NotNull(box);
                        Assert.Equal("Nie udało się zakończyć aktualizacji.", Status(window));
                        Assert.False(Private.Get<Button>(window, "start").Enabled);
                    }
                    // The refused run leaves the old file in place and no files in the backup
                    // folder.
                    Assert.Equal("old", File.ReadAllText(game["pack/root.index"]));
                    Assert.Empty(Directory.GetFiles(game["Aktualizacje-kopie"], "*", SearchOption.AllDirectories));
                }
            });
        }

        [Fact]
        public void CancelStopsTheRun()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = Game())
                using (new PatchServer(release.Path))
                using (PatcherWindow window = Open(game))
                {
                    // Cancel is clicked straight after the window opens; the old root.index must
                    // still be there afterwards.
                    Private.Get<Button>(window, "cancel").PerformClick();
                    Finish(window);
                    Assert.Equal("Aktualizacja anulowana. Możesz sprawdzić pliki ponownie.", Status(window));
                    Assert.Equal("old", File.ReadAllText(game["pack/root.index"]));
                }
            });
        }

        [Fact]
        public void WithoutTheClientNothingIsDownloaded()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = Game(withClient: false))
                using (new PatchServer(release.Path))
                {
                    // The box shown for a missing client is closed without keeping its text.
                    Thread closer = Programs.CloseBox("MimeNex — aktualizacja", _ => { });
                    using (PatcherWindow window = Open(game))
                    {
                        Assert.True(Private.WaitFor(() => !closer.IsAlive));
                        Finish(window);
                        Assert.Equal("Umieść patcher w folderze gry, obok metin2client.exe.", Private.Get<Label>(window, "transfer").Text);
                    }
                    // No backup folder means no update was started.
                    Assert.False(Directory.Exists(game["Aktualizacje-kopie"]));
                }
            });
        }

        [Fact]
        public void StartRunsTheGameAndSettingsRunConfig()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var game = Game())
                using (new PatchServer(release.Path))
                using (PatcherWindow window = Open(game))
                {
                    Finish(window);
                    // Settings is private and called by name; it must start config.exe, and the
                    // start button then launches metin2client.exe.
                    Private.Call(window, "Settings");
                    Assert.True(Private.WaitFor(() => Programs.HasLines(game["game-client.log"], 1)));
                    Private.Get<Button>(window, "start").PerformClick();
                    Assert.True(Private.WaitFor(() => Programs.HasLines(game["game-client.log"], 2)));
                    // Both start with no arguments in the game folder; after start the window is
                    // either disposed or hidden.
                    Assert.Equal(new[] { "config.exe||" + game.Path, "metin2client.exe||" + game.Path }, File.ReadAllLines(game["game-client.log"]));
                    Assert.True(window.IsDisposed || !window.Visible);
                }
            });
        }
    }

    /// <summary>
    /// Unit checks of UpdateCore's static validation, download, install and file-lock checks, with
    /// no window or process.
    /// </summary>
    public class UpdateCoreTests
    {
        private static PatchFile Entry(string path, string content = "x")
        {
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
            // Builds a valid entry: sha256 is the lowercase hex SHA-256 of the UTF-8 content, size
            // counts characters (equal to bytes for the ASCII used here), and url is files/<hash>
            // plus the path's extension, with .exe given .data. Example: Entry("metin2client.exe")
            // gets url files/<hash>.data.
            return new PatchFile { path = path, size = content.Length, sha256 = hash, url = "files/" + hash + (path.EndsWith(".exe") ? ".data" : Path.GetExtension(path)) };
        }

        [Fact]
        public void ValidateRefusesEveryBrokenEntry()
        {
            var broken = new List<Action<PatchFile>>
            {
                f => f.path = "pack/other.data",
                f => f.sha256 = "abc",
                f => f.size = 0,
                f => f.url = "files/" + f.sha256 + ".exe",
                f => f.url = "http://elsewhere/" + f.url,
            };
            // Each round rebuilds a valid manifest, checks that it passes, then breaks one field
            // of the second entry: a path not allowed, a short hash, a zero size, an .exe url or
            // an absolute URL to another host; each must throw InvalidDataException.
            foreach (Action<PatchFile> breakIt in broken)
            {
                var manifest = new PatchManifest { files = new[] { Entry("metin2client.exe"), Entry("pack/root.data") } };
                UpdateCore.Validate(manifest);
                breakIt(manifest.files[1]);
                Assert.Throws<InvalidDataException>(() => UpdateCore.Validate(manifest));
            }
            // Extras may not climb out with .. nor be absolute, and Target refuses a relative path
            // that leads above the root.
            var extra = new PatchManifest { extras = new[] { Entry("sub/../../up.exe") } };
            Assert.Throws<InvalidDataException>(() => UpdateCore.ValidateExtras(extra));
            extra.extras[0] = Entry("/abs.exe");
            Assert.Throws<InvalidDataException>(() => UpdateCore.ValidateExtras(extra));
            Assert.Throws<InvalidDataException>(() => UpdateCore.Target("/tmp/game", "../x"));
        }

        [Fact]
        public void DownloadRefusesAWrongSizeOrHashAndLeavesNoFile()
        {
            using (var dir = new TempDir())
            using (var web = new TestWeb(8096))
            using (HttpClient http = UpdateCore.Client())
            {
                // Points the manifest address at this server before Download fetches the entry's
                // relative url.
                Environment.SetEnvironmentVariable("MIMENEX_MANIFEST_URL", web.Url + "/manifest.json");
                PatchFile good = Entry("pack/root.data", "payload");
                web.Routes["/" + good.url] = System.Text.Encoding.UTF8.GetBytes("payload");
                var seen = new List<long>();
                UpdateCore.Download(http, good, dir["ok"], n => seen.Add(n), CancellationToken.None).GetAwaiter().GetResult();
                // The progress callback's last value is the byte count received, 7 for payload.
                Assert.Equal(7, seen.Last());

                // A longer body fails on size and the same-length PAYLOAD fails on hash; neither
                // may leave a file at the target.
                foreach (string served in new[] { "payload and more", "PAYLOAD" })
                {
                    web.Routes["/" + good.url] = System.Text.Encoding.UTF8.GetBytes(served);
                    Assert.Throws<InvalidDataException>(() => UpdateCore.Download(http, good, dir["bad"], _ => { }, CancellationToken.None).GetAwaiter().GetResult());
                    Assert.False(File.Exists(dir["bad"]));
                }
            }
        }

        [Fact]
        public void InstallPutsEveryReplacedFileBackWhenOneFails()
        {
            using (var root = new TempDir())
            {
                // Staged downloads sit in stage/pobrane under their file names; the staged
                // config.exe does not match its entry's hash.
                Directory.CreateDirectory(root["stage/pobrane"]);
                File.WriteAllText(root["metin2client.exe"], "old exe");
                PatchFile exe = Entry("metin2client.exe", "new exe"), added = Entry("pack/root.data", "new data"), bad = Entry("config.exe", "new cfg");
                File.WriteAllText(root["stage/pobrane/metin2client.exe"], "new exe");
                File.WriteAllText(root["stage/pobrane/root.data"], "new data");
                File.WriteAllText(root["stage/pobrane/config.exe"], "tampered");
                // The failing entry is listed last, yet after the throw the old exe is back and
                // the newly added pack/root.data is gone.
                Assert.Throws<InvalidDataException>(() => UpdateCore.Install(root.Path, new[] { exe, added, bad }, root["stage"]));
                Assert.Equal("old exe", File.ReadAllText(root["metin2client.exe"]));
                Assert.False(File.Exists(root["pack/root.data"]));
            }
        }

        [Fact]
        public void CheckClosedSkipsMissingFilesAndRefusesAHeldOne()
        {
            using (var root = new TempDir())
            {
                // An empty folder passes: files that are not there are skipped.
                UpdateCore.CheckClosed(root.Path);
                File.WriteAllText(root["config.exe"], "cfg");
                // Opening config.exe with read sharing only holds it against writers, so
                // CheckClosed throws IOException; once the handle is closed it passes again.
                using (File.Open(root["config.exe"], FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.Throws<IOException>(() => UpdateCore.CheckClosed(root.Path));
                UpdateCore.CheckClosed(root.Path);
            }
        }
    }
}
