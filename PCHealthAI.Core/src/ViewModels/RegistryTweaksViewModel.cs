/*
 * Shows how many of nine registry tweaks are in effect, based on the latest scan profile, and lets
 * the user apply all missing tweaks at once or a single tweak by name. The constructor wires
 * remediation progress messages into Log, reloads the status on every profile update and loads the
 * current profile once. Both commands build Recommendation objects, run the remediation service
 * through Task.Run, log each result, mark successful tweaks on TweakStatus, raise a change
 * notification and recount. IsApplying is set before each service run and cleared in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

public partial class RegistryTweaksViewModel : ViewModelBase
{
    private readonly IRemediationService _remediationService;
    private readonly IScanDataService _scanDataService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Captured on the constructing thread so that progress messages raised elsewhere can be posted
    /// back to it; when it is null, the handler adds to Log on whichever thread raises the event.
    /// </summary>
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;

    /// <summary>
    /// Starts as an empty status so the counts and commands have an object before any profile
    /// arrives. After a load, it refers to the profile's own RegistryTweaks object, so the flags
    /// the commands set also change the profile.
    /// </summary>
    [ObservableProperty] private RegistryTweakStatus _tweakStatus = new();
    [ObservableProperty] private int _appliedCount;
    [ObservableProperty] private int _availableCount;
    [ObservableProperty] private bool _isApplying;
    [ObservableProperty] private bool _showLog;
    [ObservableProperty] private string _selectedGroup = "Gaming";

    /// <summary>
    /// Filled by progress events and by both commands. Only the apply-all run clears it, so
    /// single-tweak runs add to the existing entries.
    /// </summary>
    public ObservableCollection<string> Log { get; } = new();

    public RegistryTweaksViewModel(
        IScanDataService scanDataService,
        IRemediationService remediationService,
        INotificationService notificationService)
    {
        _scanDataService = scanDataService;
        _remediationService = remediationService;
        _notificationService = notificationService;
        // Every progress message gets an HH:mm:ss timestamp prefix, matching the entries the
        // commands write.
        _remediationService.ProgressChanged += msg =>
        {
            if (_syncContext != null)
                _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
            else
                Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        };
        // Reloads whenever the scan service reports a new profile, replacing any flags the
        // commands set locally.
        _scanDataService.ProfileUpdated += () => LoadFromProfile(scanDataService);
        // Initial load, so a profile scanned before this view model existed shows right away.
        LoadFromProfile(scanDataService);
    }

    private void LoadFromProfile(IScanDataService scanDataService)
    {
        var profile = scanDataService.LastProfile;
        // Without a profile, the previous status and counts stay as they are.
        if (profile == null) return;
        TweakStatus = profile.RegistryTweaks;
        CountTweaks();
    }

    /// <summary>
    /// Counts the nine flags that are set. For example, with Game Bar, Nagle and Telemetry done,
    /// AppliedCount is 3 and AvailableCount is 9 - 3 = 6. The constant 9 must match the number of
    /// flags checked here.
    /// </summary>
    private void CountTweaks()
    {
        int count = 0;
        if (TweakStatus.GameBarDisabled) count++;
        if (TweakStatus.GameDvrDisabled) count++;
        if (TweakStatus.FullscreenOptimizationsDisabled) count++;
        if (TweakStatus.GpuSchedulingEnabled) count++;
        if (TweakStatus.NagleDisabled) count++;
        if (TweakStatus.NetworkThrottlingDisabled) count++;
        if (TweakStatus.TelemetryDisabled) count++;
        if (TweakStatus.SuperfetchDisabled) count++;
        if (TweakStatus.CortanaDisabled) count++;
        AppliedCount = count;
        AvailableCount = 9 - count;
    }

    [RelayCommand]
    private async Task ApplyAllOptimizationsAsync()
    {
        // One recommendation for each tweak not yet in effect, in the order the service receives
        // them.
        var recs = new List<Recommendation>();
        if (!TweakStatus.GameBarDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableGameBar, Title = "Disable Game Bar" });
        if (!TweakStatus.GameDvrDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableGameDVR, Title = "Disable Game DVR" });
        if (!TweakStatus.FullscreenOptimizationsDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableFullscreenOptimizations, Title = "Disable Fullscreen Optimizations" });
        if (!TweakStatus.GpuSchedulingEnabled) recs.Add(new Recommendation { ActionId = ActionId.SetGpuScheduling, Title = "Enable Hardware GPU Scheduling" });
        if (!TweakStatus.NagleDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableNagle, Title = "Disable Nagle's Algorithm" });
        if (!TweakStatus.NetworkThrottlingDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableNetworkThrottling, Title = "Disable Network Throttling" });
        if (!TweakStatus.CortanaDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableCortana, Title = "Disable Cortana" });
        if (!TweakStatus.TelemetryDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableTelemetry, Title = "Disable Telemetry" });
        if (!TweakStatus.SuperfetchDisabled) recs.Add(new Recommendation { ActionId = ActionId.DisableSuperfetch, Title = "Disable Superfetch/SysMain" });

        // Nothing to do: this adds to the existing log without clearing it and never sets
        // IsApplying.
        if (recs.Count == 0)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] All optimizations are already applied!");
            ShowLog = true;
            return;
        }

        IsApplying = true;
        ShowLog = true;
        // Cleared before the run, so the log shows only this batch, and progress messages from the
        // service follow the header.
        Log.Clear();
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Applying {recs.Count} registry optimization(s)...");

        try
        {
            // Task.Run keeps any synchronous work in ApplyAsync off the calling thread, and the
            // await unwraps the inner task. The continuation returns to the captured context for
            // the Log and property updates below.
            var results = await Task.Run(() => _remediationService.ApplyAsync(recs));

            foreach (var r in results)
            {
                // Success is shown as OK, and any other status by its enum name.
                var statusStr = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{statusStr}] {r.Message}");
            }

            // For example, 9 recommendations with 7 successes log "Done: 7/9" and lead to a
            // Warning notification below.
            int success = results.Count(r => r.Status == FixStatus.Success);
            Log.Add($"[{DateTime.Now:HH:mm:ss}] Done: {success}/{results.Count} tweaks applied.");

            if (success > 0)
            {
                foreach (var r in results.Where(r => r.Status == FixStatus.Success))
                {
                    // Maps each successful action back to its flag. Action ids not listed here
                    // change nothing.
                    switch (r.ActionId)
                    {
                        case ActionId.DisableGameBar: TweakStatus.GameBarDisabled = true; break;
                        case ActionId.DisableGameDVR: TweakStatus.GameDvrDisabled = true; break;
                        case ActionId.DisableFullscreenOptimizations: TweakStatus.FullscreenOptimizationsDisabled = true; break;
                        case ActionId.SetGpuScheduling: TweakStatus.GpuSchedulingEnabled = true; break;
                        case ActionId.DisableNagle: TweakStatus.NagleDisabled = true; break;
                        case ActionId.DisableNetworkThrottling: TweakStatus.NetworkThrottlingDisabled = true; break;
                        case ActionId.DisableCortana: TweakStatus.CortanaDisabled = true; break;
                        case ActionId.DisableTelemetry: TweakStatus.TelemetryDisabled = true; break;
                        case ActionId.DisableSuperfetch: TweakStatus.SuperfetchDisabled = true; break;
                    }
                }
                // The flags were changed on the existing object, so the generated setter never
                // fired; bindings on TweakStatus need this explicit notification.
                OnPropertyChanged(nameof(TweakStatus));
                CountTweaks();
            }

            // Success only when every result succeeded. An empty result list gives 0/0, which also
            // counts as Success.
            _notificationService.Show($"{success}/{results.Count} registry tweaks applied successfully.",
                success == results.Count ? NotificationType.Success : NotificationType.Warning);
        }
        catch (Exception ex)
        {
            // Any exception from the service, the awaited task or the code after it is logged and
            // shown. Flags already set before the throw stay set.
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Registry tweaks failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            // Runs on success and on failure, so the UI never stays in the applying state.
            IsApplying = false;
        }
    }

    [RelayCommand]
    private async Task ApplyTweakAsync(string tweakName)
    {
        // Maps the command parameter to an action and title. Unknown names, and null, fall through
        // to NoAction with an empty title.
        var (actionId, title) = tweakName switch
        {
            "GameBar" => (ActionId.DisableGameBar, "Disable Game Bar"),
            "GameDvr" => (ActionId.DisableGameDVR, "Disable Game DVR"),
            "FullscreenOpt" => (ActionId.DisableFullscreenOptimizations, "Disable Fullscreen Optimizations"),
            "GpuScheduling" => (ActionId.SetGpuScheduling, "Enable Hardware GPU Scheduling"),
            "Nagle" => (ActionId.DisableNagle, "Disable Nagle's Algorithm"),
            "NetworkThrottling" => (ActionId.DisableNetworkThrottling, "Disable Network Throttling"),
            "Cortana" => (ActionId.DisableCortana, "Disable Cortana"),
            "Telemetry" => (ActionId.DisableTelemetry, "Disable Telemetry"),
            "Superfetch" => (ActionId.DisableSuperfetch, "Disable Superfetch/SysMain"),
            _ => (ActionId.NoAction, "")
        };
        // An unrecognised name returns before touching IsApplying or the log.
        if (string.IsNullOrEmpty(title)) return;

        IsApplying = true;
        ShowLog = true;
        // Unlike the apply-all command, this appends to the existing log instead of clearing it.
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Applying: {title}...");

        try
        {
            var rec = new Recommendation { ActionId = actionId, Title = title };
            // Sends a one-element collection, so the same service path handles single and batch
            // runs.
            var results = await Task.Run(() => _remediationService.ApplyAsync([rec]));

            foreach (var result in results)
            {
                var statusStr = result.Status == FixStatus.Success ? "OK" : result.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{statusStr}] {result.Message}");
                // Each successful result updates its flag, notifies and recounts right away,
                // inside the loop.
                if (result.Status == FixStatus.Success)
                {
                    switch (result.ActionId)
                    {
                        case ActionId.DisableGameBar: TweakStatus.GameBarDisabled = true; break;
                        case ActionId.DisableGameDVR: TweakStatus.GameDvrDisabled = true; break;
                        case ActionId.DisableFullscreenOptimizations: TweakStatus.FullscreenOptimizationsDisabled = true; break;
                        case ActionId.SetGpuScheduling: TweakStatus.GpuSchedulingEnabled = true; break;
                        case ActionId.DisableNagle: TweakStatus.NagleDisabled = true; break;
                        case ActionId.DisableNetworkThrottling: TweakStatus.NetworkThrottlingDisabled = true; break;
                        case ActionId.DisableCortana: TweakStatus.CortanaDisabled = true; break;
                        case ActionId.DisableTelemetry: TweakStatus.TelemetryDisabled = true; break;
                        case ActionId.DisableSuperfetch: TweakStatus.SuperfetchDisabled = true; break;
                    }
                    OnPropertyChanged(nameof(TweakStatus));
                    CountTweaks();
                }
            }

            // The summary and notification depend only on the first result. With no results, r is
            // null, which produces "Failed: Unknown error" and an Error notification.
            var r = results.FirstOrDefault();
            Log.Add($"[{DateTime.Now:HH:mm:ss}] {(r != null && r.Status == FixStatus.Success ? $"Done: {title} applied." : $"Failed: {r?.Error ?? "Unknown error"}")}");
            if (r != null && r.Status == FixStatus.Success)
            {
                _notificationService.Show($"{title} applied successfully.", NotificationType.Success);
            }
            else
            {
                _notificationService.Show($"{title} failed: {r?.Error ?? "Unknown error"}", NotificationType.Error);
            }
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            _notificationService.Show($"Tweak failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsApplying = false;
        }
    }
}
