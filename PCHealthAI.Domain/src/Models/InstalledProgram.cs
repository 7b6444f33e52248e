using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>One entry of the Uninstall keys.</summary>
public class InstalledProgram
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("publisher")]
    public string Publisher { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text, so the date passes through in whatever form the entry records it.
    /// </summary>
    [JsonPropertyName("installDate")]
    public string InstallDate { get; set; } = string.Empty;

    /// <summary>
    /// In MB; 0 when the JSON has no size.
    /// </summary>
    [JsonPropertyName("estimatedSizeMb")]
    public long EstimatedSizeMb { get; set; }
}
