/*
 * Groups an overall score, a HealthCategory and six per-area int scores under fixed JSON keys.
 * Nothing here ties OverallScore or Category to the area scores.
 */
using System.Text.Json.Serialization;
using PCHealthAI.Domain.Enums;
namespace PCHealthAI.Domain.Models;
public class HealthScore
{
    [JsonPropertyName("overallScore")]
    public int OverallScore { get; set; }

    /// <summary>
    /// An enum. Unless the serializer options add a string enum converter, System.Text.Json writes
    /// it as its number.
    /// </summary>
    [JsonPropertyName("category")]
    public HealthCategory Category { get; set; }

    [JsonPropertyName("diskScore")]
    public int DiskScore { get; set; }

    [JsonPropertyName("ramScore")]
    public int RamScore { get; set; }

    [JsonPropertyName("gpuScore")]
    public int GpuScore { get; set; }

    [JsonPropertyName("cpuScore")]
    public int CpuScore { get; set; }

    [JsonPropertyName("startupScore")]
    public int StartupScore { get; set; }

    [JsonPropertyName("securityScore")]
    public int SecurityScore { get; set; }
}
