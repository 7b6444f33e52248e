/*
 * Windows version, build and edition text, the last boot time and the count of installed updates,
 * mapped to camelCase JSON.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class WindowsInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("build")]
    public string Build { get; set; } = string.Empty;

    [JsonPropertyName("edition")]
    public string Edition { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an unknown boot time stays null instead of becoming DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("lastBootTime")]
    public DateTime? LastBootTime { get; set; }

    [JsonPropertyName("installedUpdates")]
    public int InstalledUpdates { get; set; }
}
