using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Scanner;
using PCHealthAI.Scanner.Collectors;

namespace PCHealthAI.Tests.Scanner;

public class HealthScoreCalculatorTests
{
    /// <summary>
    /// Defaults describe a healthy machine; the driver version is set so only the worst case, which
    /// clears it, lacks one.
    /// </summary>
    private static SystemProfile Profile(double diskUsage = 40, double ram = 40, double cpu = 20, int startup = 0)
    {
        var p = new SystemProfile();
        p.Disk.Drives.Add(new DriveEntry { UsagePercent = diskUsage });
        p.Ram.UsagePercent = ram;
        p.Cpu.UsagePercent = cpu;
        p.Gpu.DriverVersion = "1.0";
        for (int i = 0; i < startup; i++) p.StartupEntries.Add(new StartupEntry { IsEnabled = true });
        return p;
    }

    [Fact]
    public void Machine_type_weights_change_the_overall_score()
    {
        // Full disk, healthy GPU: a gaming desktop weighs disk more and GPU less than the default.
        var p = Profile(diskUsage: 99);
        // Only a difference is asserted, not which score is higher.
        Assert.NotEqual(HealthScoreCalculator.Calculate(p, MachineType.Desktop).OverallScore,
                        HealthScoreCalculator.Calculate(p, MachineType.GamingDesktop).OverallScore);
    }

    [Fact]
    public void Penalties_cannot_push_the_score_outside_0_to_100()
    {
        // Every metric at its limit, with forty enabled startup entries, must still clamp to the
        // range.
        var worst = Profile(diskUsage: 100, ram: 100, cpu: 100, startup: 40);
        worst.Cpu.TemperatureCelsius = 99;
        worst.Gpu.TemperatureCelsius = 99;
        worst.Gpu.DriverVersion = "";
        worst.Disk.TempFilesSizeMb = 10_000;
        var low = HealthScoreCalculator.Calculate(worst, MachineType.Desktop);
        var high = HealthScoreCalculator.Calculate(Profile(), MachineType.Desktop);
        Assert.InRange(low.OverallScore, 0, 100);
        Assert.InRange(high.OverallScore, 0, 100);
        Assert.Equal(HealthCategory.Critical, low.Category);
    }

    [Theory]
    [InlineData(HealthCategory.Excellent, HealthCategory.Good, 90)]
    [InlineData(HealthCategory.Good, HealthCategory.Fair, 75)]
    [InlineData(HealthCategory.Fair, HealthCategory.Poor, 55)]
    [InlineData(HealthCategory.Poor, HealthCategory.Critical, 35)]
    public void Bands_are_inclusive_at_their_lower_edge(HealthCategory atEdge, HealthCategory below, int edge)
    {
        // Scan a grid of profiles: every score seen falls in its band, the edge itself included.
        var seen = new Dictionary<int, HealthCategory>();
        // The grid covers 5 × 5 × 5 × 4 × 3 × 2 = 3000 profiles; a repeated score keeps the
        // category seen last.
        foreach (var disk in new[] { 40.0, 60, 80, 90, 99 })
        foreach (var ram in new[] { 40.0, 60, 80, 90, 99 })
        foreach (var cpu in new[] { 20.0, 50, 70, 90, 99 })
        foreach (var startup in new[] { 0, 7, 15, 40 })
        foreach (var type in new[] { MachineType.Desktop, MachineType.Laptop, MachineType.GamingDesktop })
        foreach (var telemetryOff in new[] { false, true })
        {
            var p = Profile(disk, ram, cpu, startup);
            p.RegistryTweaks.TelemetryDisabled = telemetryOff;
            var s = HealthScoreCalculator.Calculate(p, type);
            seen[s.OverallScore] = s.Category;
        }
        // Scores up to five above the edge belong to the upper band, and up to five below it to
        // the lower.
        Assert.All(seen.Where(kv => kv.Key >= edge && kv.Key < edge + 5), kv => Assert.Equal(atEdge, kv.Value));
        Assert.All(seen.Where(kv => kv.Key < edge && kv.Key >= edge - 5), kv => Assert.Equal(below, kv.Value));
        // Indexing throws if the grid never produced the edge or the score just below it.
        Assert.Equal(atEdge, seen[edge]);
        Assert.Equal(below, seen[edge - 1]);
    }
}

public class SystemScannerTests
{
    /// <summary>
    /// Runs the given action as its whole collection step.
    /// </summary>
    private sealed class Fake(ScanCategory category, Action<SystemProfile> act) : ICollector
    {
        public ScanCategory Category => category;
        public Task CollectAsync(SystemProfile profile) { act(profile); return Task.CompletedTask; }
    }

    [Fact]
    public async Task A_throwing_collector_does_not_stop_the_scan()
    {
        // The Cpu collector throws first; the Ram collector must still run and fill in its value.
        var scanner = new SystemScanner(new ICollector[]
        {
            new Fake(ScanCategory.Cpu, _ => throw new InvalidOperationException("boom")),
            new Fake(ScanCategory.Ram, p => p.Ram.TotalMb = 1234),
        });
        var profile = await scanner.ScanAsync();
        Assert.Equal(1234, profile.Ram.TotalMb);
    }

    [Fact]
    public async Task Cancellation_is_honoured_between_collectors()
    {
        using var cts = new CancellationTokenSource();
        bool secondRan = false;
        // The first collector cancels, so the scan must throw before the second starts rather than
        // return a partial profile.
        var scanner = new SystemScanner(new ICollector[]
        {
            new Fake(ScanCategory.Cpu, _ => cts.Cancel()),
            new Fake(ScanCategory.Ram, _ => secondRan = true),
        });
        await Assert.ThrowsAsync<OperationCanceledException>(() => scanner.ScanAsync(cts.Token));
        Assert.False(secondRan);
    }

    [Fact]
    public async Task A_real_scan_completes_on_this_machine()
    {
        var progress = new List<string>();
        var scanner = new SystemScanner();
        scanner.ProgressChanged += progress.Add;
        var profile = await scanner.ScanAsync();
        // The last progress message marks completion.
        Assert.Equal("Scan complete", progress[^1]);
        Assert.InRange(HealthScoreCalculator.Calculate(profile).OverallScore, 0, 100);
    }

    [Fact]
    public async Task Firewall_reports_three_disabled_profiles_when_netsh_is_missing()
    {
        // Without a netsh to ask, all three profiles are reported as disabled.
        var status = await new FirewallCollector().CheckAsync();
        Assert.Equal(new[] { "Domain", "Private", "Public" }, status.Profiles.Select(p => p.ProfileName));
        Assert.All(status.Profiles, p => Assert.False(p.Enabled));
        Assert.False(status.AllEnabled);
    }
}
