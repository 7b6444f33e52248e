using System.Management;
using Microsoft.Win32;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>Collects the Windows version, build, edition, last boot time and update count.</summary>
public class WindowsInfoCollector : ICollector
{
    public ScanCategory Category => ScanCategory.WindowsInfo;

    public Task CollectAsync(SystemProfile profile)
    {
        var info = profile.WindowsInfo;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, LastBootUpTime FROM Win32_OperatingSystem");
            foreach (ManagementObject os in searcher.Get())
            {
                info.Edition = os["Caption"]?.ToString()?.Trim() ?? "";
                info.Version = os["Version"]?.ToString() ?? "";
                info.Build = os["BuildNumber"]?.ToString() ?? "";
                // WMI dates are DMTF strings such as 20240101083000.000000+060.
                if (os["LastBootUpTime"]?.ToString() is { Length: > 0 } boot)
                    info.LastBootTime = ManagementDateTimeConverter.ToDateTime(boot);
                break;
            }
        }
        catch { }

        try
        {
            // The marketing version (23H2) is clearer than 10.0.x; the build gains its revision.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key?.GetValue("DisplayVersion")?.ToString() is { Length: > 0 } display) info.Version = display;
            if (key?.GetValue("UBR") is int ubr && info.Build.Length > 0) info.Build = $"{info.Build}.{ubr}";
        }
        catch { }

        try
        {
            using var updates = new ManagementObjectSearcher("SELECT HotFixID FROM Win32_QuickFixEngineering");
            using var hotfixes = updates.Get();
            info.InstalledUpdates = hotfixes.Count;
        }
        catch { }

        return Task.CompletedTask;
    }
}
