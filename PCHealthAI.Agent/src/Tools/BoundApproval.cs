using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Tools;

/// <summary>
/// The consent the app recorded when its gate handled a fix: which fix, what
/// the human decided, and when.
///
/// An approval is bound to the exact operation it approved. The registry holds
/// it keyed by call id; a worker takes it only if the fix it is about to run
/// matches the one that was approved, then hands it to the executor, which
/// re-verifies the same two things once more before anything runs.
///
/// More than one of these may exist at a time: an autonomous run can hit a
/// denial and then pause again for the next fix before the first is resumed.
/// The bound approval is the unit that stays correct across that - a decision
/// consumed against the wrong fix, or recorded and never consumed, both
/// misfire.
/// </summary>
public sealed record BoundApproval(
    PermissionRequest Request,
    PermissionDecision Decision,
    DateTimeOffset BoundAt)
{
    /// <summary>True when the human let the action through.</summary>
    public bool IsAllow => Decision.Choice is PermissionChoice.AllowOnce or PermissionChoice.AllowSession;
}
