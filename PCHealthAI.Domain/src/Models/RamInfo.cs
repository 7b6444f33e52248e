/*
 * A memory snapshot mapped to camelCase JSON names, with sizes in megabytes, usage as a percentage
 * and a list of slots.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class RamInfo
{
    [JsonPropertyName("totalMb")]
    public long TotalMb { get; set; }

    [JsonPropertyName("availableMb")]
    public long AvailableMb { get; set; }

    /// <summary>
    /// UsedMb, AvailableMb and TotalMb are stored independently; nothing here keeps UsedMb plus
    /// AvailableMb equal to TotalMb or derives UsagePercent from them.
    /// </summary>
    [JsonPropertyName("usedMb")]
    public long UsedMb { get; set; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; set; }

    [JsonPropertyName("standbyMb")]
    public long StandbyMb { get; set; }

    [JsonPropertyName("modifiedMb")]
    public long ModifiedMb { get; set; }

    [JsonPropertyName("speed")]
    public string Speed { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("slots")]
    public List<RamSlot> Slots { get; set; } = new();
}
