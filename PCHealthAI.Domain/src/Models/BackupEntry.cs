using System.Text.Json.Serialization;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Models;

/// <summary>
/// The Id is set when the entry is created, because BackupService stores the entry as given and
/// callers match on the Id to restore it.
/// </summary>
public class BackupEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("actionId")]
    public ActionId ActionId { get; set; }

    [JsonPropertyName("backupType")]
    public BackupType BackupType { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>What BackupService needs to restore, keyed by the names its restore branch reads.</summary>
    [JsonPropertyName("data")]
    public Dictionary<string, string> Data { get; set; } = new();

    [JsonPropertyName("isRestored")]
    public bool IsRestored { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
