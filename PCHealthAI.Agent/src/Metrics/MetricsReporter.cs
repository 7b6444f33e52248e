using Microsoft.Extensions.Logging;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Domain.Models;
using PCHealthAI.Scanner.Collectors;

namespace PCHealthAI.Agent.Metrics;

/// <summary>
/// While the device is connected and registered, reports CPU and RAM load (from the Scanner's
/// collectors), the system drive's usage and the latest health score once a minute.
/// </summary>
public sealed class MetricsReporter(IAgentConnection connection, IHealthScoreSource score,
    ILogger<MetricsReporter> logger, TimeProvider? timeProvider = null) : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private ITimer? _timer;

    public void Start() =>
        _timer ??= (timeProvider ?? TimeProvider.System).CreateTimer(_ => _ = ReportAsync(), null, Interval, Interval);

    private async Task ReportAsync()
    {
        if (connection.State != ConnectionState.Connected || !connection.IsRegistered) return;
        try
        {
            var profile = new SystemProfile();
            await new CpuCollector().CollectAsync(profile);
            await new RamCollector().CollectAsync(profile);
            await connection.ReportMetricsAsync(profile.Cpu.UsagePercent, profile.Ram.UsagePercent, SystemDriveUsage(),
                score.LastScore, score.ComputedAt);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "metrics report failed");
        }
    }

    /// <summary>Used space of the drive Windows runs from, in percent; 0 when unreadable.</summary>
    private static double SystemDriveUsage()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.IsNullOrEmpty(root)) root = Path.GetPathRoot(AppContext.BaseDirectory);
        if (string.IsNullOrEmpty(root)) return 0;
        var drive = new DriveInfo(root);
        return drive.TotalSize > 0 ? Math.Round(100.0 * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize, 1) : 0;
    }

    public void Dispose() => _timer?.Dispose();
}
