using System.Globalization;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using static PCHealthAI.Domain.Agent.JsonSchema;

namespace PCHealthAI.Remediator.Modules;

/// <summary>Live NVIDIA readings; a value the driver reports as [N/A] reads as 0.</summary>
public sealed record GpuLiveInfo(
    string GpuName,
    double CoreClockMhz,
    double MemoryClockMhz,
    double PowerDrawW,
    double PowerLimitW,
    double DefaultPowerLimitW,
    double FanSpeedPercent);

/// <summary>
/// NVIDIA tuning through nvidia-smi: persistence mode, and a power limit checked against the
/// card's own range. The limit resets at reboot, so neither takes a backup.
/// </summary>
public class GpuOptimizationModule : IFixModule
{
    private readonly ActionId _actionId;
    private GpuOptimizationModule(ActionId actionId) => _actionId = actionId;

    public ActionId ActionId => _actionId;
    public bool RequiresAdmin => true;

    public FixDescriptor Descriptor => _actionId == ActionId.SetNvidiaPowerLimit
        ? FixCatalog.Describe(ActionId, RequiresAdmin,
            Object(new SchemaProp("PowerLimitWatts", "number", "The new board power limit in watts, within the card's range.", null, true)), false)
        : FixCatalog.Describe(ActionId, RequiresAdmin);

    /// <summary>The installed nvidia-smi, else the name for a PATH lookup; found per call, never at construction.</summary>
    private static string NvidiaSmi()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe");
        return File.Exists(path) ? path : "nvidia-smi";
    }

    private static async Task<string[]> QueryAsync(string fields)
    {
        var (exit, output) = await ModuleSupport.RunAsync(NvidiaSmi(), $"--query-gpu={fields} --format=csv,noheader,nounits");
        if (exit != 0) throw new InvalidOperationException($"nvidia-smi failed: {output}");
        return output.Split('\n')[0].Split(',').Select(p => p.Trim()).ToArray();
    }

    private static double Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>The first GPU's live readings, or null where nvidia-smi is absent or fails.</summary>
    public static async Task<GpuLiveInfo?> QueryLiveInfoAsync()
    {
        try
        {
            var p = await QueryAsync("name,clocks.current.graphics,clocks.current.memory,power.draw,power.limit,power.default_limit,fan.speed");
            if (p.Length < 7) return null;
            return new GpuLiveInfo(p[0], Number(p[1]), Number(p[2]), Number(p[3]), Number(p[4]), Number(p[5]), Number(p[6]));
        }
        catch { return null; }
    }

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            if (_actionId == ActionId.SetNvidiaPerformanceMode)
            {
                var (exit, output) = await ModuleSupport.RunAsync(NvidiaSmi(), "-pm 1");
                if (exit != 0) return result.Fail($"nvidia-smi -pm 1 failed: {output}");
                result.Status = FixStatus.Success;
                result.Message = "NVIDIA persistence mode enabled";
                return result;
            }

            var text = parameters?.GetValueOrDefault("PowerLimitWatts") ?? "";
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var watts) || watts <= 0)
                return result.Fail($"PowerLimitWatts must be a positive number of watts, not '{text}'");

            var range = await QueryAsync("power.limit,power.min_limit,power.max_limit");
            double current = Number(range[0]), min = Number(range[1]), max = Number(range[2]);
            if (watts < min || watts > max)
                return result.Fail($"{watts:F0} W is outside this card's range of {min:F0}–{max:F0} W");

            result.BeforeMetric = $"Power limit: {current:F0} W";
            var (code, log) = await ModuleSupport.RunAsync(NvidiaSmi(), $"-pl {watts.ToString("F0", CultureInfo.InvariantCulture)}");
            if (code != 0) return result.Fail($"nvidia-smi -pl failed: {log}");
            result.AfterMetric = $"Power limit: {watts:F0} W";
            result.Status = FixStatus.Success;
            result.Message = $"GPU power limit set to {watts:F0} W (resets at reboot)";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return result;
    }

    public static IFixModule PerformanceMode() => new GpuOptimizationModule(ActionId.SetNvidiaPerformanceMode);
    public static IFixModule PowerLimit() => new GpuOptimizationModule(ActionId.SetNvidiaPowerLimit);
}
