/*
 * Loads the action log and the backups that can still be undone into bindable collections, newest
 * first, and lets the view clear the log or restore one backup. LoadLogsAsync replaces both
 * collections outright, while the clear and undo commands edit the loaded collections in place
 * after their service call returns. FilterText and FilterStatus are only stored here, and nothing
 * in this class reads them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Infrastructure.History;

namespace PCHealthAI.Core.ViewModels;

public partial class LogsViewModel : ViewModelBase
{
    private readonly IScanHistoryService _historyService;
    private readonly IBackupService _backupService;

    [ObservableProperty]
    private ObservableCollection<ActionLogEntry> _logEntries = new();

    [ObservableProperty]
    private ObservableCollection<BackupEntry> _backups = new();

    [ObservableProperty]
    private string _filterText = "";

    [ObservableProperty]
    private string _filterStatus = "All";

    public LogsViewModel(IScanHistoryService historyService, IBackupService backupService)
    {
        _historyService = historyService;
        _backupService = backupService;
    }

    [RelayCommand]
    private async Task LoadLogsAsync()
    {
        IsLoading = true;
        try
        {
            var entries = await _historyService.GetLogsAsync();
            // Assigning a new collection raises a change notification for the property itself, so
            // bindings see the whole reordered list at once.
            LogEntries = new ObservableCollection<ActionLogEntry>(entries.OrderByDescending(l => l.Timestamp));

            var backups = await _backupService.GetBackupsAsync();
            // Restored backups are left out, so every listed entry can still be restored.
            Backups = new ObservableCollection<BackupEntry>(backups.Where(b => !b.IsRestored).OrderByDescending(b => b.Timestamp));
        }
        finally
        {
            // The finally block clears the loading flag even when a service call throws, and the
            // exception still reaches the caller.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearLogsAsync()
    {
        await _historyService.ClearLogsAsync();
        // The local list is only cleared once the service call has completed, so an exception
        // leaves it unchanged.
        LogEntries.Clear();
    }

    [RelayCommand]
    private async Task UndoBackupAsync(string backupId)
    {
        var restored = await _backupService.RestoreAsync(backupId);
        // A false result leaves the entry listed, so the user can try again.
        if (restored)
        {
            // If the list was never loaded or holds no such Id, nothing is removed.
            var backup = Backups.FirstOrDefault(b => b.Id == backupId);
            if (backup != null)
                Backups.Remove(backup);
        }
    }
}
