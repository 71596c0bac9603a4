/*
 * Checks the installed client against a JSON manifest fetched from the configured URL, downloads
 * and unpacks the files that changed, and shows the play button once the local version matches the
 * server's. On load the form first confirms it can write to the current directory, relaunching
 * itself elevated if not, then starts PatchUpdate on a background thread. PatchUpdate may replace
 * the patcher itself; otherwise it merges the files of every newer patch by path into one patch
 * and hands it to ApplyPatch. Each file is downloaded through DownloadFile, SHA-1 checked,
 * gunzipped beside itself, and the archive is deleted. Worker code reaches the controls only
 * through Invoke, and version.dat in the current directory holds the installed version number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Diagnostics;
using AlphaForm;
using System.Threading;
using Patcher.Properties;

namespace Patcher {
    public partial class PatcherForm : Form {
        /// <summary>
        /// Compared with the manifest's PatcherVer; a larger server value makes PatchUpdate run
        /// SelfUpdate instead of patching in this run.
        /// </summary>
        private int _patcherVersion = 2;
        /// <summary>
        /// Marked as a background thread in Patcher_Load, so it does not keep the process alive
        /// once the window exits.
        /// </summary>
        private Thread _downloadThread;
        /// <summary>
        /// Cleared at the start of each DownloadFile call, set by DownloadComplete on WebClient's
        /// callback thread, and polled by DownloadFile until it turns true.
        /// </summary>
        private bool _downloadComplete;
        private bool _downloadError;
        private string _currentFile;
        /// <summary>
        /// Failure category: "verify", "network" or "access". ApplyPatch and DecompressPatch set
        /// it, and PatchUpdate puts it in the status text; "access" also triggers a message box and
        /// exit.
        /// </summary>
        private string _failType = "";

        OperatingSystem _osInfo = Environment.OSVersion;
        bool _supportedOS = true;

        /// <summary>
        /// Replaced on every download, so the Invoke error handlers and PatchThread cancel
        /// whichever transfer is current; the null checks cover calls made before the first
        /// download.
        /// </summary>
        WebClient _client;

        /// <summary>
        /// Restarted when each download begins, so the rate in DownloadProgress covers only the
        /// current file.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        private readonly PatcherConfig _config;

        public PatcherForm(PatcherConfig config) {
            _config = config;
            // A Windows major version below 6 marks the OS as unsupported; this only changes the
            // URL scheme used later.
            if (_osInfo.Version.Major < 6){
                _supportedOS = false;
            }

            InitializeComponent();
        }

        private void Patcher_Closing(object sender, CancelEventArgs e) {
            // Ends the whole process, which also stops the background worker and any transfer in
            // progress.
            Environment.Exit(0);
        }

        private void Patcher_Load(object sender, EventArgs e) {
            alphaFormTransformer1.TransformForm(0);

            playButton.TabStop = false;
            closeButton.TabStop = false;
            optionsButton.TabStop = false;
            

            // Probes write access with a throwaway file. If the probe fails, the same executable
            // is started with the "runas" verb, which needs UseShellExecute to request elevation.
            // This instance exits whether or not the user accepts.
            if (!Utils.CanWriteFile("patcher.tmp")) {
                ProcessStartInfo proc = new ProcessStartInfo();
                proc.UseShellExecute = true;
                proc.WorkingDirectory = Environment.CurrentDirectory;
                proc.FileName = Application.ExecutablePath;
                proc.Verb = "runas";
                try {
                    Process.Start(proc);
                } catch {
                    // The user refused the Elevation.
                }
                Application.Exit();
                return;
            }

            // Network and disk work stays off the UI thread; every control update from PatchThread
            // goes back through Invoke.
            _downloadThread = new Thread(PatchThread);
            _downloadThread.IsBackground = true;
            _downloadThread.Start();
        }

        /// <summary>
        /// Processes files in list order and stops at the first failure, leaving _failType set and
        /// keeping the files already applied. Returns true only when every file was verified and
        /// decompressed.
        /// </summary>
        private bool ApplyPatch(Patch patch) {
            foreach (PatchFile file in patch.Files) {
                SetStatus(String.Format("Downloading {0}...", file.Filename));

                _currentFile = file.Filename;
                DebugMessage(String.Format("saving {0} to {1}", file.Url, file.Path));

                // Rejects manifest paths that resolve outside the current directory, such as
                // "../x.gz", before anything is written, and reports the rejection as a "verify"
                // failure.
                if (!IsInsideWorkingDirectory(file.Path)) {
                    _failType = "verify";
                    return false;
                }

                var fileHash = "";
                bool skipDownload = false;

                // if it already exists, skip downloading..
                if (File.Exists(file.Path)) {
                    // An existing file whose hash matches is not downloaded again, but it is still
                    // decompressed below. The comparison is ordinal, and Sha1File returns lower
                    // case, so manifest hashes must be lower-case hex to match.
                    fileHash = Utils.Sha1File(file.Path);
                    if (fileHash == file.Hash) {
                        skipDownload = true;
                    }
                }

                if (!skipDownload) {
                    // create path if it does not exist..
                    if (file.Path.Contains(@"/")) {
                        // Only a forward slash triggers this; for "data/a.gz",
                        // Path.GetDirectoryName gives "data".
                        Directory.CreateDirectory(Path.GetDirectoryName(file.Path));
                    }

                    // download the patch
                    if (!DownloadFile(file.Url, file.Path)) {
                        _failType = "network";
                        return false;
                    }
                    // The hash is recomputed from the bytes actually written to disk, so a
                    // truncated or altered download fails as "verify".
                    fileHash = Utils.Sha1File(file.Path);

                    DebugMessage(String.Format("{0} - {1}", fileHash, file.Hash));

                    if (fileHash != file.Hash) {
                        _failType = "verify";
                        DebugMessage(String.Format("{0} != {1}", fileHash, file.Hash));
                        return false;
                    }
                }

                SetStatus(String.Format("Downloaded {0}!", file.Filename));

                // decompress the patch
                SetStatus(String.Format("Decompressing {0}...", file.Filename));
                // DecompressPatch has already set _failType when it returns false.
                if (!DecompressPatch(file.Path)) {
                    return false;
                }
                SetStatus(String.Format("Decompressed {0}!", file.Filename));
            }

            return true;
        }

        /// <summary>
        /// Returns false for null or empty input. The base gets a trailing separator so that a
        /// sibling folder does not pass as a prefix: with base C:\game, "data/a.gz" becomes
        /// C:\game\data\a.gz and passes, while "../game2/a.gz" becomes C:\game2\a.gz and fails
        /// against "C:\game\". Matching ignores case.
        /// </summary>
        private static bool IsInsideWorkingDirectory(string path) {
            if (String.IsNullOrEmpty(path)) {
                return false;
            }
            string baseDir = Path.GetFullPath(Environment.CurrentDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted path unchanged, so absolute manifest paths are checked
            // as given.
            string fullPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private bool DecompressPatch(string fileName) {
            using (FileStream source = File.OpenRead(fileName)) {
                // The output name drops the last three characters, so "data/a.pak.gz" becomes
                // "data/a.pak"; File.Create overwrites any existing file.
                string filePath = fileName.Remove(fileName.Length - 3);

                try {
                    using (FileStream destination = File.Create(filePath)) {
                        using (GZipStream decompress = new GZipStream(source, CompressionMode.Decompress)) {
                            decompress.CopyTo(destination);
                        }
                    }
                } catch (IOException) {
                    // An IOException while creating or writing the output, such as the target file
                    // being held open, is reported as "access"; other exception types propagate.
                    _failType = "access";
                    return false;
                }
            }
            // The archive is deleted only after a full copy, once the using block has closed the
            // source stream.
            File.Delete(fileName);
            return true;
        }


        private void PatchThread() {
            try {
                PatchUpdate();
            }
            catch (ThreadAbortException) {
                // If the worker thread is aborted, the transfer held in _client is cancelled.
                _client?.CancelAsync();  // cancel the download in progress
            }
        }

        private Bitmap GetNewsBackground(string type) {
            // Any type not listed, including null, falls to the default case and uses the normal
            // background.
            switch (type) {
                case "normal":
                    return Resources.newsNormal;
                case "event":
                    return Resources.newsEvent;
                case "maintenance":
                    return Resources.newsMaintenance;
                default:
                    return Resources.newsNormal;
            }
        }

        /// <summary>
        /// Any earlier _Patcher.exe is removed first, so the existence and hash checks apply only
        /// to this download. On failure only the status changes, and PatchUpdate still returns
        /// without patching.
        /// </summary>
        private void SelfUpdate(string patcherUrl, string patcherHash) {
            if (File.Exists("_Patcher.exe")) {
                File.Delete("_Patcher.exe");
            }

            if (!DownloadFile(patcherUrl, "_Patcher.exe")) {
                SetStatus(@"Failed to update patcher! [network]");
                return;
            }

            if (!File.Exists("_Patcher.exe")) {
                MessageBox.Show(@"Unable to find patcher update!", @"Error!");
                return;
            }

            if (Utils.Sha1File("_Patcher.exe") != patcherHash) {
                SetStatus(@"Failed to update patcher! [verify]");
                return;
            }

            MessageBox.Show(@"Patcher has been updated and must restart!", @"Update");
            // Starts the downloaded copy with the argument "update", then exits this instance.
            Process.Start(new ProcessStartInfo("_Patcher.exe") { Arguments = "update", UseShellExecute = true });
            Application.Exit();
        }

        private void PatchUpdate() {
            // Keyed by file path: when several newer patches list the same path, the entry from
            // the patch appearing later in List replaces the earlier one, so each path is
            // downloaded once.
            Dictionary<string, PatchFile> filesHashmap = new Dictionary<string, PatchFile>();
            Patch singlePatch = new Patch();
            singlePatch.Version = 0;

            // GetCurrentVersion recreates version.dat as 0 when it is missing or unreadable as a
            // number.
            int version = GetCurrentVersion();

            string response = MakeRequest(_config.ManifestUrl);
            // MakeRequest reports failure with the literal string "error" rather than by throwing.
            if (response == "error") {
                SetStatus(@"Connection to patch server failed!");
                return;
            }
            
            //Patch server is returning a response..
            PatchList patchList = JsonConvert.DeserializeObject<PatchList>(response);
            // News is filled in before the version checks, so it appears even when a patcher
            // update or a failure follows.
            SetNews(patchList.NewsEntries);

            if (_patcherVersion < patchList.PatcherVer) {
                SetStatus(@"Patcher update required.");
                SelfUpdate(patchList.PatcherUrl, patchList.PatcherHash);
                return;
            }

            //Define which patches are required..//
            if (version < patchList.Version) {
                SetStatus(@"Update required.");

                foreach (Patch patch in patchList.List) {
                    if (patch.Version > version) {

                        // Holds the version of the last qualifying patch in list order; for
                        // example, with version.dat at 3 and patches 4 and 5 listed in that order,
                        // it ends at 5.
                        singlePatch.Version = patch.Version;

                        foreach (PatchFile file in patch.Files) {
                            if (filesHashmap.ContainsKey(file.Path)) {
                                filesHashmap[file.Path] = file;
                            } else {
                                filesHashmap.Add(file.Path, file);
                            }
                        }
                    }
                }

                // apply patches 
                if (singlePatch.Version > 0 && filesHashmap.Count > 0) {
                    // Runs only when some newer patch contributed files; the local version
                    // advances only through a successful ApplyPatch.
                    singlePatch.Files = new List<PatchFile>();
                    foreach (KeyValuePair<string, PatchFile> entry in filesHashmap) {
                        singlePatch.Files.Add(entry.Value);
                    }

                    SetStatus(String.Format("Patching to version {0}...", singlePatch.Version));
                    if (ApplyPatch(singlePatch)) {
                        SetStatus(String.Format("Patched to version {0}!", singlePatch.Version));
                        version = singlePatch.Version;
                    } else {
                        SetStatus(String.Format("Failed to patch version {0}! ({1} error)", singlePatch.Version, _failType));
                        // The "access" failure asks the user to close running client instances and
                        // exits; other failures leave the window open showing the status text.
                        if (_failType == "access") {
                            MessageBox.Show(@"Please close all running instances of Nimbus Realm before patching!", @"Error!");
                            Application.Exit();
                        }
                        return;
                    }
                }
                // Also runs when the newer patches listed no files, writing back the unchanged
                // version.
                SetCurrentVersion(version);
                DebugMessage(patchList.Version.ToString());
                DebugMessage(GetCurrentVersion().ToString());
            }

            //The client is up-to-date
            if (version == patchList.Version) {
                UpdateComplete();
            }
        }

        /// <summary>
        /// Blocks its caller, polling every 50 ms until DownloadComplete sets the flag. It has to
        /// run off the UI thread, because WebClient raises its events through the caller's
        /// synchronization context, which a blocked UI thread never services.
        /// </summary>
        private bool DownloadFile(string url, string path) {
            _downloadComplete = false;
            _downloadError = false;

            _client = new WebClient();
            _client.DownloadProgressChanged += DownloadProgress;
            _client.DownloadFileCompleted += DownloadComplete;
            sw.Restart();

            if(_supportedOS == false){
                url = url.Replace("https://","http://");
            }

            _client.DownloadFileAsync(new Uri(url), path);
            while (!_downloadComplete) {
                Thread.Sleep(50);
            }
            if (_downloadError) {
                return false;
            }
            return true;
        }

        private void DownloadProgress(object sender, DownloadProgressChangedEventArgs e) {
            // display the progress..
            String downloadRate = string.Format("{0} kb/s", (e.BytesReceived / 1024d / sw.Elapsed.TotalSeconds).ToString("0.00"));
            String amountDownloaded = string.Format("{0} MB / {1} MB",
                (e.BytesReceived / 1024d / 1024d).ToString("0.00"),
                (e.TotalBytesToReceive / 1024d / 1024d).ToString("0.00"));
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            // A server that sends no length gives -1; the bar then stays at 0.
            double percentage = totalBytes > 0 ? bytesIn / totalBytes * 100 : 0;

            // Example: 512 of 2048 bytes gives 25, which is truncated to a whole number for the
            // bar.
            SetDownloadProgress(Int32.Parse(Math.Truncate(percentage).ToString()));
            SetStatus(String.Format("Downloading {0} ({1}) - {2}", _currentFile, amountDownloaded, downloadRate));
        }

        private void DownloadComplete(object sender, AsyncCompletedEventArgs args) {
            // The error flag is set before the completion flag, so DownloadFile sees it as soon as
            // it stops waiting.
            if (args.Error != null) {
                _downloadError = true;
            }
            _downloadComplete = true;
        }

        /// <summary>
        /// Uses a 10-second timeout and no proxy. WebException, which GetResponse also throws for
        /// error status codes, and IOException become "error"; other exceptions propagate.
        /// </summary>
        private string MakeRequest(string url) {
            if(_supportedOS == false){
                url = url.Replace("https://","http://");
            }

            try {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 10000;
                request.Proxy = null;

                using (WebResponse response = request.GetResponse())
                using (StreamReader readStream = new StreamReader(response.GetResponseStream())) {
                    return readStream.ReadToEnd();
                }
            } catch(Exception e) when (e is WebException || e is IOException) {
                return "error";
            }
        }

        private void UpdateComplete() {
            try {
                // Invoke runs the delegate on the UI thread and waits for it. If it throws, for
                // example while the form is closing, the exception is swallowed and the current
                // download is cancelled.
                Invoke(new MethodInvoker(delegate {
                    playButton.Visible = true;
                    downloadProgressBar.Value = 100;
                    progressLabel.Text = "";
                }));
            }
            catch (Exception) {
                _client?.CancelAsync();  // cancel the download in progress
            }
        }

        /// <summary>
        /// Shows at most three entries, mapped in order to panels 1 to 3. The foreach variable is
        /// captured fresh on each iteration, so each panel's click handlers open that entry's own
        /// URL through the shell. A null list throws inside Invoke and ends up in the catch below.
        /// </summary>
        private void SetNews(IList<NewsEntry> newsEntries) {
            try {
                Invoke(new MethodInvoker(delegate {
                    int j = 0;
                    foreach (NewsEntry newsEntry in newsEntries) {
                        if(j > 2){
                            break;
                        }
                        switch(j){
                            case 0:
                                newsPanel1.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);
                                newsTitle1.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);
                                newsDate1.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);

                                newsTitle1.Text = newsEntry.Title;
                                newsDate1.Text = newsEntry.Date;
                                newsPanel1.BackgroundImage = GetNewsBackground(newsEntry.Type);
                                newsPanel1.Visible = true;
                                break;
                            case 1:
                                newsPanel2.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);
                                newsTitle2.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);
                                newsDate2.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);

                                newsTitle2.Text = newsEntry.Title;
                                newsDate2.Text = newsEntry.Date;
                                newsPanel2.BackgroundImage = GetNewsBackground(newsEntry.Type);
                                newsPanel2.Visible = true;
                                break;
                            case 2:
                                newsPanel3.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);
                                newsTitle3.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);
                                newsDate3.Click += (object e, EventArgs s) => System.Diagnostics.Process.Start(newsEntry.Url);

                                newsTitle3.Text = newsEntry.Title;
                                newsDate3.Text = newsEntry.Date;
                                newsPanel3.BackgroundImage = GetNewsBackground(newsEntry.Type);
                                newsPanel3.Visible = true;
                                break;
                        }
                        j++;
                    }
                }));
            }
            catch (Exception) {
                _client?.CancelAsync();  // cancel the download in progress
            }
        }

        private void SetStatus(string status) {
            try {
                Invoke(new MethodInvoker(delegate {
                    progressLabel.Text = status;
                }));
            }
            catch (Exception) {
                _client?.CancelAsync();  // cancel the download in progress
            }
        }

        private void SetDownloadProgress(int progress) {
            try {
                Invoke(new MethodInvoker(delegate {
                    downloadProgressBar.Value = progress;
                }));
            }
            catch (Exception) {
                _client?.CancelAsync();  // cancel the download in progress
            }
        }


        /// <summary>
        /// A missing, non-numeric or overflowing version.dat is reset to 0, so every patch in the
        /// manifest counts as newer.
        /// </summary>
        private static int GetCurrentVersion() {
            try {
                return Convert.ToInt32(File.ReadAllText("version.dat"));
            } catch (Exception e) when (e is FileNotFoundException || e is FormatException || e is OverflowException) {
                SetCurrentVersion(0);
                return 0;
            }
        }

        private static void SetCurrentVersion(int version) {
            File.WriteAllText("version.dat", version.ToString());
        }

        /// <summary>
        /// One manifest file entry, filled by Json.NET. Path is relative to the current directory,
        /// and Hash is the hex SHA-1 of the compressed download.
        /// </summary>
        private class PatchFile {
            public string Filename { get; set; }
            public string Path { get; set; }
            public string Url { get; set; }
            public string Hash { get; set; }
        }

        private class Patch {
            public IList<PatchFile> Files { get; set; }
            public int Version { get; set; }
        }

        /// <summary>
        /// Root of the manifest JSON that PatchUpdate deserializes.
        /// </summary>
        private class PatchList {
            public int Version { get; set; }
            public int PatcherVer { get; set; }
            public string PatcherHash { get; set; }
            public string PatcherUrl { get; set; }
            public IList<Patch> List { get; set; }
            public IList<NewsEntry> NewsEntries { get; set; }
        }

        private class MirrorList {
            public IList<string> Hosts { get; set; }
        }

        private class NewsEntry {
            public string Date { get; set; }
            public string Type { get; set; }
            public string Title { get; set; }
            public string Url { get; set; }
        }

        protected override void OnShown(EventArgs e) {
            alphaFormTransformer1.Fade(FadeType.FadeIn, false, false, 100);
            base.OnShown(e);
        }

        protected override void OnClosing(CancelEventArgs e) {
            alphaFormTransformer1.Fade(FadeType.FadeOut, true, false, 100);
            base.OnClosing(e);
        }

        private void closeButton_Click(object sender, EventArgs e) {
            Application.Exit();
        }
        
        private void playButton_Click(object sender, EventArgs e) {
            // Disabled first so repeated clicks do nothing; after the not-found message the button
            // stays disabled.
            playButton.Enabled = false;

            if (!File.Exists("LUNAClient.exe")) {
                MessageBox.Show(@"Unable to find client executable!", @"Error!");
                return;
            }

            // Launches the client from the current directory with a fixed argument, then closes
            // the patcher.
            Process.Start(new ProcessStartInfo("LUNAClient.exe") { Arguments = "lunaonline1", UseShellExecute = true });
            Application.Exit();
        }

        private void optionsButton_Click(object sender, EventArgs e) {
            if (!File.Exists("Options.exe")) {
                MessageBox.Show(@"Unable to find options executable!", @"Error!");
                return;
            }

            // Unlike the play button, this leaves the patcher running.
            Process.Start(new ProcessStartInfo("Options.exe") {UseShellExecute = true});
        }

        /// <summary>
        /// Discards its message, so the DebugMessage calls above have no visible effect.
        /// </summary>
        private static void DebugMessage(string message) {
        }
    }
}
