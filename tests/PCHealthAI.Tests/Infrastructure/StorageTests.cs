using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Infrastructure.History;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.Tests.Infrastructure;

/// <summary>
/// Settings, history and backups are files under the shared data folder, so these tests run one
/// after another.
/// </summary>
[Collection("AppData")]
public class StorageTests
{
    [Fact]
    public async Task Settings_save_then_load_round_trips_and_a_corrupt_file_gives_defaults()
    {
        var saved = new SettingsService();
        await saved.UpdateAsync(s => { s.ServerUrl = "http://127.0.0.1:5443"; s.DataRetentionDays = 7; });

        // A fresh instance has only the file to go on, so this checks what reached the disk.
        var loaded = new SettingsService();
        await loaded.LoadAsync();
        Assert.Equal("http://127.0.0.1:5443", loaded.Current.ServerUrl);
        Assert.Equal(7, loaded.Current.DataRetentionDays);

        // Unparseable JSON must fall back to defaults rather than throw.
        await File.WriteAllTextAsync(AppConstants.SettingsPath, "{ not json");
        await loaded.LoadAsync();
        Assert.Equal(AppConstants.DefaultServerUrl, loaded.Current.ServerUrl);
        // Removed so later tests start from defaults.
        File.Delete(AppConstants.SettingsPath);
    }

    [Fact]
    public async Task History_adds_prunes_by_retention_and_clears()
    {
        var history = new ScanHistoryService();
        await history.ClearLogsAsync();
        // Forty days back is outside the thirty-day retention below; the second entry keeps its
        // default timestamp and must survive.
        await history.AddLogAsync(new ActionLogEntry { Title = "old", Timestamp = DateTime.UtcNow.AddDays(-40) });
        await history.AddLogAsync(new ActionLogEntry { Title = "new", Status = FixStatus.Success });

        await history.PruneOldLogsAsync(30);
        Assert.Equal("new", Assert.Single(await history.GetLogsAsync()).Title);

        await history.ClearLogsAsync();
        Assert.Empty(await history.GetLogsAsync());

        // A history file that cannot be read is left as it is, not overwritten by the next add.
        await File.WriteAllTextAsync(AppConstants.ScanHistoryPath, "[ { not json");
        await Assert.ThrowsAnyAsync<Exception>(() => history.AddLogAsync(new ActionLogEntry { Title = "later" }));
        Assert.Equal("[ { not json", await File.ReadAllTextAsync(AppConstants.ScanHistoryPath));
        await history.ClearLogsAsync();
    }

    [Fact]
    public async Task Backups_are_listed_and_restore_refuses_unknown_and_restored_entries()
    {
        var backups = new BackupService();
        // Marked as restored, so restoring it must be refused even though its id exists.
        var entry = await backups.CreateBackupAsync(new BackupEntry { Title = "t", IsRestored = true });

        Assert.Contains(await backups.GetBackupsAsync(), b => b.Id == entry.Id && b.Title == "t");
        Assert.False(await backups.RestoreAsync("no-such-id"));
        Assert.False(await backups.RestoreAsync(entry.Id));
    }
}
