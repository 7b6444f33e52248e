/*
 * Records, as flags mapped to camelCase JSON, whether each system tweak is in effect, plus the
 * power plan as text.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class RegistryTweakStatus
{
    /// <summary>
    /// Each flag defaults to false, so a tweak missing from the JSON reads as not applied.
    /// </summary>
    [JsonPropertyName("gameBarDisabled")]
    public bool GameBarDisabled { get; set; }
    [JsonPropertyName("gameDvrDisabled")]
    public bool GameDvrDisabled { get; set; }
    [JsonPropertyName("fullscreenOptimizationsDisabled")]
    public bool FullscreenOptimizationsDisabled { get; set; }
    [JsonPropertyName("gpuSchedulingEnabled")]
    public bool GpuSchedulingEnabled { get; set; }
    [JsonPropertyName("nagleDisabled")]
    public bool NagleDisabled { get; set; }
    [JsonPropertyName("networkThrottlingDisabled")]
    public bool NetworkThrottlingDisabled { get; set; }
    [JsonPropertyName("cortanaDisabled")]
    public bool CortanaDisabled { get; set; }
    [JsonPropertyName("telemetryDisabled")]
    public bool TelemetryDisabled { get; set; }
    [JsonPropertyName("superfetchDisabled")]
    public bool SuperfetchDisabled { get; set; }
    /// <summary>
    /// Stays empty when the JSON has no power plan.
    /// </summary>
    [JsonPropertyName("powerPlan")]
    public string PowerPlan { get; set; } = string.Empty;
}
