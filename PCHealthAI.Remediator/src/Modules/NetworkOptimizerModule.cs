using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>Flushes the DNS cache, resets Winsock, or sets TCP receive-window auto-tuning to normal.</summary>
public class NetworkOptimizerModule : IFixModule
{
    private readonly ActionId _actionId;
    private NetworkOptimizerModule(ActionId actionId) => _actionId = actionId;

    public ActionId ActionId => _actionId;
    public bool RequiresAdmin => _actionId != ActionId.FlushDns;

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            switch (_actionId)
            {
                case ActionId.FlushDns:
                    return await Run(result, "ipconfig", "/flushdns", "DNS cache flushed");
                case ActionId.ResetWinsock:
                    return await Run(result, "netsh", "winsock reset", "Winsock reset — restart Windows to finish");
                default:
                    result.BeforeMetric = await AutoTuningLevelAsync();
                    await Run(result, "netsh", "int tcp set global autotuninglevel=normal", "TCP auto-tuning set to normal");
                    if (result.Status == FixStatus.Success) result.AfterMetric = await AutoTuningLevelAsync();
                    return result;
            }
        }
        catch (Exception ex)
        {
            return result.Fail(ex.Message);
        }
    }

    private static async Task<FixResult> Run(FixResult result, string tool, string args, string success)
    {
        var (exit, output) = await ModuleSupport.RunAsync(tool, args);
        if (exit != 0) return result.Fail($"{tool} {args} failed: {output}");
        result.Status = FixStatus.Success;
        result.Message = success;
        return result;
    }

    /// <summary>The "Receive Window Auto-Tuning Level" line of netsh's TCP settings.</summary>
    private static async Task<string> AutoTuningLevelAsync()
    {
        var (_, output) = await ModuleSupport.RunAsync("netsh", "int tcp show global");
        var line = output.Split('\n').FirstOrDefault(l => l.Contains("Auto-Tuning Level", StringComparison.OrdinalIgnoreCase));
        return line?.Trim() ?? "";
    }

    public static IFixModule FlushDns() => new NetworkOptimizerModule(ActionId.FlushDns);
    public static IFixModule ResetWinsock() => new NetworkOptimizerModule(ActionId.ResetWinsock);
    public static IFixModule TcpTuning() => new NetworkOptimizerModule(ActionId.TcpTuning);
}
