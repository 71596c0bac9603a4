/*
 * Maps the manifest JSON that the patcher downloads: a version, a base URL that each file path is
 * appended to, and an optional executable name. Each file entry has a path, a SHA-256 hash, a byte
 * size and a timestamp. The size and hash are compared against the local copy.
 */
using System.Text.Json.Serialization;

namespace Patcher;

public sealed class Manifest
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("baseUrl")]
    public required string BaseUrl { get; init; }

    [JsonPropertyName("launchExecutable")]
    public string? LaunchExecutable { get; init; }

    [JsonPropertyName("files")]
    public required List<FileEntry> Files { get; init; }
}

public sealed class FileEntry
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("hash")]
    public required string Hash { get; init; }

    [JsonPropertyName("size")]
    public required long Size { get; init; }

    [JsonPropertyName("timestamp")]
    public required long Timestamp { get; init; }
}
