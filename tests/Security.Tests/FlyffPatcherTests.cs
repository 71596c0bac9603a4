/*
 * Tests a second patcher, whose file list is signed JSON checked against a public key and whose
 * files are downloaded by SHA-256 name. The window takes its server URL and key from environment
 * variables and works on the test's own folder, so Dispose deletes the client files, cache and log
 * after every test. Release builds the served folder; Place copies chosen files into the working
 * folder; Open shows a window, which starts a check, and Finish waits for the busy flag to clear.
 * PatchCoreTests call the signature, parsing, hashing, cache and download steps one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FlyffPatcher;
using Xunit;

namespace Security.Tests
{
    // The window works on its own folder, the test folder here: the client files are removed
    // after each test.
    public class FlyffPatcherTests : IDisposable
    {
        /// <summary>
        /// Every test here shares this folder, which is why Dispose must clean it.
        /// </summary>
        private static readonly string Folder = Programs.AppFolder;

        /// <summary>
        /// Deletes the files and folders a test may leave; File.Delete does not throw for a missing
        /// file, while the folders are checked first.
        /// </summary>
        public void Dispose()
        {
            foreach (string file in new[] { "Neuz.exe", "patcher.cache", "game-client.log" })
                File.Delete(Path.Combine(Folder, file));
            foreach (string dir in new[] { "data", "ini" })
                if (Directory.Exists(Path.Combine(Folder, dir)))
                    Directory.Delete(Path.Combine(Folder, dir), true);
        }

        // Two data files, a kept settings file and the game client.
        internal static TempDir Release()
        {
            var release = new TempDir();
            Directory.CreateDirectory(release["data"]);
            Directory.CreateDirectory(release["ini"]);
            // A fixed seed of 7 makes the 300000 random bytes the same on every run, so hashes
            // stay comparable.
            var random = new Random(7);
            var big = new byte[300000];
            random.NextBytes(big);
            File.WriteAllBytes(release["data/world.res"], big);
            File.WriteAllText(release["data/items.res"], "items");
            File.WriteAllText(release["ini/config.ini"], "resolution=800");
            // keep.txt names ini/config.ini; the repair test expects that file to survive, and the
            // opening test's count of three shows keep.txt itself is not listed.
            File.WriteAllText(release["keep.txt"], "ini/config.ini");
            // The client is a copy of GameClient.exe from the test folder, renamed to the name the
            // patcher starts.
            File.Copy(Path.Combine(Folder, "GameClient.exe"), release["Neuz.exe"]);
            return release;
        }

        private static PatcherForm Open(PatchServer server, string key = null)
        {
            // Both variables are set before the form is built, so the window reads the URL and key
            // that the test chose.
            Environment.SetEnvironmentVariable("FLYFF_PATCH_URL", "http://127.0.0.1:8085/");
            Environment.SetEnvironmentVariable("FLYFF_PATCH_KEY", key ?? server.PublicKey);
            // The constructor is not public, so Activator is asked to use non-public constructors.
            var form = (PatcherForm)Activator.CreateInstance(typeof(PatcherForm), true);
            // Showing the form begins the check of the folder; callers wait for it with Finish.
            form.Show();
            return form;
        }

        private static void Finish(PatcherForm form)
        {
            // Polls for up to 60 seconds; on a timeout the current status text becomes the failure
            // message.
            Assert.True(Private.WaitFor(() => !Private.Get<bool>(form, "busy"), 60000), Status(form));
        }

        private static string Status(PatcherForm form) { return Private.Get<Label>(form, "status").Text; }

        private static string Row(PatcherForm form, string folder)
        {
            // Each folder has one list row; the third column holds its result, such as "OK" or "1
            // to fix".
            return Private.Get<Dictionary<string, ListViewItem>>(form, "rows")[folder].SubItems[2].Text;
        }

        private static void Place(TempDir release, params string[] paths)
        {
            foreach (string path in paths)
            {
                // Parent folders such as data are created before the copy, and an existing file is
                // overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path)));
                File.Copy(release[path], Path.Combine(Folder, path), true);
            }
        }

        [Fact]
        public void OpeningChecksEveryFolder()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var server = new PatchServer(release.Path))
                {
                    // With only items.res present, world.res, ini/config.ini and Neuz.exe are
                    // missing: three files, one in each row.
                    Place(release, "data/items.res");
                    using (PatcherForm form = Open(server))
                    {
                        Finish(form);
                        // Root-level files are grouped under the "Game files" row.
                        Assert.Equal("3 file(s) are missing or outdated. Press Repair & Download.", Status(form));
                        Assert.Equal("1 to fix", Row(form, "Game files"));
                        Assert.Equal("1 to fix", Row(form, "data"));
                        Assert.Equal("1 to fix", Row(form, "ini"));
                        Assert.False(Private.Get<Button>(form, "start").Enabled);
                        // Checking alone creates no folder: ini is still absent after the check.
                        Assert.False(Directory.Exists(Path.Combine(Folder, "ini")));
                    }
                    Place(release, "data/world.res", "ini/config.ini", "Neuz.exe");
                    using (PatcherForm form = Open(server))
                    {
                        Finish(form);
                        // Once all four files are in place the check passes and reports the
                        // release's patch number, 4.
                        Assert.Equal("Your client is up to date (patch 4). Press Start Game to play.", Status(form));
                        Assert.Equal("OK", Row(form, "data"));
                        Assert.True(Private.Get<Button>(form, "start").Enabled);
                    }
                }
            });
        }

        [Fact]
        public void RepairDownloadsWhatIsMissingAndKeepsKeptFiles()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var server = new PatchServer(release.Path))
                {
                    Directory.CreateDirectory(Path.Combine(Folder, "ini"));
                    // A local settings file with other content stands in for the user's own
                    // settings.
                    File.WriteAllText(Path.Combine(Folder, "ini/config.ini"), "resolution=1920");
                    using (PatcherForm form = Open(server))
                    {
                        Finish(form);
                        // Repair starts a new busy period, so Finish is called again to wait for
                        // it.
                        Private.Get<Button>(form, "repair").PerformClick();
                        Finish(form);
                        Assert.Equal("Your client is up to date (patch 4). Press Start Game to play.", Status(form));
                        Assert.Equal("OK", Row(form, "data"));
                    }
                    foreach (string path in new[] { "data/world.res", "data/items.res", "Neuz.exe" })
                        Assert.Equal(File.ReadAllBytes(release[path]), File.ReadAllBytes(Path.Combine(Folder, path)));
                    // The kept settings file keeps the user's content although it differs from the
                    // release.
                    Assert.Equal("resolution=1920", File.ReadAllText(Path.Combine(Folder, "ini/config.ini")));
                }
            });
        }

        [Fact]
        public void AListWithoutAGoodSignatureChangesNothing()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var server = new PatchServer(release.Path))
                using (var other = new RSACryptoServiceProvider(2048))
                using (PatcherForm form = Open(server, other.ToXmlString(false)))
                {
                    Finish(form);
                    // The list is signed with the server key but checked against an unrelated key,
                    // so the run must stop before any file work.
                    Assert.Equal("Could not finish: the patch list failed its signature check; nothing was changed", Status(form));
                    // No data folder and no cache file: the failed signature check leaves the
                    // folder as it was.
                    Assert.False(Directory.Exists(Path.Combine(Folder, "data")));
                    Assert.False(File.Exists(Path.Combine(Folder, "patcher.cache")));
                }
            });
        }

        [Fact]
        public void StartGamePassesThePatchAndCloses()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = Release())
                using (var server = new PatchServer(release.Path))
                {
                    Place(release, "data/world.res", "data/items.res", "ini/config.ini", "Neuz.exe");
                    using (PatcherForm form = Open(server))
                    {
                        Finish(form);
                        Private.Get<Button>(form, "start").PerformClick();
                        Assert.True(Private.WaitFor(() => Programs.HasLines(Path.Combine(Folder, "game-client.log"), 1)));
                        // The client receives "--patcher 4", the patch number, and runs in the app
                        // folder without its trailing slash.
                        Assert.Equal("Neuz.exe|--patcher 4|" + Folder.TrimEnd('/'), File.ReadAllText(Path.Combine(Folder, "game-client.log")).Trim());
                        // Either outcome of closing passes: the form may be disposed or only
                        // hidden after starting the client.
                        Assert.True(form.IsDisposed || !form.Visible);
                    }
                }
            });
        }

        [Fact]
        public void SelfUpdateSwapsInTheNewPatcherAndStartsIt()
        {
            using (var release = Release())
            using (var game = new TempDir())
            {
                // A fresh build of the patcher runs from its own folder, renamed to Patcher.exe,
                // the name the release ships an update for.
                Programs.CopyFolder(Programs.BuildOf("002_Patcher/src/FlyffPatcher"), game.Path);
                File.Move(game["FlyffPatcher.exe"], game["Patcher.exe"]);
                File.Move(game["FlyffPatcher.exe.config"], game["Patcher.exe.config"]);
                byte[] newer = File.ReadAllBytes(game["Patcher.exe"]);
                Array.Resize(ref newer, newer.Length + 1);
                // The release copy is one byte longer, so the running patcher finds itself
                // outdated and must replace itself.
                File.WriteAllBytes(release["Patcher.exe"], newer);
                using (var server = new PatchServer(release.Path))
                {
                    var start = new ProcessStartInfo("mono", "Patcher.exe") { WorkingDirectory = game.Path, UseShellExecute = false };
                    start.EnvironmentVariables["FLYFF_PATCH_URL"] = "http://127.0.0.1:8085/";
                    start.EnvironmentVariables["FLYFF_PATCH_KEY"] = server.PublicKey;
                    // The variables are set on the child process only, not on the test process.
                    using (Process.Start(start))
                    {
                        // Only the new patcher goes on to check the files, which writes the cache.
                        Assert.True(Private.WaitFor(() => File.Exists(game["patcher.cache"]), 60000));
                        // Ends the processes started in the game folder, so the new patcher does
                        // not keep running after the test.
                        Programs.KillStartedIn(game.Path);
                    }
                }
                Assert.Equal(newer, File.ReadAllBytes(game["Patcher.exe"]));
                // The temporary ".tmp-patch" copy used during the swap must be gone once the new
                // patcher runs.
                Assert.False(File.Exists(game["Patcher.exe.tmp-patch"]));
            }
        }
    }

    /// <summary>
    /// Tests the static helpers and single private steps of the patcher without a server, apart
    /// from a small TestWeb in the download test.
    /// </summary>
    public class PatchCoreTests
    {
        [Fact]
        public void VerifyHoldsOnlyForTheSignedBytesAndTheRightKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] data = Encoding.UTF8.GetBytes("{\"patch\":1,\"entries\":[]}");
                // The signature is RSA over SHA-256, which the patcher's Verify must accept with
                // the matching public key in XML form.
                byte[] signature = rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
                string key = rsa.ToXmlString(false);
                Assert.True(PatchCore.Verify(data, signature, key));
                Assert.False(PatchCore.Verify(Encoding.UTF8.GetBytes("{\"patch\":2,\"entries\":[]}"), signature, key));
                Assert.False(PatchCore.Verify(data, new byte[] { 1, 2, 3 }, key));
                // A string that is no key makes Verify return false instead of throwing.
                Assert.False(PatchCore.Verify(data, signature, "not a key"));
                using (var other = new RSACryptoServiceProvider(2048))
                    Assert.False(PatchCore.Verify(data, signature, other.ToXmlString(false)));
            }
        }

        [Fact]
        public void ParseReadsTheListAndRefusesAnEmptyOne()
        {
            // A list with one entry gives the patch number, the path and the keep flag.
            Manifest manifest = PatchCore.Parse(Encoding.UTF8.GetBytes("{\"patch\":7,\"entries\":[{\"path\":\"data/a.res\",\"size\":3,\"sha256\":\"ab\",\"keep\":true}]}"));
            Assert.Equal(7, manifest.Patch);
            Assert.Equal("data/a.res", manifest.Entries[0].Path);
            Assert.True(manifest.Entries[0].Keep);
            // A list without an entries array is rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => PatchCore.Parse(Encoding.UTF8.GetBytes("{\"patch\":7}")));
            // A file at the root belongs to "Game files"; a nested file belongs to its whole
            // folder path, "data/sub", not just the top folder.
            Assert.Equal("Game files", PatchCore.FolderOf("Neuz.exe"));
            Assert.Equal("data/sub", PatchCore.FolderOf("data/sub/a.res"));
            // /dev/null reads as empty, so its file hash equals the hash of zero bytes.
            Assert.Equal(PatchCore.Hex(SHA256.Create().ComputeHash(new byte[0])), PatchCore.Sha256File("/dev/null"));
        }

        [Fact]
        public void TheCacheTrustsAnUnchangedFileUntilAFullCheck()
        {
            Programs.OnOwnThread(() =>
            {
                using (var form = (PatcherForm)Activator.CreateInstance(typeof(PatcherForm), true))
                {
                    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache-check.res");
                    File.WriteAllText(file, "right");
                    // Size 5 matches "right", and the hash is taken from the file itself, so the
                    // first check passes.
                    var entry = new Entry { Path = "cache-check.res", Size = 5, Sha256 = PatchCore.Sha256File(file) };
                    var cache = new Dictionary<string, string[]>();
                    // The cache starts empty; this call hashes the file and adds an entry for its
                    // path, which the test edits below.
                    Assert.True((bool)Private.Call(form, "IsGood", entry, cache, false));
                    DateTime time = File.GetLastWriteTimeUtc(file);
                    // "wrong" has the same five bytes as "right"; the old time is put back so only
                    // the content differs.
                    File.WriteAllText(file, "wrong");
                    File.SetLastWriteTimeUtc(file, time);
                    // Index 1 of the cached entry holds the file time in ticks; it is set to the
                    // time as read back so the cache matches the file exactly.
                    cache[entry.Path][1] = File.GetLastWriteTimeUtc(file).Ticks.ToString();
                    Assert.True((bool)Private.Call(form, "IsGood", entry, cache, false));
                    // The last argument asks for a full check: the rehash ignores the cache and
                    // finds the wrong content.
                    Assert.False((bool)Private.Call(form, "IsGood", entry, cache, true));
                    File.Delete(file);
                }
            });
        }

        [Fact]
        public void ADownloadOfTheWrongSizeOrHashIsRefused()
        {
            Programs.OnOwnThread(() =>
            {
                using (var web = new TestWeb(8097))
                using (var dir = new TempDir())
                using (var form = (PatcherForm)Activator.CreateInstance(typeof(PatcherForm), true))
                {
                    Environment.SetEnvironmentVariable("FLYFF_PATCH_URL", web.Url + "/");
                    // The served body is "items" compressed with gzip, the form Download fetches
                    // from /files/<hash>.gz.
                    var packed = new MemoryStream();
                    using (var gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress))
                        gzip.Write(Encoding.UTF8.GetBytes("items"), 0, 5);
                    // sha is the real hash of "items"; other is a 64-digit hash that does not
                    // match that content.
                    string sha = PatchCore.Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("items"))), other = new string('0', 64);
                    web.Routes["/files/" + sha + ".gz"] = packed.ToArray();
                    web.Routes["/files/" + other + ".gz"] = packed.ToArray();
                    // The first entry has the right hash but a size of 3 instead of 5; the second
                    // has the right size and the wrong hash.
                    foreach (var entry in new[] { new Entry { Path = "a", Size = 3, Sha256 = sha }, new Entry { Path = "a", Size = 5, Sha256 = other } })
                    {
                        Assert.Throws<InvalidDataException>(() => Private.Call(form, "Download", entry, dir["a"]));
                        // A refused download leaves neither the target file nor its ".tmp-patch"
                        // copy behind.
                        Assert.False(File.Exists(dir["a"]) || File.Exists(dir["a.tmp-patch"]));
                    }
                    // With size and hash both matching, the unpacked text is written to the
                    // target.
                    Private.Call(form, "Download", new Entry { Path = "a", Size = 5, Sha256 = sha }, dir["a"]);
                    Assert.Equal("items", File.ReadAllText(dir["a"]));
                }
            });
        }
    }
}
