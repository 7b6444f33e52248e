using System.Text.Json.Serialization;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Models;

/// <summary>
/// One line of fix history. Timestamp is UTC because history pruning compares it with
/// DateTime.UtcNow.
/// </summary>
public class ActionLogEntry
{
    [JsonPropertyName("actionId")]
    public ActionId ActionId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public FixStatus Status { get; set; }

    [JsonPropertyName("beforeMetric")]
    public string? BeforeMetric { get; set; }

    [JsonPropertyName("afterMetric")]
    public string? AfterMetric { get; set; }

    [JsonPropertyName("details")]
    public string Details { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
