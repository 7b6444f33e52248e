/*
 * Holds a network report: a list of NetworkAdapter entries and two machine-wide tuning flags, all
 * under fixed camelCase keys. Each adapter carries identity, addressing and link details.
 * Addresses and masks are plain strings, so no format check happens here.
 */
using System.Text.Json.Serialization;
namespace PCHealthAI.Domain.Models;
public class NetworkInfo
{
    [JsonPropertyName("adapters")]
    public List<NetworkAdapter> Adapters { get; set; } = [];

    [JsonPropertyName("nagleDisabled")]
    public bool NagleDisabled { get; set; }

    [JsonPropertyName("networkThrottlingDisabled")]
    public bool NetworkThrottlingDisabled { get; set; }
}
public class NetworkAdapter
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("adapterType")]
    public string AdapterType { get; set; } = string.Empty;

    /// <summary>
    /// Status is a free string and IsEnabled a separate bool. Nothing here keeps them in agreement.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("interfaceIndex")]
    public int InterfaceIndex { get; set; }

    [JsonPropertyName("isDhcp")]
    public bool IsDhcp { get; set; }

    [JsonPropertyName("macAddress")]
    public string MacAddress { get; set; } = string.Empty;

    [JsonPropertyName("ipAddress")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonPropertyName("subnetMask")]
    public string SubnetMask { get; set; } = string.Empty;

    [JsonPropertyName("gateway")]
    public string Gateway { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty and can hold several servers, in the order the producer adds them.
    /// </summary>
    [JsonPropertyName("dnsServers")]
    public List<string> DnsServers { get; set; } = [];

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    /// <summary>
    /// A long count of megabits per second, starting at 0 when the speed is unknown or not set.
    /// </summary>
    [JsonPropertyName("linkSpeedMbps")]
    public long LinkSpeedMbps { get; set; }

    [JsonPropertyName("rssEnabled")]
    public bool RssEnabled { get; set; }

    /// <summary>
    /// A string rather than a bool, so it can carry more than on or off. It starts empty.
    /// </summary>
    [JsonPropertyName("tcpAutoTuning")]
    public string TcpAutoTuning { get; set; } = string.Empty;
}
