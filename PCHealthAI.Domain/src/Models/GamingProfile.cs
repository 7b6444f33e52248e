using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>A named gaming profile kept in the settings.</summary>
public class GamingProfile
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}
