using System;
using System.Collections.Generic;
using System.Linq;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Constants;

/// <summary>
/// The ONLY fix actions that PCHealthAI may execute. To add a new fix, add it to
/// <see cref="ActionId"/> and review the approval flow.
/// </summary>
public static class ActionWhitelist
{
    /// <summary>
    /// Built once from the enum names and compared ignoring case, so "RESTARTSERVICE" matches a
    /// member named RestartService.
    /// </summary>
    private static readonly HashSet<string> _allowedActions = Enum.GetValues<ActionId>()
        .Select(a => a.ToString())
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Exposed read-only so callers cannot add actions at runtime.
    /// </summary>
    public static IReadOnlySet<string> AllowedActions => _allowedActions;

    public static bool IsAllowed(string actionId) => _allowedActions.Contains(actionId);
    public static bool IsAllowed(ActionId actionId) => true; // enum presence means it's in the enum
}
