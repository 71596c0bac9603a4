/// <summary>
/// The server's manifest.json: the client's fixed files and, optionally, extra files such as
/// config.exe. Read with JavaScriptSerializer, so the names follow the JSON.
/// </summary>
sealed class PatchManifest
{
    public string version { get; set; }
    public PatchFile[] files { get; set; }
    public PatchFile[] extras { get; set; }
}

/// <summary>
/// One file: its path in the client folder, size, SHA-256 and its address relative to the manifest.
/// </summary>
sealed class PatchFile
{
    public string path { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
    public string url { get; set; }
}
