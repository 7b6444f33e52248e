using System.Text.Json.Serialization;

using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Models;

/// <summary>Final scan results card with health score and timing info.</summary>
public class ScanSummaryMessage : ScanMessageBase
{
    /// <summary>
    /// Init-only: the summary is a snapshot and does not update when fixes are applied later.
    /// </summary>
    public int HealthScore { get; init; }
    public HealthCategory Grade { get; init; }
    public int TotalFindings { get; init; }
    public int FixableCount { get; init; }
    public TimeSpan ScanDuration { get; init; }
    public string AiSummary { get; init; } = string.Empty;
}
