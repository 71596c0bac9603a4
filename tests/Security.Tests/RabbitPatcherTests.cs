using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    // The window works on its own folder, which is the test folder here: the client files it
    // brings are removed after each test.
    public class RabbitPatcherTests : IDisposable
    {
        private static readonly string Folder = Programs.AppFolder;
        /// <summary>
        /// Every file a run can leave in the folder: the allowed client files, config.exe and the
        /// log the launcher writes when play is pressed.
        /// </summary>
        private static readonly string[] Client = UpdateCore.Allowed.Concat(new[] { "config.exe", "game-client.log" }).ToArray();

        public RabbitPatcherTests()
        {
            // powershell.exe is the stand-in launcher in stubs/powershell.
            string stubs = Path.GetFullPath(Path.Combine(Programs.BuildOf("stubs/powershell"), "..", ".."));
            string path = Environment.GetEnvironmentVariable("PATH");
            // xUnit makes a new instance for each test, so this check keeps the folder from being
            // added again each time; entries are joined with ':' as on Unix.
            if (!path.Contains(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            // Manifest requests go to port 8085 on loopback, the port TestWeb listens on in the
            // failed-run test.
            Environment.SetEnvironmentVariable("MIMENEX_MANIFEST_URL", "http://127.0.0.1:8085/manifest.json");
        }

        public void Dispose()
        {
            // File.Delete does nothing for a file that is not there, so tests that bring only some
            // files still clean up.
            foreach (string file in Client)
                File.Delete(Path.Combine(Folder, file));
            if (Directory.Exists(Path.Combine(Folder, "pack")))
                Directory.Delete(Path.Combine(Folder, "pack"), true);
        }

        private static Form Open()
        {
            // Passing true to CreateInstance lets it use a non-public parameterless constructor.
            var form = (Form)Activator.CreateInstance(System.Reflection.Assembly.LoadFrom(Path.Combine(Folder, "RabbitPatcher.exe")).GetType("RabbitPatcher"), true);
            form.Show();
            return form;
        }

        private static string Status(Form form) { return Private.Get<Label>(form, "status").Text; }

        /// <summary>
        /// Waits up to a minute for the busy flag to clear; on time-out the status text becomes the
        /// failure message.
        /// </summary>
        private static void Finish(Form form) { Assert.True(Private.WaitFor(() => !Private.Get<bool>(form, "busy"), 60000), Status(form)); }

        [Fact]
        public void CheckTellsWhetherTheScriptIsThere()
        {
            using (var dir = new TempDir())
            {
                // The program runs from a copy in an empty folder, so the script is the only thing
                // that changes between the two checks.
                File.Copy(Path.Combine(Folder, "RabbitPatcher.exe"), dir["RabbitPatcher.exe"]);
                Func<int> check = () =>
                {
                    using (var run = Process.Start(new ProcessStartInfo("mono", "RabbitPatcher.exe --check") { WorkingDirectory = dir.Path, UseShellExecute = false }))
                    {
                        run.WaitForExit();
                        return run.ExitCode;
                    }
                };
                // Exit code 1 without Patcher.ps1, 0 once it is copied in.
                Assert.Equal(1, check());
                File.Copy(Path.Combine(Folder, "Patcher.ps1"), dir["Patcher.ps1"]);
                Assert.Equal(0, check());
            }
        }

        [Fact]
        public void ScriptBringsTheClientUpToDateAndEnablesPlay()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = MimeNexTests.Release())
                using (new PatchServer(release.Path))
                using (Form form = Open())
                {
                    // Opening the window starts the update: no button is pressed before waiting.
                    Finish(form);
                    Assert.Equal("Klient aktualny. Mozesz wejsc do gry.", Status(form));
                    Assert.Contains("Zaktualizowano: pack/root.index", Private.Get<TextBox>(form, "log").Text);
                    Assert.Equal(100, Private.Get<ProgressBar>(form, "progress").Value);
                    Assert.True(Private.Get<Button>(form, "play").Enabled);
                    // Every allowed file and config.exe must match the release byte for byte.
                    foreach (string path in UpdateCore.Allowed.Concat(new[] { "config.exe" }))
                        Assert.Equal(File.ReadAllBytes(release[path]), File.ReadAllBytes(Path.Combine(Folder, path)));
                }
            });
        }

        [Fact]
        public void AFailedRunKeepsPlayOffAndCanRunAgain()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = MimeNexTests.Release())
                using (Form form = Open())
                {
                    // No server answers yet, so the first run fails and play stays off.
                    Finish(form);
                    Assert.Equal("Aktualizacja nie powiodla sie. Sprawdz komunikat ponizej.", Status(form));
                    Assert.False(Private.Get<Button>(form, "play").Enabled);
                    using (var web = new TestWeb(8085))
                    {
                        // A download that fails its hash is refused and replaces nothing.
                        string broken = MimeNexTests.ServeBrokenFile(web);
                        Private.Get<Button>(form, "update").PerformClick();
                        Finish(form);
                        Assert.Equal("Aktualizacja nie powiodla sie. Sprawdz komunikat ponizej.", Status(form));
                        Assert.Contains("uszkodzony: pack/root.index", Private.Get<TextBox>(form, "log").Text);
                        Assert.False(File.Exists(Path.Combine(Folder, "pack/root.index")));
                        // An answer cut short leaves no temporary file either.
                        web.CutShort = broken;
                        Private.Get<Button>(form, "update").PerformClick();
                        Finish(form);
                        Assert.Equal("Aktualizacja nie powiodla sie. Sprawdz komunikat ponizej.", Status(form));
                        // No *.pobieranie download file may be left in pack after the cut-short
                        // answer.
                        Assert.Empty(Directory.GetFiles(Path.Combine(Folder, "pack"), "*.pobieranie"));
                    }
                    // TestWeb is disposed first, stopping its listener; this third run against the
                    // release must then succeed.
                    using (new PatchServer(release.Path))
                    {
                        Private.Get<Button>(form, "update").PerformClick();
                        Finish(form);
                    }
                    Assert.Equal("Klient aktualny. Mozesz wejsc do gry.", Status(form));
                }
            });
        }

        [Fact]
        public void WithoutTheScriptItSaysSo()
        {
            Programs.OnOwnThread(() =>
            {
                string script = Path.Combine(Folder, "Patcher.ps1");
                // The script is moved aside and put back in finally, so later tests find it even
                // if this one fails.
                File.Move(script, script + ".away");
                try
                {
                    using (Form form = Open())
                        Assert.Equal("Brak Patcher.ps1. Wypakuj cala paczke patchera.", Status(form));
                }
                finally { File.Move(script + ".away", script); }
            });
        }

        [Fact]
        public void ClosingWaitsForTheScriptAndPlayStartsTheGame()
        {
            Programs.OnOwnThread(() =>
            {
                using (var release = MimeNexTests.Release())
                using (new PatchServer(release.Path))
                using (Form form = Open())
                {
                    string box = null;
                    // CloseBox first lets a dialog really show on this thread, then starts a
                    // thread that closes the box with this caption and records its text.
                    var closer = Programs.CloseBox("MimeNex", text => box = text);
                    // Closing while the update runs must show that box and leave the form
                    // undisposed.
                    form.Close();
                    Assert.True(Private.WaitFor(() => !closer.IsAlive));
                    Assert.NotNull(box);
                    Assert.False(form.IsDisposed);
                    Finish(form);
                    Private.Get<Button>(form, "play").PerformClick();
                    // HasLines with 1 waits until the log holds at least one full line.
                    Assert.True(Private.WaitFor(() => Programs.HasLines(Path.Combine(Folder, "game-client.log"), 1)));
                    // The line holds the program, an empty field and the folder; Folder ends with
                    // '/', trimmed here so /x/bin/ becomes /x/bin.
                    Assert.Equal("metin2client.exe||" + Folder.TrimEnd('/'), File.ReadAllText(Path.Combine(Folder, "game-client.log")).Trim());
                    Assert.True(form.IsDisposed || !form.Visible);
                }
            });
        }
    }
}
