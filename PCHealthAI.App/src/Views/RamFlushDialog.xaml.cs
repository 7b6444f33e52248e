/*
 * Shows live physical-memory figures read through WMI and lets the user flush standby memory
 * through the remediation service. RefreshStats runs on Loaded and then every two seconds until
 * the window closes. It reads total and free memory first, then standby cache and module speed and
 * type in their own guarded queries, so a failure there leaves the earlier figures in place. It
 * then writes every label, the usage bar width and the flush button text. The click handler
 * disables the button during the flush, shows the outcome in the button text, and refreshes the
 * figures after a success.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.App.Views;

public partial class RamFlushDialog : Window
{
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so RefreshStats can set control properties directly.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;

    public RamFlushDialog()
    {
        InitializeComponent();
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _refreshTimer.Tick += (_, _) => RefreshStats();
        Loaded += (_, _) => { RefreshStats(); _refreshTimer.Start(); };
        Closed += (_, _) => _refreshTimer.Stop();
    }

    private void RefreshStats()
    {
        try
        {
            long totalMb = 0, freeMb = 0, standbyMb = 0;
            string speed = "", memType = "";

            using (var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    // WMI reports both values in kilobytes, so dividing by 1024 gives MB; a
                    // missing value counts as 0.
                    totalMb = Convert.ToInt64(obj["TotalVisibleMemorySize"] ?? 0) / 1024;
                    freeMb = Convert.ToInt64(obj["FreePhysicalMemory"] ?? 0) / 1024;
                    // Only the first instance is read.
                    break;
                }

            // If this query fails, standbyMb stays 0 and the button falls back to its plain label.
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT StandbyCacheNormalPriorityBytes, StandbyCacheReserveBytes, StandbyCacheCoreBytes FROM Win32_PerfFormattedData_PerfOS_Memory");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    // The three standby byte counts are summed, then divided by 1024 * 1024 to
                    // give MB.
                    standbyMb = (Convert.ToInt64(obj["StandbyCacheNormalPriorityBytes"] ?? 0) +
                                 Convert.ToInt64(obj["StandbyCacheReserveBytes"] ?? 0) +
                                 Convert.ToInt64(obj["StandbyCacheCoreBytes"] ?? 0)) / (1024 * 1024);
                    break;
                }
            }
            catch { }

            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Speed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    // Speed and type come from the first memory module only.
                    speed = $"{obj["Speed"]} MHz";
                    var memoryType = Convert.ToInt32(obj["SMBIOSMemoryType"] ?? 0);
                    // Unlisted type codes give an empty string, so the hardware label shows only
                    // the speed.
                    memType = memoryType switch { 26 => "DDR4", 34 => "DDR5", 24 => "DDR3", _ => "" };
                    break;
                }
            }
            catch { }

            // Example: 16384 MB total and 4096 MB free give 12288 MB used, which is 75%.
            var usedMb = totalMb - freeMb;
            // The check on totalMb avoids division by zero when the first query returned nothing.
            var usagePercent = totalMb > 0 ? (double)usedMb / totalMb * 100 : 0;

            TotalLabel.Text = FormatGb(totalMb);
            UsedLabel.Text = FormatGb(usedMb);
            StandbyLabel.Text = FormatGb(standbyMb);
            AvailableLabel.Text = FormatGb(freeMb);
            HardwareLabel.Text = string.IsNullOrEmpty(memType) ? speed : $"{memType} @ {speed}";
            UsageLabel.Text = $"{usagePercent:F0}% used ({FormatGb(usedMb)} of {FormatGb(totalMb)})";

            // Clamping at 100% keeps the bar no wider than its parent; before layout the parent
            // width is 0, so the bar is 0 wide.
            var usageWidth = Math.Min(usagePercent, 100) / 100.0;
            var parent = UsageBar.Parent as FrameworkElement;
            UsageBar.Width = (parent?.ActualWidth ?? 0) * usageWidth;

            FlushButton.Content = standbyMb > 0
                ? $"Flush {FormatGb(standbyMb)} Standby RAM"
                : "Flush Standby RAM";
        }
        catch { }
    }

    /// <summary>
    /// Under 1024 MB the value is shown in MB, so 512 gives "512 MB"; otherwise one decimal of GB,
    /// so 12288 gives "12.0 GB".
    /// </summary>
    private static string FormatGb(long mb) => mb < 1024 ? $"{mb} MB" : $"{mb / 1024.0:F1} GB";

    private async void FlushButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second flush from starting while this one is awaited.
        FlushButton.IsEnabled = false;
        FlushButton.Content = "Flushing...";

        try
        {
            var svc = App.Services.GetRequiredService<IRemediationService>();
            var featureRec = new Recommendation { ActionId = ActionId.FlushStandbyMemory, Title = "RAM Flush" };
            var results = await svc.ApplyAsync(new List<Recommendation> { featureRec });
            var result = results.FirstOrDefault();

            // The result is null when the service returns an empty list, and that case is reported
            // as a failure.
            if (result != null && result.Status == FixStatus.Success)
            {
                FlushButton.Content = "Flushed!";
                // The pause keeps "Flushed!" visible before RefreshStats replaces the button text.
                await Task.Delay(500);
                RefreshStats();
            }
            else
            {
                FlushButton.Content = "Failed: " + (result?.Error ?? "Unknown");
                await Task.Delay(2000);
            }
        }
        catch (Exception ex)
        {
            FlushButton.Content = "Error: " + ex.Message;
            await Task.Delay(2000);
        }

        // Exceptions are caught above, so the button is re-enabled on every path.
        FlushButton.IsEnabled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
