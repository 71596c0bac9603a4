// Stand-in for the games' patch servers (none is reachable from this machine). It serves a release
// folder over plain HTTP on 127.0.0.1, with the patch list of each patcher's layout computed from
// the folder's files when it starts:
//   CaltaZa: GET /manifest ("AVES2PATCH 1", then md5|size|path lines), GET /f/<escaped path>;
//            a channel port (11765) that accepts connections.
//   Luna:    GET /patch.list (JSON): every numeric top-level folder N is patch version N, its files
//            served gzip-compressed as /luna/N/<path>.gz with the SHA-1 of the .gz; Patcher.exe and
//            patcher.ver (a number) at the top give the self-update; news.json (a JSON array of
//            Date, Type, Title, Url) the news.
//   MimeNex: GET /manifest.json: every file as files, config.exe as an extra, each served as
//            /files/<sha256><extension> (.exe as .data).
//   Flyff:   GET /manifest.txt (JSON: patch, entries of path, size, sha256, keep; the paths named in
//            keep.txt are kept) and /manifest.sig, its RSA SHA-256 signature with a key pair made at
//            start (the public key is printed as FLYFF_PATCH_KEY), files as /files/<sha256>.gz.
// Start: PatchServer.exe <release folder> [port, default 8085]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The constructor builds each layout's patch list once from the release folder and stores every
/// response as a function in routes, keyed by exact path, before the listeners start. Serve uses
/// only the path from the request line, with any query dropped and escapes undone, and answers with
/// the route's bytes as 200 or with 404, closing the connection after each reply. The lists and the
/// gzip files are held in memory from start, so later edits to the folder reach only the /f/ and
/// MimeNex file routes, which read the file again on each request. Dispose stops the listeners,
/// which ends their accept threads.
/// </summary>
public sealed class PatchServer : IDisposable
{
    public const int ChannelPort = 11765;

    private readonly string release;
    private readonly Dictionary<string, Func<byte[]>> routes = new Dictionary<string, Func<byte[]>>(StringComparer.Ordinal);
    private readonly List<TcpListener> listeners = new List<TcpListener>();
    public readonly int Port;

    public PatchServer(string releaseFolder, int port = 8085)
    {
        release = Path.GetFullPath(releaseFolder);
        Port = port;
        List<string> files = Files();
        // Each file's SHA-256, shared by the MimeNex and Flyff layouts.
        var sha256 = new Dictionary<string, string>();
        var manifest = new StringBuilder("AVES2PATCH 1\n");
        foreach (string path in files)
        {
            string full = Path.Combine(release, path);
            sha256[path] = Hex(SHA256.Create(), full);
            manifest.Append(Hex(MD5.Create(), full)).Append('|').Append(new FileInfo(full).Length).Append('|').Append(path).Append('\n');
            routes["/f/" + path] = () => File.ReadAllBytes(full);
        }
        byte[] manifestBytes = Encoding.UTF8.GetBytes(manifest.ToString());
        byte[] lunaList = Encoding.UTF8.GetBytes(LunaPatchList());
        byte[] mimeNex = Encoding.UTF8.GetBytes(MimeNexManifest(files, sha256));
        FlyffManifest(files, sha256);
        routes["/manifest.json"] = () => mimeNex;
        routes["/patch.list"] = () => lunaList;
        routes["/manifest"] = () => manifestBytes;
        Listen(port, Serve);
        Listen(ChannelPort, client => client.Close());
    }

    private string Url(string path)
    {
        return "http://127.0.0.1:" + Port + path;
    }

    private string LunaPatchList()
    {
        var patches = new List<object>();
        int newest = 0;
        var versions = new SortedDictionary<int, string>();
        foreach (string folder in Directory.GetDirectories(release))
        {
            int number;
            if (int.TryParse(Path.GetFileName(folder), out number))
                versions[number] = folder;
        }
        foreach (KeyValuePair<int, string> patch in versions)
        {
            int version = patch.Key;
            string folder = patch.Value;
            newest = Math.Max(newest, version);
            var files = new List<object>();
            foreach (string full in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string path = full.Substring(folder.Length + 1).Replace('\\', '/') + ".gz";
                byte[] gz = Gzip(File.ReadAllBytes(full));
                string route = "/luna/" + version + "/" + path;
                routes[route] = () => gz;
                files.Add(new Dictionary<string, object> { { "Filename", Path.GetFileName(path) }, { "Path", path }, { "Url", Url(route) }, { "Hash", Hex(SHA1.Create(), gz) } });
            }
            patches.Add(new Dictionary<string, object> { { "Version", version }, { "Files", files } });
        }
        string patcher = Path.Combine(release, "Patcher.exe"), patcherVer = Path.Combine(release, "patcher.ver"), news = Path.Combine(release, "news.json");
        var json = new JavaScriptSerializer();
        var list = new Dictionary<string, object>
        {
            { "Version", newest },
            { "PatcherVer", File.Exists(patcherVer) ? int.Parse(File.ReadAllText(patcherVer).Trim()) : 0 },
            { "PatcherHash", File.Exists(patcher) ? Hex(SHA1.Create(), patcher) : "" },
            { "PatcherUrl", Url("/f/Patcher.exe") },
            { "List", patches },
            { "NewsEntries", File.Exists(news) ? json.DeserializeObject(File.ReadAllText(news)) : new object[0] },
        };
        return json.Serialize(list);
    }

