using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Agent;

/// <summary>Sidecar → shell request for a per-call permission decision. Carries the headline, the
/// model's title, the command text, the fix name, the raw arguments, an undo note, the call's risk
/// tier and pattern, whether the decision may be remembered for the session, and whether the
/// target is protected.</summary>
public sealed record PermissionRequest(
    string RequestId,
    string SessionId,
    string CallId,
    PermissionKind Kind,
    string Headline,
    string ModelTitle,
    string CommandText,
    string FixName,
    string ArgsJson,
    string UndoNote,
    RiskLevel RiskTier,
    string Pattern,
    bool SessionAllowable,
    bool Protected);
