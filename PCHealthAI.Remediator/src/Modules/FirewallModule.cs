/*
 * Turns Windows Firewall on for the domain, private and public profiles by running netsh once per
 * profile, in that order. Every call is attempted even after an earlier one fails. Failures and
 * non-blank outputs are gathered and reported together. An exception, such as netsh failing to
 * launch, ends the loop and fails the fix with its message.
 */
using System.Diagnostics;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

public class FirewallModule : IFixModule
{
    public ActionId ActionId => ActionId.EnableFirewall;
    public bool RequiresAdmin => true;

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };

        try
        {
            var commands = new[]
            {
                ("netsh", "advfirewall set domainprofile state on"),
                ("netsh", "advfirewall set privateprofile state on"),
                ("netsh", "advfirewall set publicprofile state on"),
            };

            var outputs = new List<string>();
            var failed = new List<string>();
            foreach (var (cmd, args) in commands)
            {
                var psi = new ProcessStartInfo
                {
                    FileName = cmd,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using var process = Process.Start(psi);
                if (process != null)
                {
                    // Output is read before the wait so netsh cannot stall on a full pipe. It is
                    // trimmed and kept only when non-blank, to be attached to a failure report.
                    var output = await process.StandardOutput.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    if (!string.IsNullOrWhiteSpace(output)) outputs.Add(output.Trim());
                    // A non-zero exit is recorded but does not stop the loop, so a refused domain
                    // profile still lets private and public be tried.
                    if (process.ExitCode != 0) failed.Add($"{cmd} {args}: exit code {process.ExitCode}");
                }
                else failed.Add($"{cmd} {args}: not started");
            }

            // Success only when every netsh call started and exited with 0; netsh reports a refusal,
            // such as missing rights, in its exit code and output.
            if (failed.Count > 0) return result.Fail(string.Join("; ", failed.Concat(outputs)));
            result.Status = FixStatus.Success;
            result.Message = "Windows Firewall enabled on all profiles (Domain, Private, Public)";
        }
        catch (Exception ex)
        {
            result.Status = FixStatus.Failed;
            result.Error = ex.Message;
        }

        return result;
    }
}
