using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>One installed memory module, as display text.</summary>
public class RamSlot
{
    /// <summary>
    /// Capacity is formatted text, so sorting or summing it needs parsing first.
    /// </summary>
    [JsonPropertyName("capacity")]
    public string Capacity { get; set; } = string.Empty;

    [JsonPropertyName("speed")]
    public string Speed { get; set; } = string.Empty;

    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = string.Empty;
}
