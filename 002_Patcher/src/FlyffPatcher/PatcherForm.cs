/*
 * Keeps a game client folder in step with a signed manifest on an update server, then launches the
 * game. Run drives each pass: it fetches and checks the manifest, lets the launcher replace itself
 * if its own entry differs, builds one list row per folder, and asks VerifyAll which files are
 * missing or changed. On a repair pass those files are downloaded in parallel by DownloadAll and
 * Download, then checked again. Verification results are kept in a cache file so unchanged files
 * need no rehash. UI work and the shared counters stay on the UI thread, and hashing and file I/O
 * run on pool threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlyffPatcher
{
    // One window: client check and update.
    internal sealed class PatcherForm : Form
    {
        /// <summary>
        /// Used as the server root when no override is set in the environment; manifest, signature
        /// and files/ paths are appended to it.
        /// </summary>
        const string DefaultBaseUrl = "https://updates.example/patch/";
        // FLYFF_PATCH_URL and FLYFF_PATCH_KEY point the patcher at another server and its key.
        static string BaseUrl { get { return Environment.GetEnvironmentVariable("FLYFF_PATCH_URL") ?? DefaultBaseUrl; } }
        static string PatchKey { get { return Environment.GetEnvironmentVariable("FLYFF_PATCH_KEY") ?? DefaultPatchKey; } }
        const string Title = "Emberfall Online";
        /// <summary>
        /// Stored in the client root as one tab-separated line per path: path, expected size, last
        /// write time in ticks, and hash.
        /// </summary>
        const string CacheName = "patcher.cache";
        const string SelfName = "Patcher.exe";
        /// <summary>
        /// Upper bound on concurrent file downloads, enforced by the semaphore in DownloadAll.
        /// </summary>
        const int Parallel = 16;

        /// <summary>
        /// Palette; Panel doubles as the list background and the fill of disabled buttons.
        /// </summary>
        static readonly Color Back = Color.FromArgb(17, 15, 30);
        static readonly Color Panel = Color.FromArgb(30, 27, 48);
        static readonly Color Gold = Color.FromArgb(232, 190, 92);
        static readonly Color TextColor = Color.FromArgb(230, 226, 240);
        static readonly Color Muted = Color.FromArgb(150, 145, 170);
        static readonly Color Good = Color.FromArgb(120, 210, 140);
        static readonly Color Bad = Color.FromArgb(240, 120, 110);

        readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        readonly HttpClient http;
        readonly ListView list = new ListView();
        readonly ProgressBar bar = new ProgressBar();
        readonly Label status = new Label();
        readonly Button repair = new Button();
        readonly Button start = new Button();
        /// <summary>
        /// Maps a folder name from PatchCore.FolderOf to its list row, so SetRow can find it.
        /// </summary>
        readonly Dictionary<string, ListViewItem> rows = new Dictionary<string, ListViewItem>();
        /// <summary>
        /// Per-folder count of files the last VerifyAll found bad; DownloadAll subtracts successes
        /// from it to show how many are left.
        /// </summary>
        readonly Dictionary<string, int> toFix = new Dictionary<string, int>();
        readonly Dictionary<string, int> fixedCount = new Dictionary<string, int>();
        /// <summary>
        /// Set by each Run; StartGame does nothing while it is still null.
        /// </summary>
        Manifest manifest;
        /// <summary>
        /// Both the Shown handler and the repair button call Run; all calls happen on the UI
        /// thread, so a plain flag is enough to stop overlapping passes.
        /// </summary>
        bool busy;

        PatcherForm()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Allow 16 downloads in flight instead of the default 2 per host.
            ServicePointManager.DefaultConnectionLimit = 32;
            // The long timeout applies per request, leaving room for large files to stream.
            http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("FlyffPatcher/1");

            Text = "Emberfall Online Patcher";
            // A missing or unreadable icon only leaves the default one.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            ClientSize = new Size(640, 520);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            ForeColor = TextColor;
            Font = new Font("Segoe UI", 9.5F);

            var title = new Label
            {
                Text = Title,
                Font = new Font("Segoe UI Semibold", 18F),
                ForeColor = Gold,
                AutoSize = false,
                Bounds = new Rectangle(20, 14, 600, 38)
            };
            var sub = new Label
            {
                Text = "Client check and update",
                ForeColor = Muted,
                AutoSize = false,
                Bounds = new Rectangle(22, 50, 600, 20)
            };

            list.View = View.Details;
            list.FullRowSelect = true;
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.BackColor = Panel;
            list.ForeColor = TextColor;
            list.BorderStyle = BorderStyle.None;
            list.Bounds = new Rectangle(20, 80, 600, 320);
            list.Columns.Add("Folder", 220);
            list.Columns.Add("Files", 100, HorizontalAlignment.Right);
            list.Columns.Add("Status", 260);

            bar.Bounds = new Rectangle(20, 412, 600, 14);
            status.Bounds = new Rectangle(20, 432, 600, 36);
            status.ForeColor = Muted;
            status.UseMnemonic = false; // paths contain & and would hide letters

            // The doubled ampersand shows a single & on the button rather than marking a mnemonic.
            StyleButton(repair, "Repair && Download", new Rectangle(20, 472, 290, 36), false);
            StyleButton(start, "Start Game", new Rectangle(330, 472, 290, 36), true);
            start.Enabled = false;

            repair.Click += async (s, e) => await Run(true);
            start.Click += (s, e) => StartGame();
            // The first pass only checks the client; downloading waits for the repair button.
            Shown += async (s, e) => await Run(false);

            Controls.AddRange(new Control[] { title, sub, list, bar, status, repair, start });
        }

        static void StyleButton(Button b, string text, Rectangle r, bool primary)
        {
            b.Text = text;
            b.Bounds = r;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Gold;
            b.BackColor = primary ? Gold : Back;
            b.ForeColor = primary ? Back : Gold;
            b.Font = new Font("Segoe UI Semibold", 10.5F);
            b.Cursor = Cursors.Hand;
            // Flat buttons keep their colors when disabled, so this recolors them: Panel fill and
            // Muted border while disabled, the original colors once enabled.
            b.EnabledChanged += (s, e) =>
            {
                b.BackColor = !b.Enabled ? Panel : (primary ? Gold : Back);
                b.FlatAppearance.BorderColor = b.Enabled ? Gold : Muted;
            };
        }

        void SetStatus(string text, Color color)
        {
            status.Text = text;
            status.ForeColor = color;
        }

        // ---------- tasks ----------

        async Task Run(bool full)
        {
            // A click that arrives while a pass is running is dropped, not queued.
            if (busy)
            {
                return;
            }
            busy = true;
            repair.Enabled = start.Enabled = false;
            try
            {
                SetStatus("Connecting to the patch server…", Muted);
                manifest = await FetchManifest();
                if (await SelfUpdate())
                {
                    // SelfUpdate has started the new copy and closed this form; the finally block
                    // still runs.
                    return; // the real patcher is restarting
                }
                BuildRows();
                // VerifyAll is handed over as a callback along with the full flag.
                var need = await PatchCore.FindWork(VerifyAll, full);
                if (need.Count > 0 && full)
                {
                    await DownloadAll(need);
                    // After downloading, a normal check runs again; freshly written files have new
                    // write times, so they miss the cache and are hashed.
                    need = await VerifyAll(false);
                }
                if (need.Count == 0)
                {
                    SetStatus("Your client is up to date (patch " + manifest.Patch + "). Press Start Game to play.", Good);
                    start.Enabled = true;
                }
                else
                {
                    SetStatus(need.Count + " file(s) are missing or outdated. Press Repair & Download.", Gold);
                }
            }
            catch (Exception e)
            {
                // Any failure, from network, signature or download, ends up here as a status line
                // and leaves Start Game disabled.
                SetStatus("Could not finish: " + e.Message, Bad);
            }
            finally
            {
                busy = false;
                repair.Enabled = true;
                bar.Value = 0;
            }
        }

        async Task<Manifest> FetchManifest()
        {
            // A CDN in between can answer before it has caught up with a fresh publish.
            // Wait and retry rather than failing, and never accept an answer whose
            // signature does not hold.
            for (int attempt = 0; ; attempt++)
            {
                // The tick count makes each URL unique so caches in between cannot answer with a
                // stored copy.
                var json = await http.GetByteArrayAsync(BaseUrl + "manifest.txt?" + DateTime.UtcNow.Ticks);
                var sig = await http.GetByteArrayAsync(BaseUrl + "manifest.sig?" + DateTime.UtcNow.Ticks);
                if (PatchCore.Verify(json, sig, PatchKey))
                {
                    return PatchCore.Parse(json);
                }
                // Two attempts in all: a failed signature on the first waits three seconds and
                // retries, one on the second throws. Network errors from the downloads are not
                // retried here.
                if (attempt >= 1)
                {
                    throw new InvalidOperationException("the patch list failed its signature check; nothing was changed");
                }
                await Task.Delay(3000);
            }
        }

        // The launcher updates itself the same safe way: verified first, then a
        // restart into the new copy. If anything fails the current one stays.
        async Task<bool> SelfUpdate()
        {
            string self = Application.ExecutablePath;
            var backup = Path.Combine(root, "Patcher.exe.old");
            // Removes the copy left behind by the previous self-update; failure to delete is
            // ignored and retried next run.
            try { if (File.Exists(backup)) { File.Delete(backup); } } catch { }

            var me = manifest.Entries.FirstOrDefault(e => string.Equals(e.Path, SelfName, StringComparison.OrdinalIgnoreCase));
            // The hash strings are compared exactly, so the manifest must list them in the form
            // PatchCore.Sha256File returns.
            if (me == null || await Task.Run(() => PatchCore.Sha256File(self)) == me.Sha256)
            {
                return false; // already current, or this build carries no launcher copy
            }

            SetStatus("Updating the patcher…", Muted);
            var fresh = Path.Combine(root, "Patcher.exe.tmp-patch");
            // The target already ends in .tmp-patch, so Download writes and verifies straight into
            // it without a rename.
            await Task.Run(() => Download(me, fresh));

            // The running executable is moved aside first; if placing the new one fails, the old
            // one is moved back and the error surfaces in Run.
            File.Move(self, backup);
            try { File.Move(fresh, self); }
            catch { File.Move(backup, self); throw; }
            var psi = new ProcessStartInfo(self) { WorkingDirectory = root, UseShellExecute = false };
            Process.Start(psi);
            Close();
            return true;
        }

        void BuildRows()
        {
            list.BeginUpdate();
            list.Items.Clear();
            rows.Clear();
            // Rows cover every manifest entry, the launcher's own included; Game files sorts first
            // because its key is replaced by an empty string.
            var folders = manifest.Entries
                .GroupBy(e => PatchCore.FolderOf(e.Path))
                .OrderBy(g => g.Key == "Game files" ? "" : g.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var f in folders)
            {
                var item = new ListViewItem(new[] { f.Key, f.Count().ToString("N0"), "Waiting" })
                {
                    ForeColor = Muted,
                    UseItemStyleForSubItems = true
                };
                list.Items.Add(item);
                rows[f.Key] = item;
            }
            list.EndUpdate();
        }

        void SetRow(string folder, string text, Color color)
        {
            ListViewItem item;
            // Folders without a row are ignored.
            if (!rows.TryGetValue(folder, out item)) { return; }
            item.SubItems[2].Text = text;
            item.ForeColor = color;
        }

        // ---------- verification ----------

        async Task<List<Entry>> VerifyAll(bool full)
        {
            var cache = LoadCache();
            var need = new List<Entry>();
            // The launcher entry is left out here since SelfUpdate handles it.
            var entries = manifest.Entries.Where(e => !string.Equals(e.Path, SelfName, StringComparison.OrdinalIgnoreCase)).ToList();
            var byFolder = entries.GroupBy(e => PatchCore.FolderOf(e.Path));
            bar.Maximum = Math.Max(1, entries.Count);
            bar.Value = 0;
            toFix.Clear();

            foreach (var g in byFolder)
            {
                SetRow(g.Key, "Checking…", Gold);
                SetStatus((full ? "Checking every file in " : "Checking ") + g.Key + "…", Muted);
                var folder = g;
                // Hashing a folder runs on a pool thread; the await returns to the UI thread for
                // the row and bar updates.
                var missing = await Task.Run(() => folder.Where(e => !IsGood(e, cache, full)).ToList());
                need.AddRange(missing);
                toFix[g.Key] = missing.Count;
                SetRow(g.Key, missing.Count == 0 ? "OK" : missing.Count + " to fix", missing.Count == 0 ? Good : Gold);
                bar.Value = Math.Min(bar.Maximum, bar.Value + g.Count());
            }
            // rows is built from all entries while this loop skips the launcher entry, so Game
            // files can have no group here; without this it would stay at Waiting.
            if (rows.ContainsKey("Game files") && !toFix.ContainsKey("Game files"))
            {
                SetRow("Game files", "OK", Good);
            }
            await Task.Run(() => SaveCache(cache));
            return need;
        }

        /// <summary>
        /// RSA key in its XML key form, passed to PatchCore.Verify with the manifest and signature
        /// when no key is set in the environment.
        /// </summary>
        const string DefaultPatchKey = "<RSAKeyValue><Modulus>sp36EFiaRUu3tDSQ0ChIROITz8csU952+8hGHkSKxgXBCjD+XSqiv4lfzSpKH1x8ENFMLGVgyWV1tM3QfRDGE/l3HQITu0P1ZflbvDZ4ZZDpF4FKIYtCJZ1DM7YqZQeMePWDs8oTsn0X1s6OI8lCXLgGsObM5Kspkf66VB+oK9RYInQtGNZiB+6cMJYDHy3cIMkgjbTKrAuCP62zWXOL1L5GHB5NP+PMYbm+zzmZ5WSVguJXZLXCRlq0+0605QR6Rnw74e5A2eN472LuLUh5eWosHrMis/T6vNXEMYBHyCxk1s0PdfHkzdEWJITCxFXFlwEshqpEb3fjr3Wg2r2UxGMur2Uw+ZHTzj1ZAOe/G+bC0K7dt22c0+4CMz6T6m1e2FAueBGBZ/kd+442wWbzCt6QpXo/EtAHwKbIcpQ9erWnQiI53zkTe+RajHJzde7bv1TeKhDzgvy2oFA0xlCvrjGkIgrDhVqpbItHyW274xpUdjrTJwhyObSLAfRReF2B</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Tests cheapest first: existence, then the Keep flag, which accepts any existing file
        /// whatever its content, then size, then the cache, and only then a full hash.
        /// </summary>
        bool IsGood(Entry e, Dictionary<string, string[]> cache, bool full)
        {
            string file = Path.Combine(root, e.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(file);
            if (!info.Exists) { return false; }
            if (e.Keep) { return true; }
            if (info.Length != e.Size) { return false; }
            string key = info.LastWriteTimeUtc.Ticks.ToString();
            // IsGood runs off the UI thread, so every access to the shared cache dictionary is
            // taken under its lock.
            lock (cache)
            {
                string[] c;
                // Example: entry size 1024, file size 1024, write time X, cached row "1024, X, h":
                // the result is h compared with the manifest hash, with no hashing. A full check
                // skips this and always rehashes.
                if (!full && cache.TryGetValue(e.Path, out c) && c[0] == e.Size.ToString() && c[1] == key)
                {
                    return c[2] == e.Sha256;
                }
            }
            string hash = PatchCore.Sha256File(file);
            // The fresh hash is stored even when it does not match, so an unchanged bad file is
            // not hashed again next time.
            lock (cache) { cache[e.Path] = new[] { e.Size.ToString(), key, hash }; }
            return hash == e.Sha256;
        }

        Dictionary<string, string[]> LoadCache()
        {
            // Keys ignore case, matching the case-insensitive file system.
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(root, CacheName)))
                {
                    var p = line.Split('\t');
                    // Lines without exactly four fields are skipped.
                    if (p.Length == 4) { d[p[0]] = new[] { p[1], p[2], p[3] }; }
                }
            }
            catch (IOException) { }
            return d;
        }

        void SaveCache(Dictionary<string, string[]> cache)
        {
            try
            {
                // Rows from earlier runs are written back as well as this run's.
                File.WriteAllLines(Path.Combine(root, CacheName), cache.Select(kv => kv.Key + "\t" + string.Join("\t", kv.Value)));
            }
            catch (IOException) { }
        }

        // ---------- download ----------

        async Task DownloadAll(List<Entry> need)
        {
            // The floor of 1 keeps the permille division below defined when every size is zero.
            long total = Math.Max(1, need.Sum(e => e.Size));
            long done = 0;
            int filesDone = 0;
            fixedCount.Clear();
            // The bar counts in thousandths of the total bytes.
            bar.Maximum = 1000;
            bar.Value = 0;
            var gate = new SemaphoreSlim(Parallel);
            var failures = new List<string>();

            // Every task starts at once and waits at the gate; continuations return to the UI
            // thread, so the counters and controls below are only touched there.
            var tasks = need.Select(async e =>
            {
                await gate.WaitAsync();
                try
                {
                    string target = Path.Combine(root, e.Path.Replace('/', Path.DirectorySeparatorChar));
                    Exception last = null;
                    // Up to three attempts, waiting 1, 2 and 3 seconds after each failure; the
                    // wait also follows the last one.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            await Task.Run(() => Download(e, target));
                            last = null;
                            break;
                        }
                        catch (Exception ex)
                        {
                            last = ex;
                            await Task.Delay(1000 * (attempt + 1));
                        }
                    }

                    string folder = PatchCore.FolderOf(e.Path);
                    if (last != null)
                    {
                        // A failed file does not stop the others; failures are reported together
                        // once all tasks finish.
                        failures.Add(e.Path + ": " + last.Message);
                        SetRow(folder, "Failed: " + Path.GetFileName(e.Path), Bad);
                        return;
                    }

                    int c;
                    fixedCount.TryGetValue(folder, out c);
                    fixedCount[folder] = ++c;
                    // Example: 5 files to fix in a folder, third success: c is 3 and the row reads
                    // "Downloading… 2 left"; at the fifth it reads "5 fixed".
                    int remaining = toFix[folder] - c;
                    SetRow(folder, remaining == 0 ? c + " fixed" : "Downloading… " + remaining + " left", remaining == 0 ? Good : Gold);
                    done += e.Size;
                    filesDone++;
                    // Example: 300 MB done of 1200 MB gives 250 of 1000; the shifts by 20 show
                    // whole megabytes, rounded down.
                    bar.Value = (int)Math.Min(1000, done * 1000 / total);
                    SetStatus("Downloading " + filesDone.ToString("N0") + " of " + need.Count.ToString("N0") +
                              " files (" + (done >> 20).ToString("N0") + " / " + (total >> 20).ToString("N0") + " MB)", Muted);
                }
                finally
                {
                    gate.Release();
                }
            }).ToList();

            await Task.WhenAll(tasks);
            if (failures.Count > 0)
            {
                throw new InvalidOperationException(failures.Count + " file(s) could not be downloaded, first: " + failures[0]);
            }
        }

        void Download(Entry e, string target)
        {
            // When the caller already passes a temp name, the file is written in place and no
            // rename follows.
            string temp = target.EndsWith(".tmp-patch") ? target : target + ".tmp-patch";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try
            {
                // Files are addressed by their content hash, gzip-compressed. Blocking on Result
                // is fine here because Download only runs on pool threads.
                using (var resp = http.GetAsync(BaseUrl + "files/" + e.Sha256 + ".gz", HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    resp.EnsureSuccessStatusCode();
                    using (var net = resp.Content.ReadAsStreamAsync().Result)
                    using (var gz = new GZipStream(net, CompressionMode.Decompress))
                    using (var sha = SHA256.Create())
                    using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[1 << 16];
                        long written = 0;
                        int read;
                        while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The hash is computed while writing, so the file is never read back.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            fs.Write(buffer, 0, read);
                            written += read;
                            // Stops oversized streams as soon as they pass the expected size, not
                            // after writing them out.
                            if (written > e.Size) { throw new InvalidDataException("file is larger than expected"); }
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        if (written != e.Size || PatchCore.Hex(sha.Hash) != e.Sha256)
                        {
                            throw new InvalidDataException("downloaded file failed its check");
                        }
                    }
                }
                // The move happens after the using block so the write handle is closed first.
                if (temp != target)
                {
                    if (File.Exists(target))
                    {
                        // File.Delete fails on read-only files, so attributes are reset first.
                        File.SetAttributes(target, FileAttributes.Normal);
                        File.Delete(target);
                    }
                    File.Move(temp, target);
                }
            }
            catch (AggregateException ae) { TryDelete(temp); throw ae.InnerException ?? ae; }
            catch { TryDelete(temp); throw; }
        }

        static void TryDelete(string file)
        {
            try { if (File.Exists(file)) { File.Delete(file); } } catch { }
        }

        // ---------- game ----------

        void StartGame()
        {
            if (manifest == null) { return; }
            try
            {
                // The game is started from the client root and given the manifest patch number
                // after --patcher.
                var psi = new ProcessStartInfo(Path.Combine(root, "Neuz.exe"), "--patcher " + manifest.Patch)
                {
                    WorkingDirectory = root,
                    UseShellExecute = false
                };
                Process.Start(psi);
                // The patcher closes only after the game process has started; a start error keeps
                // it open with the message.
                Close();
            }
            catch (Exception e)
            {
                SetStatus("Could not start the game: " + e.Message, Bad);
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PatcherForm());
        }
    }
}
