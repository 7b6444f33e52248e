/*
 * Runs Windows network remediation actions through the remediation service and reports the outcome
 * in a timestamped log, a status message and a notification. Each command sets IsRunning and
 * clears StatusMessage. It then runs ApplyAsync on the thread pool and logs every returned result.
 * The finally block resets IsRunning. The three single-action commands share RunAction, while
 * RunAllAsync sends four recommendations in one batch and summarises them as a success count. Log
 * lines come from two sources: the command bodies after their await, and progress events from the
 * service, which are posted to the context captured when the view model was created.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

public partial class NetworkOptimizerViewModel : ViewModelBase
{
    private readonly IRemediationService _remediationService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// This is the context that is current when the view model is constructed; if it is null,
    /// progress lines are added to Log directly on whatever thread raises the event.
    /// </summary>
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;

    /// <summary>
    /// Set true at the start of every command and reset in finally, so it clears even when
    /// ApplyAsync throws.
    /// </summary>
    [ObservableProperty] private bool _isRunning;

    public ObservableCollection<string> Log { get; } = new();

    [ObservableProperty] private string _statusMessage = "";

    public NetworkOptimizerViewModel(
        IRemediationService remediationService,
        INotificationService notificationService)
    {
        _remediationService = remediationService;
        _notificationService = notificationService;

        // Every progress message from the remediation service is added to this log with a local
        // HH:mm:ss stamp, such as "[14:05:09] message". The service raises it from the Task.Run
        // worker, so the line is posted to the captured context.
        _remediationService.ProgressChanged += msg =>
        {
            if (_syncContext != null)
                _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
            else
                Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        };
    }

    [RelayCommand]
    private async Task FlushDnsAsync() => await RunAction(ActionId.FlushDns, "Flush DNS Cache");

    [RelayCommand]
    private async Task ResetWinsockAsync() => await RunAction(ActionId.ResetWinsock, "Reset Winsock");

    [RelayCommand]
    private async Task TcpTuningAsync() => await RunAction(ActionId.TcpTuning, "Optimize TCP Stack");

    [RelayCommand]
    private async Task RunAllAsync()
    {
        IsRunning = true;
        StatusMessage = "";
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Running all network optimizations...");

        try
        {
            var recs = new List<Recommendation>
            {
                new() { ActionId = ActionId.FlushDns, Title = "Flush DNS Cache" },
                new() { ActionId = ActionId.DisableNagle, Title = "Disable Nagle's Algorithm" },
                new() { ActionId = ActionId.DisableNetworkThrottling, Title = "Disable Network Throttling" },
                new() { ActionId = ActionId.TcpTuning, Title = "TCP Stack Tuning" }
            };

            // Task.Run moves ApplyAsync off the calling thread; the await resumes on the captured
            // context, so the Log writes below happen there.
            var results = await Task.Run(() => _remediationService.ApplyAsync(recs));

            foreach (var r in results)
            {
                // A successful result is shown as "OK"; any other status is shown by its enum
                // name.
                var status = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{status}] {r.Message}");
            }
            // For example, if 3 of 4 actions succeed, the log reads "Done: 3/4" and the
            // notification is a Warning; only a full count gives Success, and an empty result list
            // gives 0/0, which also counts as Success.
            var succeeded = results.Count(r => r.Status == FixStatus.Success);
            Log.Add($"[{DateTime.Now:HH:mm:ss}] Done: {succeeded}/{results.Count} optimizations applied.");
            StatusMessage = $"Network optimization complete — {succeeded}/{results.Count} succeeded.";
            _notificationService.Show($"{succeeded}/{results.Count} network optimizations applied successfully.",
                succeeded == results.Count ? NotificationType.Success : NotificationType.Warning);
        }
        catch (Exception ex)
        {
            // An exception from the service or from Task.Run ends the whole batch here, so no
            // per-action results are logged.
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            StatusMessage = $"Error: {ex.Message}";
            _notificationService.Show($"Network optimization failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Wraps a single action in a one-item list, and so sends it through the same batch API as
    /// RunAllAsync.
    /// </summary>
    private async Task RunAction(ActionId actionId, string title)
    {
        IsRunning = true;
        StatusMessage = "";
        Log.Add($"[{DateTime.Now:HH:mm:ss}] {title}...");

        try
        {
            var rec = new Recommendation { ActionId = actionId, Title = title };
            var results = await Task.Run(() => _remediationService.ApplyAsync(new List<Recommendation> { rec }));

            foreach (var r in results)
            {
                var status = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{status}] {r.Message}");
            }
            // Only the first result decides the status; if the list is empty, result is null and
            // the message reads "failed: Unknown error".
            var result = results.FirstOrDefault();
            StatusMessage = result?.Status == FixStatus.Success
                ? $"{title} completed successfully."
                : $"{title} failed: {result?.Error ?? "Unknown error"}";

            // Uses the same success test as StatusMessage, so the notification and the status line
            // always agree.
            if (result is not null && result.Status == FixStatus.Success)
                _notificationService.Show($"{title} completed successfully.", NotificationType.Success);
            else
                _notificationService.Show($"{title} failed: {result?.Error ?? "Unknown error"}", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            StatusMessage = $"Error: {ex.Message}";
            _notificationService.Show($"{title} failed: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsRunning = false;
        }
    }
}
