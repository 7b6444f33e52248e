namespace PCHealthAI.Domain.Models;

/// <summary>Result of applying a fix — before/after metrics or error.</summary>
public class FixResultMessage : ScanMessageBase
{
    public string Title { get; init; } = string.Empty;
    public bool IsSuccess { get; init; }
    public string BeforeMetric { get; init; } = string.Empty;
    public string AfterMetric { get; init; } = string.Empty;
    /// <summary>
    /// Null when no error was recorded; IsSuccess is stored separately and is not derived from it.
    /// </summary>
    public string? Error { get; init; }
}
