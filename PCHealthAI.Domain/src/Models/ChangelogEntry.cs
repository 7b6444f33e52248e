using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>One release line of the update's "What's new" list.</summary>
public class ChangelogEntry
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}
