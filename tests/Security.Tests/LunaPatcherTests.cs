/*
 * Drives the Luna patcher two ways: PatcherForm is built and shown inside the test process, and
 * the built Patcher.exe is run under mono in a temporary game folder. Local servers answer the
 * requests: PatchServer serves a release folder and TestWeb serves routes the tests fill in, with
 * List writing a patch list that points at them. Each test body runs through Programs.OnOwnThread,
 * and private controls and handlers are read and invoked by name through Private, so renaming them
 * breaks these tests.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Patcher;
using Xunit;

namespace Security.Tests
{
    public class LunaPatcherTests
    {
        private static PatcherForm Open(TempDir game, string manifestUrl)
        {
            // Sets the process-wide working directory so the form's relative files, such as
            // version.dat, land in the game folder; the setting outlives the test.
            Environment.CurrentDirectory = game.Path;
            // The config is deserialized from JSON carrying only manifestUrl.
            var config = System.Text.Json.JsonSerializer.Deserialize<PatcherConfig>("{\"manifestUrl\":\"" + manifestUrl + "\"}");
            var form = new PatcherForm(config);
            form.Show();
            return form;
        }

        private static string Status(PatcherForm form) { return Private.Get<Label>(form, "progressLabel").Text; }

        private static bool PlayShown(PatcherForm form) { return Private.Get<Button>(form, "playButton").Visible; }

        // Waits for the patch run to end with Play shown or a failure.
        private static void Finish(PatcherForm form)
        {
            // The wait ends on a visible Play button, a status starting with Failed, or one
            // starting with Connection; if it times out, the current status becomes the assertion
            // message.
            Assert.True(Private.WaitFor(() => PlayShown(form) || Status(form).StartsWith("Failed") || Status(form).StartsWith("Connection")), Status(form));
        }

        private static string Sha1(byte[] data)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] Gzip(string text)
        {
            var packed = new MemoryStream();
            // The GZipStream must be disposed before ToArray so its final block and footer reach
            // the MemoryStream; reading earlier would give a truncated archive.
            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return packed.ToArray();
        }

        // A patch list of the test's own: (version, path, served .gz, listed hash) per file.
        private static string List(TestWeb web, int patcherVer, params (int version, string path, byte[] gz, string hash)[] files)
        {
            var patches = new StringBuilder();
            int newest = 0;
            foreach (var file in files)
            {
                newest = Math.Max(newest, file.version);
                string route = "/p" + file.version + "/" + Path.GetFileName(file.path);
                web.Routes[route] = file.gz;
                // A null listed hash becomes the SHA-1 of the served .gz bytes as lowercase hex; a
                // given hash is used as is, which lets a test list a wrong one.
                patches.Append(patches.Length > 0 ? "," : "").AppendFormat(
                    "{{\"Version\":{0},\"Files\":[{{\"Filename\":\"{1}\",\"Path\":\"{2}\",\"Url\":\"{3}\",\"Hash\":\"{4}\"}}]}}",
                    file.version, Path.GetFileName(file.path), file.path, web.Url + route, file.hash ?? Sha1(file.gz));
            }
            // Version is the highest file version (0 with no files), and PatcherHash is the SHA-1
            // of /new.exe only when that route is already set, else empty, so /new.exe must be
            // added before List is called.
            web.Routes["/patch.list"] = Encoding.UTF8.GetBytes(string.Format(
                "{{\"Version\":{0},\"PatcherVer\":{1},\"PatcherHash\":\"{2}\",\"PatcherUrl\":\"{3}/new.exe\",\"List\":[{4}],\"NewsEntries\":[]}}",
                newest, patcherVer, web.Routes.ContainsKey("/new.exe") ? Sha1(web.Routes["/new.exe"]) : "", web.Url, patches));
            return web.Url + "/patch.list";
        }

        private static Process StartPatcher(TempDir game)
        {
            // Copies the built patcher into the game folder and starts it there, so its config,
            // logs and files all resolve inside that folder.
            Programs.CopyFolder(Programs.BuildOf("002_Patcher/src/Patcher"), game.Path);
            return Process.Start(new ProcessStartInfo("mono", "Patcher.exe") { WorkingDirectory = game.Path, UseShellExecute = false });
        }

        private static bool Logged(TempDir game, string text)
        {
            // True once any file in the logs folder contains the text; a missing folder counts as
            // not yet logged.
            return Directory.Exists(game["logs"]) && Array.Exists(Directory.GetFiles(game["logs"]), f => File.ReadAllText(f).Contains(text));
        }

        [Fact]
        public void StartReportsAMissingOrBrokenConfigAndLogs()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (Process patcher = StartPatcher(game))
                {
                    // With no config.json the log must name the full missing path; the process is
                    // then killed, since the test does not wait for it to exit.
                    Assert.True(Private.WaitFor(() => Logged(game, "Config file not found: " + game["config.json"])));
                    patcher.Kill();
                }
                using (var game = new TempDir())
                {
                    File.WriteAllText(game["config.json"], "{ broken");
                    using (Process patcher = StartPatcher(game))
                    {
                        Assert.True(Private.WaitFor(() => Logged(game, "[ERROR] Failed to load config: System.Text.Json.JsonException")));
                        patcher.Kill();
                    }
                }
            });
        }

        [Fact]
        public void PatchesEveryNewerVersionFromTheStandInServer()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = new TempDir())
                using (var game = new TempDir())
                {
                    Directory.CreateDirectory(release["1/data"]);
                    Directory.CreateDirectory(release["2"]);
                    File.WriteAllText(release["1/data/a.txt"], "one");
                    File.WriteAllText(release["2/b.txt"], "two");
                    // Four news entries titled A to D; the form is expected to put the third title
                    // in newsTitle3 and make its panel visible.
                    File.WriteAllText(release["news.json"], "[" + string.Join(",", Array.ConvertAll(new[] { "A", "B", "C", "D" },
                        t => "{\"Date\":\"2026-12-01\",\"Type\":\"event\",\"Title\":\"" + t + "\",\"Url\":\"http://127.0.0.1/" + t + "\"}")) + "]");
                    using (new PatchServer(release.Path))
                    using (PatcherForm form = Open(game, "http://127.0.0.1:8085/patch.list"))
                    {
                        Finish(form);
                        Assert.True(PlayShown(form), Status(form));
                        // Files are unpacked into the game root, the served .gz is not left beside
                        // them, and version.dat holds the newest version.
                        Assert.Equal("one", File.ReadAllText(game["data/a.txt"]));
                        Assert.Equal("two", File.ReadAllText(game["b.txt"]));
                        Assert.False(File.Exists(game["b.txt.gz"]));
                        Assert.Equal("2", File.ReadAllText(game["version.dat"]));
                        Assert.Equal("C", Private.Get<Label>(form, "newsTitle3").Text);
                        Assert.True(Private.Get<Panel>(form, "newsPanel3").Visible);
                    }
                }
            });
        }

        [Fact]
        public void ServerDownSaysTheConnectionFailed()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (PatcherForm form = Open(game, "http://127.0.0.1:8099/patch.list"))
                {
                    // Nothing listens on this port, so the run ends with the connection message
                    // instead of Play.
                    Finish(form);
                    Assert.Equal("Connection to patch server failed!", Status(form));
                }
            });
        }

        [Fact]
        public void DraggingTheWindowMovesIt()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (PatcherForm form = Open(game, "http://127.0.0.1:8099/patch.list"))
                {
                    Finish(form);
                    // With a third argument of 1 the window moves by (50, 30); with 3 it does not
                    // move.
                    Assert.Equal(new Size(50, 30), Programs.Drag(form, new Point(5, 5), 1));
                    Assert.Equal(Size.Empty, Programs.Drag(form, new Point(5, 5), 3));
                }
            });
        }

        [Fact]
        public void OnlyTheNewerVersionsAreFetchedAndAMatchingFileIsNot()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var web = new TestWeb(8091))
                {
                    // The game is at version 1, so version 1's old.txt must be neither fetched nor
                    // unpacked.
                    File.WriteAllText(game["version.dat"], "1");
                    // A million seeded random bytes, Base64-encoded, make the version 3 file large
                    // and identical on every run.
                    byte[] noise = new byte[1000000];
                    new Random(3).NextBytes(noise);
                    string v3 = Convert.ToBase64String(noise);
                    byte[] kept = Gzip("kept");
                    // A local kept.txt.gz with the same bytes, and so the same SHA-1, as the
                    // listed one is expected to be unpacked without a download.
                    File.WriteAllBytes(game["kept.txt.gz"], kept);
                    // same.txt is listed for versions 2 and 3; only version 3's copy is expected
                    // to be fetched, so /p2 gets no hit.
                    string url = List(web, 0, (1, "old.txt.gz", Gzip("old"), null), (2, "same.txt.gz", Gzip("v2"), null),
                        (3, "same.txt.gz", Gzip(v3), null), (3, "kept.txt.gz", kept, null));
                    // The server sends this file without its length.
                    web.NoLength = "/p3/same.txt.gz";
                    using (PatcherForm form = Open(game, url))
                    {
                        Finish(form);
                        Assert.True(PlayShown(form), Status(form));
                    }
                    Assert.False(File.Exists(game["old.txt"]));
                    Assert.Equal(v3, File.ReadAllText(game["same.txt"]));
                    Assert.Equal("kept", File.ReadAllText(game["kept.txt"]));
                    Assert.Equal(0, web.HitsOf("/p2/same.txt.gz"));
                    Assert.Equal(0, web.HitsOf("/p3/kept.txt.gz"));
                    Assert.Equal("3", File.ReadAllText(game["version.dat"]));
                }
            });
        }

        [Fact]
        public void AWrongHashOrAPathOutsideTheFolderFailsVerify()
        {
            Programs.OnOwnThread(() =>
            {
                // Two failing cases: a listed hash that matches nothing, and a correct hash on a
                // path above the game folder; both must stop at verify.
                foreach (var (path, hash) in new[] { ("a.txt.gz", "0000"), ("../outside.txt.gz", (string)null) })
                {
                    using (var game = new TempDir())
                    using (var web = new TestWeb(8092))
                    using (PatcherForm form = Open(game, List(web, 0, (4, path, Gzip(new string((char)0x78, 200000)), hash))))
                    {
                        Finish(form);
                        Assert.Equal("Failed to patch version 4! (verify error)", Status(form));
                        Assert.False(File.Exists(game["version.dat"]) && File.ReadAllText(game["version.dat"]) == "4");
                        // The ../ path must not leave a file beside the game folder.
                        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game.Path), "outside.txt.gz")));
                    }
                }
            });
        }

        [Fact]
        public void SelfUpdateFetchesChecksAndStartsTheNewPatcher()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var web = new TestWeb(8093))
                {
                    // The stand-in game client plays the new patcher here: it records how it was started.
                    web.Routes["/new.exe"] = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe"));
                    string box = null;
                    // Closes the box titled Update from another thread and keeps its text, so the
                    // box does not hold the run up.
                    Thread closer = Programs.CloseBox("Update", text => box = text);
                    using (PatcherForm form = Open(game, List(web, 3)))
                    {
                        // The patch thread reports through the window, so the window keeps working meanwhile.
                        Assert.True(Private.WaitFor(() => !closer.IsAlive && Programs.HasLines(game["game-client.log"], 1)));
                        Assert.NotNull(box);
                    }
                    // The line reads program|arguments|folder: the download was saved as
                    // _Patcher.exe and started with update in the game folder.
                    Assert.Equal("_Patcher.exe|update|" + game.Path, File.ReadAllText(game["game-client.log"]).Trim());
                }
            });
        }

        [Fact]
        public void TheUpdatedCopyTakesThePlaceOfPatcherExeAndStartsIt()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                {
                    Programs.CopyFolder(Programs.BuildOf("002_Patcher/src/Patcher"), game.Path);
                    // Builds the state the self-update leaves: the new build as _Patcher.exe and
                    // an old Patcher.exe.
                    File.Move(game["Patcher.exe"], game["_Patcher.exe"]);
                    File.WriteAllText(game["Patcher.exe"], "old patcher");
                    using (Process update = Process.Start(new ProcessStartInfo("mono", "_Patcher.exe update") { WorkingDirectory = game.Path, UseShellExecute = false }))
                    {
                        Assert.True(update.WaitForExit(30000));
                        // After the run exits, Patcher.exe holds the same bytes as _Patcher.exe,
                        // and the replaced patcher then starts and logs its start line.
                        Assert.Equal(File.ReadAllBytes(game["_Patcher.exe"]), File.ReadAllBytes(game["Patcher.exe"]));
                        Assert.True(Private.WaitFor(() => Logged(game, "=== Patcher Starting ===")));
                        // Kills what was started in the folder, since the test does not wait for
                        // it.
                        Programs.KillStartedIn(game.Path);
                    }
                }
            });
        }

        [Fact]
        public void PlayAndOptionsStartTheirProgramsOrSaySoAndCloseExits()
        {
            Programs.OnOwnThread(() =>
            {
                using (var game = new TempDir())
                using (var web = new TestWeb(8094))
                {
                    string url = List(web, 0);
                    // Neither LUNAClient.exe nor Options.exe exists yet, so each click must show
                    // an Error! box; Join waits until that box is closed.
                    foreach (string button in new[] { "playButton", "optionsButton" })
                    {
                        using (PatcherForm form = Open(game, url))
                        {
                            string box = null;
                            Thread closer = Programs.CloseBox("Error!", text => box = text);
                            Private.Call(form, button + "_Click", form, EventArgs.Empty);
                            closer.Join();
                            Assert.NotNull(box);
                        }
                    }
                    // Copies of the game client record each start in game-client.log.
                    foreach (string exe in new[] { "LUNAClient.exe", "Options.exe" })
                        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe"), game[exe]);
                    using (PatcherForm form = Open(game, url))
                    {
                        Finish(form);
                        Private.Call(form, "optionsButton_Click", form, EventArgs.Empty);
                        // Waiting for each log line before the next click fixes the order of the
                        // two lines.
                        Assert.True(Private.WaitFor(() => Programs.HasLines(game["game-client.log"], 1)));
                        Private.Call(form, "playButton_Click", form, EventArgs.Empty);
                        Assert.True(Private.WaitFor(() => Programs.HasLines(game["game-client.log"], 2)));
                        // Options starts with no arguments and the game client with lunaonline1,
                        // both in the game folder; Play then hides the form.
                        Assert.Equal(new[] { "Options.exe||" + game.Path, "LUNAClient.exe|lunaonline1|" + game.Path }, File.ReadAllLines(game["game-client.log"]));
                        Assert.False(form.Visible);
                    }
                    using (PatcherForm form = Open(game, url))
                    {
                        Private.Call(form, "closeButton_Click", form, EventArgs.Empty);
                        Assert.True(Private.WaitFor(() => !form.Visible));
                    }
                }
            });
        }
    }
}
