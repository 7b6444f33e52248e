/*
 * Carries a disk report: one DriveEntry per listed drive, plus the sizes of several groups of
 * files as whole megabyte counts in long fields. DriveEntry keeps its capacity figures as doubles.
 */
using System.Text.Json.Serialization;
namespace PCHealthAI.Domain.Models;
public class DiskInfo
{
    [JsonPropertyName("drives")]
    public List<DriveEntry> Drives { get; set; } = [];

    [JsonPropertyName("tempFilesSizeMb")]
    public long TempFilesSizeMb { get; set; }

    [JsonPropertyName("browserCacheSizeMb")]
    public long BrowserCacheSizeMb { get; set; }

    [JsonPropertyName("appCacheSizeMb")]
    public long AppCacheSizeMb { get; set; }

    [JsonPropertyName("recycleBinSizeMb")]
    public long RecycleBinSizeMb { get; set; }

    [JsonPropertyName("windowsUpdateCacheSizeMb")]
    public long WindowsUpdateCacheSizeMb { get; set; }
}
public class DriveEntry
{
    [JsonPropertyName("letter")]
    public string Letter { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("totalGb")]
    public double TotalGb { get; set; }

    [JsonPropertyName("freeGb")]
    public double FreeGb { get; set; }

    /// <summary>
    /// TotalGb, FreeGb, UsedGb and UsagePercent are each stored on their own. Nothing here derives
    /// one from another or keeps them consistent, so whoever fills the object must do that.
    /// </summary>
    [JsonPropertyName("usedGb")]
    public double UsedGb { get; set; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; set; }

    [JsonPropertyName("fileSystem")]
    public string FileSystem { get; set; } = string.Empty;

    [JsonPropertyName("isSsd")]
    public bool IsSsd { get; set; }
}
