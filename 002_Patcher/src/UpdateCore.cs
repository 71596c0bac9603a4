using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The update rules: which files the client has, how the manifest is checked, and how changed
/// files are downloaded, checked and installed with a way back.
/// </summary>
static class UpdateCore
{
    /// <summary>
    /// The manifest on the server site; the MIMENEX_MANIFEST_URL environment variable points the
    /// patcher at another server.
    /// </summary>
    const string DefaultManifestUrl = "https://game-server.example/patcher/manifest.json";

    /// <summary>
    /// The client's fixed files, in order. No two share a file name, since downloads are staged by
    /// file name.
    /// </summary>
    public static readonly string[] Allowed =
    {
        "metin2client.exe",
        "pack/root.index", "pack/root.data",
        "pack/locale.index", "pack/locale.data",
        "pack/patch.index", "pack/patch.data",
    };

    static string ManifestUrl
    {
        get { return Environment.GetEnvironmentVariable("MIMENEX_MANIFEST_URL") ?? DefaultManifestUrl; }
    }

    public static HttpClient Client()
    {
        return new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Fetches and checks the manifest; the extras come after the fixed files in files.
    /// </summary>
    public static async Task<PatchManifest> Manifest(HttpClient http, CancellationToken token)
    {
        using (HttpResponseMessage response = await http.GetAsync(ManifestUrl, token))
        {
            response.EnsureSuccessStatusCode();
            PatchManifest manifest = new JavaScriptSerializer().Deserialize<PatchManifest>(await response.Content.ReadAsStringAsync());
            if (manifest == null) throw new InvalidDataException("Pusty manifest.");
            Validate(manifest);
            ValidateExtras(manifest);
            if (manifest.extras != null) manifest.files = manifest.files.Concat(manifest.extras).ToArray();
            return manifest;
        }
    }

    public static void Validate(PatchManifest manifest)
    {
        if (manifest.files == null) throw new InvalidDataException("Manifest nie ma plików.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PatchFile f in manifest.files)
        {
            if (f == null || !Allowed.Contains(f.path)) throw new InvalidDataException("Niedozwolony plik w manifeście: " + (f == null ? "" : f.path));
            if (!seen.Add(f.path)) throw new InvalidDataException("Plik powtórzony w manifeście: " + f.path);
            CheckEntry(f);
        }
    }

    public static void ValidateExtras(PatchManifest manifest)
    {
        if (manifest.extras == null) return;
        foreach (PatchFile f in manifest.extras)
        {
            if (f == null || string.IsNullOrEmpty(f.path) || Path.IsPathRooted(f.path) || f.path.Split('/', '\\').Contains(".."))
                throw new InvalidDataException("Niedozwolony plik dodatkowy: " + (f == null ? "" : f.path));
            CheckEntry(f);
        }
    }

    // sha256 of 64 hex digits, a size above 0 and the url files/<sha256><extension>, .exe served as .data.
    static void CheckEntry(PatchFile f)
    {
        if (f.sha256 == null || !Regex.IsMatch(f.sha256, "^[0-9a-fA-F]{64}$")) throw new InvalidDataException("Zła suma SHA-256: " + f.path);
        if (f.size <= 0) throw new InvalidDataException("Zły rozmiar: " + f.path);
        string extension = Path.GetExtension(f.path);
        if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)) extension = ".data";
        if (f.url != "files/" + f.sha256 + extension) throw new InvalidDataException("Zły adres pliku: " + f.path);
    }

    /// <summary>
    /// The local path of a client file; a path that leaves root is refused.
    /// </summary>
    public static string Target(string root, string path)
    {
        string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ścieżka poza folderem klienta: " + path);
        return full;
    }

    public static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    public static bool Matches(string root, PatchFile f)
    {
        return Same(Target(root, f.path), f);
    }

    // The file exists with the entry's size and SHA-256.
    static bool Same(string file, PatchFile f)
    {
        return File.Exists(file) && new FileInfo(file).Length == f.size && string.Equals(Hash(file), f.sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Streams the file into dest, reporting the bytes so far; another size or hash at the end, or a
    /// failed download, is refused and the partial file removed.
    /// </summary>
    public static async Task Download(HttpClient http, PatchFile f, string dest, Action<long> progress, CancellationToken token)
    {
        try
        {
            using (HttpResponseMessage response = await http.GetAsync(new Uri(new Uri(ManifestUrl), f.url), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        done += read;
                        await target.WriteAsync(buffer, 0, read, token);
                        progress(done);
                    }
                }
            }
            if (!Same(dest, f))
                throw new InvalidDataException("Pobrany plik jest uszkodzony: " + f.path);
        }
        catch
        {
            try { File.Delete(dest); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Throws IOException when a client file that exists is held open (a running client).
    /// </summary>
    public static void CheckClosed(string root)
    {
        foreach (string path in Allowed.Concat(new[] { "config.exe" }))
        {
            string file = Target(root, path);
            if (!File.Exists(file)) continue;
            try { using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException e) { throw new IOException("Zamknij klienta gry przed aktualizacją (" + path + ").", e); }
        }
    }

    /// <summary>
    /// Puts each downloaded file from stage/pobrane in place after checking it, keeping the old one
    /// in stage; on any failure every file already replaced is put back and the error rethrown.
    /// </summary>
    public static void Install(string root, IEnumerable<PatchFile> files, string stage)
    {
        var replaced = new List<KeyValuePair<string, string>>();
        try
        {
            foreach (PatchFile f in files)
            {
                string name = Path.GetFileName(f.path);
                string source = Path.Combine(stage, "pobrane", name), target = Target(root, f.path), kept = Path.Combine(stage, name);
                if (!Same(source, f))
                    throw new InvalidDataException("Pobrany plik jest uszkodzony: " + f.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(kept)) File.Delete(kept);
                if (File.Exists(target)) File.Move(target, kept);
                replaced.Add(new KeyValuePair<string, string>(target, kept));
                File.Move(source, target);
            }
        }
        catch
        {
            foreach (KeyValuePair<string, string> back in Enumerable.Reverse(replaced))
            {
                if (File.Exists(back.Key)) File.Delete(back.Key);
                if (File.Exists(back.Value)) File.Move(back.Value, back.Key);
            }
            throw;
        }
    }
}
