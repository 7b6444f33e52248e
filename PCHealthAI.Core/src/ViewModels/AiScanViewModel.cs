/*
 * Drives a chat-style system scan: the user picks focus areas, the scan runs collectors in phases,
 * and results are posted into one shared Messages transcript that the view renders. Each phase
 * fills a single SystemProfile through the matching collectors and then turns that profile into
 * narrative lines and findings. The health score, AI narration, history record, summary and
 * handoff follow last. Fix commands later read findings back out of Messages, apply them one by
 * one through the remediation service and append result messages to the same transcript. State
 * flags such as IsScanning, IsFixing and SelectedFixCount are kept in step with that collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Remediator;
using PCHealthAI.Scanner.Collectors;
using System.Collections.ObjectModel;
using PCHealthAI.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.Views;
using PCHealthAI.Infrastructure.History;
using System.Diagnostics;

namespace PCHealthAI.Core.ViewModels;

public partial class AiScanViewModel : ViewModelBase
{
    /// <summary>
    /// Every registered collector; RunCollectors picks the ones whose Category is in the phase's
    /// list, so a collector whose category no phase lists never runs.
    /// </summary>
    private readonly IEnumerable<ICollector> _collectors;
    private readonly IRemediationService _remediation;
    private readonly IBackupService _backup;
    private readonly IScanHistoryService _history;
    private readonly INotificationService _notify;
    private readonly IScanDataService _scanData;
    private readonly IApiService _apiService;
    /// <summary>
    /// Set only while RunAiScanAsync is running and cleared in its finally block, so CancelScan is
    /// a no-op when no scan is active.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Clearing this collection at the start of each scan is what keeps findings, counts and fix
    /// selection scoped to the latest scan.
    /// </summary>
    public ObservableCollection<ScanMessageBase> Messages { get; } = [];

    // ── Scan State ──
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isScanComplete;
    [ObservableProperty] private bool _isFixing;
    [ObservableProperty] private int _selectedFixCount;
    [ObservableProperty] private int _totalFindings;
    [ObservableProperty] private bool _selectAll;
    /// <summary>
    /// Starts true so the first view shows the picker; StartScanAsync hides it and Rescan or
    /// InitializeAsync show it again.
    /// </summary>
    [ObservableProperty] private bool _showFocusPicker = true;

    // ── Focus Picker ──
    public ObservableCollection<ScanFocusArea> FocusAreas { get; } =
    [
        new() { Name = "Disk Space & Cleanup", Icon = "💾", Categories = [ScanCategory.Storage] },
        new() { Name = "CPU & RAM", Icon = "🖥", Categories = [ScanCategory.Cpu, ScanCategory.Ram] },
        new() { Name = "GPU & Display", Icon = "🎮", Categories = [ScanCategory.Gpu] },
        new() { Name = "Startup & Performance", Icon = "⚡", Categories = [ScanCategory.Startup, ScanCategory.Performance] },
        new() { Name = "Network", Icon = "🌐", Categories = [ScanCategory.Network] },
        new() { Name = "Devices & Drivers", Icon = "🔧", Categories = [ScanCategory.Devices] },
        new() { Name = "Windows & Security", Icon = "🔒", Categories = [ScanCategory.Os, ScanCategory.Security] },
    ];

    public AiScanViewModel(
        IEnumerable<ICollector> collectors,
        IRemediationService remediation,
        IBackupService backup,
        IScanHistoryService history,
        INotificationService notify,
        IScanDataService scanData,
        IApiService apiService)
    {
        _collectors = collectors;
        _remediation = remediation;
        _backup = backup;
        _history = history;
        _notify = notify;
        _scanData = scanData;
        _apiService = apiService;
    }

    // ── Commands ──
    [RelayCommand]
    private async Task FixSingleAsync(FindingMessage? finding)
    {
        // Guards against double fixes: a finding already in progress, fixed or failed is ignored,
        // as is one that isn't fixable.
        if (finding is null || finding.FixState != FixState.Pending || !finding.IsFixable) return;
        IsFixing = true;

        try
        {
            // Set before the await so the UI can show progress and so a second click hits the
            // Pending guard above.
            finding.FixState = FixState.InProgress;

            // ActionId!.Value throws if ActionId is null, so this path depends on fixable findings
            // carrying an ActionId.
            var rec = new Recommendation { ActionId = finding.ActionId!.Value, Title = finding.Title, Parameters = finding.Parameters };
            // A one-item batch is sent, so at most one result is expected; FirstOrDefault turns an
            // empty result list into null, which the else branch reports as "Unknown error".
            var result = (await _remediation.ApplyAsync([rec])).FirstOrDefault();

            if (result is not null && result.Status == FixStatus.Success)
            {
                finding.FixState = FixState.Fixed;
                Add(new FixResultMessage { Title = finding.Title, BeforeMetric = result.BeforeMetric, AfterMetric = result.AfterMetric, IsSuccess = true });
                // Only successful fixes are written to the action log; failures show up only in
                // the transcript.
                await LogFix(result);
            }
            else
            {
                finding.FixState = FixState.Failed;
                Add(new FixResultMessage { Title = finding.Title, IsSuccess = false, Error = result?.Error ?? "Unknown error" });
            }
        }
        finally
        {
            // Exceptions from ApplyAsync are not caught here, but this block still clears IsFixing
            // so the fix buttons don't stay locked.
            IsFixing = false;
            // A fixed or failed finding is no longer Pending, so it leaves SelectedFixCount.
            UpdateSelectedCount();
        }
    }

    [RelayCommand]
    private async Task FixAllSelectedAsync()
    {
        // Snapshot taken before any state changes, so findings selected during the batch are not
        // added to it; ToList also keeps the loop from enumerating Messages while Add appends to
        // it.
        var selected = Messages.OfType<FindingMessage>().Where(f => f.IsSelected && f.IsFixable && f.FixState == FixState.Pending).ToList();
        if (selected.Count == 0) return;

        IsFixing = true;
        Add(new NarrativeMessage { Text = $"Applying {selected.Count} selected fixes...", Style = NarrativeStyle.Elevated });

        try
        {
            // Fixes run one after another, never in parallel, and each gets its own ApplyAsync
            // call so one failure does not stop the rest.
            foreach (var f in selected)
            {
                f.FixState = FixState.InProgress;
                // Short visible pause between items so each InProgress state is seen; this delay
                // takes no cancellation token.
                await Task.Delay(150);

                var rec = new Recommendation { ActionId = f.ActionId!.Value, Title = f.Title, Parameters = f.Parameters };
                var result = (await _remediation.ApplyAsync([rec])).FirstOrDefault();

                if (result is not null && result.Status == FixStatus.Success)
                {
                    f.FixState = FixState.Fixed;
                    Add(new FixResultMessage { Title = f.Title, BeforeMetric = result.BeforeMetric, AfterMetric = result.AfterMetric, IsSuccess = true });
                    await LogFix(result);
                }
                else
                {
                    f.FixState = FixState.Failed;
                    Add(new FixResultMessage { Title = f.Title, IsSuccess = false, Error = result?.Error ?? "Unknown error" });
                }
            }

            // Counts successes from the same snapshot after the loop; for example 3 selected with
            // 2 reaching Fixed prints "2/3 succeeded".
            Add(new NarrativeMessage { Text = $"Batch fix complete. {selected.Count(f => f.FixState == FixState.Fixed)}/{selected.Count} succeeded.", Style = NarrativeStyle.Elevated });
            _notify.Show("Batch fix complete!", NotificationType.Success);
        }
        finally
        {
            IsFixing = false;
            UpdateSelectedCount();
        }
    }

    [RelayCommand]
    private void ToggleSelectAll()
    {
        // SelectAll is flipped first and the new value is then pushed to every pending fixable
        // finding; fixed or failed findings keep their old IsSelected but never count toward
        // SelectedFixCount.
        SelectAll = !SelectAll;
        foreach (var f in Messages.OfType<FindingMessage>().Where(f => f.IsFixable && f.FixState == FixState.Pending))
            f.IsSelected = SelectAll;
        UpdateSelectedCount();
    }

    [RelayCommand]
    private void CancelScan()
    {
        // Cancelling the token makes the next Pace delay or collector check throw; RunAiScanAsync
        // then swallows the OperationCanceledException because this method has already posted the
        // message and cleared IsScanning.
        _cts?.Cancel();
        Add(new NarrativeMessage { Text = "Scan cancelled by user.", Style = NarrativeStyle.Warning });
        IsScanning = false;
    }

    [RelayCommand]
    private void Rescan()
    {
        // Returns to the picker without starting a scan; the focus area selections are left as
        // they were.
        Messages.Clear();
        IsScanComplete = false;
        TotalFindings = 0;
        SelectedFixCount = 0;
        SelectAll = false;
        ShowFocusPicker = true;
    }

    [RelayCommand]
    private async Task StartScanAsync()
    {
        // Hides the picker before the scan so the transcript replaces it while it fills.
        ShowFocusPicker = false;
        await RunAiScanAsync();
    }

    [RelayCommand]
    private void ToggleAllFocusAreas()
    {
        // If every area is selected this clears them all; otherwise it selects all. For example,
        // with 3 of 7 selected, one click selects all 7.
        var allSelected = FocusAreas.All(f => f.IsSelected);
        foreach (var area in FocusAreas)
            area.IsSelected = !allSelected;
    }

    /// <summary>
    /// Counts only selected, fixable findings still Pending; the commands call it after any change
    /// to selection or fix state.
    /// </summary>
    public void UpdateSelectedCount() =>
        SelectedFixCount = Messages.OfType<FindingMessage>().Count(f => f.IsSelected && f.IsFixable && f.FixState == FixState.Pending);

    public override Task InitializeAsync()
    {
        ShowFocusPicker = true;
        return Task.CompletedTask;
    }

    // ── AI Scan ──
    private async Task RunAiScanAsync()
    {
        // Resets the transcript and creates a fresh token source for this run; the stopwatch
        // covers collection and narration, and its elapsed time is read for the history record and
        // the summary.
        IsScanning = true;
        IsScanComplete = false;
        Messages.Clear();
        _cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();

        try
        {
            var ct = _cts.Token;
            var profile = new SystemProfile();
            // Flattens the chosen areas into one category set; each phase below runs if any of its
            // categories is in the set. If no area is chosen, every scan phase is skipped, but the
            // health, narration and summary steps still run on an empty profile.
            var selectedCategories = FocusAreas.Where(f => f.IsSelected).SelectMany(f => f.Categories).Distinct().ToHashSet();

            // ══════════ PHASE 1: HARDWARE SCAN (CPU, RAM, GPU) ══════════
            if (selectedCategories.Contains(ScanCategory.Cpu) || selectedCategories.Contains(ScanCategory.Ram) || selectedCategories.Contains(ScanCategory.Gpu))
            {
                // The with expression copies the new message with Icon set; each phase posts a
                // phase header, a divider and an intro line before collecting.
                var hwPhase = new PhaseMessage { PhaseName = "Hardware Scan" } with { Icon = "🖥" };
                Add(hwPhase);
                Add(new CategoryDividerMessage { Category = "Hardware", Icon = "🖥" });
                Add(new NarrativeMessage { Text = "Analyzing processor, memory, and graphics subsystems...", Style = NarrativeStyle.Body });

                // The phase always runs all three hardware categories, so picking only "CPU & RAM"
                // still runs GPU collectors, and EmitHardwareFindings then checks the GPU too.
                await RunCollectors(profile, [ScanCategory.Cpu, ScanCategory.Ram, ScanCategory.Gpu], ct);
                await Pace(300, ct);

                // AI commentary on hardware
                EmitHardwareFindings(profile);
            }

            // ══════════ PHASE 2: STORAGE & CLEANUP SCAN ══════════
            if (selectedCategories.Contains(ScanCategory.Storage))
            {
                var storagePhase = new PhaseMessage { PhaseName = "Storage Analysis" } with { Icon = "💾" };
                Add(storagePhase);
                Add(new CategoryDividerMessage { Category = "Storage & Disk", Icon = "💾" });
                Add(new NarrativeMessage { Text = "Scanning drives, temporary files, caches, and disk health...", Style = NarrativeStyle.Body });

                await RunCollectors(profile, [ScanCategory.Storage], ct);
                await Pace(300, ct);

                EmitStorageFindings(profile);
            }

            // ══════════ PHASE 3: STARTUP & PERFORMANCE SCAN ══════════
            if (selectedCategories.Contains(ScanCategory.Startup) || selectedCategories.Contains(ScanCategory.Performance))
            {
                var perfPhase = new PhaseMessage { PhaseName = "Performance Audit" } with { Icon = "⚡" };
                Add(perfPhase);
                Add(new CategoryDividerMessage { Category = "Startup & Performance", Icon = "⚡" });
                Add(new NarrativeMessage { Text = "Auditing startup programs, registry tweaks, and telemetry...", Style = NarrativeStyle.Body });

                // All phases write into the same profile, so a later phase's checks can read data
                // an earlier phase collected.
                await RunCollectors(profile, [ScanCategory.Startup, ScanCategory.Performance], ct);
                await Pace(300, ct);

                EmitPerformanceFindings(profile);
            }

            // ══════════ PHASE 4: NETWORK SCAN ══════════
            if (selectedCategories.Contains(ScanCategory.Network))
            {
                var netPhase = new PhaseMessage { PhaseName = "Network Analysis" } with { Icon = "🌐" };
                Add(netPhase);
                Add(new CategoryDividerMessage { Category = "Network", Icon = "🌐" });
                Add(new NarrativeMessage { Text = "Inspecting adapters, connectivity, and network configuration...", Style = NarrativeStyle.Body });

                await RunCollectors(profile, [ScanCategory.Network], ct);
                await Pace(300, ct);

                EmitNetworkFindings(profile);
            }

            // ══════════ PHASE 5: DEVICES & DRIVERS SCAN ══════════
            if (selectedCategories.Contains(ScanCategory.Devices))
            {
                var devPhase = new PhaseMessage { PhaseName = "Device Status" } with { Icon = "🔧" };
                Add(devPhase);
                Add(new CategoryDividerMessage { Category = "Devices & Drivers", Icon = "🔧" });
                Add(new NarrativeMessage { Text = "Scanning connected hardware and driver health...", Style = NarrativeStyle.Body });

                await RunCollectors(profile, [ScanCategory.Devices], ct);
                await Pace(300, ct);

                EmitDeviceFindings(profile);
            }

            // ══════════ PHASE 6: OS & SECURITY SCAN ══════════
            if (selectedCategories.Contains(ScanCategory.Os) || selectedCategories.Contains(ScanCategory.Security))
            {
                var secPhase = new PhaseMessage { PhaseName = "Security Check" } with { Icon = "🔒" };
                Add(secPhase);
                Add(new CategoryDividerMessage { Category = "Windows & Security", Icon = "🔒" });
                Add(new NarrativeMessage { Text = "Evaluating Windows configuration and security posture...", Style = NarrativeStyle.Body });

                await RunCollectors(profile, [ScanCategory.Os, ScanCategory.Security], ct);
                await Pace(300, ct);

                EmitSecurityFindings(profile);
            }

            // ══════════ PHASE 7: HEALTH COMPUTATION ══════════
            Add(new PhaseMessage { PhaseName = "Calculating Health Score" } with { Icon = "📊" });
            Add(new CategoryDividerMessage { Category = "Health Assessment", Icon = "📊" });
            Add(new NarrativeMessage { Text = "Computing your PC health index from all scan results...", Style = NarrativeStyle.Elevated });
            await Pace(500, ct);

            // Computed from the whole profile after all selected phases, so categories that were
            // not scanned feed in whatever the profile holds for them.
            var health = HealthScore.Calculate(profile);
            // Counted from Messages, which holds only this run's findings because it was cleared
            // at the start.
            var findings = Messages.OfType<FindingMessage>().Count();
            var fixable = Messages.OfType<FindingMessage>().Count(f => f.IsFixable);
            TotalFindings = findings;

            // Health score
            Add(new HealthScoreMessage { Score = health });

            // ══════════ PHASE 8: AI-POWERED ANALYSIS ══════════
            await StreamAiNarrationAsync(profile, ct);

            // ══════════ SAVE TO HISTORY ══════════
            await _history.AddRecordAsync(new ScanRecord
            {
                Timestamp = DateTime.UtcNow,
                HealthScoreOverall = health.Overall,
                HealthScoreStorage = health.DiskScore,
                HealthScoreRam = health.RamScore,
                HealthScoreStartup = health.StartupScore,
                HealthScoreSecurity = health.SecurityScore,
                HealthScorePerformance = health.NetworkScore,
                FindingsCount = findings,
                ActionsTakenCount = 0,
                DurationMs = sw.ElapsedMilliseconds,
                ProfileJson = System.Text.Json.JsonSerializer.Serialize(profile)
            });

            // ══════════ SUMMARY ══════════
            Add(new CategoryDividerMessage { Category = "Scan Summary", Icon = "📋" });
            Add(new ScanSummaryMessage
            {
                HealthScore = health.Overall,
                FindingsCount = findings,
                FixableCount = fixable,
                Duration = sw.Elapsed
            });

            // ══════════ HANDOFF ══════════
            var aiSummary = BuildAiSummary(health, findings, fixable, profile);
            Add(new AiHandoffMessage { Summary = aiSummary, FindingCount = findings, FixableCount = fixable, HealthScore = health.Overall });

            _notify.Show($"Scan complete — Health: {health.Overall}/100 · {findings} findings · {fixable} fixable", NotificationType.Info);
        }
        catch (OperationCanceledException)
        {
            // Already handled by cancel
        }
        catch (Exception ex)
        {
            // Any other failure ends the scan early with a warning line; findings already posted
            // stay in the transcript.
            Add(new NarrativeMessage { Text = $"Scan error: {ex.Message}", Style = NarrativeStyle.Warning });
        }
        finally
        {
            // Runs on success, error and cancel alike, so IsScanComplete becomes true even for an
            // aborted scan, and dropping the token source stops later CancelScan calls from
            // touching a finished run.
            IsScanning = false;
            IsScanComplete = true;
            _cts = null;
        }
    }

    private async Task RunCollectors(SystemProfile profile, ScanCategory[] categories, CancellationToken ct)
    {
        // Collectors are matched by their single Category; ToList fixes the set before the loop
        // starts.
        var matched = _collectors.Where(c => categories.Contains(c.Category)).ToList();
        foreach (var collector in matched)
        {
            // Cancellation is checked between collectors only; CollectAsync gets no token, so a
            // running collector finishes first.
            ct.ThrowIfCancellationRequested();
            var label = FormatCategory(collector.Category);
            var progress = new ProgressMessage { Label = $"Scanning {label}...", };
            // The progress message is posted first and then updated in place, so the row shows
            // "Scanning…" and turns into done or failed.
            Add(progress);

            try
            {
                await collector.CollectAsync(profile);
                progress.IsDone = true;
                progress.Result = $"{label} scan complete";
            }
            catch (Exception ex)
            {
                progress.IsDone = true;
                progress.Result = $"{label} scan failed: {ex.Message}";
            }

            // The pacing delay takes the token, so cancelling here throws out of the phase.
            await Pace(300, ct);
        }
    }

    /// <summary>
    /// Gives three acronyms their upper-case spelling; every other category shows its enum name as
    /// is.
    /// </summary>
    private static string FormatCategory(ScanCategory cat) => cat switch
    {
        ScanCategory.Cpu => "CPU",
        ScanCategory.Gpu => "GPU",
        ScanCategory.Ram => "RAM",
        _ => cat.ToString()
    };

    // ── Streaming AI Narration ──
    private async Task StreamAiNarrationAsync(SystemProfile profile, CancellationToken ct)
    {
        try
        {
            Add(new CategoryDividerMessage { Category = "AI Analysis", Icon = "🤖" });
            // Starts empty and grows as chunks arrive, so the text builds up in one message
            // instead of many.
            var narration = new NarrativeMessage { Text = "", Style = NarrativeStyle.Elevated };
            Add(narration);

            // Chunks are appended in arrival order; the token lets a cancel stop the stream.
            await foreach (var chunk in _apiService.StreamNarrationAsync(profile, ct))
            {
                narration.Text += chunk;
            }

            // Whitespace-only or empty output gets a fixed closing line; if the stream throws
            // partway, the partial text stays and this fallback is skipped.
            if (string.IsNullOrWhiteSpace(narration.Text))
                narration.Text = "AI analysis complete — no additional commentary.";
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // AI narration is non-fatal; scan still completes
        }
    }

    // ── AI Analysis Phases ──
    private void EmitHardwareFindings(SystemProfile p)
    {
        // Fixed thresholds: CPU usage over 80%, CPU above 85°C, GPU above 80°C; none carry an
        // action, so these findings only inform.
        if (p.Cpu.UsagePercent > 80)
            AddFinding("High CPU Usage", $"CPU at {p.Cpu.UsagePercent:F0}% — consider closing heavy processes", RiskLevel.High);
        if (p.Cpu.TemperatureCelsius > 85)
            AddFinding("CPU Overheating", $"CPU temperature: {p.Cpu.TemperatureCelsius}°C — check cooling", RiskLevel.Critical);
        if (p.Gpu.TemperatureCelsius > 80)
            AddFinding("GPU Running Hot", $"GPU at {p.Gpu.TemperatureCelsius}°C", RiskLevel.High);
        // An empty or null driver version is read as no GPU driver.
        if (string.IsNullOrEmpty(p.Gpu.DriverVersion))
            AddFinding("Missing GPU Driver", "No GPU driver detected", RiskLevel.Medium);
        // Above 80% RAM, more than 500 MB standby gives a fixable High finding, otherwise an
        // unfixable Medium one; below that, standby over 30% of total gives a Low fix. For
        // example, TotalMb 16384 gives a 4915.2 MB limit, so 5000 MB standby at 70% usage is
        // flagged.
        if (p.Ram.UsagePercent > 80)
        {
            var standby = p.Ram.StandbyMb;
            if (standby > 500)
                AddFinding("High RAM Usage + Standby Bloat", $"RAM at {p.Ram.UsagePercent:F0}% with {standby:N0} MB standby", RiskLevel.High, ActionId.FlushStandbyMemory);
            else
                AddFinding("High RAM Usage", $"RAM at {p.Ram.UsagePercent:F0}%", RiskLevel.Medium);
        }
        else if (p.Ram.StandbyMb > p.Ram.TotalMb * 0.3)
        {
            AddFinding("Standby Memory Bloat", $"{p.Ram.StandbyMb:N0} MB in standby — flushing can reclaim it", RiskLevel.Low, ActionId.FlushStandbyMemory);
        }

        // The summary line always posts, whatever the findings; 16384 MB total shows as "16.0 GB".
        Add(new NarrativeMessage
        {
            Text = $"CPU: {p.Cpu.Name} ({p.Cpu.Cores} cores) | GPU: {p.Gpu.Name} | RAM: {p.Ram.TotalMb / 1024.0:F1} GB",
            Style = NarrativeStyle.Quiet
        });
    }

    private void EmitStorageFindings(SystemProfile p)
    {
        // Each drive gets an info line, then at most one space finding: over 90% is Critical,
        // 81–90% is Medium. For example 92% only gives the Critical one because of the else-if.
        foreach (var drive in p.Disk.Drives)
        {
            Add(new NarrativeMessage
            {
                Text = $"Drive {drive.Letter}: {drive.FreeGb:F1} GB free of {drive.TotalGb:F1} GB ({drive.UsagePercent:F0}% used) [{(drive.IsSsd ? "SSD" : "HDD")}]",
                Style = NarrativeStyle.Body
            });

            if (drive.UsagePercent > 90)
                AddFinding($"Drive {drive.Letter} Critical Space", $"Only {drive.FreeGb:F1} GB free", RiskLevel.Critical);
            else if (drive.UsagePercent > 80)
                AddFinding($"Drive {drive.Letter} Low Space", $"{drive.FreeGb:F1} GB remaining", RiskLevel.Medium);
        }

        // Each cache type has its own threshold in MB (50, 100, 100, 200, 200) and its own cleanup
        // action.
        if (p.Disk.TempFilesSizeMb > 50)
            AddFinding("Temp Files", $"{p.Disk.TempFilesSizeMb:N0} MB of temporary files can be safely removed", RiskLevel.Low, ActionId.CleanTempAndCaches);
        if (p.Disk.BrowserCacheSizeMb > 100)
            AddFinding("Browser Cache", $"{p.Disk.BrowserCacheSizeMb:N0} MB of cached browser data", RiskLevel.Low, ActionId.ClearBrowserCache);
        if (p.Disk.AppCacheSizeMb > 100)
            AddFinding("App Cache", $"{p.Disk.AppCacheSizeMb:N0} MB of application cache data", RiskLevel.Low, ActionId.ClearAppCaches);
        if (p.Disk.RecycleBinSizeMb > 200)
            AddFinding("Recycle Bin", $"{p.Disk.RecycleBinSizeMb:N0} MB sitting in the recycle bin", RiskLevel.Low, ActionId.EmptyRecycleBin);
        if (p.Disk.WindowsUpdateCacheSizeMb > 200)
            AddFinding("Windows Update Cache", $"{p.Disk.WindowsUpdateCacheSizeMb:N0} MB of old update files", RiskLevel.Low, ActionId.CleanWindowsUpdateCache);

        // AI insight on total reclaimable
        var totalReclaimable = p.Disk.TempFilesSizeMb + p.Disk.BrowserCacheSizeMb + p.Disk.AppCacheSizeMb + p.Disk.RecycleBinSizeMb + p.Disk.WindowsUpdateCacheSizeMb;
        if (totalReclaimable > 0)
        {
            Add(new NarrativeMessage
            {
                Text = $"Total reclaimable space: {totalReclaimable:N0} MB",
                Style = NarrativeStyle.Elevated
            });
        }
    }

    private void EmitPerformanceFindings(SystemProfile p)
    {
        // Holds the enabled entries only; disabled ones count only in the total shown.
        var startupCount = p.StartupEntries.Where(s => s.IsEnabled).ToList();
        Add(new NarrativeMessage
        {
            Text = $"Startup items: {startupCount.Count} enabled of {p.StartupEntries.Count} total",
            Style = NarrativeStyle.Body
        });

        // Flag high-impact startup entries
        foreach (var entry in startupCount.Where(s => s.Impact.Equals("High", StringComparison.OrdinalIgnoreCase)).Take(5))
        {
            AddFinding($"High-impact startup: {entry.Name}", $"Publisher: {(string.IsNullOrEmpty(entry.Publisher) ? "Unknown" : entry.Publisher)} — slows boot",
                RiskLevel.Medium, ActionId.DisableStartupProgram,
                new Dictionary<string, string> { ["entryName"] = entry.Name, ["location"] = entry.Location });
        }

        // Over 20 enabled entries raises a separate finding with no action.
        if (startupCount.Count > 20)
            AddFinding("Too Many Startup Programs", $"{startupCount.Count} programs launch at boot", RiskLevel.Medium);

        if (!p.RegistryTweaks.TelemetryDisabled)
            AddFinding("Telemetry Active", "Windows telemetry is sending data", RiskLevel.Low, ActionId.DisableTelemetry);
        // Needs at least one SSD in Disk.Drives from the same profile, so the result depends on
        // what drive data this scan collected.
        if (!p.RegistryTweaks.SuperfetchDisabled && p.Disk.Drives.Any(d => d.IsSsd))
            AddFinding("Superfetch on SSD", "Superfetch can reduce SSD lifespan", RiskLevel.Low, ActionId.DisableSuperfetch);
    }

    private void EmitNetworkFindings(SystemProfile p)
    {
        // Counts only connected adapters, and lists at most the first three.
        var active = p.Network.Adapters.Where(a => a.IsConnected).ToList();
        Add(new NarrativeMessage { Text = $"Active adapters: {active.Count} of {p.Network.Adapters.Count}", Style = NarrativeStyle.Body });

        foreach (var adapter in active.Take(3))
            Add(new NarrativeMessage
            {
                Text = $"  {adapter.Name} — {adapter.IpAddress} ({adapter.SpeedMbps} Mbps)",
                Style = NarrativeStyle.Quiet
            });

        // Each tweak that is not yet applied raises a Low finding with its matching action.
        if (!p.Network.NagleDisabled)
            AddFinding("Nagle's Algorithm Active", "Adds latency to small packets — disable for gaming/real-time", RiskLevel.Low, ActionId.DisableNagleAlgorithm);
        if (!p.Network.NetworkThrottlingDisabled)
            AddFinding("Network Throttling Active", "Windows throttles multimedia streaming bandwidth", RiskLevel.Low, ActionId.DisableNetworkThrottling);
    }

    private void EmitDeviceFindings(SystemProfile p)
    {
        // Reports the totals, then at most five problem devices as High findings with no action
        // attached.
        var problematic = p.Devices.Where(d => d.HasProblem).ToList();
        Add(new NarrativeMessage
        {
            Text = $"Devices: {p.Devices.Count} total, {problematic.Count} with issues",
            Style = NarrativeStyle.Body
        });

        foreach (var device in problematic.Take(5))
            AddFinding($"Problem Device: {device.Name}", $"Status: {device.Status} (code {device.ProblemCode}) — {device.DeviceClass}", RiskLevel.High);
    }

    private void EmitSecurityFindings(SystemProfile p)
    {
        // The OS line always posts; the checks below read registry tweak flags from the profile.
        Add(new NarrativeMessage
        {
            Text = $"OS: {p.WindowsInfo.Edition} {p.WindowsInfo.Version} (Build {p.WindowsInfo.Build})",
            Style = NarrativeStyle.Body
        });

        if (!p.RegistryTweaks.CortanaDisabled)
            AddFinding("Cortana Active", "Cortana runs in background consuming resources", RiskLevel.Low, ActionId.DisableCortana);
        if (!p.RegistryTweaks.GameBarDisabled)
            AddFinding("Game Bar Active", "Xbox Game Bar uses resources in background", RiskLevel.Low, ActionId.DisableGameBar);
    }

    /// <summary>
    /// Every finding goes through here; a missing parameter dictionary becomes an empty one, and
    /// missing info text is filled from the action or title.
    /// </summary>
    private void AddFinding(string title, string detail, RiskLevel severity, ActionId? actionId = null, Dictionary<string, string>? parameters = null, string? infoText = null)
    {
        Add(new FindingMessage
        {
            Title = title,
            Detail = detail,
            InfoText = infoText ?? GetDefaultInfoText(actionId, title),
            Severity = severity,
            ActionId = actionId,
            Parameters = parameters ?? []
        });
    }

    private static string GetDefaultInfoText(ActionId? actionId, string title)
    {
        // Action-based text comes first; an action with no entry in this switch falls through to
        // the title checks.
        if (actionId.HasValue)
        {
            string? text = actionId.Value switch
            {
                ActionId.CleanTempAndCaches => "Removes temporary files created by Windows, apps, and installers. These accumulate over time and waste disk space. Safe to delete — programs recreate them as needed. Reversible: No files currently in use will be removed.",
                ActionId.ClearBrowserCache => "Clears cached images, scripts, and data stored by web browsers. Frees disk space without affecting bookmarks or passwords. Browsers will re-download content as needed, which may briefly slow page loads.",
                ActionId.EmptyRecycleBin => "Permanently deletes files you've already sent to the Recycle Bin. Make sure you don't need anything in there before proceeding. This action cannot be undone.",
                ActionId.CleanWindowsUpdateCache => "Removes old Windows Update files that are no longer needed after updates are installed. Can free significant space. Safe — Windows will re-download updates if they're ever needed again.",
                ActionId.ClearAppCaches => "Clears cached data from development tools (npm, NuGet, pip), crash dumps, and other application caches. These files build up over time and are safe to remove — apps will re-create caches as needed.",
                ActionId.FlushStandbyMemory => "Clears the standby memory list, freeing RAM that Windows is holding 'just in case.' This gives active programs more breathing room. Memory will naturally refill over time — completely safe and repeatable.",
                ActionId.TrimWorkingSets => "Trims the working set of all processes, moving less-used memory pages to the page file. Can temporarily free RAM but may cause brief slowdowns as apps reload data. Best used when RAM is critically full.",
                ActionId.DisableStartupProgram => "Prevents this program from launching automatically when you log in. Reduces boot time and frees resources. The program itself is NOT uninstalled — you can still open it manually, and you can re-enable it anytime.",
                ActionId.DisableTelemetry => "Stops Windows from sending diagnostic and usage data to Microsoft. Reduces background network activity and improves privacy. Can be re-enabled through Windows Settings > Privacy.",
                ActionId.DisableSuperfetch => "Disables the Superfetch/SysMain service that preloads frequently-used apps into RAM. On SSDs this provides minimal benefit and causes extra disk writes. Disabling it can extend SSD lifespan.",
                ActionId.DisableCortana => "Disables Cortana's background processes. Cortana consumes CPU and memory even when not in use. Disabling frees these resources. Can be re-enabled through registry or Group Policy.",
                ActionId.DisableGameBar => "Disables Xbox Game Bar overlay. It runs in the background monitoring for game activity, using CPU and GPU resources. Disabling it can improve game performance. Re-enable anytime in Windows Settings > Gaming.",
                ActionId.DisableGameDvr => "Disables background game recording (Game DVR). This feature continuously records gameplay, consuming GPU and disk resources. Turning it off can significantly improve FPS in games.",
                ActionId.DisableNagleAlgorithm => "Disables Nagle's algorithm, which batches small network packets together. While efficient for bulk transfers, it adds latency to real-time applications like online games. Disabling reduces ping by 10-20ms.",
                ActionId.DisableNetworkThrottling => "Removes Windows' multimedia network throttling, which reserves bandwidth for audio/video streaming. Disabling it gives games and downloads full network throughput.",
                ActionId.StopSearchIndexing => "Stops Windows Search from continuously indexing files in the background. Reduces disk I/O and CPU usage. Search will still work but may be slower to find new files.",
                _ => null
            };
            if (text is not null)
                return text;
        }
        // Category-specific defaults based on the finding title
        if (title.Contains("CPU", StringComparison.OrdinalIgnoreCase))
            return "High CPU usage means your processor is working harder than normal. This can cause slowdowns, stuttering, and increased heat. Consider closing resource-heavy applications or checking Task Manager for runaway processes.";
        if (title.Contains("GPU", StringComparison.OrdinalIgnoreCase))
            return "Elevated GPU temperature can reduce performance through thermal throttling and shorten hardware lifespan. Ensure adequate airflow, clean dust from fans, and consider adjusting fan curves.";
        if (title.Contains("RAM", StringComparison.OrdinalIgnoreCase))
            return "High memory usage means applications are competing for limited RAM, which can cause system slowdowns and increased disk usage from paging. Closing unused programs or upgrading RAM can help.";
        if (title.Contains("Drive", StringComparison.OrdinalIgnoreCase) || title.Contains("Disk", StringComparison.OrdinalIgnoreCase))
            return "Low disk space can significantly degrade system performance. Windows needs free space for virtual memory, temp files, and updates. Consider removing unused programs or moving large files to an external drive.";
        if (title.Contains("Startup", StringComparison.OrdinalIgnoreCase))
            return "Too many startup programs slow down boot time and consume resources in the background. Each one adds to the time before your PC is fully responsive after login.";
        if (title.Contains("Device", StringComparison.OrdinalIgnoreCase) || title.Contains("Driver", StringComparison.OrdinalIgnoreCase))
            return "A problem device may not be functioning correctly, which can cause hardware features to be unavailable or system instability. Updating or reinstalling the driver often resolves the issue.";

        // Used when neither the action nor any title keyword matched.
        return "This finding was detected during the system scan. Click 'Fix' to apply the recommended optimization, or review the details to understand the impact before proceeding.";
    }

    /// <summary>
    /// Single entry point for posting to the transcript, which the scan and fix code use
    /// throughout.
    /// </summary>
    private void Add(ScanMessageBase msg) => Messages.Add(msg);
    /// <summary>
    /// Task.Delay throws when the token is cancelled, which is how the paced steps end a cancelled
    /// scan.
    /// </summary>
    private static async Task Pace(int ms, CancellationToken ct) => await Task.Delay(ms, ct);

    private async Task LogFix(FixResult result)
    {
        // The log title comes from the result's Message, not the finding's title.
        await _history.AddLogAsync(new ActionLogEntry
        {
            ActionId = result.ActionId,
            Title = result.Message,
            Status = result.Status,
            BeforeMetric = result.BeforeMetric,
            AfterMetric = result.AfterMetric,
            Timestamp = DateTime.UtcNow
        });
    }

    private static string BuildAiSummary(HealthScore health, int findings, int fixable, SystemProfile profile)
    {
        // Tone follows the health category; any category not listed falls to the most urgent
        // wording.
        var tone = health.Category switch
        {
            HealthCategory.Excellent => "Your system is in excellent shape.",
            HealthCategory.Good => "Your system is running well with minor optimization opportunities.",
            HealthCategory.Fair => "Your system has several areas that could be improved.",
            HealthCategory.Poor => "Your system needs attention in multiple areas.",
            _ => "Your system requires immediate attention."
        };

        // Singular or plural wording; for example fixable 1 gives " 1 issue can be automatically
        // fixed."
        var actionLine = fixable > 0
            ? $" {fixable} issue{(fixable == 1 ? "" : "s")} can be automatically fixed."
            : " No automatic fixes available — manual review recommended.";

        // Adds a focus area for each of four scores under 60; network is not checked.
        var categories = new List<string>();
        if (health.DiskScore < 60) categories.Add("disk cleanup");
        if (health.RamScore < 60) categories.Add("RAM optimization");
        if (health.StartupScore < 60) categories.Add("startup management");
        if (health.SecurityScore < 60) categories.Add("security hardening");

        var focusLine = categories.Count > 0
            ? " Focus areas: " + string.Join(", ", categories) + "."
            : "";

        // For example, Fair, 1 fixable and DiskScore 45 with the others at 60 or above gives "Your
        // system has several areas that could be improved. 1 issue can be automatically fixed.
        // Focus areas: disk cleanup."
        return tone + actionLine + focusLine;
    }
}
