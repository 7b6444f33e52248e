using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>
/// TemperatureCelsius stays 0 when no sensor reading is available.
/// </summary>
public class CpuInfo
{
    /// <summary>
    /// The JsonPropertyName attributes fix the wire names, so renaming a C# property does not
    /// change the JSON it reads or writes.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("cores")]
    public int Cores { get; set; }

    [JsonPropertyName("threads")]
    public int Threads { get; set; }

    [JsonPropertyName("baseClockMhz")]
    public double BaseClockMhz { get; set; }

    [JsonPropertyName("currentClockMhz")]
    public double CurrentClockMhz { get; set; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; set; }

    [JsonPropertyName("temperatureCelsius")]
    public double TemperatureCelsius { get; set; }
}
