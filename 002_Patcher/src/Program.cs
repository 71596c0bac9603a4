/*
 * Picks a mode from the command-line arguments: an offline self-test, an online check that fetches
 * the manifest and downloads its smallest file, a preview that renders the window to a PNG, or the
 * normal windowed patcher. The self-test and online modes write either a PASS line or the
 * exception text to a report file in the program folder, and return 0 or 1 as the exit code.
 * Normal mode holds a named mutex derived from the program folder, so only one patcher runs per
 * folder. The test helpers drive UpdateCore's validation, install and lock checks, and throw on
 * the first unexpected result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // TLS 1.2 is set before any HTTP client is created, so both the online check and the
        // window's downloads use it.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // The self-test returns before visual styles are set because it shows no UI.
        if (args.Length > 0 && args[0] == "--self-test") return SelfTest();
        if (args.Length > 0 && args[0] == "--verify-online")
        {
            try
            {
                using (var http = UpdateCore.Client())
                {
                    var manifest = UpdateCore.Manifest(http, CancellationToken.None).GetAwaiter().GetResult();
                    // Probing the smallest entry keeps the check cheap. On an empty file list,
                    // First throws, and the catch writes that exception.
                    var probe = manifest.files.OrderBy(x => x.size).First();
                    // A random GUID name keeps the probe from overwriting an existing file. The
                    // file is deleted once Download returns, because only a successful download
                    // matters here.
                    var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "download-probe-" + Guid.NewGuid().ToString("N"));
                    UpdateCore.Download(http, probe, file, _ => { }, CancellationToken.None).GetAwaiter().GetResult();
                    File.Delete(file);
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "online-check.txt"), "PASS HTTPS manifest " + manifest.version + "; " + manifest.files.Length + " validated entries; real download size/SHA256 verified");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure is written in full and returns 1, including a rejected manifest or a
                // failed download.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "online-check.txt"), ex.ToString());
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Preview needs exactly two arguments, and the second one is the output PNG path.
        if (args.Length == 2 && args[0] == "--preview")
        {
            using (var win = new PatcherWindow(AppDomain.CurrentDomain.BaseDirectory, true))
            {
                win.StartPosition = FormStartPosition.Manual;
                // The window sits far off screen so it is laid out without being visible. DoEvents
                // lets it handle pending layout and paint messages before DrawToBitmap captures
                // it.
                win.Location = new System.Drawing.Point(-20000, -20000);
                win.Show();
                Application.DoEvents();
                using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
                {
                    win.DrawToBitmap(bmp, new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size));
                    bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }
        var root = AppDomain.CurrentDomain.BaseDirectory;
        string hash;
        // The mutex name hashes the lowercased folder path, so the same folder spelled with
        // different casing gives the same name. Hex digits also keep the folder's backslashes out
        // of the name. Copies in two different folders get different names, so both can run.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "");
        bool created;
        using (var mutex = new Mutex(true, @"Local\MimeNexPatcher-" + hash, out created))
        {
            // When created is false, another process already owns this folder's mutex, so the
            // program shows a message and exits with 1.
            if (!created)
            {
                MessageBox.Show("Patcher dla tego folderu jest już uruchomiony.", "MimeNex");
                return 1;
            }
            // Run blocks until the window closes, and the mutex stays held until the using block
            // disposes it.
            Application.Run(new PatcherWindow(root, false));
        }
        return 0;
    }

    static void TestExtras()
    {
        // Sixty-four 'a' characters make a well-formed hex digest, so only the path decides
        // whether the entry is accepted.
        var m = new PatchManifest { extras = new[] { new PatchFile { path = "config.exe", size = 4, sha256 = new string('a', 64), url = "files/" + new string('a', 64) + ".data" } } };
        UpdateCore.ValidateExtras(m);
        m.extras[0].path = "../outside.exe";
        var rejected = false; try { UpdateCore.ValidateExtras(m); } catch (InvalidDataException) { rejected = true; }
        if (!rejected) throw new Exception("Unsafe extra accepted");
        // Null extras must pass validation without throwing.
        m.extras = null; UpdateCore.ValidateExtras(m);
    }

    static void TestTransactions()
    {
        // A fresh GUID folder under test-work keeps repeated runs from sharing files.
        var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "pack"));
        var stage = Path.Combine(root, "stage");
        Directory.CreateDirectory(Path.Combine(stage, "pobrane"));
        var files = new List<PatchFile>();
        foreach (var path in new[] { "pack/root.index", "pack/root.data", "config.exe" })
        {
            var target = UpdateCore.Target(root, path); File.WriteAllText(target, "original " + path);
            var source = Path.Combine(stage, "pobrane", Path.GetFileName(path)); File.WriteAllText(source, "updated " + path);
            files.Add(new PatchFile { path = path, size = new FileInfo(source).Length, sha256 = UpdateCore.Hash(source) });
        }
        var o0 = File.ReadAllText(UpdateCore.Target(root, files[0].path));
        var o1 = File.ReadAllText(UpdateCore.Target(root, files[1].path));
        // The second staged file is changed after its size and hash were recorded. Install must
        // then throw InvalidDataException and leave the first two targets with their original
        // text, so any file it already replaced has to be restored.
        File.AppendAllText(Path.Combine(stage, "pobrane", "root.data"), "tampered");
        bool rejected = false; try { UpdateCore.Install(root, files, stage); } catch (InvalidDataException) { rejected = true; }
        if (!rejected || File.ReadAllText(UpdateCore.Target(root, files[0].path)) != o0 || File.ReadAllText(UpdateCore.Target(root, files[1].path)) != o1) throw new Exception("Rollback failed");

        stage = Path.Combine(root, "success"); Directory.CreateDirectory(Path.Combine(stage, "pobrane"));
        foreach (var item in files)
        {
            var source = Path.Combine(stage, "pobrane", Path.GetFileName(item.path));
            // The entries are updated in place, so the same list now describes the new stage
            // folder.
            File.WriteAllText(source, "new valid " + item.path); item.size = new FileInfo(source).Length; item.sha256 = UpdateCore.Hash(source);
        }
        UpdateCore.Install(root, files, stage);
        foreach (var item in files) if (!UpdateCore.Matches(root, item)) throw new Exception("Install mismatch");

        // An exclusive handle with FileShare.None stands for a running client, and CheckClosed
        // must throw IOException while the handle is open.
        using (var locked = File.Open(UpdateCore.Target(root, files[0].path), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            rejected = false; try { UpdateCore.CheckClosed(root); } catch (IOException) { rejected = true; }
            if (!rejected) throw new Exception("Locked client accepted");
        }
    }

    static int SelfTest()
    {
        string error = "";
        try
        {
            TestTransactions();
            TestExtras();
            // Every allowed path gets an entry whose URL ends in the path's own extension, except
            // one executable that uses .data. This gives Validate a baseline it must accept.
            var m = new PatchManifest { version = "test", files = UpdateCore.Allowed.Select(p => new PatchFile { path = p, size = 1, sha256 = new string('a', 64), url = "files/" + new string('a', 64) + (p == "metin2client.exe" ? ".data" : Path.GetExtension(p)) }).ToArray() };
            UpdateCore.Validate(m);
            // Each case changes one field, expects a rejection, and then restores the field, so
            // the next case tests only its own fault.
            var first = m.files[0].path; m.files[0].path = "../outside.exe";
            bool rejected = false; try { UpdateCore.Validate(m); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Traversal accepted");
            m.files[0].path = first; var foreign = m.files[0].url; m.files[0].url = "https://other.example/file";
            rejected = false; try { UpdateCore.Validate(m); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Foreign URL accepted");
            // The second entry takes the first entry's path to create a duplicate.
            m.files[0].url = foreign; m.files[1].path = first;
            rejected = false; try { UpdateCore.Validate(m); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Duplicate accepted");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), "PASS: manifest allowlist, traversal/foreign URL/duplicate rejection, successful install, rollback after corrupted second file, locked client rejection");
            return 0;
        }
        catch (Exception ex) { error = ex.ToString(); }
        // The failure report is written after the catch, so an exception from any test, or from
        // the PASS write itself, ends up here.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), error);
        return 1;
    }
}
