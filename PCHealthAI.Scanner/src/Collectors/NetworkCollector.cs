/*
 * Turns every network interface except loopback and tunnel ones into a NetworkAdapter and appends
 * it to profile.Network.Adapters. For each adapter it takes the first IPv4 address, mask and
 * gateway and all IPv4 DNS servers. An error while enumerating stops the loop, and the adapters
 * already added are kept.
 */
using System.Net.NetworkInformation;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>Collects network adapter configuration.</summary>
public class NetworkCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Network;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            // Errors from listing interfaces or from reading one adapter's properties fall to the
            // outer catch below.
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

            foreach (var adapter in adapters)
            {
                var props = adapter.GetIPProperties();
                var ipv4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                // Speed is in bits per second, so 1,000,000,000 becomes LinkSpeedMbps 1000; with
                // no IPv4 unicast address, IP and mask stay empty strings.
                var net = new NetworkAdapter
                {
                    Name = adapter.Name,
                    Description = adapter.Description,
                    MacAddress = adapter.GetPhysicalAddress().ToString(),
                    LinkSpeedMbps = adapter.Speed / 1_000_000,
                    IsEnabled = adapter.OperationalStatus == OperationalStatus.Up,
                    IpAddress = ipv4?.Address.ToString() ?? "",
                    SubnetMask = ipv4?.IPv4Mask?.ToString() ?? "",
                    AdapterType = adapter.NetworkInterfaceType.ToString(),
                    Status = adapter.OperationalStatus.ToString(),
                };

                var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                net.Gateway = gateway?.Address.ToString() ?? "";

                foreach (var dns in props.DnsAddresses.Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    net.DnsServers.Add(dns.ToString());

                // GetIPv4Properties throws for an adapter without IPv4, and the catch leaves
                // IsDhcp false instead of dropping the whole adapter.
                try { net.IsDhcp = props.GetIPv4Properties()?.IsDhcpEnabled ?? false; } catch { }
                // The same for the index: an adapter without IPv4, such as an IPv6-only one, throws on
                // GetIPv4Properties and keeps index 0.
                try { net.InterfaceIndex = props.GetIPv4Properties()?.Index ?? 0; } catch { }

                profile.Network.Adapters.Add(net);
            }
        }
        catch { }

        return Task.CompletedTask;
    }
}
