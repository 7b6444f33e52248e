/*
 * Holds the recommendations screen state. It asks the API service to analyze the most recent
 * scanned profile and replaces the recommendation list with the answer. Users select items and
 * apply them through the remediation service, and each result is saved to scan history. A fetch
 * starts when the view model is built if a profile already exists, again on every ProfileUpdated
 * event, and on the Refresh command. Remediation progress and per-fix outcomes go into the shared
 * timestamped FixLog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.History;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

public partial class RecommendationsViewModel : ViewModelBase
{
    private readonly IRemediationService _remediationService;
    private readonly IScanHistoryService _historyService;
    private readonly IApiService _apiService;
    private readonly IScanDataService _scanDataService;
    private readonly INotificationService _notificationService;

    [ObservableProperty]
    private ObservableCollection<Recommendation> _recommendations = new();

    [ObservableProperty]
    private bool _isApplying;

    [ObservableProperty]
    private string _applyProgress = "";

    [ObservableProperty]
    private int _selectedCount;

    [ObservableProperty]
    private bool _showFixLog;

    [ObservableProperty]
    private bool _isFetchingRecommendations;

    [ObservableProperty]
    private bool _isOffline;

    [ObservableProperty]
    private string _statusMessage = "Run a scan from the Dashboard first, then navigate here for AI-powered recommendations.";

    /// <summary>
    /// Timestamped fix lines, cleared at the start of each apply and also fed by remediation
    /// progress events.
    /// </summary>
    public ObservableCollection<string> FixLog { get; } = new();

    /// <summary>
    /// Captured on the constructing thread so that progress events raised off that thread can post
    /// their log lines back to it.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _syncContext = System.Threading.SynchronizationContext.Current;

    public RecommendationsViewModel(
        IRemediationService remediationService,
        IScanHistoryService historyService,
        IApiService apiService,
        IScanDataService scanDataService,
        INotificationService notificationService)
    {
        _remediationService = remediationService;
        _historyService = historyService;
        _apiService = apiService;
        _scanDataService = scanDataService;
        _notificationService = notificationService;
        // ApplyAsync runs inside Task.Run, so progress can arrive on a pool thread; the posted
        // path defers the Add to the captured context, and without a context the line is added on
        // the raising thread.
        _remediationService.ProgressChanged += msg =>
        {
            if (_syncContext != null)
                _syncContext.Post(_ => FixLog.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
            else
                FixLog.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        };

        // Fire-and-forget is tolerable because FetchRecommendationsAsync catches every exception
        // itself.
        _scanDataService.ProfileUpdated += () => { _ = FetchRecommendationsAsync(); };

        // If profile already exists when constructed, fetch immediately
        if (_scanDataService.LastProfile != null)
        {
            _ = FetchRecommendationsAsync();
        }
    }

    /// <summary>
    /// Does nothing when no profile exists; otherwise clears the offline and error state before the
    /// call so a previous failure does not linger.
    /// </summary>
    private async Task FetchRecommendationsAsync()
    {
        var profile = _scanDataService.LastProfile;
        if (profile == null) return;

        IsFetchingRecommendations = true;
        StatusMessage = "Asking Claude AI to analyze your system...";
        ErrorMessage = null;
        IsOffline = false;

        try
        {
            // A successful result replaces the whole list via UpdateRecommendations, which also
            // resets the selection count.
            var recs = await _apiService.AnalyzeAsync(profile);
            UpdateRecommendations(recs);
            StatusMessage = recs.Count > 0
                ? $"Claude AI found {recs.Count} recommendation(s) for your system."
                : "Your system looks great! No additional recommendations at this time.";
        }
        catch (HttpRequestException)
        {
            // Network failures and timeouts are reported only through IsOffline, with status and
            // error text blanked rather than shown as an error.
            StatusMessage = "";
            ErrorMessage = null;
            IsOffline = true;
        }
        catch (TaskCanceledException)
        {
            StatusMessage = "";
            ErrorMessage = null;
            IsOffline = true;
        }
        catch (Exception ex)
        {
            // Any other failure is surfaced as ErrorMessage and leaves IsOffline false.
            StatusMessage = "";
            ErrorMessage = $"AI analysis error: {ex.Message}";
        }
        finally
        {
            IsFetchingRecommendations = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await FetchRecommendationsAsync();
    }

    public void UpdateRecommendations(List<Recommendation> recommendations)
    {
        // A new collection instance is assigned rather than the old one being cleared, so bindings
        // see a property change and earlier selections are dropped.
        Recommendations = new ObservableCollection<Recommendation>(recommendations);
        SelectedCount = 0;
    }

    [RelayCommand]
    private void UpdateSelectedCount()
    {
        // Must be invoked after item selections change, because the count is not updated by item
        // changes on its own.
        SelectedCount = Recommendations.Count(r => r.IsSelected);
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Toggles as a group: if every item is selected all are cleared, otherwise all are
        // selected. For 2 of 3 selected, all become selected. An empty list gives true and the
        // loop does nothing.
        var allSelected = Recommendations.All(r => r.IsSelected);
        foreach (var rec in Recommendations)
            rec.IsSelected = !allSelected;
        UpdateSelectedCount();
    }

    public List<Recommendation> GetSelected()
    {
        return Recommendations.Where(r => r.IsSelected).ToList();
    }

    [RelayCommand]
    private async Task ApplySelectedAsync()
    {
        var selected = GetSelected();
        // With nothing selected the command returns before touching the log or the IsApplying
        // flag.
        if (selected.Count == 0) return;

        IsApplying = true;
        ShowFixLog = true;
        FixLog.Clear();
        FixLog.Add($"[{DateTime.Now:HH:mm:ss}] Applying {selected.Count} recommendation(s)...");

        try
        {
            // The remediation work is started on the thread pool so that its synchronous portions
            // do not block the calling thread.
            var results = await Task.Run(() => _remediationService.ApplyAsync(selected));

            foreach (var result in results)
            {
                // Success shows as OK and any other status shows its enum name.
                var statusIcon = result.Status == FixStatus.Success ? "OK" : result.Status.ToString();
                var metricText = !string.IsNullOrEmpty(result.AfterMetric) ? $" - {result.AfterMetric}" : "";

                FixLog.Add($"[{DateTime.Now:HH:mm:ss}] [{statusIcon}] {result.Message}{metricText}");

                // Results are logged to history one at a time in result order, with the error text
                // also copied into Details or an empty string when there is none.
                await _historyService.AddLogAsync(new ActionLogEntry
                {
                    ActionId = result.ActionId,
                    Title = result.Message,
                    Status = result.Status,
                    BeforeMetric = result.BeforeMetric,
                    AfterMetric = result.AfterMetric,
                    Details = result.Error ?? "",
                    Error = result.Error
                });
            }

            // For example, 3 results with 2 successes log "2/3 fixes applied" and raise a Warning
            // notification; only when every result succeeded is Success used.
            var successCount = results.Count(r => r.Status == FixStatus.Success);
            FixLog.Add($"[{DateTime.Now:HH:mm:ss}] Completed: {successCount}/{results.Count} fixes applied.");
            StatusMessage = successCount == results.Count
                ? $"All {successCount} fix(es) applied successfully!"
                : $"{successCount}/{results.Count} fixes applied. Check log for details.";
            _notificationService.Show(
                $"Fixes applied: {successCount}/{results.Count} succeeded.",
                successCount == results.Count ? NotificationType.Success : NotificationType.Warning);
        }
        catch (Exception ex)
        {
            FixLog.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            StatusMessage = $"Error applying fixes: {ex.Message}";
            _notificationService.Show($"Error applying fixes: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            // Cleared in finally so the applying state ends even after an exception.
            IsApplying = false;
        }
    }
}
