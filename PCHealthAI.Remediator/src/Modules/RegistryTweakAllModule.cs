using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Runs the nine registry tweaks in order as one fix, the set the Registry Tweaks page's "Apply
/// all" uses; the Dashboard's gaming-optimizations finding names it.
/// </summary>
public class RegistryTweakAllModule : IFixModule
{
    public ActionId ActionId => ActionId.RegistryTweaks;
    public bool RequiresAdmin => true;

    /// <summary>
    /// The child tweaks are created here rather than taken from the service, so their backups and
    /// progress events are bypassed.
    /// </summary>
    readonly IFixModule[] _tweaks = new IFixModule[]
    {
        RegistryTweakModule.DisableGameBar(),
        RegistryTweakModule.DisableGameDVR(),
        RegistryTweakModule.DisableFullscreenOptimizations(),
        RegistryTweakModule.SetGpuScheduling(),
        RegistryTweakModule.DisableNagle(),
        RegistryTweakModule.DisableNetworkThrottling(),
        RegistryTweakModule.DisableCortana(),
        RegistryTweakModule.DisableTelemetry(),
        RegistryTweakModule.DisableSuperfetch()
    };

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        int applied = 0;
        var errors = new List<string>();

        // Each tweak catches its own failures and reports them in Error.
        foreach (var tweak in _tweaks)
        {
            var r = await tweak.ExecuteAsync(parameters);
            if (r.Status == FixStatus.Success)
                applied++;
            else
                errors.Add($"{tweak.ActionId}: {r.Error}");
        }

        // One tweak that applies is enough for Success; the others' reasons are still listed.
        if (applied > 0)
        {
            result.Status = FixStatus.Success;
            result.Message = $"{applied} of {_tweaks.Length} gaming optimizations applied"
                + (errors.Count > 0 ? $"; not applied: {string.Join("; ", errors)}" : "");
        }
        else
        {
            result.Fail($"0 of {_tweaks.Length} gaming optimizations applied: {string.Join("; ", errors)}");
        }

        return result;
    }
}
