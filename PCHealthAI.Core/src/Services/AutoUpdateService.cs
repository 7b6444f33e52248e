/*
 * Asks the server on a timer whether a newer release exists and raises UpdateAvailable when one is
 * reported. Installing is a separate call that takes a download URL and an expected SHA-256. It
 * downloads to a uniquely named temp file, checks the hash, launches the file and exits the
 * process. Any failure deletes the temp file and rethrows.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.Core.Services;

public class AutoUpdateService : IAutoUpdateService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Copied once at construction, so a later ServerUrl change isn't seen by this instance.
    /// </summary>
    private readonly string _serverUrl;
    /// <summary>
    /// Kept in a field so the timer stays reachable and keeps firing.
    /// </summary>
    private Timer? _timer;

    public event Action<UpdateCheckResult>? UpdateAvailable;

    public AutoUpdateService(HttpClient httpClient, ISettingsService settings)
    {
        _httpClient = httpClient;
        _serverUrl = settings.Current.ServerUrl;
    }

    public void StartBackgroundChecks()
    {
        // The first check runs after 5 seconds and then every 4 hours, on thread-pool threads, so
        // UpdateAvailable handlers run off the caller's thread.
        _timer = new Timer(
            async _ => await CheckForUpdateAsync(),
            null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromHours(4));
    }

    public async Task CheckForUpdateAsync()
    {
        try
        {
            var url = $"{_serverUrl}/api/update/check?currentVersion=2.3.0";
            var result = await _httpClient.GetFromJsonAsync<UpdateCheckResult>(url);
            // Network, HTTP and parse errors are swallowed, so a failed check just waits for the
            // next tick.
            if (result?.IsUpdateAvailable == true)
                UpdateAvailable?.Invoke(result);
        }
        catch { }
    }

    public async Task DownloadAndInstallAsync(string downloadUrl, string expectedSha256)
    {
        // Rejected before any download, since a blank hash leaves nothing to compare against.
        if (string.IsNullOrWhiteSpace(expectedSha256))
            throw new InvalidOperationException("Installer hash is missing - download cannot be verified.");

        var tempPath = Path.Combine(Path.GetTempPath(), $"PCHealthAI-Setup-{Guid.NewGuid():N}.exe");
        
        try
        {
            using var response = await _httpClient.GetAsync(downloadUrl);
            response.EnsureSuccessStatusCode();
            
            await using var fileStream = File.Create(tempPath);
            await response.Content.CopyToAsync(fileStream);
            // Closed before hashing so every byte is flushed and the file can be reopened for
            // reading.
            fileStream.Close();
            
            {
                using var sha256 = SHA256.Create();
                await using var verifyStream = File.OpenRead(tempPath);
                var hash = await sha256.ComputeHashAsync(verifyStream);
                var hashStr = Convert.ToHexString(hash).ToLowerInvariant();
                
                // Trimmed and case-insensitive, so an expected value in uppercase hex with
                // trailing whitespace still matches.
                if (!string.Equals(hashStr, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tempPath);
                    throw new InvalidOperationException("Installer hash mismatch - download may be corrupted.");
                }
            }
            
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/SILENT /RESTARTAPPLICATIONS",
                UseShellExecute = true
            });
            
            // Exits right after launching so the installer can replace running files, which means
            // a successful call never returns.
            Environment.Exit(0);
        }
        catch
        {
            // Covers a failed download, a hash mismatch or a failed launch, and throw keeps the
            // original exception and stack.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
            throw;
        }
    }
}
