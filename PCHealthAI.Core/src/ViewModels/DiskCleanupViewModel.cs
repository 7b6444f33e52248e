/*
 * Shows how much space four kinds of disposable files take up (temporary files, two browser
 * caches, the Recycle Bin and the Windows Update download cache) and removes the kinds the user
 * has ticked. Sizes come first from the last scan profile, both at construction and on each
 * ProfileUpdated event, and can be re-measured from disk by the scan command. The clean command
 * turns the ticked kinds into recommendations for the remediation service, then zeroes the size of
 * each kind it reports as successful. Both commands work through the same observable size, status
 * and result properties, and each is guarded by its own busy flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

/// <summary>
/// Disk Cleanup — scan temp files, browser cache, recycle bin, Windows Update cache
/// and clean selectively.
/// </summary>
public partial class DiskCleanupViewModel : ViewModelBase
{
    private readonly IScanDataService _scanDataService;
    private readonly IRemediationService _remediationService;
    private readonly INotificationService _notificationService;

    /// <summary>
    /// Sizes are whole megabytes. The total is recomputed only by RecalculateTotal, so setting one
    /// of these sizes alone leaves the total stale until that runs.
    /// </summary>
    [ObservableProperty] private long _tempFilesSizeMb;
    [ObservableProperty] private long _browserCacheSizeMb;
    [ObservableProperty] private long _recycleBinSizeMb;
    [ObservableProperty] private long _windowsUpdateCacheSizeMb;
    [ObservableProperty] private long _totalCleanableMb;

    /// <summary>
    /// By default the temp files and browser cache are ticked, while the Recycle Bin and Windows
    /// Update cache start unticked.
    /// </summary>
    [ObservableProperty] private bool _cleanTemp = true;
    [ObservableProperty] private bool _cleanBrowserCache = true;
    [ObservableProperty] private bool _cleanRecycleBin;
    [ObservableProperty] private bool _cleanWindowsUpdate;
    [ObservableProperty] private bool _isCleaning;
    [ObservableProperty] private bool _isScanning;

    [ObservableProperty] private string _cleanupResult = "";
    [ObservableProperty] private string _cleaningStatus = "";
    [ObservableProperty] private long _totalCleanedMb;

    public DiskCleanupViewModel(
        IScanDataService scanDataService,
        IRemediationService remediationService,
        INotificationService notificationService)
    {
        _scanDataService = scanDataService;
        _remediationService = remediationService;
        _notificationService = notificationService;

        // Subscribing before the first load means later profile updates refresh the sizes, and the
        // immediate call shows any profile that already exists. With no profile yet, every size
        // stays 0.
        scanDataService.ProfileUpdated += LoadFromProfile;
        LoadFromProfile();
    }

    private void LoadFromProfile()
    {
        var profile = _scanDataService.LastProfile;
        if (profile is null) return;

        TempFilesSizeMb = profile.Disk.TempFilesSizeMb;
        BrowserCacheSizeMb = profile.Disk.BrowserCacheSizeMb;
        RecycleBinSizeMb = profile.Disk.RecycleBinSizeMb;
        WindowsUpdateCacheSizeMb = profile.Disk.WindowsUpdateCacheSizeMb;
        RecalculateTotal();
    }

    /// <summary>
    /// The total counts all four kinds, whether ticked or not.
    /// </summary>
    private void RecalculateTotal()
    {
        TotalCleanableMb = TempFilesSizeMb + BrowserCacheSizeMb + RecycleBinSizeMb + WindowsUpdateCacheSizeMb;
    }

    [RelayCommand]
    private async Task ScanCleanableAsync()
    {
        // A second call while a scan is running returns at once, so two scans never overlap.
        if (IsScanning) return;
        IsScanning = true;
        CleaningStatus = "Scanning for cleanable files...";
        CleanupResult = "";
        TotalCleanedMb = 0;

        try
        {
            // The disk walk runs off the calling thread, and each kind's status text is set just
            // before it is measured.
            await Task.Run(() =>
            {
                // Scan temp files
                CleaningStatus = "Scanning temporary files...";
                long tempSize = 0;
                try
                {
                    var tempPath = Path.GetTempPath();
                    if (Directory.Exists(tempPath))
                        tempSize = GetDirectorySizeMb(tempPath);

                    var winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                    if (Directory.Exists(winTemp))
                        tempSize += GetDirectorySizeMb(winTemp);
                }
                catch { }

                TempFilesSizeMb = tempSize;

                // Scan browser caches (Chrome, Edge — check common paths)
                CleaningStatus = "Scanning browser caches...";
                long browserSize = 0;
                try
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                    // Chrome cache
                    var chromeCache = Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache");
                    // Only the Default profile of each browser is measured, and a cache folder
                    // that is missing simply adds nothing.
                    if (Directory.Exists(chromeCache))
                        browserSize += GetDirectorySizeMb(chromeCache);

                    // Edge cache
                    var edgeCache = Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache");
                    if (Directory.Exists(edgeCache))
                        browserSize += GetDirectorySizeMb(edgeCache);
                }
                catch { }

                BrowserCacheSizeMb = browserSize;

                // Recycle bin
                CleaningStatus = "Checking Recycle Bin...";
                // The Recycle Bin is not measured from disk. Its size is copied from the last
                // profile, and with no profile the previous value is kept.
                var profile = _scanDataService.LastProfile;
                if (profile is not null)
                    RecycleBinSizeMb = profile.Disk.RecycleBinSizeMb;

                // Windows Update cache
                CleaningStatus = "Checking Windows Update cache...";
                long wuSize = 0;
                try
                {
                    var dlPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "SoftwareDistribution", "Download");
                    if (Directory.Exists(dlPath))
                        wuSize = GetDirectorySizeMb(dlPath);
                }
                catch { }

                WindowsUpdateCacheSizeMb = wuSize;
            });

            // The total is recomputed only once every kind has been measured.
            RecalculateTotal();
            CleaningStatus = "Scan complete";
        }
        catch (Exception ex)
        {
            CleaningStatus = $"Scan failed: {ex.Message}";
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Calculate directory size in MB by summing file sizes.
    /// </summary>
    private static long GetDirectorySizeMb(string path)
    {
        // The method adds up file lengths in bytes across all subfolders and then uses integer
        // division, so it rounds down. For example, 1,572,864 bytes gives 1 MB, and a folder
        // smaller than 1 MB gives 0.
        try
        {
            var dirInfo = new DirectoryInfo(path);
            // With IgnoreInaccessible, folders that cannot be read are skipped instead of stopping
            // the walk. A file whose length cannot be read counts as 0, and any other error makes
            // the whole result 0.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return dirInfo.EnumerateFiles("*", options)
                .Sum(f => { try { return f.Length; } catch { return 0L; } }) / 1024 / 1024;
        }
        catch { return 0; }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // If all four boxes are ticked, this clears them all. Otherwise it ticks them all. With
        // the defaults (temp and browser ticked), the new state is true for every box.
        var newState = !(CleanTemp && CleanBrowserCache && CleanRecycleBin && CleanWindowsUpdate);
        CleanTemp = newState;
        CleanBrowserCache = newState;
        CleanRecycleBin = newState;
        CleanWindowsUpdate = newState;
    }

    [RelayCommand]
    private async Task CleanSelectedAsync()
    {
        if (IsCleaning) return;
        IsCleaning = true;
        CleanupResult = "";
        CleaningStatus = "Preparing cleanup...";
        TotalCleanedMb = 0;

        var recommendations = new List<Recommendation>();

        if (CleanTemp)
            recommendations.Add(new Recommendation { ActionId = ActionId.CleanTempFiles, Title = "Clean Temp Files" });

        if (CleanBrowserCache)
            recommendations.Add(new Recommendation { ActionId = ActionId.CleanBrowserCache, Title = "Clean Browser Cache" });

        if (CleanRecycleBin)
            recommendations.Add(new Recommendation { ActionId = ActionId.CleanRecycleBin, Title = "Empty Recycle Bin" });

        if (CleanWindowsUpdate)
            recommendations.Add(new Recommendation { ActionId = ActionId.CleanWindowsUpdate, Title = "Clean Windows Update Cache" });

        // With nothing ticked, the busy flag has to be cleared here, because the finally block
        // below has not been entered yet.
        if (recommendations.Count == 0)
        {
            CleaningStatus = "";
            CleanupResult = "No categories selected. Please select at least one item to clean.";
            IsCleaning = false;
            return;
        }

        try
        {
            // Calculate total size before cleanup
            long beforeTotal = 0;
            if (CleanTemp) beforeTotal += TempFilesSizeMb;
            if (CleanBrowserCache) beforeTotal += BrowserCacheSizeMb;
            if (CleanRecycleBin) beforeTotal += RecycleBinSizeMb;
            if (CleanWindowsUpdate) beforeTotal += WindowsUpdateCacheSizeMb;
            // Unselected categories keep their sizes; they are taken out of the total after cleanup.
            long unselectedMb = TotalCleanableMb - beforeTotal;

            // Progress messages reach the status text only while ApplyAsync runs. The handler is
            // removed in the finally block, so it does not pile up across runs.
            _remediationService.ProgressChanged += UpdateStatus;
            try
            {
                var results = await _remediationService.ApplyAsync(recommendations);
                var successCount = results.Count(r => r.Status == FixStatus.Success);

                // Reset sizes for successfully cleaned categories
                if (CleanTemp && results.Any(r => r.ActionId == ActionId.CleanTempFiles && r.Status == FixStatus.Success))
                    TempFilesSizeMb = 0;

                if (CleanBrowserCache && results.Any(r => r.ActionId == ActionId.CleanBrowserCache && r.Status == FixStatus.Success))
                    BrowserCacheSizeMb = 0;

                if (CleanRecycleBin && results.Any(r => r.ActionId == ActionId.CleanRecycleBin && r.Status == FixStatus.Success))
                    RecycleBinSizeMb = 0;

                if (CleanWindowsUpdate && results.Any(r => r.ActionId == ActionId.CleanWindowsUpdate && r.Status == FixStatus.Success))
                    WindowsUpdateCacheSizeMb = 0;

                RecalculateTotal();
                // Continuing the example, if only temp succeeds the new total is 700. Cleaned is
                // then 500 - (700 - 500) = 300 MB.
                TotalCleanedMb = beforeTotal - (TotalCleanableMb - unselectedMb);
                // If the result comes out negative, the whole pre-cleanup size of the ticked kinds
                // is reported instead.
                if (TotalCleanedMb < 0) TotalCleanedMb = beforeTotal; // fallback

                // Values of 1024 MB or more are shown in GB with one decimal, so 1536 MB shows as
                // "1.5 GB".
                var cleanedStr = TotalCleanedMb >= 1024
                    ? $"{TotalCleanedMb / 1024.0:F1} GB"
                    : $"{TotalCleanedMb} MB";

                CleaningStatus = $"Freed {cleanedStr} of disk space.";
                CleanupResult = $"Cleanup complete: {successCount}/{results.Count} tasks succeeded — {cleanedStr} recovered.";

                _notificationService.Show($"Disk cleanup complete: {successCount}/{results.Count} tasks succeeded — {cleanedStr} recovered.", NotificationType.Success);
            }
            finally
            {
                _remediationService.ProgressChanged -= UpdateStatus;
            }
        }
        catch (Exception ex)
        {
            // If ApplyAsync throws, no sizes are zeroed, and the failure is shown both in the
            // result text and as an error notification.
            CleaningStatus = "";
            CleanupResult = $"Cleanup failed: {ex.Message}";
            _notificationService.Show($"Disk cleanup failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsCleaning = false;
        }
    }

    private void UpdateStatus(string status) => CleaningStatus = status;
}
