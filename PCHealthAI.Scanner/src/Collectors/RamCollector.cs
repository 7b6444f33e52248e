/*
 * Fills profile.Ram from three WMI sources: total and free memory from Win32_OperatingSystem;
 * per-slot capacity, speed, maker and type from Win32_PhysicalMemory; and standby and modified
 * page sizes from the memory performance class. The last query has its own try, so its failure
 * keeps the figures already set, while a failure earlier skips everything after it.
 */
using System.Management;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>Collects RAM details from Win32_PhysicalMemory and Win32_OperatingSystem.</summary>
public class RamCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Ram;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            using var osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject os in osSearcher.Get())
            {
                var totalKb = Convert.ToInt64(os["TotalVisibleMemorySize"] ?? 0);
                var freeKb = Convert.ToInt64(os["FreePhysicalMemory"] ?? 0);
                // Both values arrive in KB; e.g. 16,777,216 KB total and 4,194,304 KB free give
                // 16384 MB total, 4096 MB available, 12288 MB used and UsagePercent 75.0.
                profile.Ram.TotalMb = totalKb / 1024;
                profile.Ram.AvailableMb = freeKb / 1024;
                profile.Ram.UsedMb = profile.Ram.TotalMb - profile.Ram.AvailableMb;
                // A total of 0 gives 0 percent instead of dividing by zero.
                profile.Ram.UsagePercent = profile.Ram.TotalMb > 0 ? Math.Round((double)profile.Ram.UsedMb / profile.Ram.TotalMb * 100, 1) : 0;
                break;
            }

            using var ramSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
            foreach (ManagementObject slot in ramSearcher.Get())
            {
                var capacityBytes = Convert.ToInt64(slot["Capacity"] ?? 0);
                // Capacity is whole GiB by integer division, so 8,589,934,592 bytes gives "8 GB".
                profile.Ram.Slots.Add(new RamSlot
                {
                    Capacity = $"{capacityBytes / 1073741824} GB",
                    Speed = $"{slot["Speed"]} MHz",
                    Manufacturer = slot["Manufacturer"]?.ToString()?.Trim() ?? "Unknown",
                });

                // Speed and Type are overwritten on every slot, so the profile-wide values come
                // from the last slot enumerated; Speed comes from the last slot that reports a
                // speed.
                var speedStr = slot["Speed"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(speedStr)) profile.Ram.Speed = speedStr + " MHz";

                var memType = Convert.ToInt32(slot["SMBIOSMemoryType"] ?? 0);
                profile.Ram.Type = memType switch
                {
                    26 => "DDR4",
                    34 => "DDR5",
                    24 => "DDR3",
                    _ => $"Type {memType}"
                };
            }

            // Standby & Modified from performance counters
            try
            {
                using var perfSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_Memory");
                foreach (ManagementObject perf in perfSearcher.Get())
                {
                    // Each of the three standby lists is converted to MB before summing, so each
                    // term is rounded down on its own.
                    profile.Ram.StandbyMb = Convert.ToInt64(perf["StandbyCacheNormalPriorityBytes"] ?? 0) / (1024 * 1024)
                                         + Convert.ToInt64(perf["StandbyCacheReserveBytes"] ?? 0) / (1024 * 1024)
                                         + Convert.ToInt64(perf["StandbyCacheCoreBytes"] ?? 0) / (1024 * 1024);
                    profile.Ram.ModifiedMb = Convert.ToInt64(perf["ModifiedPageListBytes"] ?? 0) / (1024 * 1024);
                    break;
                }
            }
            catch { }
        }
        catch { }

        return Task.CompletedTask;
    }
}
