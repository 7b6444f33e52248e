using System.Text.Json.Serialization;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Models;

/// <summary>
/// Status starts at Pending, the first FixStatus, so a module that fails before setting it does
/// not report success. Error stays null unless something went wrong, since callers test it for null.
/// </summary>
public class FixResult
{
    [JsonPropertyName("actionId")]
    public ActionId ActionId { get; set; }

    [JsonPropertyName("status")]
    public FixStatus Status { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Cleaners write these as "N MB", which DiskCleanAllModule parses to sum its children.
    /// </summary>
    [JsonPropertyName("beforeMetric")]
    public string? BeforeMetric { get; set; }

    [JsonPropertyName("afterMetric")]
    public string? AfterMetric { get; set; }

    /// <summary>The backup stored before the fix ran, so Undo can find it.</summary>
    [JsonPropertyName("backupId")]
    public string? BackupId { get; set; }
}
