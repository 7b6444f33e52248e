/*
 * An update check reply read from JSON: an availability flag, the latest version, a download link
 * with its SHA-256 hash text, release notes and changelog entries.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class UpdateCheckResult
{
    [JsonPropertyName("isUpdateAvailable")]
    public bool IsUpdateAvailable { get; set; }

    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// Kept as the text the reply supplied, or empty if the field was absent.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;

    [JsonPropertyName("changelog")]
    public List<ChangelogEntry> Changelog { get; set; } = new();
}
