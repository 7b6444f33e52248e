using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

/// <summary>A device with a problem code, or a display or network driver with its version.</summary>
public class DeviceEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("deviceClass")]
    public string DeviceClass { get; set; } = string.Empty;

    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("hasProblem")]
    public bool HasProblem { get; set; }

    /// <summary>
    /// An int, so a code absent from the JSON reads as 0.
    /// </summary>
    [JsonPropertyName("problemCode")]
    public int ProblemCode { get; set; }

    /// <summary>
    /// Version and date stay text, so whatever form is reported passes through without parsing or
    /// culture conversion.
    /// </summary>
    [JsonPropertyName("driverVersion")]
    public string DriverVersion { get; set; } = string.Empty;

    [JsonPropertyName("driverDate")]
    public string DriverDate { get; set; } = string.Empty;
}
