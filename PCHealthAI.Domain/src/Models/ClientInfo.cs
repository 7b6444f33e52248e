/*
 * Describes one client machine as a flat JSON record under fixed camelCase keys. Strings and the
 * fix list start empty and Status starts as "idle", so a new or partly filled record has no null
 * strings.
 */
using System.Text.Json.Serialization;
namespace PCHealthAI.Domain.Models;
public class ClientInfo
{
    [JsonPropertyName("healthScore")]
    public int HealthScore { get; set; }

    [JsonPropertyName("isOnline")]
    public bool IsOnline { get; set; }

    [JsonPropertyName("cpuUsage")]
    public double CpuUsage { get; set; }

    [JsonPropertyName("ramUsage")]
    public double RamUsage { get; set; }

    [JsonPropertyName("diskUsage")]
    public double DiskUsage { get; set; }

    /// <summary>
    /// LastSeen is not nullable, so an unset value is DateTime.MinValue. LastScanTime uses null to
    /// mean no scan was recorded.
    /// </summary>
    [JsonPropertyName("lastSeen")]
    public DateTime LastSeen { get; set; }

    [JsonPropertyName("lastScanTime")]
    public DateTime? LastScanTime { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "idle";

    [JsonPropertyName("recentFixes")]
    public List<string> RecentFixes { get; set; } = [];

    [JsonPropertyName("ipAddress")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonPropertyName("osVersion")]
    public string OsVersion { get; set; } = string.Empty;
}
