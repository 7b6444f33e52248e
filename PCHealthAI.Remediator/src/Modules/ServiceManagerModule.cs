using System.ServiceProcess;
using Microsoft.Win32;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using static PCHealthAI.Domain.Agent.JsonSchema;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Disables (stop, then start type Disabled) or enables (start type Manual if it was Disabled,
/// then start) one installed service. Services Windows cannot run without are refused.
/// </summary>
public class ServiceManagerModule : IFixModule
{
    /// <summary>
    /// Matched case-insensitively, so "rpcss" is refused just as "RpcSs" is. The check runs on the
    /// name as given, before it is matched to an installed service.
    /// </summary>
    private static readonly HashSet<string> Essential = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "EventLog", "Winmgmt", "PlugPlay", "Power",
        "ProfSvc", "CryptSvc", "Schedule", "BFE", "mpssvc", "WinDefend", "SecurityHealthService", "wscsvc",
    };

    /// <summary>
    /// Upper bound for each wait on a status change. WaitForStatus throws after it, and the catch
    /// turns that into a failed result.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly bool _disable;

    private ServiceManagerModule(bool disable) => _disable = disable;

    public ActionId ActionId => _disable ? ActionId.DisableService : ActionId.EnableService;
    public bool RequiresAdmin => true;

    public FixDescriptor Descriptor => FixCatalog.Describe(ActionId, RequiresAdmin,
        Object(new SchemaProp("serviceName", "string", "The service's short name, e.g. SysMain.", null, true)), true);

    /// <summary>The installed service with that name, or an error text.</summary>
    private static string? Resolve(Dictionary<string, string>? parameters, out string serviceName)
    {
        // Surrounding whitespace is dropped. A missing or null parameter becomes empty and is
        // rejected below.
        serviceName = parameters?.GetValueOrDefault("serviceName")?.Trim() ?? "";
        if (serviceName.Length == 0) return "serviceName is required";
        if (Essential.Contains(serviceName)) return $"{serviceName} is essential to Windows and is not changed";
        // Copied because an out parameter cannot be used inside the lambda.
        var name = serviceName;
        var match = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (match is null) return $"No service named {serviceName} is installed";
        // Adopts the installed casing, so the registry path and messages use the service's own
        // short name.
        serviceName = match.ServiceName;
        return null;
    }

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            // Resolve returns null on success; any text is the failure reason, and nothing has
            // been touched yet.
            if (Resolve(parameters, out var name) is { } error) return Task.FromResult(result.Fail(error));
            using var service = new ServiceController(name);
            using var config = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}", true)
                ?? throw new InvalidOperationException($"The configuration of {name} could not be opened");
            // Start is read raw from the registry, so the metric shows a number, e.g. "Running,
            // start type 2".
            result.BeforeMetric = $"{service.Status}, start type {config.GetValue("Start")}";
            if (_disable)
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
                }
                // 4 is the Disabled start type. It is written after the stop, so a stop that times
                // out leaves the start type unchanged.
                config.SetValue("Start", 4, RegistryValueKind.DWord);
            }
            else
            {
                // A disabled service cannot be started, so it becomes Manual first.
                if (config.GetValue("Start") is 4) config.SetValue("Start", 3, RegistryValueKind.DWord);
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, Wait);
            }
            // ServiceController caches Status until Refresh, so without this the after metric
            // could show the old state.
            service.Refresh();
            result.AfterMetric = $"{service.Status}, start type {config.GetValue("Start")}";
            result.Status = FixStatus.Success;
            result.Message = $"{name} {(_disable ? "stopped and disabled" : "started")}";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    /// <summary>Backs up the start type; Undo restores it, not the running state.</summary>
    public Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string>? parameters)
    {
        if (Resolve(parameters, out var name) is not null) return Task.FromResult<BackupEntry?>(null);
        return Task.FromResult<BackupEntry?>(ModuleSupport.RegistryValueBackup(
            ActionId, $"{(_disable ? "Disable" : "Enable")} service {name}", "HKLM", $@"SYSTEM\CurrentControlSet\Services\{name}", "Start"));
    }

    public static IFixModule Disable() => new ServiceManagerModule(true);
    public static IFixModule Enable() => new ServiceManagerModule(false);
}
