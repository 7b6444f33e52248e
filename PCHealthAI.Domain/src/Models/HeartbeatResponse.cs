/*
 * A heartbeat reply read from JSON; when the acknowledged field is missing, Acknowledged stays
 * true.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class HeartbeatResponse
{
    [JsonPropertyName("acknowledged")]
    public bool Acknowledged { get; set; } = true;

    [JsonPropertyName("pendingCommands")]
    public List<RemoteCommand> PendingCommands { get; set; } = new();
}
