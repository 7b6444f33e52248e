/*
 * Lists the machine's ready fixed drives once, at construction, as display rows with free space,
 * used percentage and an SSD flag. The optimize command takes a drive letter and builds one
 * DefragOptimize recommendation carrying that drive and its SSD flag. It runs the recommendation
 * through the remediation service off the calling thread and writes a timestamped line per result
 * to Log. IsRunning stops a second run from starting while one is in progress.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Models;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

/// <summary>
/// Its properties are plain auto-properties that raise no change notifications, so each row's
/// values are fixed when it is created.
/// </summary>
public class DriveItem : ObservableObject
{
    public string Letter { get; set; } = "";
    public string Label { get; set; } = "";
    public string FreeSpace { get; set; } = "";
    /// <summary>
    /// Taken from the last scan's drive of the same letter; false when no scan has run.
    /// </summary>
    public bool IsSsd { get; set; }
    public double UsagePercent { get; set; }
}

public partial class DefragViewModel : ViewModelBase
{
    private readonly IRemediationService _remediationService;
    private readonly IScanDataService _scanDataService;

    [ObservableProperty]
    private ObservableCollection<DriveItem> _drives = new();

    [ObservableProperty]
    private bool _isRunning;

    public ObservableCollection<string> Log { get; } = new();

    public DefragViewModel(IRemediationService remediationService, IScanDataService scanDataService)
    {
        _remediationService = remediationService;
        _scanDataService = scanDataService;
        LoadDrives();
    }

    private void LoadDrives()
    {
        var driveInfos = DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Fixed);

        foreach (var d in driveInfos)
        {
            // Letter is the root's first two characters, so "C:\" becomes "C:", the form compared
            // against the scan profile's drives. For 500 GB total and 100 GB free, UsagePercent is
            // 100 × 400 / 500 = 80.
            Drives.Add(new DriveItem
            {
                Letter = d.Name.Substring(0, 2),
                IsSsd = _scanDataService.LastProfile?.Disk.Drives.FirstOrDefault(x => x.Letter == d.Name.Substring(0, 2))?.IsSsd ?? false,
                Label = string.IsNullOrEmpty(d.VolumeLabel) ? "Local Disk" : d.VolumeLabel,
                FreeSpace = $"{d.AvailableFreeSpace / (1024.0 * 1024 * 1024):F1} GB free",
                UsagePercent = 100.0 * (d.TotalSize - d.AvailableFreeSpace) / d.TotalSize
            });
        }
    }

    [RelayCommand]
    private async Task OptimizeDriveAsync(string driveLetter)
    {
        var drive = Drives.FirstOrDefault(d => d.Letter == driveLetter);
        // Unknown letters and calls made during a run return without any log entry.
        if (drive == null || IsRunning) return;

        IsRunning = true;
        Log.Clear();
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Starting optimization on {driveLetter}...");

        var rec = new Recommendation
        {
            ActionId = ActionId.DefragOptimize,
            Title = $"Optimize {driveLetter}",
            Parameters = new() 
            { 
                ["drive"] = driveLetter,
                ["isSsd"] = drive.IsSsd.ToString().ToLower()
            }
        };

        try
        {
            // Task.Run moves the call off the caller's thread.
            var results = await Task.Run(() => _remediationService.ApplyAsync(new List<Recommendation> { rec }));

            foreach (var res in results)
            {
                // Success is shown as "OK"; any other status is shown by its enum name.
                var icon = res.Status == FixStatus.Success ? "OK" : res.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{icon}] {res.Message}");
            }
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
        }
        finally
        {
            // Cleared even when ApplyAsync throws, so later requests are not blocked.
            IsRunning = false;
        }
    }
}
