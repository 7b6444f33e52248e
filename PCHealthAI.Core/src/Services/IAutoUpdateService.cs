/*
 * Update contract where UpdateAvailable reports checks, and installing takes a URL plus expected
 * SHA-256.
 */
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.Services;

public interface IAutoUpdateService
{
    event Action<UpdateCheckResult> UpdateAvailable;
    Task CheckForUpdateAsync();
    Task DownloadAndInstallAsync(string downloadUrl, string expectedSha256);
    void StartBackgroundChecks();
}
