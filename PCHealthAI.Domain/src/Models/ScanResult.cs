/*
 * Bundles one scan's system profile, health score, recommendations and duration for JSON, with
 * each reference member starting non-null.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class ScanResult
{
    [JsonPropertyName("profile")]
    public SystemProfile Profile { get; set; } = new();

    [JsonPropertyName("healthScore")]
    public HealthScore HealthScore { get; set; } = new();

    [JsonPropertyName("recommendations")]
    public List<Recommendation> Recommendations { get; set; } = new();

    [JsonPropertyName("scanDuration")]
    public TimeSpan ScanDuration { get; set; }
}
