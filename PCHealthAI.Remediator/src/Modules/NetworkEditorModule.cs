using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using static PCHealthAI.Domain.Agent.JsonSchema;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Changes one adapter's IPv4 address, DNS servers or enabled state through netsh. The adapter
/// must be one this PC has and every address must parse, so nothing else reaches the command line.
/// </summary>
public class NetworkEditorModule : IFixModule
{
    private readonly ActionId _actionId;
    private NetworkEditorModule(ActionId actionId) => _actionId = actionId;

    public ActionId ActionId => _actionId;
    public bool RequiresAdmin => true;

    private static readonly SchemaProp Adapter = new("adapterName", "string", "The adapter's name as Windows shows it, e.g. Ethernet.", null, true);

    public FixDescriptor Descriptor => FixCatalog.Describe(ActionId, RequiresAdmin, _actionId switch
    {
        ActionId.SetStaticIp => Object(Adapter,
            new SchemaProp("ip", "string", "IPv4 address.", null, true),
            new SchemaProp("subnet", "string", "Subnet mask; 255.255.255.0 when omitted."),
            new SchemaProp("gateway", "string", "Default gateway; none when empty.")),
        ActionId.SetDnsServers => Object(Adapter,
            new SchemaProp("primary", "string", "Primary DNS server (IPv4).", null, true),
            new SchemaProp("secondary", "string", "Secondary DNS server (IPv4); none when empty.")),
        _ => Object(Adapter),
    }, false);

    private static bool IsIPv4(string text) =>
        IPAddress.TryParse(text, out var a) && a.AddressFamily == AddressFamily.InterNetwork && text.Count(c => c == '.') == 3;

    /// <summary>The netsh argument lines for this action, or an error text when a parameter is not acceptable.</summary>
    internal string? BuildCommands(Dictionary<string, string>? p, out List<string> commands)
    {
        commands = [];
        var adapter = p?.GetValueOrDefault("adapterName")?.Trim() ?? "";
        if (!NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == adapter))
            return $"No network adapter named '{adapter}'";
        var name = $"name=\"{adapter}\"";
        string Value(string key, string fallback = "") => p?.GetValueOrDefault(key)?.Trim() is { Length: > 0 } v ? v : fallback;

        switch (_actionId)
        {
            case ActionId.SetStaticIp:
                string ip = Value("ip"), subnet = Value("subnet", "255.255.255.0"), gateway = Value("gateway");
                if (!IsIPv4(ip) || !IsIPv4(subnet) || (gateway.Length > 0 && !IsIPv4(gateway)))
                    return "ip, subnet and gateway must be IPv4 addresses";
                commands.Add($"interface ipv4 set address {name} static {ip} {subnet} {gateway}".TrimEnd());
                break;
            case ActionId.SetDhcp:
                commands.Add($"interface ipv4 set address {name} source=dhcp");
                commands.Add($"interface ipv4 set dnsservers {name} source=dhcp");
                break;
            case ActionId.SetDnsServers:
                string primary = Value("primary"), secondary = Value("secondary");
                if (!IsIPv4(primary) || (secondary.Length > 0 && !IsIPv4(secondary)))
                    return "primary and secondary must be IPv4 addresses";
                commands.Add($"interface ipv4 set dnsservers {name} static {primary} primary validate=no");
                if (secondary.Length > 0) commands.Add($"interface ipv4 add dnsservers {name} {secondary} index=2 validate=no");
                break;
            default:
                commands.Add($"interface set interface {name} admin={(_actionId == ActionId.EnableAdapter ? "enabled" : "disabled")}");
                break;
        }
        return null;
    }

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            if (BuildCommands(parameters, out var commands) is { } error) return result.Fail(error);
            foreach (var args in commands)
            {
                var (exit, output) = await ModuleSupport.RunAsync("netsh", args);
                if (exit != 0) return result.Fail($"netsh {args} failed: {output}");
            }
            result.Status = FixStatus.Success;
            result.Message = _actionId switch
            {
                ActionId.SetStaticIp => $"Static IP {parameters!["ip"]} set on {parameters["adapterName"]}",
                ActionId.SetDhcp => $"{parameters!["adapterName"]} now gets its address and DNS from DHCP",
                ActionId.SetDnsServers => $"DNS servers set on {parameters!["adapterName"]}",
                ActionId.EnableAdapter => $"{parameters!["adapterName"]} enabled",
                _ => $"{parameters!["adapterName"]} disabled",
            };
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return result;
    }

    public static IFixModule SetStaticIp() => new NetworkEditorModule(ActionId.SetStaticIp);
    public static IFixModule SetDhcp() => new NetworkEditorModule(ActionId.SetDhcp);
    public static IFixModule SetDnsServers() => new NetworkEditorModule(ActionId.SetDnsServers);
    public static IFixModule EnableAdapter() => new NetworkEditorModule(ActionId.EnableAdapter);
    public static IFixModule DisableAdapter() => new NetworkEditorModule(ActionId.DisableAdapter);
}
