namespace PCHealthAI.Agent.Metrics;

/// <summary>The latest health score and when it was computed; null until the first scan.</summary>
public interface IHealthScoreSource
{
    int? LastScore { get; }
    DateTimeOffset? ComputedAt { get; }
}
