/*
 * Describes one graphics adapter for JSON exchange. Readings a source may not supply are nullable
 * doubles, so null means no reading while 0 is a real value.
 */
using System.Text.Json.Serialization;
namespace PCHealthAI.Domain.Models;
public class GpuInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("vramTotalMb")]
    public long VramTotalMb { get; set; }

    [JsonPropertyName("vramUsedMb")]
    public long VramUsedMb { get; set; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; set; }

    [JsonPropertyName("temperatureCelsius")]
    public double? TemperatureCelsius { get; set; }

    [JsonPropertyName("powerDrawWatts")]
    public double? PowerDrawWatts { get; set; }

    [JsonPropertyName("powerLimitWatts")]
    public double? PowerLimitWatts { get; set; }

    [JsonPropertyName("driverVersion")]
    public string DriverVersion { get; set; } = string.Empty;

    [JsonPropertyName("coreClock")]
    public double? CoreClock { get; set; }

    [JsonPropertyName("memoryClock")]
    public double? MemoryClock { get; set; }

    /// <summary>
    /// IsNvidia and PerformanceMode are set by whoever fills the object. PerformanceMode is a free
    /// string that starts empty.
    /// </summary>
    [JsonPropertyName("isNvidia")]
    public bool IsNvidia { get; set; }

    [JsonPropertyName("performanceMode")]
    public string PerformanceMode { get; set; } = string.Empty;
}
