/*
 * Builds a fixed-size window that checks the client folder against a downloaded manifest,
 * downloads the files that fail the check into a timestamped staging folder, installs them, and
 * then lets the player start the game. Run drives this flow on the UI thread with awaits, moves
 * file checks and the install onto the thread pool, and sends download progress back through UI.
 * The fields busy, ready, cancellation and manifest tie Run to the Cancel button, to FormClosing
 * and to Launch. Launch works only after a Run that finished, and a close requested mid-run is put
 * off until Run's finally block. Preview mode fills the list with fixed demo rows instead of
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class PatcherWindow : Form
{
    /// <summary>
    /// Blue fills every styled button, and TextBlue is the default text colour for the form, the
    /// list and most labels.
    /// </summary>
    static readonly Color Blue = Color.FromArgb(48, 99, 165), TextBlue = Color.FromArgb(184, 210, 242);
    readonly string folder;
    readonly ListView files = new ListView();
    readonly Label status, current, total, transfer, version;
    readonly BlueProgress one, all;
    readonly Button start = new Button(), check = new Button(), cancel = new Button();
    /// <summary>
    /// A new source is created for each Run and is disposed and set to null in its finally block,
    /// so the Cancel button and FormClosing reach a live token only while a run is in progress.
    /// </summary>
    CancellationTokenSource cancellation;
    /// <summary>
    /// busy blocks a second Run from starting, ready is set only when a Run reaches its end without
    /// error or cancel, and closeWhenDone records a close that was requested during a run.
    /// </summary>
    bool busy, ready, closeWhenDone;
    /// <summary>
    /// Holds the manifest from the latest Run, and Launch reads the game executable's entry from
    /// it.
    /// </summary>
    PatchManifest manifest;
    Image logo;

    public PatcherWindow(string root, bool preview)
    {
        folder = root;
        // Setting MinimumSize and MaximumSize to the size that results from ClientSize stops the
        // window from being resized.
        Text = "MimeNex — Patcher"; ClientSize = new Size(960, 620); MinimumSize = MaximumSize = Size;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = Color.FromArgb(9, 17, 29); ForeColor = TextBlue; Font = new Font("Segoe UI", 9F); DoubleBuffered = true;
        using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("MimeNex.ico")) if (icon != null) Icon = new Icon(icon);
        // Image.FromStream needs its stream to stay open for as long as the image lives, so
        // copying it into a new Bitmap lets both the stream and the decoded image be disposed at
        // once.
        using (Stream file = Assembly.GetExecutingAssembly().GetManifestResourceStream("MimeNex.logo")) if (file != null) using (Image image = Image.FromStream(file)) logo = new Bitmap(image);

        Panel banner = new Panel { Location = new Point(18, 15), Size = new Size(924, 155), BackColor = Color.FromArgb(12, 23, 39) };
        banner.Paint += delegate(object s, PaintEventArgs e)
        {
            using (LinearGradientBrush brush = new LinearGradientBrush(banner.ClientRectangle, Color.FromArgb(14, 29, 49), Color.FromArgb(9, 17, 29), 0F)) e.Graphics.FillRectangle(brush, banner.ClientRectangle);
            // Fits the logo inside 440 by 125 pixels and keeps its aspect ratio; an 880 by 200
            // logo gives min(0.5, 0.625) = 0.5 and is drawn at 440 by 100.
            if (logo != null) { float scale = Math.Min(440F / logo.Width, 125F / logo.Height); e.Graphics.DrawImage(logo, 20, 10, logo.Width * scale, logo.Height * scale); }
            using (Pen pen = new Pen(Color.FromArgb(45, 68, 98))) e.Graphics.DrawLine(pen, 0, 154, 924, 154);
        };
        Controls.Add(banner);
        LabelAt(banner, "TWÓJ ŚWIAT. TWOJE ZASADY.", 30, 132, 430, 18, 8, TextBlue);
        LabelAt(banner, "WRÓĆ DO ŚWIATA.", 580, 34, 310, 25, 14, Color.White);
        LabelAt(banner, "Zostań legendą.", 580, 62, 310, 32, 20, Color.FromArgb(119, 176, 244));
        LabelAt(banner, "Oficjalny program aktualizacji", 582, 109, 310, 22, 9, TextBlue);

        Frame main = new Frame { Location = new Point(18, 184), Size = new Size(654, 271), Heading = "PLIKI KLIENTA" };
        Controls.Add(main);
        files.SetBounds(12, 45, 630, 213); files.View = View.Details; files.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        files.FullRowSelect = true; files.MultiSelect = false; files.BorderStyle = BorderStyle.None; files.BackColor = main.BackColor;
        files.ForeColor = TextBlue; files.Columns.Add("Plik", 340); files.Columns.Add("Rozmiar", 110, HorizontalAlignment.Right);
        // With OwnerDraw set, the header and the cells are painted only by the handlers below.
        files.Columns.Add("Stan", 178); files.OwnerDraw = true;
        files.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            using (SolidBrush header = new SolidBrush(Color.FromArgb(22, 40, 61))) e.Graphics.FillRectangle(header, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, files.Font, Rectangle.Inflate(e.Bounds, -7, 0), TextBlue, TextFormatFlags.VerticalCenter);
        };
        // The empty handler leaves all row painting to DrawSubItem, which is raised once for each
        // column.
        files.DrawItem += delegate(object sender, DrawListViewItemEventArgs e) { };
        files.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e)
        {
            // The selected row gets a brighter fill, and every other row blends into the frame
            // background.
            using (SolidBrush row = new SolidBrush(e.Item.Selected ? Color.FromArgb(27, 53, 82) : main.BackColor)) e.Graphics.FillRectangle(row, e.Bounds);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            if (e.ColumnIndex == 1) flags |= TextFormatFlags.Right;
            // The size column is right-aligned, and the status column is drawn green only when its
            // text is the up-to-date status that Run sets.
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, files.Font, Rectangle.Inflate(e.Bounds, -6, 0), e.ColumnIndex == 2 && e.SubItem.Text == "Aktualny" ? Color.FromArgb(143, 196, 171) : TextBlue, flags);
        };
        // A 1 by 22 pixel image list sets the row height to 22 pixels without showing any icon.
        files.SmallImageList = new ImageList { ImageSize = new Size(1, 22) };
        main.Controls.Add(files);

        Frame right = new Frame { Location = new Point(690, 184), Size = new Size(252, 271), Heading = "MIMENEX" };
        Controls.Add(right);
        Link(right, "Discord", "Dołącz do społeczności", 51, delegate { OpenUrl("https://discord.gg/XXXXXXXX"); });
        Link(right, "Strona serwera", "Aktualności i konto gracza", 116, delegate { OpenUrl("https://game-server.example/"); });
        Link(right, "Ustawienia gry", "Rozdzielczość i dźwięk", 181, Settings);

        status = new Label { Location = new Point(20, 466), Size = new Size(650, 25), AutoEllipsis = true, Text = "Gotowy do sprawdzenia klienta.", Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        Controls.Add(status);
        current = new Label { Location = new Point(20, 501), Size = new Size(650, 20), Text = "Bieżący plik" }; Controls.Add(current);
        one = new BlueProgress { Location = new Point(20, 524), Size = new Size(650, 9) }; Controls.Add(one);
        total = new Label { Location = new Point(20, 545), Size = new Size(650, 20), Text = "Postęp całkowity" }; Controls.Add(total);
        all = new BlueProgress { Location = new Point(20, 570), Size = new Size(650, 9) }; Controls.Add(all);
        transfer = new Label { Location = new Point(20, 591), Size = new Size(660, 20), Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(117, 150, 187) };
        Controls.Add(transfer);

        StyleButton(start, "START GRY", 690, 481, 252, 53); start.Font = new Font("Georgia", 15F, FontStyle.Bold); start.Enabled = false;
        start.Click += delegate { Launch(); }; Controls.Add(start);
        StyleButton(check, "Sprawdź pliki", 690, 547, 150, 30); check.Click += async delegate { await Run(); }; Controls.Add(check);
        StyleButton(cancel, "Anuluj", 849, 547, 93, 30); cancel.Enabled = false;
        cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); }; Controls.Add(cancel);
        version = new Label { Location = new Point(690, 590), Size = new Size(252, 20), Text = "PATCHER 2.1.1 · MIMENEX", Font = new Font("Segoe UI", 8F), TextAlign = ContentAlignment.MiddleCenter };
        Controls.Add(version);
        // While busy, the close is cancelled and the token is triggered, and Run's finally block
        // calls Close again, which then goes through because busy is false.
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (!busy) return;
            e.Cancel = true;
            closeWhenDone = true;
            cancellation.Cancel();
            status.Text = "Kończenie operacji…";
        };
        // Preview lists UpdateCore.Allowed plus config.exe, guesses each size from the name's
        // ending and marks every row current, with no network or disk checks. Start is enabled,
        // but ready stays false, so Launch returns without doing anything.
        if (preview)
        {
            foreach (string name in UpdateCore.Allowed.Concat(new[] { "config.exe" }))
                files.Items.Add(new ListViewItem(new[] { name, name.EndsWith("data") ? "310 MB" : "28 KB", "Aktualny" }));
            status.Text = "Klient aktualny. Widzimy się w grze!";
            current.Text = "Wszystkie pliki sprawdzone";
            total.Text = "Postęp całkowity — 8 z 8 plików";
            one.Value = all.Value = 100; transfer.Text = "Pliki zweryfikowane · gotowy do gry"; start.Enabled = true;
        }
        else Shown += async delegate { await Run(); };
    }

    /// <summary>
    /// size is a point size in Georgia, and the label is transparent so the banner gradient shows
    /// through it.
    /// </summary>
    static Label LabelAt(Control parent, string text, int x, int y, int w, int h, int size, Color color)
    {
        Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = color, BackColor = Color.Transparent, Font = new Font("Georgia", size) };
        parent.Controls.Add(label);
        return label;
    }

    static void StyleButton(Button b, string text, int x, int y, int w, int h)
    {
        b.Text = text; b.SetBounds(x, y, w, h); b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Color.FromArgb(69, 105, 151); b.BackColor = Blue; b.ForeColor = Color.White; b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Makes a two-line, left-aligned button that runs action when clicked.
    /// </summary>
    void Link(Control parent, string title, string subtitle, int y, Action action)
    {
        Button b = new Button();
        StyleButton(b, title + Environment.NewLine + subtitle, 13, y, 226, 52);
        b.TextAlign = ContentAlignment.MiddleLeft; b.Padding = new Padding(10, 0, 0, 0); b.BackColor = Color.FromArgb(21, 39, 62);
        b.Click += delegate { action(); };
        parent.Controls.Add(b);
    }

    void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "MimeNex"); }
    }

    /// <summary>
    /// Looks for config.exe and then Config.exe in the client folder, and starts the first one
    /// found with the folder as working directory.
    /// </summary>
    void Settings()
    {
        string file = Path.Combine(folder, "config.exe");
        if (!File.Exists(file)) file = Path.Combine(folder, "Config.exe");
        if (!File.Exists(file)) { MessageBox.Show(this, "W folderze klienta nie ma programu ustawień config.exe.", "MimeNex"); return; }
        try { Process.Start(new ProcessStartInfo(file) { WorkingDirectory = folder, UseShellExecute = true }); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "MimeNex"); }
    }

    /// <summary>
    /// Converts bytes to megabytes with one decimal place in invariant culture; 5,767,168 bytes
    /// gives "5.5 MB".
    /// </summary>
    static string Bytes(long value) { return (value / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB"; }

    /// <summary>
    /// Posts the action to the UI thread, so the download progress callback can update controls
    /// whatever thread raises it. Posts stop once the form is disposed.
    /// </summary>
    void UI(Action action) { if (!IsDisposed) BeginInvoke(action); }

    async Task Run()
    {
        if (busy) return;
        // Resets all progress and state; start stays disabled unless this run reaches its
        // successful end.
        busy = true; ready = false; start.Enabled = check.Enabled = false; cancel.Enabled = true; one.Value = all.Value = 0;
        files.Items.Clear(); cancellation = new CancellationTokenSource(); CancellationToken token = cancellation.Token;
        try
        {
            // The thrown IOException goes to the general catch below, which logs it and shows the
            // message.
            if (!File.Exists(Path.Combine(folder, "metin2client.exe"))) throw new IOException("Umieść patcher w folderze gry, obok metin2client.exe.");
            status.Text = "Sprawdzanie aktualizacji…";
            using (HttpClient client = UpdateCore.Client())
            {
                // Rows are added in manifest order, so row i always matches manifest.files[i], and
                // the later index lookups depend on this.
                manifest = await UpdateCore.Manifest(client, token); version.Text = "WERSJA " + manifest.version;
                foreach (PatchFile f in manifest.files) files.Items.Add(new ListViewItem(new[] { f.path, Bytes(f.size), "Sprawdzanie" }));
                List<PatchFile> changed = new List<PatchFile>();
                for (int i = 0; i < manifest.files.Length; i++)
                {
                    token.ThrowIfCancellationRequested(); PatchFile f = manifest.files[i];
                    current.Text = "Sprawdzanie: " + f.path;
                    // The token only stops the check from starting; a check that is already
                    // running is not interrupted.
                    bool upToDate = await Task.Run(delegate { return UpdateCore.Matches(folder, f); }, token);
                    files.Items[i].SubItems[2].Text = upToDate ? "Aktualny" : "Do pobrania";
                    if (!upToDate) changed.Add(f);
                    // Overall progress counts checked files here; 3 of 8 files gives 300 / 8 = 37.
                    all.Value = (i + 1) * 100 / manifest.files.Length;
                }
                if (changed.Count > 0)
                {
                    // Runs before any download, and any exception it throws ends the run through
                    // the general catch.
                    await Task.Run(delegate { UpdateCore.CheckClosed(folder); }, token);
                    // Each run stages into its own folder named to the millisecond, and downloads
                    // go into its pobrane subfolder under the file name alone.
                    string stage = Path.Combine(folder, "Aktualizacje-kopie", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                    Directory.CreateDirectory(Path.Combine(stage, "pobrane"));
                    // bytes is the total size to download and sets the overall percentage, while
                    // done adds up the sizes of files already finished.
                    long bytes = changed.Sum(delegate(PatchFile x) { return x.size; }), done = 0;
                    Stopwatch timer = Stopwatch.StartNew();
                    foreach (PatchFile f in changed)
                    {
                        token.ThrowIfCancellationRequested();
                        // changed holds the same PatchFile instances as the manifest, so a lookup
                        // by reference finds the file's row.
                        int index = Array.IndexOf(manifest.files, f);
                        files.Items[index].SubItems[2].Text = "Pobieranie";
                        files.Items[index].Selected = true;
                        files.EnsureVisible(index);
                        status.Text = "Pobieranie aktualizacji…"; current.Text = "Bieżący plik — " + f.path;
                        // Captures the bytes finished before this file, so the callback can add n,
                        // the bytes received so far for the current file.
                        long baseDone = done;
                        await UpdateCore.Download(client, f, Path.Combine(stage, "pobrane", Path.GetFileName(f.path)), delegate(long n)
                        {
                            UI(delegate
                            {
                                // With bytes = 200 MB, baseDone = 50 MB and n = 25 MB, the overall
                                // bar shows 75 * 100 / 200 = 37 after integer division.
                                one.Value = (int)(n * 100 / f.size); all.Value = (int)((baseDone + n) * 100 / bytes);
                                total.Text = "Postęp całkowity — " + Bytes(baseDone + n) + " / " + Bytes(bytes);
                                // Speed is averaged over the whole time since downloads began,
                                // with a floor of 0.1 s. At 75 MB after 15 s the speed is 5 MB/s,
                                // so 125 MB left gives 25 s, rounded up.
                                double speed = (baseDone + n) / Math.Max(.1, timer.Elapsed.TotalSeconds);
                                transfer.Text = Bytes((long)speed) + "/s · " + (speed > 0 ? "pozostało około " + Math.Ceiling((bytes - baseDone - n) / speed) + " s" : "łączenie…");
                            });
                        }, token);
                        done += f.size; files.Items[index].SubItems[2].Text = "Zweryfikowany";
                    }
                    // This check stops a cancel made during the last download from going on to the
                    // install.
                    token.ThrowIfCancellationRequested();
                    // Cancel is disabled and Install gets no token, so the button cannot interrupt
                    // the install once it starts.
                    cancel.Enabled = false; status.Text = "Instalowanie i sprawdzanie plików…";
                    await Task.Run(delegate { UpdateCore.Install(folder, changed, stage); });
                    // After a successful install, every row is marked current, including files
                    // that were already current.
                    foreach (ListViewItem item in files.Items) item.SubItems[2].Text = "Aktualny";
                }
                token.ThrowIfCancellationRequested();
                ready = true; start.Enabled = true; one.Value = all.Value = 100;
                status.Text = "Klient aktualny. Widzimy się w grze!"; current.Text = "Wszystkie pliki sprawdzone";
                total.Text = "Postęp całkowity — " + manifest.files.Length + " z " + manifest.files.Length + " plików";
                transfer.Text = "Pliki sprawdzone · gotowy do gry";
            }
        }
        catch (OperationCanceledException) { status.Text = "Aktualizacja anulowana. Możesz sprawdzić pliki ponownie."; transfer.Text = ""; }
        catch (Exception e)
        {
            status.Text = "Nie udało się zakończyć aktualizacji."; transfer.Text = e.Message;
            // Appends a UTC round-trip timestamp and the full exception text. A failure to write
            // the log is swallowed, so it cannot replace the original error.
            try { File.AppendAllText(Path.Combine(folder, "Patcher.log"), DateTime.UtcNow.ToString("o") + " " + e + Environment.NewLine); } catch { }
            MessageBox.Show(this, e.Message, "MimeNex — aktualizacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            // Runs on success, cancel and error alike. Nulling cancellation makes later Cancel
            // clicks do nothing until the next run.
            busy = false; check.Enabled = true; cancel.Enabled = false; cancellation.Dispose(); cancellation = null;
            // Completes a close that FormClosing put off while busy.
            if (closeWhenDone) Close();
        }
    }

    void Launch()
    {
        // Launching requires a Run that finished since the last reset.
        if (!ready || busy) return;
        try
        {
            // First throws if the manifest has no entry for the game executable, and the catch
            // below shows that message.
            PatchFile game = manifest.files.First(delegate(PatchFile x) { return x.path == "metin2client.exe"; });
            // Checks the game executable again, so a file changed after the update blocks the
            // launch.
            if (!UpdateCore.Matches(folder, game)) throw new IOException("Plik gry zmienił się. Sprawdź aktualizacje ponownie.");
            Process.Start(new ProcessStartInfo(Path.Combine(folder, "metin2client.exe")) { WorkingDirectory = folder, UseShellExecute = true });
            // The patcher closes only after the game process has been started.
            Close();
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "MimeNex"); }
    }

    /// <summary>
    /// Disposes the logo copy made in the constructor along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && logo != null) { logo.Dispose(); logo = null; } base.Dispose(disposing); }
}
