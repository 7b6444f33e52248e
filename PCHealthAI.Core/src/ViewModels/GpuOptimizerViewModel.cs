/*
 * View model for a GPU tuning screen. It takes the GPU identity from the last scan profile and
 * live clock, power and fan readings from the GPU remediation module. Its commands each send one
 * recommendation to the remediation service, either for performance mode or for a power limit.
 * Brand flags and status text first come from matching the profile's GPU name, and a successful
 * live query overwrites them. The apply commands do nothing until AcceptWarning sets
 * HasAcceptedWarning, and every step and outcome is added to the shared timestamped Log.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;
using PCHealthAI.Remediator.Modules;

namespace PCHealthAI.Core.ViewModels;

public partial class GpuOptimizerViewModel : ViewModelBase
{
    private readonly IRemediationService _remediationService;
    private readonly IScanDataService _scanDataService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Captured on the thread that constructs the view model. The commands run ApplyAsync inside
    /// Task.Run, so progress can arrive on another thread and is posted back here before touching
    /// Log; with no context, Log is changed on the raising thread.
    /// </summary>
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;

    [ObservableProperty] private GpuInfo _gpuInfo = new();
    /// <summary>
    /// Both start at 100 W until a live query replaces them, and ResetPowerLimitAsync copies the
    /// default back into PowerLimitWatts.
    /// </summary>
    [ObservableProperty] private double _powerLimitWatts = 100;
    [ObservableProperty] private double _defaultPowerLimitWatts = 100;
    [ObservableProperty] private double _currentPowerDrawWatts;
    [ObservableProperty] private double _coreClockMhz;
    [ObservableProperty] private double _memoryClockMhz;
    [ObservableProperty] private double _fanSpeedPercent;
    [ObservableProperty] private bool _isNvidia;
    [ObservableProperty] private bool _isAmd;
    [ObservableProperty] private bool _isApplying;
    [ObservableProperty] private bool _showLog;
    [ObservableProperty] private bool _hasAcceptedWarning;
    [ObservableProperty] private string _gpuStatus = "Detecting GPU...";

    public ObservableCollection<string> Log { get; } = [];

    public GpuOptimizerViewModel(IScanDataService scanDataService, IRemediationService remediationService, INotificationService notificationService)
    {
        _scanDataService = scanDataService;
        _remediationService = remediationService;
        _notificationService = notificationService;

        _remediationService.ProgressChanged += msg =>
        {
            if (_syncContext is not null)
                _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
            else
                Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        };

        // Reruns name detection on each profile update, which can override flags set by the live
        // query. For example, if a live query set IsNvidia and a later profile names an AMD card,
        // IsNvidia becomes false.
        _scanDataService.ProfileUpdated += () =>
        {
            var profile = _scanDataService.LastProfile;
            if (profile is not null)
            {
                GpuInfo = profile.Gpu;
                DetectGpuType();
            }
        };

        // The event reports only later updates, so a profile that already exists is read here
        // once.
        if (_scanDataService.LastProfile is not null)
        {
            GpuInfo = _scanDataService.LastProfile.Gpu;
            DetectGpuType();
        }

        // Not awaited, so the constructor returns before live data arrives; errors are swallowed
        // inside the query.
        QueryLiveDataAsync();
    }

    private void DetectGpuType()
    {
        var name = GpuInfo.Name?.ToUpperInvariant() ?? "";
        // Matches substrings of the uppercased name, so "NVIDIA GeForce RTX 4070" matches on
        // several terms. Both flags can be true at once, and then the NVIDIA status wins below.
        IsNvidia = name.Contains("NVIDIA") || name.Contains("GEFORCE") || name.Contains("RTX") || name.Contains("GTX");
        IsAmd = name.Contains("AMD") || name.Contains("RADEON") || name.Contains("RX ");

        if (IsNvidia)
            GpuStatus = "NVIDIA GPU detected - nvidia-smi tools available";
        else if (IsAmd)
            GpuStatus = "AMD GPU detected - Use AMD Software: Adrenalin Edition for overclocking";
        else if (!string.IsNullOrEmpty(GpuInfo.Name))
            GpuStatus = $"GPU: {GpuInfo.Name} - Overclocking tools require NVIDIA or AMD discrete GPU";
        else
            GpuStatus = "No discrete GPU detected. Run a system scan first.";
    }

    private async Task QueryLiveDataAsync()
    {
        try
        {
            // Any non-null result is treated as NVIDIA regardless of the scanned name, while a
            // null result or an exception leaves all earlier values unchanged.
            var live = await Task.Run(() => GpuOptimizationModule.QueryLiveInfoAsync());
            if (live is not null)
            {
                CoreClockMhz = live.CoreClockMhz;
                MemoryClockMhz = live.MemoryClockMhz;
                CurrentPowerDrawWatts = live.PowerDrawW;
                PowerLimitWatts = live.PowerLimitW;
                // A reported default of zero or less falls back to the current limit: a 250 W
                // limit with a default of 0 gives a 250 W default.
                DefaultPowerLimitWatts = live.DefaultPowerLimitW > 0 ? live.DefaultPowerLimitW : live.PowerLimitW;
                FanSpeedPercent = live.FanSpeedPercent;
                IsNvidia = true;
                GpuStatus = $"NVIDIA GPU detected: {live.GpuName}";
            }
        }
        catch { }
    }

    [RelayCommand]
    private void AcceptWarning()
    {
        HasAcceptedWarning = true;
        ShowLog = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Warning acknowledged. GPU optimization tools unlocked.");
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Remember: changes persist until driver reset or reboot.");
    }

    [RelayCommand]
    private async Task SetPerformanceModeAsync()
    {
        // Returns silently, with nothing logged, until the warning is accepted.
        if (!HasAcceptedWarning) return;

        IsApplying = true;
        ShowLog = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Enabling NVIDIA persistence mode...");

        try
        {
            var rec = new Recommendation { ActionId = ActionId.SetNvidiaPerformanceMode, Title = "Set NVIDIA Performance Mode" };
            var results = await Task.Run(() => _remediationService.ApplyAsync([rec]));

            foreach (var result in results)
            {
                // A successful result is logged as "OK" and any other status under its enum name.
                var prefix = result.Status == FixStatus.Success ? "OK" : result.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{prefix}] {result.Message}");
                if (result.Error is not null)
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] Detail: {result.Error}");
            }

            // All() is true for an empty result list, so no results still shows the success
            // notification.
            if (results.All(r => r.Status == FixStatus.Success))
                _notificationService.Show("NVIDIA performance mode enabled.", NotificationType.Success);
            else
                _notificationService.Show("Performance mode had issues. Check the log.", NotificationType.Warning);
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Performance mode failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            // Clears the busy flag on success, partial failure and exception alike.
            IsApplying = false;
        }
    }

    [RelayCommand]
    private async Task ApplyPowerLimitAsync()
    {
        if (!HasAcceptedWarning) return;

        IsApplying = true;
        ShowLog = true;
        // F0 rounds to whole watts, so a slider value of 187.6 is logged and sent as "188".
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Setting GPU power limit to {PowerLimitWatts:F0}W...");

        try
        {
            var rec = new Recommendation
            {
                ActionId = ActionId.SetNvidiaPowerLimit,
                Title = $"Set GPU Power Limit to {PowerLimitWatts:F0}W",
                Parameters = new Dictionary<string, string> { ["PowerLimitWatts"] = PowerLimitWatts.ToString("F0") }
            };
            var results = await Task.Run(() => _remediationService.ApplyAsync([rec]));

            foreach (var result in results)
            {
                var prefix = result.Status == FixStatus.Success ? "OK" : result.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{prefix}] {result.Message}");
                // Only this command logs AfterMetric, when the result carries one.
                if (!string.IsNullOrEmpty(result.AfterMetric))
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] {result.AfterMetric}");
                if (result.Error is not null)
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] Detail: {result.Error}");
            }

            if (results.All(r => r.Status == FixStatus.Success))
                _notificationService.Show($"GPU power limit set to {PowerLimitWatts:F0}W.", NotificationType.Success);
            else
                _notificationService.Show("Power limit change had issues. Check the log.", NotificationType.Warning);
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Power limit change failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsApplying = false;
        }
    }

    [RelayCommand]
    private async Task ResetPowerLimitAsync()
    {
        if (!HasAcceptedWarning) return;
        // Overwrites the current slider value before the apply command reads it.
        PowerLimitWatts = DefaultPowerLimitWatts;
        await ApplyPowerLimitAsync();
        // Logged even when the apply failed, because ApplyPowerLimitAsync catches its own
        // exceptions.
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Power limit reset to default ({DefaultPowerLimitWatts:F0}W).");
    }

    [RelayCommand]
    private async Task RefreshGpuInfoAsync()
    {
        ShowLog = true;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Refreshing GPU data...");
        // The query swallows failures and ignores null results, so the "refreshed" line appears
        // even when nothing changed.
        await QueryLiveDataAsync();
        Log.Add($"[{DateTime.Now:HH:mm:ss}] GPU data refreshed.");
    }
}
