using System.ServiceProcess;
using Microsoft.Win32;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// One class for the registry tweaks; each factory fixes the DWORD values it writes. The first
/// value is the primary one: the scanner reads it to show the tweak as applied, and it is the one
/// backed up so Undo flips that flag back.
/// </summary>
public class RegistryTweakModule : IFixModule
{
    private sealed record Write(string Root, string SubKey, string Name, int Value);

    private const string TcpInterfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

    private readonly ActionId _actionId;
    private readonly string _title;
    private readonly string _note;
    private readonly Func<IReadOnlyList<Write>> _writes;

    private RegistryTweakModule(ActionId actionId, string title, Func<IReadOnlyList<Write>> writes, string note = "")
    {
        _actionId = actionId;
        _title = title;
        _writes = writes;
        _note = note;
    }

    public ActionId ActionId => _actionId;
    /// <summary>Only the three per-user tweaks run without elevation; the rest write HKLM.</summary>
    public bool RequiresAdmin => _actionId is not (ActionId.DisableGameBar or ActionId.DisableGameDVR or ActionId.DisableFullscreenOptimizations);

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            var writes = _writes();
            if (writes.Count == 0)
                return Task.FromResult(result.Fail($"{_title}: no network interface with an address was found"));

            var primary = writes[0];
            foreach (var w in writes)
            {
                using var key = (w.Root == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(w.SubKey, true);
                if (w == primary) result.BeforeMetric = $"{w.Name}: {key.GetValue(w.Name)?.ToString() ?? "not set"}";
                key.SetValue(w.Name, w.Value, RegistryValueKind.DWord);
            }
            result.AfterMetric = $"{primary.Name}: {primary.Value}";

            if (_actionId == ActionId.DisableSuperfetch)
            {
                using var sysMain = new ServiceController("SysMain");
                if (sysMain.Status == ServiceControllerStatus.Running) sysMain.Stop();
            }

            result.Status = FixStatus.Success;
            result.Message = $"{_title} applied{_note}";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Backs up the primary value. Nagle writes one key per network interface, and one entry
    /// restores one value, so it is backed up only when exactly one interface qualifies.
    /// </summary>
    public Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string>? parameters)
    {
        var writes = _writes();
        if (writes.Count == 0 || writes.Select(w => w.SubKey).Distinct().Count() > 1 && _actionId == ActionId.DisableNagle)
            return Task.FromResult<BackupEntry?>(null);
        var p = writes[0];
        return Task.FromResult<BackupEntry?>(ModuleSupport.RegistryValueBackup(ActionId, _title, p.Root, p.SubKey, p.Name));
    }

    public static IFixModule DisableGameBar() => new RegistryTweakModule(ActionId.DisableGameBar, "Disable Game Bar",
        () => [new("HKCU", @"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled", 0)]);

    public static IFixModule DisableGameDVR() => new RegistryTweakModule(ActionId.DisableGameDVR, "Disable Game DVR",
        () => [new("HKCU", @"System\GameConfigStore", "GameDVR_Enabled", 0),
               new("HKCU", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0)]);

    public static IFixModule DisableFullscreenOptimizations() => new RegistryTweakModule(ActionId.DisableFullscreenOptimizations, "Disable Fullscreen Optimizations",
        () => [new("HKCU", @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 2),
               new("HKCU", @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", 1),
               new("HKCU", @"System\GameConfigStore", "GameDVR_FSEBehavior", 2),
               new("HKCU", @"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible", 1)]);

    public static IFixModule SetGpuScheduling() => new RegistryTweakModule(ActionId.SetGpuScheduling, "Hardware GPU scheduling",
        () => [new("HKLM", @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)],
        " — restart Windows for it to take effect");

    public static IFixModule DisableNagle() => new RegistryTweakModule(ActionId.DisableNagle, "Disable Nagle's algorithm",
        () => InterfacesWithAddress().SelectMany(k => new Write[]
        {
            new("HKLM", k, "TcpAckFrequency", 1),
            new("HKLM", k, "TCPNoDelay", 1),
        }).ToList());

    // 0xFFFFFFFF as a signed DWORD; a uint above int.MaxValue would make SetValue throw.
    public static IFixModule DisableNetworkThrottling() => new RegistryTweakModule(ActionId.DisableNetworkThrottling, "Disable network throttling",
        () => [new("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF))]);

    public static IFixModule DisableCortana() => new RegistryTweakModule(ActionId.DisableCortana, "Disable Cortana",
        () => [new("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "AllowCortana", 0)]);

    public static IFixModule DisableTelemetry() => new RegistryTweakModule(ActionId.DisableTelemetry, "Disable telemetry",
        () => [new("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0)]);

    public static IFixModule DisableSuperfetch() => new RegistryTweakModule(ActionId.DisableSuperfetch, "Disable Superfetch (SysMain)",
        () => [new("HKLM", @"SYSTEM\CurrentControlSet\Services\SysMain", "Start", 4)]);

    /// <summary>The interface keys with a static or DHCP address, the ones the scanner checks too.</summary>
    private static IEnumerable<string> InterfacesWithAddress()
    {
        using var interfaces = Registry.LocalMachine.OpenSubKey(TcpInterfaces);
        if (interfaces is null) return [];
        var found = new List<string>();
        foreach (var name in interfaces.GetSubKeyNames())
        {
            using var iface = interfaces.OpenSubKey(name);
            var ip = iface?.GetValue("IPAddress") switch { string[] a => a.FirstOrDefault(), var v => v?.ToString() };
            var dhcp = iface?.GetValue("DhcpIPAddress")?.ToString();
            if ((!string.IsNullOrEmpty(ip) && ip != "0.0.0.0") || (!string.IsNullOrEmpty(dhcp) && dhcp != "0.0.0.0"))
                found.Add($@"{TcpInterfaces}\{name}");
        }
        return found;
    }
}
