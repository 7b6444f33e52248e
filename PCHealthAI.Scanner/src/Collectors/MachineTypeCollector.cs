/*
 * Builds a MachineInfo for the profile in two phases. First, three WMI queries fill in the raw
 * signals: computer system, enclosure chassis codes and battery presence. Then a substring test on
 * manufacturer and model sets the VM flag, and Classify walks an ordered rule chain in which the
 * first matching rule sets the type and its reason string. Each query step swallows its own
 * errors, so a failed query leaves that field at its default and the later steps still run.
 * Classify also reads the Windows edition, GPU and installed-program list already on the profile,
 * so those rules see only what other collectors put there before this runs.
 */
using System.Management;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>Multi-signal machine type detection: WMI + form factor + installed software + graphics.</summary>
public class MachineTypeCollector : ICollector
{
    public ScanCategory Category => ScanCategory.MachineType;

    /// <summary>
    /// Matched as substrings against the lowercased manufacturer and model, so the casing WMI
    /// reports does not matter, but entries here must stay lowercase to match.
    /// </summary>
    private static readonly string[] VmManufacturers = ["vmware", "microsoft corporation", "qemu", "xen", "innotek", "parallels", "virtual"];

    public Task CollectAsync(SystemProfile profile)
    {
        var info = new MachineInfo();

        // Anything escaping the steps, such as an error inside Classify, lands in the catch below,
        // which overwrites any partial result with Unknown; the profile still receives a
        // MachineInfo either way.
        try
        {
            CollectComputerSystem(info);
            CollectChassisTypes(info);
            CollectBattery(info);
            DetectVirtualMachine(info);
            Classify(info, profile);
        }
        catch
        {
            info.DetectedType = MachineType.Unknown;
            info.DetectionReason = "Detection failed, defaulting to Unknown";
        }

        profile.MachineInfo = info;
        return Task.CompletedTask;
    }

    private static void CollectComputerSystem(MachineInfo info)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT PCSystemType, DomainRole, Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                // Null WMI properties become 0 before conversion, and the break means only the
                // first instance returned is read.
                info.WmiPCSystemType = Convert.ToInt32(obj["PCSystemType"] ?? 0);
                info.WmiDomainRole = Convert.ToInt32(obj["DomainRole"] ?? 0);
                info.Manufacturer = obj["Manufacturer"]?.ToString()?.Trim() ?? "";
                info.Model = obj["Model"]?.ToString()?.Trim() ?? "";
                break;
            }
        }
        catch { }
    }

    private static void CollectChassisTypes(MachineInfo info)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            foreach (ManagementObject obj in searcher.Get())
            {
                // If the property is not a ushort array, WmiChassisTypes stays an empty list; only
                // the first enclosure is read.
                if (obj["ChassisTypes"] is ushort[] types)
                {
                    info.WmiChassisTypes = [.. types.Select(t => (int)t)];
                }
                break;
            }
        }
        catch { }
    }

    private static void CollectBattery(MachineInfo info)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Battery");
            using var batteries = searcher.Get();
            info.HasBattery = batteries.Count > 0;
        }
        catch { }
    }

    private static void DetectVirtualMachine(MachineInfo info)
    {
        var mfg = info.Manufacturer.ToLowerInvariant();
        var model = info.Model.ToLowerInvariant();
        info.IsVirtualMachine = VmManufacturers.Any(vm => mfg.Contains(vm) || model.Contains(vm));
    }

    private static void Classify(MachineInfo info, SystemProfile profile)
    {
        // Rule order settles conflicting signals: a VM match wins over every hardware signal, and
        // a machine with a battery and PCSystemType=3 is classed Laptop because the laptop rule
        // runs before the workstation one.
        if (info.IsVirtualMachine)
        {
            info.DetectedType = MachineType.VirtualMachine;
            info.DetectionReason = $"VM detected: Manufacturer='{info.Manufacturer}', Model='{info.Model}'";
            return;
        }

        var edition = profile.WindowsInfo?.Edition ?? "";
        if (edition.Contains("Server", StringComparison.OrdinalIgnoreCase))
        {
            info.DetectedType = MachineType.Server;
            info.DetectionReason = $"Windows edition contains 'Server': '{edition}'";
            return;
        }

        if (info.WmiDomainRole >= 2)
        {
            info.DetectedType = MachineType.Server;
            info.DetectionReason = $"DomainRole={info.WmiDomainRole} (>=2 indicates server)";
            return;
        }

        int[] serverChassisTypes = [0x11, 0x17];
        // PCSystemType 4, 5 or 7, or any one of the listed chassis codes, is enough on its own to
        // pick Server.
        if (info.WmiPCSystemType is 4 or 5 or 7 || info.WmiChassisTypes.Any(c => serverChassisTypes.Contains(c)))
        {
            info.DetectedType = MachineType.Server;
            info.DetectionReason = $"PCSystemType={info.WmiPCSystemType}, ChassisTypes=[{string.Join(",", info.WmiChassisTypes)}]";
            return;
        }

        int[] laptopChassisTypes = [0x08, 0x09, 0x0A, 0x0E];
        if (info.HasBattery || info.WmiChassisTypes.Any(c => laptopChassisTypes.Contains(c)) || info.WmiPCSystemType == 2)
        {
            info.DetectedType = MachineType.Laptop;
            info.DetectionReason = $"Laptop: HasBattery={info.HasBattery}, PCSystemType={info.WmiPCSystemType}, ChassisTypes=[{string.Join(",", info.WmiChassisTypes)}]";
            return;
        }

        if (info.WmiPCSystemType == 3)
        {
            info.DetectedType = MachineType.Workstation;
            info.DetectionReason = "PCSystemType=3 (Workstation)";
            return;
        }

        if (IsGamingDesktop(profile))
        {
            info.DetectedType = MachineType.GamingDesktop;
            info.DetectionReason = $"Discrete GPU ({profile.Gpu.Name}, {profile.Gpu.VramTotalMb}MB VRAM) + gaming software detected";
            return;
        }

        info.DetectedType = MachineType.Desktop;
        info.DetectionReason = "Default classification: Desktop";
    }

    private static bool IsGamingDesktop(SystemProfile profile)
    {
        // Both conditions are needed: at least 4096 MB of VRAM and an installed program whose
        // lowercased name contains a keyword; e.g. 8192 MB plus one matching program returns true,
        // while 4095 MB returns false whatever is installed.
        if (profile.Gpu.VramTotalMb < 4096) return false;

        var gamingKeywords = new[] { "steam", "epic games", "nvidia geforce", "razer", "msi afterburner", "rivatuner" };
        // Null names become empty strings, which contain no keyword and so never match.
        var programs = profile.InstalledPrograms.Select(p => p.Name?.ToLowerInvariant() ?? "").ToList();

        return gamingKeywords.Any(keyword => programs.Any(p => p.Contains(keyword)));
    }
}
