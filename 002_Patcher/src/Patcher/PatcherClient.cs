/*
 * Brings the install folder in line with a remote manifest. It downloads the manifest with
 * retries, checks every listed file by size and SHA-256, and fetches the mismatched files through
 * a SwarmDownloader before checking them again. Downloads run in rounds. Each round uses a fresh
 * downloader over the files that are still failing, with growing pauses between rounds and at most
 * MaxRounds rounds. Callers see progress only through the On* events, and RunAsync logs and
 * rethrows any failure.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Patcher.Swarm;

namespace Patcher;

public class PatcherClient
{
    private readonly HttpClient _httpClient;
    private readonly PatcherConfig _config;
    /// <summary>
    /// Maps item id to manifest entry for downloads that have started but not yet completed or
    /// failed; the round's event handlers fill and clear it.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileEntry> _activeDownloads = new();
    private readonly Logger _log = Logger.Instance;

    // Generous rounds with backoff so a flaky overnight connection stalls rather than fails.
    private const int MaxRounds = 40;
    /// <summary>
    /// Upper limit for PauseBefore; the growing pause reaches it from round 7 on.
    /// </summary>
    private static readonly TimeSpan MaxPause = TimeSpan.FromSeconds(30);

    public event Action<string>? OnStatus;
    /// <summary>
    /// Carries the item id, manifest path and expected byte size, and is raised once per file as it
    /// is queued.
    /// </summary>
    public event Action<string, string, long>? OnFileQueued;
    /// <summary>
    /// Carries the item id, a percentage from 0 to 100 and bytes per second.
    /// </summary>
    public event Action<string, double, double>? OnFileProgress;
    public event Action<string>? OnFileCompleted;
    public event Action<Manifest>? OnPatchingComplete;

    public PatcherClient(PatcherConfig config)
    {
        _config = config;
        _httpClient = new HttpClient();
        _log.Info($"PatcherClient initialized (Concurrency: {_config.Concurrency}, MaxPerHost: {_config.MaxConnectionsPerHost})");
    }

    public async Task RunAsync(string manifestUrl)
    {
        try
        {
            _log.Info("Starting patcher with manifest URL: " + manifestUrl);
            OnStatus?.Invoke("Downloading manifest...");
            _log.Info("Downloading manifest...");
            var manifest = await DownloadManifestAsync(manifestUrl);
            _log.Info($"Manifest downloaded - Version: {manifest.Version}, Files: {manifest.Files.Count}");
            OnStatus?.Invoke($"Manifest version: {manifest.Version}");
            OnStatus?.Invoke("Validating local files...");

            var filesToDownload = new List<(FileEntry Entry, string Path)>();
            _log.Info("Current directory: " + Environment.CurrentDirectory);

            foreach (var fileEntry in manifest.Files)
            {
                // Paths resolve against the working directory, not the executable's folder, so the
                // working directory decides which folder is patched.
                var localPath = ResolveLocalPath(Environment.CurrentDirectory, fileEntry.Path);
                _log.Debug("Checking file: " + localPath);

                // Files are checked one after another, and any file that is missing, has the wrong
                // size or has the wrong hash is queued.
                if (!await ValidateFileAsync(localPath, fileEntry))
                {
                    _log.Info("File needs update: " + fileEntry.Path);
                    filesToDownload.Add((fileEntry, localPath));
                }
                else
                {
                    _log.Debug("File valid: " + fileEntry.Path);
                }
            }

            // Having nothing to fetch still raises OnPatchingComplete, so listeners see one
            // completion signal on either path.
            if (filesToDownload.Count == 0)
            {
                _log.Info("All files are up to date");
                OnStatus?.Invoke("All files are up to date!");
                OnPatchingComplete?.Invoke(manifest);
                return;
            }

            _log.Info($"Files to download: {filesToDownload.Count}");
            OnStatus?.Invoke($"Downloading {filesToDownload.Count} file(s)...");
            _log.Info("Starting download process");

            await DownloadFilesAsync(manifest, filesToDownload);

            _log.Info("Download process completed");
            _log.Info("Starting verification");
            OnStatus?.Invoke("Verifying downloads...");

            // A second full check catches files whose bytes on disk don't match even though the
            // download finished; the first mismatch aborts the run.
            foreach (var (fileEntry, localPath) in filesToDownload)
            {
                _log.Debug("Verifying: " + fileEntry.Path);
                if (!await ValidateFileAsync(localPath, fileEntry))
                {
                    _log.Error("Verification failed for: " + fileEntry.Path);
                    throw new Exception($"Verification failed for: {fileEntry.Path}");
                }
            }

            _log.Info("All files verified successfully");
            OnStatus?.Invoke("All files verified successfully!");
            OnPatchingComplete?.Invoke(manifest);
        }
        catch (Exception ex)
        {
            _log.Error("PatcherClient error", ex);
            OnStatus?.Invoke($"Error: {ex.Message}");
            // Rethrown after logging and reporting status, so the caller also sees the failure.
            throw;
        }
    }

    // Maps a manifest path to a file inside the install folder.
    private static string ResolveLocalPath(string baseDir, string relativePath)
    {
        var root = Path.GetFullPath(baseDir);
        // GetFullPath resolves '..' segments, and Combine lets a rooted relativePath replace root,
        // so both cases reach the prefix test. Example: root C:\Game with '..\x.dll' gives
        // C:\x.dll, which lacks the 'C:\Game\' prefix and throws.
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        // The separator is appended so that a sibling such as C:\GameData doesn't pass as inside
        // C:\Game. An empty path resolves to the root itself and also fails the test.
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new Exception($"Manifest entry points outside the install folder: {relativePath}");
        return full;
    }

    // Exponential-ish backoff between rounds/attempts, capped so long outages don't spin too hot.
    private static TimeSpan PauseBefore(int round) =>
        TimeSpan.FromSeconds(Math.Round(Math.Min(MaxPause.TotalSeconds, 2 * Math.Pow(1.7, round - 1))));

    private async Task<Manifest> DownloadManifestAsync(string url)
    {
        Exception? last = null;
        // Eight attempts allow at most seven pauses. Only HTTP, IO and timeout errors are retried;
        // a JSON error or a null manifest propagates at once.
        for (var attempt = 1; attempt <= 8; attempt++)
        {
            try
            {
                var json = await _httpClient.GetStringAsync(url);
                return JsonSerializer.Deserialize<Manifest>(json) ?? throw new Exception("Failed to parse manifest");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                last = ex;
                // There is no pause after the last attempt; the loop exits and the last error
                // becomes the inner exception.
                if (attempt == 8) break;
                var pause = PauseBefore(attempt);
                _log.Warning($"Manifest download failed (attempt {attempt}): {ex.Message}; retrying in {pause.TotalSeconds:F0}s");
                // The lambda receives the seconds remaining, and attempt + 1 names the attempt
                // about to run.
                await CountdownAsync(pause, s => $"Cannot reach the patch server - retrying in {s}s (attempt {attempt + 1})");
            }
        }
        throw new Exception("Cannot reach the patch server: " + last?.Message, last);
    }

    // Waits out `pause`, reporting "… retrying in Ns …" once a second.
    private async Task CountdownAsync(TimeSpan pause, Func<int, string> status)
    {
        // Ceiling keeps a fractional pause from being cut short: 2.5 s counts 3, 2, 1 and waits 3
        // s. A zero pause reports nothing and returns at once.
        var seconds = (int)Math.Ceiling(pause.TotalSeconds);
        while (seconds > 0)
        {
            OnStatus?.Invoke(status(seconds));
            await Task.Delay(1000);
            seconds--;
        }
    }

    private async Task<bool> ValidateFileAsync(string path, FileEntry entry)
    {
        // Missing and wrong-size files are rejected before hashing, so only files of the right
        // length are read in full.
        if (!File.Exists(path))
            return false;

        var fileInfo = new FileInfo(path);
        if (fileInfo.Length != entry.Size)
            return false;

        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await sha256.ComputeHashAsync(stream)).ToLowerInvariant();

        // This is an ordinal comparison against lowercase hex, so the manifest hash matches only
        // if it is written in lowercase.
        return hash == entry.Hash;
    }

    // Runs the whole file set through the swarm downloader, retrying the failures round by round.
    private async Task DownloadFilesAsync(
        Manifest manifest,
        List<(FileEntry Entry, string Path)> filesToDownload)
    {
        // Keyed by FileEntry instance, which uses reference equality because FileEntry doesn't
        // override Equals. Items are built once here and looked up again for every round.
        var items = new Dictionary<FileEntry, DownloadItem>();
        foreach (var (entry, localPath) in filesToDownload)
        {
            // Parent folders are created up front, before the downloader writes to the destination
            // path.
            var directory = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // The URL is plain string concatenation, so BaseUrl must end in its own slash before a
            // path like 'data/a.pak'. Tag carries the FileEntry back through the downloader's
            // events.
            var item = new DownloadItem
            {
                Url = new Uri(manifest.BaseUrl + entry.Path),
                DestinationPath = localPath,
                ExpectedSha256 = entry.Hash,
                ExpectedLength = entry.Size,
                Tag = entry,
            };
            items[entry] = item;
            OnFileQueued?.Invoke(item.Id, entry.Path, entry.Size);

            // An optional pause after each queued file; it slows only this setup loop and its
            // OnFileQueued notifications.
            if (_config.DownloadDelayMs > 0)
                await Task.Delay(_config.DownloadDelayMs);
        }

        var pending = filesToDownload.Select(f => f.Entry).ToList();
        // The loop ends by returning after a round with no failures, or by throwing once MaxRounds
        // is reached; each next round takes only the previous round's failures.
        for (var round = 1; ; round++)
        {
            var failed = await DownloadRoundAsync(pending.Select(e => items[e]).ToList(), round);
            if (failed.Count == 0)
                return;

            if (round >= MaxRounds)
            {
                _log.Error($"{failed.Count} file(s) failed to download after {round} rounds");
                // Tag is cast back to FileEntry so the message lists each failed path with its
                // last reason, one per line.
                var summary = string.Join("\n", failed.Select(f => $"{((FileEntry)f.Item.Tag!).Path}: {f.Reason}"));
                throw new Exception($"{failed.Count} file(s) failed to download after {round} attempts:\n{summary}");
            }

            // PauseBefore gives 2 × 1.7^(round − 1) seconds, rounded. Rounds 1 to 6 wait 2, 3, 6,
            // 10, 17 and 28 s, and from round 7 on the 30 s cap applies.
            var pause = PauseBefore(round);
            _log.Warning($"Round {round}: {failed.Count} file(s) failed; retrying in {pause.TotalSeconds:F0}s");
            // Copied into a local so the status lambda shows this round's count.
            var left = failed.Count;
            await CountdownAsync(pause, s => $"Connection trouble - {left} file(s) left, retrying in {s}s (attempt {round + 1})");
            pending = failed.Select(f => (FileEntry)f.Item.Tag!).ToList();
        }
    }

    // One pass over the queue. Failures leave partials on disk; the next round resumes them.
    private async Task<List<(DownloadItem Item, string Reason)>> DownloadRoundAsync(List<DownloadItem> items, int round)
    {
        // Failure handlers add to the bag without a lock; it is copied to a list only after the
        // downloader is idle and stopped.
        var failed = new ConcurrentBag<(DownloadItem, string)>();
        // The Concurrency and MaxConnectionsPerHost config values are applied afresh to each
        // round's downloader.
        var options = new SwarmDownloaderOptions
        {
            Concurrency = _config.Concurrency,
            MaxConcurrentPerHost = _config.MaxConnectionsPerHost,
            ProgressInterval = TimeSpan.FromMilliseconds(50),
            VerifyContentLength = true,
            PreallocateFiles = true,
            KeepPartialOnFailure = true,
            ResumePartials = true,
            RaiseEventsInline = true,
        };
        _log.Info($"SwarmDownloader configured: Concurrency={options.Concurrency}, MaxPerHost={options.MaxConcurrentPerHost}");
        // A new downloader is created for each round and disposed when the round returns.
        using var downloader = new SwarmDownloader(options);

        // Handlers are attached before any Enqueue or Start, so no event of this round is missed.
        downloader.DownloadStarted += (s, e) =>
        {
            var entry = (FileEntry)e.Item.Tag!;
            _log.Info("Download started: " + entry.Path);
            _activeDownloads[e.Item.Id] = entry;
        };
        downloader.DownloadProgress += (s, e) =>
        {
            // An unknown total (null Fraction) reports 0%; otherwise the fraction from 0.0 to 1.0
            // is scaled to 0 to 100.
            var percent = e.Fraction.HasValue ? e.Fraction.Value * 100.0 : 0.0;
            _log.Debug($"DownloadProgress event: ItemId={e.Item.Id}, Percentage={percent:F1}, Speed={e.BytesPerSecond}");
            OnFileProgress?.Invoke(e.Item.Id, percent, e.BytesPerSecond);
        };
        downloader.DownloadCompleted += (s, e) =>
        {
            var entry = (FileEntry)e.Item.Tag!;
            _log.Info("DownloadCompleted event: " + entry.Path + ", ItemId=" + e.Item.Id);
            _activeDownloads.TryRemove(e.Item.Id, out _);
            OnFileCompleted?.Invoke(e.Item.Id);
        };
        downloader.DownloadFailed += (s, e) =>
        {
            var entry = (FileEntry)e.Item.Tag!;
            if (e.Exception != null)
                _log.Error($"Download failed: {entry.Path} - {e.Reason}", e.Exception);
            else
                _log.Error($"Download failed: {entry.Path} - {e.Reason} (Kind: {e.Kind}, Status: {e.StatusCode})");
            _activeDownloads.TryRemove(e.Item.Id, out _);
            // A null reason is stored as "Unknown error" so the final failure summary always has
            // text.
            failed.Add((e.Item, e.Reason ?? "Unknown error"));
        };

        _log.Info($"Round {round}: queueing {items.Count} file(s)");
        foreach (var item in items)
        {
            _log.Info($"Queuing: {((FileEntry)item.Tag!).Path} from {item.Url}");
            // Queued as a copy with Attempt set to the round number; the item stored in
            // DownloadFilesAsync stays unchanged.
            downloader.Enqueue(item with { Attempt = round });
        }

        _log.Info("Starting swarm downloader");
        downloader.Start();
        _log.Info("Waiting for downloads to complete");
        // The downloader waits until its queue is idle and then drain-stops; the failure list is
        // read only after both steps.
        await downloader.WaitForIdleAsync();
        _log.Info("Downloads idle, stopping downloader");
        await downloader.StopAsync(StopMode.Drain);
        _log.Info("Downloader stopped");

        return failed.ToList();
    }
}
