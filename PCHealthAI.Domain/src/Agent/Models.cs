/*
 * Immutable positional records for permission answers, checkup requests, the final report and
 * sequenced agent events with raw JSON payloads.
 */
using System.Text.Json;

namespace PCHealthAI.Domain.Agent;

public sealed record PermissionDecision(
    string RequestId,
    PermissionChoice Choice,
    string? Reason = null);

public sealed record CheckupRequest(
    string? DeviceId,
    string? Complaint);

/// <summary>
/// Record equality compares these lists by reference, so two reports with equal items but separate
/// list instances are not equal.
/// </summary>
public sealed record ReportPayload(
    string Summary,
    IReadOnlyList<ReportFixedItem> Fixed,
    IReadOnlyList<ReportCallItem> NeedsYourCall,
    IReadOnlyList<string> NextSteps);

public sealed record ReportFixedItem(string Title, string? UndoNote = null);
public sealed record ReportCallItem(string Title, string Detail, string? FollowUpPrompt = null);

public sealed record AgentEvent(
    string SessionId,
    long Seq,
    string Type,
    JsonElement Payload);
