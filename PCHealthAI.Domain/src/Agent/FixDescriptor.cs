using System.Collections.Generic;
using System.Linq;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Agent;

/// <summary>
/// The agent's view of one allowlisted fix. The authoritative registry is the
/// app's <c>ActionRegistry</c>; the MCP server derives its tool list from
/// <c>IActionExecutor.AvailableActions()</c> + per-action here-land metadata.
/// 
/// What this adds over the raw <c>ActionProperties</c>-derived metadata
/// (NAME-DERIVED today):
///   * <see cref="InputSchema"/> — a real JSON Schema for the action's
///     parameters. The manager loop publishes it as the tool's input_schema;
///     until this lands, tool input is effectively free-form.
///   * <see cref="AllowedMachineTypes"/> — which machine types legitimately
///     invite this action. The server re-checks this at call time and rejects
///     out-of-scope calls with a clear explanation instead of silently running
///     a gaming tweak on a workstation.
///   * <see cref="UndoNote"/> — plain-language undo, for the final user report.
/// </summary>
public sealed record FixDescriptor(
    string Name,
    ActionId ActionId,
    string Description,
    /// <summary>
    /// JSON Schema (as a JSON object) describing the action's parameters —
    /// the money hook for real tool validation. May be <c>{}</c> until a
    /// per-action schema is hand-authored.
    /// </summary>
    System.Text.Json.JsonElement InputSchema,
    RiskLevel RiskTier,
    ScanCategory Category,
    bool RequiresAdmin,
    /// <summary>
    /// Machine types for which this tweak legitimately helps. Everything else
    /// is an anti-pattern — the server's guardrail rejects calls whose target
    /// device's type isn't in this list.
    ///
    /// <para><strong>WARNING — load-bearing content.</strong> This list is
    /// currently NAME-DERIVED (every gaming/performance/visual tweak names
    /// <see cref="PCHealthAI.Domain.Enums.MachineType.GamingDesktop"/>), which
    /// mirrors the name-derived metadata in <c>ActionProperties</c>
    /// (<c>ActionSurfaceComplianceTest</c> pins the same pattern). The
    /// guardrail pinned <em>against the same derivation</em> verifies
    /// consistency, NOT that a name-derived fact is strategically right — a
    /// shared error silently passes both.</para>
    ///
    /// <para><strong>Before any real MCP surface ships:</strong> an explicit
    /// curated per-action allowlist matters rather than a name-derived one,
    /// and a strategically correct (not just internally consistent) review is
    /// required. Also deferred: anti-patterns like disabling Windows Defender
    /// (genuinely valid on an air-gapped machine but unsafe on a synced one)
    /// will need a context signal (network position), not just machine type.</para>
    /// </summary>
    IReadOnlyList<MachineType> AllowedMachineTypes,
    /// <summary>Plain-language undo, e.g. "Re-enable Game Bar" — for the user-facing report.</summary>
    string UndoNote,
    bool Undoable)
{
    /// <summary>
    /// Machine types that the guardrail treats as "everyone except these two".
    /// Today every gaming/performance/visual fix uses this set. A fix that
    /// genuinely applies to <c>GamingLaptop</c> should add it explicitly;
    /// some fixes (HAGS for example) depend on hardware compat rather than
    /// machine type and shouldn't use this set.
    /// </summary>
    public static readonly IReadOnlyList<MachineType> NotServerOrVm =
        new[]
        {
            MachineType.Unknown,
            MachineType.GamingDesktop,
            MachineType.Desktop,
            MachineType.Laptop,
            MachineType.Workstation,
        };
}
