/*
 * Sends scan data to a server whose base address is read from settings on every call, so a changed
 * ServerUrl applies to the next request. Analysis and narration post the same profile: analysis
 * returns one parsed list, while narration yields streamed text as it arrives. Analysis and
 * narration raise errors to the caller, while the driver lookup and health check turn any failure
 * into null or false.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.Core.Services;

public class ApiService : IApiService
{
    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settings;
    /// <summary>
    /// CamelCase when writing and case-insensitive when reading, so a property named ServerUrl is
    /// sent as serverUrl and binds back from either spelling.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public ApiService(HttpClient httpClient, ISettingsService settings)
    {
        _httpClient = httpClient;
        _settings = settings;
    }

    public async Task<List<Recommendation>> AnalyzeAsync(SystemProfile profile)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{_settings.Current.ServerUrl}/api/scan/analyze", profile, _jsonOptions);
            response.EnsureSuccessStatusCode();
            // A body of JSON null becomes an empty list, so callers never get null.
            return await response.Content.ReadFromJsonAsync<List<Recommendation>>(_jsonOptions)
                ?? new List<Recommendation>();
        }
        catch (Exception ex)
        {
            // Non-success status codes land here too, through EnsureSuccessStatusCode, with the
            // original exception kept as the inner one.
            throw new InvalidOperationException($"Failed to analyze system profile: {ex.Message}", ex);
        }
    }

    public async IAsyncEnumerable<string> StreamNarrationAsync(
        SystemProfile profile,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var requestContent = JsonSerializer.Serialize(profile, _jsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_settings.Current.ServerUrl}/api/scan/narrate")
        {
            Content = new StringContent(requestContent, Encoding.UTF8, "application/json")
        };

        // ResponseHeadersRead returns once the headers arrive, so the body can be read while the
        // server is still writing it.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        // Only lines starting with "data: " carry a payload. For example, "data: Hello" yields
        // "Hello", "data: [DONE]" ends the sequence and "data: [ERROR] timeout" throws.
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();

            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;

            if (!line.StartsWith("data: ")) continue;

            var data = line[6..];
            if (data == "[DONE]") break;
            if (data.StartsWith("[ERROR]")) throw new InvalidOperationException(data);

            yield return data;
        }
    }

    public async Task<string?> GetLatestDriverVersionAsync(string gpuName)
    {
        try
        {
            // Escaping keeps the GPU name in one path segment, so "RTX 3080" becomes "RTX%203080".
            var response = await _httpClient.GetAsync(
                $"{_settings.Current.ServerUrl}/api/drivers/latest/{Uri.EscapeDataString(gpuName)}");
            if (!response.IsSuccessStatusCode) return null;
            var result = await response.Content.ReadFromJsonAsync<JsonElement>(_jsonOptions);
            // A missing "version" property or a non-object body throws, and the catch below turns
            // that into null.
            return result.GetProperty("version").GetString();
        }
        catch { return null; }
    }

    public async Task<bool> HealthCheckAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync($"{_settings.Current.ServerUrl}/api/health");
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
