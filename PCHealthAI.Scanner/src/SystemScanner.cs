/*
 * Runs each collector in list order against one shared SystemProfile, awaiting each before the
 * next, and raises ProgressChanged before each one and once at the end. It then stamps the profile
 * with the UTC finish time. An exception from a collector is written to debug output and the scan
 * moves on. Cancellation is checked only between collectors.
 */
using System.Diagnostics;
using PCHealthAI.Domain.Models;
using PCHealthAI.Scanner.Collectors;

namespace PCHealthAI.Scanner;

/// <summary>
/// Runs all system collectors and assembles the full SystemProfile
/// </summary>
public class SystemScanner : ISystemScanner
{
    public event Action<string>? ProgressChanged;

    private readonly IEnumerable<ICollector> _collectors;

    public SystemScanner(IEnumerable<ICollector> collectors)
    {
        _collectors = collectors;
    }

    public SystemScanner()
        : this(CreateDefaultCollectors())
    {
    }

    public async Task<SystemProfile> ScanAsync(CancellationToken ct = default)
    {
        var profile = new SystemProfile();

        // Listed once so the count in progress messages matches the loop.
        var collectorList = _collectors.ToList();

        for (int i = 0; i < collectorList.Count; i++)
        {
            // Throws OperationCanceledException, so a cancelled scan returns no partial profile.
            ct.ThrowIfCancellationRequested();

            var collector = collectorList[i];
            // With the default list the first message reads "Scanning Cpu... (1/10)".
            ProgressChanged?.Invoke($"Scanning {collector.Category}... ({i + 1}/{collectorList.Count})");

            try
            {
                await collector.CollectAsync(profile);
            }
            catch (Exception ex)
            {
                // Log but continue — one collector failing shouldn't stop the scan
                Debug.WriteLine($"[Scanner] {collector.Category} failed: {ex.Message}");
            }
        }

        profile.ScanTimestamp = DateTime.UtcNow;
        ProgressChanged?.Invoke("Scan complete");

        return profile;
    }

    /// <summary>
    /// The order of this list is the order the ten default collectors run in.
    /// </summary>
    private static List<ICollector> CreateDefaultCollectors() => new()
    {
        new CpuCollector(),
        new RamCollector(),
        new GpuCollector(),
        new DiskCollector(),
        new NetworkCollector(),
        new StartupCollector(),
        new RegistryCollector(),
        new DeviceCollector(),
        new ProgramCollector(),
        new WindowsInfoCollector()
    };
}
