using System.Collections.Generic;

namespace PCHealthAI.Domain.Agent;

/// <summary>A matched trigger: the code and the verbatim offending subject.</summary>
public sealed record Trigger(TriggerCode Code, string Subject);

/// <summary>The classifier's verdict plus the per-call timeout. TimeoutSeconds is the value that is
/// enforced for the call. Reason is empty for read-only calls.</summary>
public sealed record Classification(
    ToolVerdict Verdict,
    IReadOnlyList<Trigger> Triggers,
    int TimeoutSeconds,
    string Reason)
{
    /// <summary>
    /// Builds the read-only verdict with no triggers and an empty reason, so callers only need to
    /// supply the timeout that will be enforced.
    /// </summary>
    public static Classification ReadOnly(int timeoutSeconds) =>
        new(ToolVerdict.ReadOnly, System.Array.Empty<Trigger>(), timeoutSeconds, string.Empty);
}
