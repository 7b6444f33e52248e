using System.Net.Http.Json;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Connection;

/// <summary>Registers this device with the hub over HTTP and receives its id and token.</summary>
public class DeviceRegistrationClient(HttpClient http)
{
    public async Task<DeviceIdentity> RegisterAsync(DeviceManifest manifest, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(HubUrl.DeviceRegister, manifest, AgentJson.Options, ct);
        // A refusal reports only the numeric status, for example "Device registration refused
        // (403)".
        if (!response.IsSuccessStatusCode)
            throw new AgentConnectionException($"Device registration refused ({(int)response.StatusCode})");
        // A body that deserializes to null throws instead of returning a null identity.
        return await response.Content.ReadFromJsonAsync<DeviceIdentity>(AgentJson.Options, ct)
               ?? throw new AgentConnectionException("Device registration returned no identity");
    }
}
