/*
 * Reads the first processor that WMI's Win32_Processor class reports and copies its name, core and
 * thread counts, clock speeds and load into profile.Cpu. The work runs synchronously and the
 * method returns an already completed task.
 */
using System.Management;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Collects CPU information via WMI
/// </summary>
public class CpuCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Cpu;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            foreach (ManagementObject mo in searcher.Get())
            {
                // Missing WMI properties fall back to "Unknown" or 0, so a field can read 0 but is
                // never left null by this code.
                profile.Cpu.Name = mo["Name"]?.ToString()?.Trim() ?? "Unknown";
                profile.Cpu.Cores = Convert.ToInt32(mo["NumberOfCores"] ?? 0);
                profile.Cpu.Threads = Convert.ToInt32(mo["NumberOfLogicalProcessors"] ?? 0);
                profile.Cpu.BaseClockMhz = Convert.ToDouble(mo["MaxClockSpeed"] ?? 0);
                profile.Cpu.CurrentClockMhz = Convert.ToDouble(mo["CurrentClockSpeed"] ?? 0);
                profile.Cpu.UsagePercent = Convert.ToDouble(mo["LoadPercentage"] ?? 0);
                // Only the first instance is read, so no further processor changes the profile.
                break; // Usually just one CPU
            }
        }
        catch { }

        return Task.CompletedTask;
    }
}
