using System.Text.RegularExpressions;

namespace PCHealthAI.Domain.Agent;

/// <summary>
/// String-case conventions shared across the agent surface — the single place a
/// .NET PascalCase identifier becomes the repo's snake_case wire form (and
/// the MCP tool name). Every other fix identifier — catalog key, action
/// executor id — is already snake_case, so the conversion rule lives here once
/// instead of being re-pasted into every consumer.
/// </summary>
public static partial class NameConventions
{
    [GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial Regex LowerThenUpper();

    [GeneratedRegex("([A-Z]+)([A-Z][a-z])")]
    private static partial Regex AcronymThenWord();

    /// <summary>
    /// PascalCase to snake_case: <c>"LockWorkstation"</c> → <c>"lock_workstation"</c>,
    /// <c>"EnableGpuHags"</c> → <c>"enable_gpu_hags"</c> (acronym runs kept together).
    /// </summary>
    public static string SnakeCase(string pascal)
    {
        // Acronym runs are split first: "GPUHags" becomes "GPU_Hags", which the next pass leaves
        // alone, ending as "gpu_hags".
        var s = AcronymThenWord().Replace(pascal, "$1_$2");
        // Splits lower-or-digit before upper: "EnableGpuHags" becomes "Enable_Gpu_Hags", and
        // "Win10Fix" becomes "Win10_Fix".
        s = LowerThenUpper().Replace(s, "$1_$2");
        // Invariant lowering keeps wire names stable whatever the current culture.
        return s.ToLowerInvariant();
    }
}
