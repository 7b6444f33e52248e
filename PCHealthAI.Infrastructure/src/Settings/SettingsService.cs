using System.Text.Json;
using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Infrastructure.Settings;

public interface ISettingsService
{
    AppSettings Current { get; }
    Task LoadAsync();
    Task SaveAsync();
    Task UpdateAsync(Action<AppSettings> update);
}

public class SettingsService : ISettingsService
{
    private AppSettings _settings = new();
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly SemaphoreSlim _lock = new(1, 1);

    public AppSettings Current => _settings;

    public async Task LoadAsync()
    {
        try
        {
            if (File.Exists(AppConstants.SettingsPath))
            {
                var json = await File.ReadAllTextAsync(AppConstants.SettingsPath);
                // A missing file, a "null" JSON document or any read or parse failure leaves or
                // resets to default settings, so callers never see a null Current.
                _settings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions) ?? new AppSettings();
            }
        }
        catch
        {
            _settings = new AppSettings();
        }
    }

    public async Task SaveAsync()
    {
        // Serializes writers; UpdateAsync mutates the object under this lock too, so a save never
        // serializes it mid-change.
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppConstants.AppDataPath);
            var json = JsonSerializer.Serialize(_settings, _jsonOptions);
            await File.WriteAllTextAsync(AppConstants.SettingsPath, json);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateAsync(Action<AppSettings> update)
    {
        // The change applies to the live instance, so Current reflects it even if the save then
        // throws.
        await _lock.WaitAsync();
        try
        {
            update(_settings);
        }
        finally
        {
            _lock.Release();
        }
        await SaveAsync();
    }
}
