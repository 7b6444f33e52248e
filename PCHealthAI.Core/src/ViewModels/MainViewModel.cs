/*
 * Holds the state of the application shell: status text, server connectivity, the update banner
 * and an undo indicator. The constructor subscribes to UpdateAvailable, caches the result and
 * fills the banner fields and Changelog, and InstallUpdateAsync works from that cached result.
 * InitializeAsync starts background update checks and a timer that first fires after 2 seconds and
 * then every 30, each time re-checking server health and recounting undoable backups.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;

namespace PCHealthAI.Core.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly IAutoUpdateService _autoUpdateService;
    private readonly IApiService _apiService;
    private readonly IBackupService _backupService;
    private readonly INotificationService _notify;
    /// <summary>
    /// Stays null until the first UpdateAvailable event, and InstallUpdateAsync returns early while
    /// it is null.
    /// </summary>
    private UpdateCheckResult? _pendingUpdate;
    /// <summary>
    /// Held in a field so the timer stays referenced, because an unreferenced
    /// System.Threading.Timer can be collected and stop firing.
    /// </summary>
    private System.Threading.Timer? _connectionTimer;

    public string AppVersion => "2.3.0";

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private bool _isServerConnected;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private string _updateVersion = "";

    [ObservableProperty]
    private string _updateReleaseNotes = "";

    [ObservableProperty]
    private bool _isWhatsNewOpen;

    public ObservableCollection<ChangelogEntry> Changelog { get; } = new();

    [ObservableProperty]
    private bool _hasUndoAvailable;

    [ObservableProperty]
    private int _undoCount;

    public MainViewModel(IAutoUpdateService autoUpdateService, IApiService apiService, IBackupService backupService, INotificationService notify)
    {
        _autoUpdateService = autoUpdateService;
        _apiService = apiService;
        _backupService = backupService;
        _notify = notify;

        _autoUpdateService.UpdateAvailable += result =>
        {
            _pendingUpdate = result;
            UpdateVersion = result.LatestVersion;
            UpdateReleaseNotes = result.ReleaseNotes;
            IsUpdateAvailable = true;
            // Clearing first means a later update replaces the changelog instead of appending to
            // it.
            Changelog.Clear();
            foreach (var entry in result.Changelog) Changelog.Add(entry);
        };
    }

    [RelayCommand]
    private void ToggleWhatsNew()
    {
        IsWhatsNewOpen = !IsWhatsNewOpen;
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // The cached update is kept, so installing still works after the banner is dismissed.
        IsUpdateAvailable = false;
        IsWhatsNewOpen = false;
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        if (_pendingUpdate == null) return;
        StatusMessage = "Downloading update...";
        await _autoUpdateService.DownloadAndInstallAsync(_pendingUpdate.DownloadUrl, _pendingUpdate.Sha256);
    }

    [RelayCommand]
    private async Task UndoLastAsync()
    {
        try
        {
            var backups = await _backupService.GetBackupsAsync();
            // Picks the last unrestored backup in the order the service returns, not by timestamp;
            // for example, with A restored, then B and C, C is restored.
            var last = backups.LastOrDefault(b => !b.IsRestored);
            if (last == null) return;

            var restored = await _backupService.RestoreAsync(last.Id);
            if (restored)
            {
                _notify.Show($"Undone: {last.Title}", NotificationType.Success);
                await RefreshUndoStateAsync();
            }
            else
            {
                _notify.Show("Undo failed — could not restore backup", NotificationType.Error);
            }
        }
        catch
        {
            // Any exception from either service call ends here, so the command reports an error
            // and does not throw.
            _notify.Show("Undo failed", NotificationType.Error);
        }
    }

    public override async Task InitializeAsync()
    {
        StatusMessage = "Initializing...";
        await Task.Delay(100);
        LoadShellSettings();

        _autoUpdateService.StartBackgroundChecks();

        // The lambda becomes an async void callback on the thread pool, and both methods it awaits
        // catch their own exceptions.
        _connectionTimer = new System.Threading.Timer(async _ =>
        {
            await CheckConnectionAsync();
            await RefreshUndoStateAsync();
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));

        // Refreshes now, so the undo indicator does not wait 2 seconds for the timer's first tick.
        await RefreshUndoStateAsync();

        StatusMessage = "Ready";
    }

    private async Task CheckConnectionAsync()
    {
        try
        {
            IsServerConnected = await _apiService.HealthCheckAsync();
        }
        catch { IsServerConnected = false; }
    }

    private async Task RefreshUndoStateAsync()
    {
        try
        {
            var backups = await _backupService.GetBackupsAsync();
            // With three backups of which one is restored, UndoCount becomes 2 and
            // HasUndoAvailable becomes true.
            var count = backups.Count(b => !b.IsRestored);
            UndoCount = count;
            HasUndoAvailable = count > 0;
        }
        catch
        {
            // On failure both values are reset, so the shell hides undo instead of showing a stale
            // count.
            HasUndoAvailable = false;
            UndoCount = 0;
        }
    }
}
