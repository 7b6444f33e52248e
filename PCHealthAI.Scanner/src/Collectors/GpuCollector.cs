/*
 * Takes the first Win32_VideoController reported by WMI for its name, driver version and VRAM, and
 * flags NVIDIA by name. For NVIDIA cards it then runs nvidia-smi for one CSV line of readings:
 * temperature, power, clocks, usage and memory, which are added to the profile or replace earlier
 * values. Failures are caught at each stage, so fields set before a failure stay in place.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Collects GPU information via WMI and nvidia-smi (for NVIDIA cards)
/// </summary>
public class GpuCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Gpu;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
            foreach (ManagementObject mo in searcher.Get())
            {
                profile.Gpu.Name = mo["Name"]?.ToString() ?? "Unknown";
                profile.Gpu.DriverVersion = mo["DriverVersion"]?.ToString() ?? "";

                // AdapterRAM is in bytes; for example, 4,294,967,296 gives 4096 MB. A zero or
                // missing value leaves VramTotalMb unchanged.
                var vram = Convert.ToInt64(mo["AdapterRAM"] ?? 0);
                if (vram > 0) profile.Gpu.VramTotalMb = vram / (1024 * 1024);

                profile.Gpu.IsNvidia = profile.Gpu.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
                break; // First GPU
            }

            // Try nvidia-smi for NVIDIA GPUs
            if (profile.Gpu.IsNvidia)
            {
                // Runs after the loop, so it depends on IsNvidia from the single adapter that was
                // read.
                TryNvidiaSmi(profile);
            }
        }
        catch { }

        return Task.CompletedTask;
    }

    private static void TryNvidiaSmi(SystemProfile profile)
    {
        try
        {
            var exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe");

            // If the default install path is absent, the bare name is passed so that process start
            // resolves it through PATH.
            if (!File.Exists(exePath))
                exePath = "nvidia-smi"; // Try PATH

            // The order of the query fields fixes the indexes 0 to 7 parsed below, so the two must
            // change together.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "--query-gpu=temperature.gpu,power.draw,power.limit,clocks.current.graphics,clocks.current.memory,utilization.gpu,memory.used,memory.total --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null) return;

            var output = process.StandardOutput.ReadToEnd();
            // ReadToEnd has already blocked until output closed; the wait then allows up to 5
            // seconds for exit.
            process.WaitForExit(5000);

            // For example, "65, 120.5, 250.00, 1800, 7000, 45, 2048, 8192" gives temperature 65,
            // power 120.5 and so on, parsed with the invariant culture so "." is read as the
            // decimal point. A field that fails to parse keeps its earlier value.
            var parts = output.Trim().Split(',').Select(p => p.Trim()).ToArray();
            if (parts.Length >= 8)
            {
                var culture = CultureInfo.InvariantCulture;
                if (double.TryParse(parts[0], NumberStyles.Float, culture, out var temp)) profile.Gpu.TemperatureCelsius = temp;
                if (double.TryParse(parts[1], NumberStyles.Float, culture, out var power)) profile.Gpu.PowerDrawWatts = power;
                if (double.TryParse(parts[2], NumberStyles.Float, culture, out var limit)) profile.Gpu.PowerLimitWatts = limit;
                if (double.TryParse(parts[3], NumberStyles.Float, culture, out var clock)) profile.Gpu.CoreClock = clock;
                if (double.TryParse(parts[4], NumberStyles.Float, culture, out var memClock)) profile.Gpu.MemoryClock = memClock;
                if (double.TryParse(parts[5], NumberStyles.Float, culture, out var util)) profile.Gpu.UsagePercent = util;
                if (long.TryParse(parts[6], out var used)) profile.Gpu.VramUsedMb = used;
                // When it parses, this total replaces the VRAM size taken from WMI.
                if (long.TryParse(parts[7], out var total)) profile.Gpu.VramTotalMb = total;
            }
        }
        catch { }
    }
}
