using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner;

/// <summary>
/// Calculates system health scores based on scan data and the detected machine type
/// </summary>
public static class HealthScoreCalculator
{
    /// <summary>
    /// Calculate a health score from a system profile (uses machine type from the profile)
    /// </summary>
    public static HealthScore Calculate(SystemProfile profile)
    {
        // A missing MachineInfo falls back to Unknown, which selects the default weight set.
        var machineType = profile.MachineInfo?.DetectedType ?? MachineType.Unknown;
        return Calculate(profile, machineType);
    }

    /// <summary>
    /// Calculate a health score from a system profile and explicit machine type
    /// </summary>
    public static HealthScore Calculate(SystemProfile profile, MachineType machineType)
    {
        var score = new HealthScore();

        // Disk Score (based on usage percentage)
        if (profile.Disk.Drives.Count > 0)
        {
            // Only the first fixed, ready drive is scored, taken to be the system drive; the order
            // is whatever DriveInfo.GetDrives returned.
            var sysDrive = profile.Disk.Drives[0];
            score.DiskScore = sysDrive.UsagePercent switch
            {
                < 50 => 100,
                < 70 => 80,
                < 85 => 60,
                < 95 => 30,
                _ => 10
            };

            // Penalize for temp files
            var totalTemp = profile.Disk.TempFilesSizeMb + profile.Disk.BrowserCacheSizeMb + profile.Disk.WindowsUpdateCacheSizeMb;
            // Thresholds are in MB, so about 2 GB or 5 GB of combined temp, browser and update
            // cache costs 5 or 10 points.
            if (totalTemp > 5000) score.DiskScore -= 10;
            else if (totalTemp > 2000) score.DiskScore -= 5;
        }
        else
        {
            // No drives collected (for example the disk collector failed) gives a neutral 50
            // rather than a best or worst score.
            score.DiskScore = 50;
        }

        // RAM Score
        score.RamScore = profile.Ram.UsagePercent switch
        {
            < 50 => 100,
            < 70 => 80,
            < 85 => 60,
            < 95 => 30,
            _ => 10
        };

        // Penalize stuck standby
        if (profile.Ram.StandbyMb > profile.Ram.TotalMb * 0.3)
            score.RamScore -= 10;

        // GPU Score
        score.GpuScore = 80; // Base
        // A temperature that was never read stays at its default and takes no penalty; only NVIDIA
        // cards get a reading here.
        if (profile.Gpu.TemperatureCelsius > 85) score.GpuScore -= 30;
        else if (profile.Gpu.TemperatureCelsius > 75) score.GpuScore -= 10;
        // An empty driver version is read as a missing or unknown driver and costs 20 points.
        if (string.IsNullOrEmpty(profile.Gpu.DriverVersion)) score.GpuScore -= 20;

        // CPU Score
        score.CpuScore = profile.Cpu.UsagePercent switch
        {
            < 30 => 100,
            < 60 => 80,
            < 80 => 60,
            < 95 => 30,
            _ => 10
        };
        // With 10 as the floor from the usage switch, a hot CPU can push this score to -10; the
        // overall clamp below absorbs that.
        if (profile.Cpu.TemperatureCelsius > 85) score.CpuScore -= 20;

        // Startup Score (fewer = better)
        var enabledStartup = profile.StartupEntries.Count(s => s.IsEnabled);
        // Disabled startup entries are not counted, so 4 enabled gives 100 and 5 gives 80.
        score.StartupScore = enabledStartup switch
        {
            < 5 => 100,
            < 10 => 80,
            < 20 => 60,
            < 30 => 40,
            _ => 20
        };

        // Security Score
        score.SecurityScore = 70; // Base assumption
        // These registry flags adjust the score from a base of 70, giving a range of 65 to 85.
        if (profile.RegistryTweaks.TelemetryDisabled) score.SecurityScore += 10;
        if (profile.RegistryTweaks.CortanaDisabled) score.SecurityScore += 5;
        if (!profile.RegistryTweaks.GameBarDisabled) score.SecurityScore -= 5;

        // Get machine-type-specific weights
        var (diskWeight, ramWeight, gpuWeight, cpuWeight, startupWeight, securityWeight) = GetWeights(machineType);

        // Weighted overall score
        score.OverallScore = (int)Math.Round(
            score.DiskScore * diskWeight +
            score.RamScore * ramWeight +
            score.GpuScore * gpuWeight +
            score.CpuScore * cpuWeight +
            score.StartupScore * startupWeight +
            score.SecurityScore * securityWeight);

        // The per-area scores can drop below zero after penalties, so the weighted sum is clamped
        // to 0..100 before it is categorised.
        score.OverallScore = Math.Clamp(score.OverallScore, 0, 100);

        // Bands are inclusive at the lower edge: 90 is Excellent, 89 is Good.
        score.Category = score.OverallScore switch
        {
            >= 90 => HealthCategory.Excellent,
            >= 75 => HealthCategory.Good,
            >= 55 => HealthCategory.Fair,
            >= 35 => HealthCategory.Poor,
            _ => HealthCategory.Critical
        };

        return score;
    }

    /// <summary>
    /// Each tuple sums to 1.0, which keeps the overall score on the same 0..100 scale as the area
    /// scores; keep that true when changing weights.
    /// </summary>
    private static (double Disk, double Ram, double Gpu, double Cpu, double Startup, double Security) GetWeights(MachineType type)
    {
        // For example, all six area scores at 80 give 80 overall for every machine type.
        return type switch
        {
            // Laptop: security weighs more, GPU less
            MachineType.Laptop => (0.2, 0.2, 0.1, 0.15, 0.15, 0.2),
            // Gaming: disk and security weigh more; GPU and startup less
            MachineType.GamingDesktop => (0.25, 0.2, 0.05, 0.15, 0.1, 0.25),
            _ => (0.2, 0.2, 0.15, 0.15, 0.15, 0.15)
        };
    }
}
