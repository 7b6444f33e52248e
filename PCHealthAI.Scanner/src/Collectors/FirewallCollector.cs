/*
 * Runs "netsh advfirewall show" for the domain, private and public profiles in turn, reading the
 * State and Firewall Policy lines of the text output into one FirewallProfileStatus each. The two
 * arrays are parallel, so index i pairs a netsh name with its display name. A profile whose
 * command fails is recorded as disabled and still added. AllEnabled is true only when all three
 * report enabled.
 */
using System.Diagnostics;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Collects Windows Firewall status via netsh
/// </summary>
public class FirewallCollector : IFirewallCollector
{
    public async Task<FirewallStatus> CheckAsync()
    {
        var status = new FirewallStatus();
        var profiles = new[] { "domainprofile", "privateprofile", "publicprofile" };
        var profileNames = new[] { "Domain", "Private", "Public" };

        for (int i = 0; i < profiles.Length; i++)
        {
            var profile = new FirewallProfileStatus { ProfileName = profileNames[i] };
            try
            {
                var output = await RunNetsh($"advfirewall show {profiles[i]}");
                var lines = output.Split('\n');

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("State", StringComparison.OrdinalIgnoreCase))
                    {
                        // The match is case-insensitive: "State ON" gives true, and "State OFF"
                        // gives false because "OFF" does not contain "ON".
                        profile.Enabled = trimmed.Contains("ON", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (trimmed.StartsWith("Firewall Policy", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Firewall Policy BlockInbound,AllowOutbound" splits into three words.
                        // The last word then splits on the comma into inbound BlockInbound and
                        // outbound AllowOutbound. Without a comma, the last two words are used
                        // instead.
                        var policyParts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (policyParts.Length >= 3)
                        {
                            // Format: "Firewall Policy  BlockInbound,AllowOutbound"
                            var actions = policyParts[^1].Split(',');
                            profile.DefaultInboundAction = actions.Length >= 2 ? actions[0] : policyParts[^2];
                            profile.DefaultOutboundAction = actions.Length >= 2 ? actions[1] : policyParts[^1];
                        }
                    }
                }
            }
            catch
            {
                // Any failure to run netsh or read its output counts this profile as disabled.
                profile.Enabled = false;
            }

            status.Profiles.Add(profile);
        }

        // Overall = all enabled
        status.AllEnabled = status.Profiles.All(p => p.Enabled);

        return status;
    }

    /// <summary>
    /// Starts netsh with no window and reads all of its standard output before waiting for exit.
    /// Reading first keeps the process from blocking on a full output pipe. A null process returns
    /// empty text, which leaves the profile at its defaults.
    /// </summary>
    private static async Task<string> RunNetsh(string args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        // If netsh is not found Start throws; the caller's catch handles that.
        using var process = Process.Start(psi);
        if (process == null) return string.Empty;

        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }
}
