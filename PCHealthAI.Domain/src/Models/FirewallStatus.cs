/*
 * Reports firewall state as a list of named profiles, each with an enabled flag and its default
 * actions as strings.
 */
using System.Text.Json.Serialization;
namespace PCHealthAI.Domain.Models;
public class FirewallProfileStatus
{
    [JsonPropertyName("profileName")]
    public string ProfileName { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("defaultInboundAction")]
    public string DefaultInboundAction { get; set; } = string.Empty;

    [JsonPropertyName("defaultOutboundAction")]
    public string DefaultOutboundAction { get; set; } = string.Empty;
}
public class FirewallStatus
{
    /// <summary>
    /// Stored on its own and not computed from Profiles here, so the producer must set it to match
    /// the profile flags.
    /// </summary>
    [JsonPropertyName("allEnabled")]
    public bool AllEnabled { get; set; }

    [JsonPropertyName("profiles")]
    public List<FirewallProfileStatus> Profiles { get; set; } = [];
}
