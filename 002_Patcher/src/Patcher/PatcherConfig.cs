/*
 * Holds the settings that Program reads from config.json beside the executable. Only manifestUrl
 * is required, and every other key falls back to the initializer shown when it is absent. The
 * concurrency and maxConnectionsPerHost values feed each download round's swarm options.
 */
using System.Text.Json.Serialization;

namespace Patcher;

public sealed class PatcherConfig
{
    [JsonPropertyName("manifestUrl")]
    public required string ManifestUrl { get; init; }

    [JsonPropertyName("headerUrl")]
    public string? HeaderUrl { get; init; }

    [JsonPropertyName("patchNotesUrl")]
    public string? PatchNotesUrl { get; init; }

    [JsonPropertyName("windowTitle")]
    public string WindowTitle { get; init; } = "Game Patcher";

    [JsonPropertyName("windowWidth")]
    public int WindowWidth { get; init; } = 800;

    [JsonPropertyName("windowHeight")]
    public int WindowHeight { get; init; } = 600;

    /// <summary>
    /// Milliseconds to wait after queuing each file; the default of 0, or any negative value, skips
    /// the wait.
    /// </summary>
    [JsonPropertyName("downloadDelayMs")]
    public int DownloadDelayMs { get; init; }

    [JsonPropertyName("concurrency")]
    public int Concurrency { get; init; } = 2;

    [JsonPropertyName("maxConnectionsPerHost")]
    public int MaxConnectionsPerHost { get; init; } = 2;

    [JsonPropertyName("backgroundColor")]
    public string BackgroundColor { get; init; } = "#202020";

    [JsonPropertyName("foregroundColor")]
    public string ForegroundColor { get; init; } = "#E7E7E7";

    [JsonPropertyName("barColor")]
    public string BarColor { get; init; } = "#B8860B";
}
