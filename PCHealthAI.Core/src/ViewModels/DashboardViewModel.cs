/*
 * Backs a health dashboard: it runs a system scan off the calling thread, copies the resulting
 * profile into bindable properties, scores it, and turns threshold checks into a list of findings
 * plus a graded plain-language summary. The scanned profile is also handed to the shared scan data
 * service so other views see the same result. Findings that carry an action id can be selected and
 * passed to the remediation service. The remediation service's progress messages and each fix
 * result are written to a timestamped log, and each result is also recorded in scan history. Scan
 * and fix outcomes are reported through the notification service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.History;
using PCHealthAI.Remediator;
using PCHealthAI.Scanner;

namespace PCHealthAI.Core.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private readonly ISystemScanner _scanner;
    private readonly IScanDataService _scanDataService;
    private readonly INavigationService _navigationService;
    private readonly IRemediationService _remediationService;
    private readonly IScanHistoryService _historyService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Captured when the view model is constructed, so remediation progress raised on a worker
    /// thread can be posted back to the constructing thread; if construction happens with no
    /// context, it stays null and log lines are added directly.
    /// </summary>
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;

    /// <summary>
    /// Overall score copied from the calculator's result by UpdateHealthScore; the generated
    /// HealthScore property carries change notification.
    /// </summary>
    [ObservableProperty]
    private int _healthScore;

    [ObservableProperty]
    private string _healthCategory = "Unknown";

    [ObservableProperty]
    private double _cpuUsage;

    [ObservableProperty]
    private double _gpuUsage;

    [ObservableProperty]
    private double _ramUsage;

    [ObservableProperty]
    private double _diskUsage;

    [ObservableProperty]
    private string _cpuName = "Detecting...";

    [ObservableProperty]
    private string _gpuName = "Detecting...";

    [ObservableProperty]
    private string _ramInfo = "Detecting...";

    [ObservableProperty]
    private string _diskInfo = "Detecting...";

    [ObservableProperty]
    private double? _cpuTemp;

    [ObservableProperty]
    private double? _gpuTemp;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanProgress = "";

    [ObservableProperty]
    private string _lastScanTime = "Never";

    /// <summary>
    /// Set only after a scan completes without throwing, so it remains null until the first
    /// successful scan.
    /// </summary>
    [ObservableProperty]
    private SystemProfile? _lastProfile;

    /// <summary>
    /// Stays false until the first scan gets through finding generation, and RunScanAsync never
    /// resets it afterwards.
    /// </summary>
    [ObservableProperty]
    private bool _hasScanResults;

    [ObservableProperty]
    private int _issueCount;

    /// <summary>
    /// Text form of the summed junk sizes, in GB at 1024 MB or more and in whole MB below that, and
    /// reused in the junk finding's title.
    /// </summary>
    [ObservableProperty]
    private string _reclaimableSpace = "";

    [ObservableProperty]
    private int _startupCount;

    /// <summary>
    /// Count of the eight registry flags still at their untuned value; it is set on every scan even
    /// when too few are off to raise a finding.
    /// </summary>
    [ObservableProperty]
    private int _tweaksAvailable;

    [ObservableProperty]
    private string _aiSummary = "";

    [ObservableProperty]
    private string _aiGrade = "";

    [ObservableProperty]
    private string _aiPerformanceTip = "";

    [ObservableProperty]
    private bool _isFixing;

    /// <summary>
    /// Counts only findings that are both selected and carry an action id, matching exactly what
    /// FixAllAsync will send.
    /// </summary>
    [ObservableProperty]
    private int _selectedFindingCount;

    [ObservableProperty]
    private bool _showFixLog;

    /// <summary>
    /// Rebuilt from scratch by each scan; when nothing is flagged it holds a single placeholder
    /// with no action id.
    /// </summary>
    public ObservableCollection<ScanFinding> Findings { get; } = new();

    /// <summary>
    /// Receives the start line, posted remediation progress, one line per result and a closing
    /// summary; each fix run clears it first.
    /// </summary>
    public ObservableCollection<string> FixLog { get; } = new();

    public DashboardViewModel(
        ISystemScanner scanner,
        IScanDataService scanDataService,
        INavigationService navigationService,
        IRemediationService remediationService,
        IScanHistoryService historyService,
        INotificationService notificationService)
    {
        _scanner = scanner;
        _scanDataService = scanDataService;
        _navigationService = navigationService;
        _remediationService = remediationService;
        _historyService = historyService;
        _notificationService = notificationService;

        // Scanner progress is assigned directly, with no posting to the captured context, so it
        // relies on the property change being accepted from whatever thread raises it.
        _scanner.ProgressChanged += msg => ScanProgress = msg;
        _remediationService.ProgressChanged += msg =>
        {
            // Post queues the add asynchronously, so a progress line can appear after lines added
            // directly by FixAllAsync.
            if (_syncContext != null)
                _syncContext.Post(_ => FixLog.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
            else
                FixLog.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        };
    }

    [RelayCommand]
    private async Task RunScanAsync()
    {
        // Re-entry guard: a second invocation while a scan is in flight returns at once instead of
        // starting another scan.
        if (IsScanning) return;

        IsScanning = true;
        ErrorMessage = null;

        try
        {
            // The scan runs on the thread pool and cannot be cancelled; the continuation resumes
            // on the caller's context when one exists, so the property updates below happen there.
            var profile = await Task.Run(() => _scanner.ScanAsync(CancellationToken.None));
            LastProfile = profile;

            UpdateFromProfile(profile);

            // The score is computed after the raw metrics are shown, and it is needed both for the
            // dashboard score and for the grade chosen in the summary.
            var score = HealthScoreCalculator.Calculate(profile);
            UpdateHealthScore(score);

            // Published before findings are built, so listeners told by NotifyProfileUpdated see
            // the new profile even if finding generation later throws.
            _scanDataService.LastProfile = profile;
            _scanDataService.NotifyProfileUpdated();

            // Must run before the completion message, because GenerateFindings is what sets
            // IssueCount.
            GenerateFindings(profile, score);

            HasScanResults = true;
            ScanProgress = $"Scan complete — Health Score: {score.OverallScore}/100, {IssueCount} issue(s) found.";
            _notificationService.Show($"Scan complete — Health Score: {score.OverallScore}/100, {IssueCount} issue(s) found.",
                IssueCount == 0 ? NotificationType.Success : NotificationType.Warning);
        }
        catch (Exception ex)
        {
            // Any failure from the scan, the scoring or the finding generation ends here;
            // properties already updated keep their new values.
            ErrorMessage = $"Scan failed: {ex.Message}";
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void NavigateToFinding(string page)
    {
        // The placeholder "all clear" finding has an empty target, so selecting it does nothing.
        if (!string.IsNullOrEmpty(page))
            _navigationService.NavigateTo(page);
    }

    [RelayCommand]
    private void SelectAllFindings()
    {
        // Toggles the selection: if every actionable finding is already selected, all are cleared,
        // otherwise all are selected. With no actionable findings, All returns true and the loop
        // touches nothing.
        var allSelected = Findings.Where(f => f.ActionId != null).All(f => f.IsSelected);
        foreach (var f in Findings.Where(f => f.ActionId != null))
            f.IsSelected = !allSelected;
        UpdateSelectedCount();
    }

    [RelayCommand]
    private void UpdateSelectedCount()
    {
        // Exposed as a command so the view can refresh the count after a single checkbox changes.
        SelectedFindingCount = Findings.Count(f => f.IsSelected && f.ActionId != null);
    }

    [RelayCommand]
    private async Task FixAllAsync()
    {
        // The list is captured up front, so later selection changes do not affect this run; with
        // nothing selected the method returns before touching the log.
        var selected = Findings.Where(f => f.IsSelected && f.ActionId != null).ToList();
        if (selected.Count == 0) return;

        IsFixing = true;
        ShowFixLog = true;
        FixLog.Clear();
        FixLog.Add($"[{DateTime.Now:HH:mm:ss}] Starting fixes for {selected.Count} issue(s)...");

        // ActionId is non-null here because the filter above requires it; each finding's title and
        // parameters become the recommendation passed to remediation.
        var recommendations = selected.Select(f => new Recommendation
        {
            ActionId = f.ActionId!.Value,
            Title = f.Title,
            Parameters = f.Parameters
        }).ToList();

        try
        {
            // The results are walked in the order the service returns them, and each one is
            // written to the log and saved to history before the next.
            var results = await Task.Run(() => _remediationService.ApplyAsync(recommendations));

            foreach (var r in results)
            {
                // Success shows as "OK"; every other status shows its enum name. A result "Cleaned
                // 1.2 GB" with an after metric "3 GB free" becomes "[OK] Cleaned 1.2 GB - 3 GB
                // free".
                var statusStr = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
                var afterMetric = !string.IsNullOrEmpty(r.AfterMetric) ? $" - {r.AfterMetric}" : "";
                FixLog.Add($"[{DateTime.Now:HH:mm:ss}] [{statusStr}] {r.Message}{afterMetric}");
                // Each result is awaited into history one at a time; if a save throws, later
                // results are neither logged nor saved, and the catch below reports the error.
                await _historyService.AddLogAsync(new ActionLogEntry
                {
                    ActionId = r.ActionId,
                    Title = r.Message,
                    Status = r.Status,
                    BeforeMetric = r.BeforeMetric,
                    AfterMetric = r.AfterMetric,
                    Details = r.Error ?? "",
                    Error = r.Error
                });
            }

            // With 3 results and 2 successes the log reads "Completed: 2/3" and the notification
            // is Info; an empty result list gives 0/0, which counts as Success.
            var successCount = results.Count(r => r.Status == FixStatus.Success);
            FixLog.Add($"[{DateTime.Now:HH:mm:ss}] Completed: {successCount}/{results.Count} fixes applied successfully.");
            _notificationService.Show($"Fixes complete: {successCount}/{results.Count} applied successfully.",
                successCount == results.Count ? NotificationType.Success : NotificationType.Info);
        }
        catch (Exception ex)
        {
            // The exception goes to both the visible log and a notification; results already
            // logged before the failure remain.
            FixLog.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Fix failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            // Cleared in finally so the fixing state ends whether the run succeeded or threw;
            // ShowFixLog stays on so the log remains visible.
            IsFixing = false;
        }
    }

    public void UpdateFromProfile(SystemProfile profile)
    {
        CpuUsage = profile.Cpu.UsagePercent;
        CpuName = profile.Cpu.Name;
        CpuTemp = profile.Cpu.TemperatureCelsius;

        GpuUsage = profile.Gpu.UsagePercent;
        GpuName = profile.Gpu.Name;
        GpuTemp = profile.Gpu.TemperatureCelsius;

        RamUsage = profile.Ram.UsagePercent;
        // Megabytes are divided by 1024 and shown to one decimal, so 12288 MB used of 16384 MB
        // reads "12.0 / 16.0 GB".
        RamInfo = $"{profile.Ram.UsedMb / 1024.0:F1} / {profile.Ram.TotalMb / 1024.0:F1} GB";

        // Only the first listed drive is shown; with no drives, disk usage and text keep their
        // previous values.
        if (profile.Disk.Drives.Count > 0)
        {
            var drive = profile.Disk.Drives[0];
            DiskUsage = drive.UsagePercent;
            DiskInfo = $"{drive.UsedGb:F1} / {drive.TotalGb:F1} GB";
        }

        // Uses the current culture's short date and time pattern, stamped when the profile is
        // applied rather than when the scan started.
        LastScanTime = DateTime.Now.ToString("g");
    }

    public void UpdateHealthScore(HealthScore score)
    {
        HealthScore = score.OverallScore;
        HealthCategory = score.Category.ToString();
    }

    /// <summary>
    /// Every check that raises an issue adds exactly one finding, so the finding count equals the
    /// issue count unless nothing was flagged and the placeholder is added.
    /// </summary>
    private void GenerateFindings(SystemProfile profile, HealthScore score)
    {
        Findings.Clear();
        int issues = 0;

        // --- Disk findings ---
        if (profile.Disk.Drives.Count > 0)
        {
            // At 92% full the first branch fires and marks the drive Critical; at 80% it is a
            // Warning; below 75% nothing is added.
            var drive = profile.Disk.Drives[0];
            if (drive.UsagePercent >= 90)
            {
                issues++;
                Findings.Add(new ScanFinding
                {
                    Icon = "⚠", Title = $"System drive critically low on space ({drive.FreeGb:F1} GB free)",
                    Detail = $"Drive {drive.Letter} is {drive.UsagePercent:F0}% full. Free up space immediately to prevent performance issues and system instability.",
                    Severity = "Critical", NavigateTo = "DiskCleanup"
                });
            }
            else if (drive.UsagePercent >= 75)
            {
                issues++;
                Findings.Add(new ScanFinding
                {
                    Icon = "⚠", Title = $"System drive getting full ({drive.FreeGb:F1} GB free)",
                    Detail = $"Drive {drive.Letter} is {drive.UsagePercent:F0}% full. Consider cleaning up temporary files and caches.",
                    Severity = "Warning", NavigateTo = "DiskCleanup"
                });
            }
        }

        // --- Junk files ---
        var totalJunkMb = profile.Disk.TempFilesSizeMb + profile.Disk.BrowserCacheSizeMb
            + profile.Disk.WindowsUpdateCacheSizeMb + profile.Disk.RecycleBinSizeMb;
        // Example: 1536 MB of junk gives 1.5 GB and reads "1.5 GB"; 800 MB stays "800 MB".
        var junkGb = totalJunkMb / 1024.0;
        ReclaimableSpace = junkGb >= 1.0 ? $"{junkGb:F1} GB" : $"{totalJunkMb} MB";

        // The issue threshold is 1000 MB while the display switches units at 1024 MB, so totals
        // from 1001 to 1023 MB raise a finding whose title shows MB.
        if (totalJunkMb > 1000)
        {
            issues++;
            var details = new System.Collections.Generic.List<string>();
            // Only categories above 100 MB are listed, so the detail can be empty when the total
            // is spread thinly across all four.
            if (profile.Disk.TempFilesSizeMb > 100) details.Add($"Temp files: {profile.Disk.TempFilesSizeMb} MB");
            if (profile.Disk.BrowserCacheSizeMb > 100) details.Add($"Browser cache: {profile.Disk.BrowserCacheSizeMb} MB");
            if (profile.Disk.WindowsUpdateCacheSizeMb > 100) details.Add($"Windows Update cache: {profile.Disk.WindowsUpdateCacheSizeMb} MB");
            if (profile.Disk.RecycleBinSizeMb > 100) details.Add($"Recycle Bin: {profile.Disk.RecycleBinSizeMb} MB");
            // Of all the checks, only this one, the standby memory check and the registry tweak
            // check attach an action id, so only those can be selected for FixAllAsync.
            Findings.Add(new ScanFinding
            {
                Icon = "🗑", Title = $"{ReclaimableSpace} of junk files can be cleaned up",
                Detail = string.Join(" • ", details),
                Severity = totalJunkMb > 5000 ? "Warning" : "Info",
                NavigateTo = "DiskCleanup", ActionId = ActionId.CleanTempFiles
            });
        }

        // --- Startup programs ---
        var enabledStartup = profile.StartupEntries.Count(s => s.IsEnabled);
        // Recorded on every scan; a finding is raised at 15 enabled entries and raised to Warning
        // from 25.
        StartupCount = enabledStartup;
        if (enabledStartup >= 15)
        {
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "🚀", Title = $"{enabledStartup} programs launch at startup",
                Detail = "Too many startup programs slow down boot time and consume memory in the background. Review and disable programs you don't need starting automatically.",
                Severity = enabledStartup >= 25 ? "Warning" : "Info",
                NavigateTo = "StartupManager"
            });
        }

        // --- Memory ---
        if (profile.Ram.UsagePercent >= 85)
        {
            // Severity becomes Critical from 95% use; between 85% and 95% it is a Warning.
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "💾", Title = $"High memory usage ({profile.Ram.UsagePercent:F0}%)",
                Detail = $"Using {profile.Ram.UsedMb / 1024.0:F1} GB of {profile.Ram.TotalMb / 1024.0:F1} GB. Close unnecessary programs or flush standby memory to free up RAM.",
                Severity = profile.Ram.UsagePercent >= 95 ? "Critical" : "Warning",
                NavigateTo = "Dashboard"
            });
        }

        // Both limits must hold: with 16384 MB total the 30% bound is 4915.2 MB, so 5000 MB
        // standby qualifies; on a 4096 MB machine the 2048 MB floor is the one that decides.
        if (profile.Ram.StandbyMb > profile.Ram.TotalMb * 0.3 && profile.Ram.StandbyMb > 2048)
        {
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "💾", Title = $"Standby memory bloat ({profile.Ram.StandbyMb / 1024.0:F1} GB)",
                Detail = "Windows is holding a large amount of cached memory in standby. Flushing it can improve responsiveness for games and demanding applications.",
                Severity = "Info", NavigateTo = "Dashboard", ActionId = ActionId.FlushStandbyMemory
            });
        }

        // --- GPU ---
        if (profile.Gpu.TemperatureCelsius > 85)
        {
            // If the temperature type is nullable, a missing reading compares false here and
            // raises nothing; the CPU check below works the same way.
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "🌡", Title = $"GPU running hot ({profile.Gpu.TemperatureCelsius:F0}°C)",
                Detail = "High GPU temperatures can cause thermal throttling and reduce gaming performance. Check case airflow, clean dust filters, and consider adjusting the fan curve.",
                Severity = "Warning", NavigateTo = "GpuOptimizer"
            });
        }

        // Only flagged when a GPU name was read but no driver version was, so a machine where no
        // GPU was detected at all is not reported.
        if (string.IsNullOrEmpty(profile.Gpu.DriverVersion) && !string.IsNullOrEmpty(profile.Gpu.Name))
        {
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "🔧", Title = "GPU driver not detected",
                Detail = "Could not detect your GPU driver version. Make sure you have the latest drivers installed for best gaming performance.",
                Severity = "Warning", NavigateTo = "DriverUpdater"
            });
        }

        // --- CPU ---
        if (profile.Cpu.TemperatureCelsius > 85)
        {
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "🌡", Title = $"CPU running hot ({profile.Cpu.TemperatureCelsius:F0}°C)",
                Detail = "Sustained high CPU temperatures reduce performance and component lifespan. Check your cooler mounting, thermal paste, and case ventilation.",
                Severity = "Warning", NavigateTo = "Dashboard"
            });
        }

        // --- Registry tweaks ---
        int tweaksNeeded = 0;
        var tweakDetails = new System.Collections.Generic.List<string>();
        // Each flag still at its untuned value adds one to the count and one phrase to the detail;
        // eight flags are checked.
        if (!profile.RegistryTweaks.GameBarDisabled) { tweaksNeeded++; tweakDetails.Add("Game Bar active"); }
        if (!profile.RegistryTweaks.GameDvrDisabled) { tweaksNeeded++; tweakDetails.Add("Game DVR recording"); }
        if (!profile.RegistryTweaks.FullscreenOptimizationsDisabled) { tweaksNeeded++; tweakDetails.Add("Fullscreen Optimizations on"); }
        if (!profile.RegistryTweaks.GpuSchedulingEnabled) { tweaksNeeded++; tweakDetails.Add("Hardware GPU Scheduling off"); }
        if (!profile.RegistryTweaks.NagleDisabled) { tweaksNeeded++; tweakDetails.Add("Nagle's algorithm on (adds network latency)"); }
        if (!profile.RegistryTweaks.NetworkThrottlingDisabled) { tweaksNeeded++; tweakDetails.Add("Network throttling active"); }
        if (!profile.RegistryTweaks.TelemetryDisabled) { tweaksNeeded++; tweakDetails.Add("Telemetry sending data"); }
        if (!profile.RegistryTweaks.SuperfetchDisabled) { tweaksNeeded++; tweakDetails.Add("Superfetch/SysMain running"); }

        TweaksAvailable = tweaksNeeded;
        // All missing tweaks are reported as one finding rather than one per flag, and it needs at
        // least three of them.
        if (tweaksNeeded >= 3)
        {
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "⚙", Title = $"{tweaksNeeded} gaming optimizations available",
                Detail = string.Join(" • ", tweakDetails),
                Severity = "Info", NavigateTo = "RegistryTweaks", ActionId = ActionId.RegistryTweaks
            });
        }

        // --- Device problems ---
        var problemDevices = profile.Devices.Count(d => d.Status != "OK" && d.Status != "");
        // Devices with status "OK" or an empty status are treated as healthy; any other status
        // counts, but the detail names only the first three.
        if (problemDevices > 0)
        {
            issues++;
            Findings.Add(new ScanFinding
            {
                Icon = "⚠", Title = $"{problemDevices} device(s) with problems detected",
                Detail = string.Join(", ", profile.Devices.Where(d => d.Status != "OK" && d.Status != "").Take(3).Select(d => d.Name)),
                Severity = "Warning", NavigateTo = "ScanResults"
            });
        }

        // --- No findings ---
        if (issues == 0)
        {
            // The placeholder has no action id and an empty navigation target, so it cannot be
            // selected or navigated.
            Findings.Add(new ScanFinding
            {
                Icon = "✅", Title = "Your PC is in great shape!",
                Detail = "No significant issues detected. Your system is well-optimized for gaming.",
                Severity = "Good", NavigateTo = ""
            });
        }

        IssueCount = issues;
        // The summary is built from the same issue total just stored, so both always agree.
        GenerateAiSummary(profile, score, issues);
    }

    /// <summary>
    /// Assembles the grade, a multi-paragraph summary and one tip from the profile, the score and
    /// the issue total, each from fixed thresholds checked top down.
    /// </summary>
    private void GenerateAiSummary(SystemProfile profile, HealthScore score, int issues)
    {
        // Grade
        AiGrade = score.OverallScore switch
        {
            >= 90 => "A+",
            >= 80 => "A",
            >= 70 => "B",
            >= 60 => "C",
            >= 50 => "D",
            _ => "F"
        };

        // AI summary in natural language
        var parts = new System.Collections.Generic.List<string>();

        // Bands are below 30%, below 70%, and everything else, so exactly 70% lands in the third
        // message.
        if (profile.Cpu.UsagePercent < 30)
            parts.Add($"Your {profile.Cpu.Name} is running cool at {profile.Cpu.UsagePercent:F0}% utilization - plenty of headroom for demanding games.");
        else if (profile.Cpu.UsagePercent < 70)
            parts.Add($"Your {profile.Cpu.Name} is under moderate load at {profile.Cpu.UsagePercent:F0}%. Consider closing background apps before gaming sessions.");
        else
            parts.Add($"Your {profile.Cpu.Name} is running hot at {profile.Cpu.UsagePercent:F0}%. Close unnecessary programs to free up CPU for gaming.");

        // Total memory in GB, rounded to whole GB for display; 16384 MB is 16.0 GB and takes the
        // "Good" message.
        var ramGb = profile.Ram.TotalMb / 1024.0;
        if (ramGb >= 32)
            parts.Add($"Excellent: {ramGb:F0} GB RAM is more than enough for modern AAA gaming and streaming simultaneously.");
        else if (ramGb >= 16)
            parts.Add($"Good: {ramGb:F0} GB RAM meets the recommended spec for modern games.");
        else
            parts.Add($"Warning: {ramGb:F0} GB RAM may bottleneck performance in memory-intensive titles. Consider upgrading to 16+ GB.");

        // Skipped entirely when no GPU name was read, and a VRAM total of zero adds no GPU
        // sentence.
        if (!string.IsNullOrEmpty(profile.Gpu.Name))
        {
            var gpuRamGb = profile.Gpu.VramTotalMb / 1024.0;
            if (gpuRamGb >= 8)
                parts.Add($"Your {profile.Gpu.Name} with {gpuRamGb:F0} GB VRAM is well-equipped for high-fidelity gaming at 1440p or above.");
            else if (gpuRamGb >= 4)
                parts.Add($"Your {profile.Gpu.Name} with {gpuRamGb:F0} GB VRAM handles 1080p gaming well. Consider medium textures for 1440p.");
            else if (gpuRamGb > 0)
                parts.Add($"Your {profile.Gpu.Name} with {gpuRamGb:F0} GB VRAM may struggle with modern titles at higher settings.");
        }

        if (profile.Disk.Drives.Count > 0)
        {
            var drive = profile.Disk.Drives[0];
            // Uses free space on the first drive only: 150 GB free is "Plenty", 50 GB is
            // "adequate", 20 GB is "Low".
            if (drive.FreeGb > 100)
                parts.Add($"Plenty of storage: {drive.FreeGb:F0} GB free on your system drive for game installs and updates.");
            else if (drive.FreeGb > 30)
                parts.Add($"Storage is adequate at {drive.FreeGb:F0} GB free, but keep an eye on it as games get larger.");
            else
                parts.Add($"Low storage: only {drive.FreeGb:F0} GB free. Uninstall unused games or run Disk Cleanup to reclaim space.");
        }

        // One to three issues use the lighter wording; four or more switch to the stronger
        // recommendation.
        if (issues == 0)
            parts.Add("Overall, your system is well-optimized. No critical issues detected - you're ready to game!");
        else if (issues <= 3)
            parts.Add($"Found {issues} optimization opportunities. Applying the recommended fixes should improve your gaming experience.");
        else
            parts.Add($"Detected {issues} areas for improvement. I recommend working through the findings below for the best gaming performance.");

        // A blank line separates the sentences so each renders as its own paragraph.
        AiSummary = string.Join("\n\n", parts);

        // Performance tip
        if (profile.Ram.StandbyMb > 2048)
            AiPerformanceTip = "Quick tip: Flush standby memory before launching a demanding game for smoother frame times.";
        else if (!profile.RegistryTweaks.GameBarDisabled)
            AiPerformanceTip = "Quick tip: Disable Xbox Game Bar overlay to eliminate input lag and reduce background CPU usage.";
        else if (profile.Disk.TempFilesSizeMb > 500)
            AiPerformanceTip = "Quick tip: Clean up temp files to free disk space and reduce background I/O during gaming.";
        else
            AiPerformanceTip = "Quick tip: Your system is well-tuned. For the best experience, close browsers and streaming apps before gaming.";
    }
}
