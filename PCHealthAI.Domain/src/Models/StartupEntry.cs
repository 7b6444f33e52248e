using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>
/// One program that starts with Windows. Location is the Run key path or StartupFolder /
/// CommonStartupFolder, the values StartupManagerDisable takes.
/// </summary>
public class StartupEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; set; } = string.Empty;

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }
}
