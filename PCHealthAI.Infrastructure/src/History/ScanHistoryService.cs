using System.Text.Json;
using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Infrastructure.History;

public interface IScanHistoryService
{
    Task<List<ActionLogEntry>> GetLogsAsync();
    Task AddLogAsync(ActionLogEntry entry);
    Task ClearLogsAsync();
    Task PruneOldLogsAsync(int retentionDays);
}

public class ScanHistoryService : IScanHistoryService
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Set by the add and the prune, which write back what they read: for them a file that cannot
    /// be read is an error, so they never save over it.
    /// </summary>
    private readonly AsyncLocal<bool> _writerReading = new();

    public async Task<List<ActionLogEntry>> GetLogsAsync()
    {
        try
        {
            // GetLogsAsync takes no lock itself, because AddLogAsync and PruneOldLogsAsync call it
            // while already holding the non-reentrant semaphore.
            if (!File.Exists(AppConstants.ScanHistoryPath))
            {
                return new List<ActionLogEntry>();
            }

            var json = await File.ReadAllTextAsync(AppConstants.ScanHistoryPath);
            return JsonSerializer.Deserialize<List<ActionLogEntry>>(json, _jsonOptions) ?? new List<ActionLogEntry>();
        }
        catch when (!_writerReading.Value)
        {
            // A corrupt or unreadable file reads as empty here; an add or prune gets the error
            // instead and leaves the file as it is.
            return new List<ActionLogEntry>();
        }
    }

    public async Task AddLogAsync(ActionLogEntry entry)
    {
        await _lock.WaitAsync();
        try
        {
            _writerReading.Value = true;
            var logs = await GetLogsAsync();
            logs.Add(entry);
            await SaveLogsAsync(logs);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearLogsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            await SaveLogsAsync(new List<ActionLogEntry>());
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task PruneOldLogsAsync(int retentionDays)
    {
        await _lock.WaitAsync();
        try
        {
            _writerReading.Value = true;
            var logs = await GetLogsAsync();
            var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
            // Entries exactly at the cutoff are kept; with retentionDays 0 everything older than
            // now is dropped, and a negative value moves the cutoff into the future.
            logs = logs.Where(l => l.Timestamp >= cutoff).ToList();
            await SaveLogsAsync(logs);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task SaveLogsAsync(List<ActionLogEntry> logs)
    {
        Directory.CreateDirectory(AppConstants.AppDataPath);
        var json = JsonSerializer.Serialize(logs, _jsonOptions);
        await File.WriteAllTextAsync(AppConstants.ScanHistoryPath, json);
    }
}