    private string MimeNexManifest(List<string> paths, Dictionary<string, string> sha256)
    {
        var files = new List<object>();
        var extras = new List<object>();
        foreach (string path in paths)
        {
            string full = Path.Combine(release, path), extension = Path.GetExtension(path);
            string url = "files/" + sha256[path] + (extension == ".exe" ? ".data" : extension);
            routes["/" + url] = () => File.ReadAllBytes(full);
            var entry = new Dictionary<string, object> { { "path", path }, { "size", new FileInfo(full).Length }, { "sha256", sha256[path] }, { "url", url } };
            (path == "config.exe" ? extras : files).Add(entry);
        }
        string version = Hex(SHA256.Create(), Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(files))).Substring(0, 8);
        return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "version", version }, { "files", files }, { "extras", extras } });
    }

    // The public half of the key that signs the Flyff manifest, in the XML form the patcher takes.
    public string PublicKey { get; private set; }

    private void FlyffManifest(List<string> paths, Dictionary<string, string> sha256)
    {
        string keepList = Path.Combine(release, "keep.txt");
        var keep = new HashSet<string>(File.Exists(keepList) ? File.ReadAllLines(keepList) : new string[0]);
        var entries = new List<object>();
        foreach (string path in paths)
        {
            if (path == "keep.txt")
                continue;
            string full = Path.Combine(release, path);
            byte[] gz = Gzip(File.ReadAllBytes(full));
            routes["/files/" + sha256[path] + ".gz"] = () => gz;
            entries.Add(new Dictionary<string, object> { { "path", path }, { "size", new FileInfo(full).Length }, { "sha256", sha256[path] }, { "keep", keep.Contains(path) } });
        }
        byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "patch", entries.Count }, { "entries", entries } }));
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            byte[] signature = rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256"));
            PublicKey = rsa.ToXmlString(false);
            routes["/manifest.txt"] = () => manifest;
            routes["/manifest.sig"] = () => signature;
        }
    }

    private static byte[] Gzip(byte[] data)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            gzip.Write(data, 0, data.Length);
        return packed.ToArray();
    }

    public static string Hex(HashAlgorithm algorithm, byte[] data)
    {
        using (algorithm)
            return BitConverter.ToString(algorithm.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // The release folder's files as relative paths with '/'.
    private List<string> Files()
    {
        var files = new List<string>();
        foreach (string full in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
            files.Add(full.Substring(release.Length + 1).Replace('\\', '/'));
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    public static string Hex(HashAlgorithm algorithm, string file)
    {
        using (algorithm)
        using (var stream = File.OpenRead(file))
            return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private void Listen(int port, Action<TcpClient> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        listeners.Add(listener);
        var thread = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => handle(client));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string path = request.Length > 1 ? Uri.UnescapeDataString(request[1].Split('?')[0]) : "";
                Func<byte[]> route;
                byte[] body = routes.TryGetValue(path, out route) ? route() : Encoding.ASCII.GetBytes("not found");
                string head = string.Format("HTTP/1.1 {0}\r\nContent-Type: application/octet-stream\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                    route != null ? "200 OK" : "404 Not Found", body.Length);
                byte[] headBytes = Encoding.ASCII.GetBytes(head);
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(body, 0, body.Length);
            }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        foreach (TcpListener listener in listeners)
            listener.Stop();
    }

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("Usage: PatchServer <release folder> [port]");
            return 1;
        }
        using (var server = new PatchServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8085))
        {
            Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + server.Port);
            Console.WriteLine("FLYFF_PATCH_KEY=" + server.PublicKey);
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }
}
