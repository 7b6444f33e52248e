using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Infrastructure.Backup;

public interface IBackupService
{
    Task<BackupEntry> CreateBackupAsync(BackupEntry entry);
    Task<List<BackupEntry>> GetBackupsAsync();
    Task<bool> RestoreAsync(string backupId);
}

public class BackupService : IBackupService
{
    private static readonly string BackupFile = Path.Combine(AppConstants.BackupsPath, "backups.json");
    /// <summary>
    /// Static, unlike the other services, so every BackupService instance shares one lock over
    /// backups.json.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public async Task<BackupEntry> CreateBackupAsync(BackupEntry entry)
    {
        await _lock.WaitAsync();
        try
        {
            // Created before loading so SaveBackupsAsync can write the file on first use.
            Directory.CreateDirectory(AppConstants.BackupsPath);
            var backups = await LoadBackupsAsync();
            backups.Add(entry);
            await SaveBackupsAsync(backups);
            return entry;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<List<BackupEntry>> GetBackupsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return await LoadBackupsAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> RestoreAsync(string backupId)
    {
        await _lock.WaitAsync();
        try
        {
            var backups = await LoadBackupsAsync();
            var backup = backups.FirstOrDefault(b => b.Id == backupId);
            // A backup restores at most once; unknown ids and already restored entries both return
            // false.
            if (backup is null || backup.IsRestored) return false;

            var success = backup.BackupType switch
            {
                BackupType.RegistryValue => RestoreRegistryValue(backup),
                BackupType.RegistrySnapshot => RestoreRegistrySnapshot(backup),
                _ => false
            };

            // The restored flag is persisted only after the registry write succeeds, so a failed
            // restore can be retried.
            if (success)
            {
                backup.IsRestored = true;
                await SaveBackupsAsync(backups);
            }

            return success;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static bool RestoreRegistryValue(BackupEntry backup)
    {
        try
        {
            // Data must hold rootKey ("HKLM" or "HKCU"), subKey and valueName; anything else fails
            // without touching the registry.
            if (!backup.Data.TryGetValue("rootKey", out var rootKey) ||
                !backup.Data.TryGetValue("subKey", out var subKey) ||
                !backup.Data.TryGetValue("valueName", out var valueName))
            {
                return false;
            }

            var root = rootKey switch
            {
                "HKLM" => Registry.LocalMachine,
                "HKCU" => Registry.CurrentUser,
                _ => null
            };

            if (root is null) return false;

            // Opened writable, so a key the process cannot modify throws and the catch reports
            // false.
            using var key = root.OpenSubKey(subKey, true);
            if (key is null) return false;

            // A missing originalValue or the literal "null" means the value did not exist, so
            // restoring deletes it; a missing value is not an error.
            if (backup.Data.TryGetValue("originalValue", out var originalValue) && originalValue != "null")
            {
                // A missing or unparsable valueKind is treated as DWord.
                var kind = backup.Data.TryGetValue("valueKind", out var kindStr) &&
                           Enum.TryParse<RegistryValueKind>(kindStr, out var parsed)
                    ? parsed
                    : RegistryValueKind.DWord;

                // Only DWord is converted to a number, e.g. "1" becomes 1; other kinds are written
                // as the stored string, and a non-numeric DWord throws into the catch.
                var typedValue = kind == RegistryValueKind.DWord ? (object)int.Parse(originalValue) : originalValue;
                key.SetValue(valueName, typedValue, kind);
            }
            else
            {
                key.DeleteValue(valueName, false);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A snapshot of several values under one HKLM key: Data holds subKey and one entry per value
    /// name, whose text "null" means the value did not exist and is deleted again.
    /// </summary>
    private static bool RestoreRegistrySnapshot(BackupEntry backup)
    {
        try
        {
            if (!backup.Data.TryGetValue("subKey", out var subKey)) return false;
            using var key = Registry.LocalMachine.CreateSubKey(subKey, true);
            foreach (var (name, value) in backup.Data.Where(kv => kv.Key != "subKey"))
            {
                if (value == "null") key.DeleteValue(name, false);
                else if (int.TryParse(value, out var dword)) key.SetValue(name, dword, RegistryValueKind.DWord);
                else key.SetValue(name, value, RegistryValueKind.String);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<List<BackupEntry>> LoadBackupsAsync()
    {
        if (!File.Exists(BackupFile))
        {
            return new List<BackupEntry>();
        }

        var json = await File.ReadAllTextAsync(BackupFile);
        // Unlike history, a corrupt backups.json is not swallowed here, so the exception reaches
        // the caller rather than letting a save overwrite the stored backups.
        return JsonSerializer.Deserialize<List<BackupEntry>>(json, JsonOptions) ?? new List<BackupEntry>();
    }

    private static async Task SaveBackupsAsync(List<BackupEntry> backups)
    {
        var json = JsonSerializer.Serialize(backups, JsonOptions);
        await File.WriteAllTextAsync(BackupFile, json);
    }
}
