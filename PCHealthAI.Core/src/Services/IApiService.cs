/*
 * Backend API contract covering analysis into recommendations, streamed narration, driver-version
 * lookup and a health probe.
 */
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.Services;

public interface IApiService
{
    Task<List<Recommendation>> AnalyzeAsync(SystemProfile profile);
    IAsyncEnumerable<string> StreamNarrationAsync(SystemProfile profile, CancellationToken ct);
    Task<string?> GetLatestDriverVersionAsync(string gpuName);
    Task<bool> HealthCheckAsync();
}
