/*
 * Runs defrag.exe on one volume, either retrimming an SSD (/L) or optimizing an HDD (/O), chosen
 * by the drive and isSsd parameters. The drive is normalized and checked before any process
 * starts. The first 200 characters of defrag's output become the after-metric.
 */
using System.Diagnostics;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using static PCHealthAI.Domain.Agent.JsonSchema;

namespace PCHealthAI.Remediator.Modules;

public class DefragModule : IFixModule
{
    public ActionId ActionId => ActionId.DefragOptimize;
    public bool RequiresAdmin => true;

    /// <summary>
    /// DefragOptimize has no card in FixCatalog.Entries, so this descriptor gets the fallback
    /// High-risk, Uncategorized card, with the two schema properties below attached.
    /// </summary>
    public FixDescriptor Descriptor => FixCatalog.Describe(ActionId, RequiresAdmin,
        Object(new SchemaProp("drive", "string", "Volume to optimize as drive letter plus colon, e.g. C:.", null, true),
               new SchemaProp("isSsd", "boolean", "true to TRIM an SSD, false to defragment an HDD.", null, true)), false);

    public static string NormalizeDrive(string drive)
    {
        drive = drive.Trim();
        // Only a lone letter is upper-cased and given a colon: "d" becomes "D:", while " c: " only
        // loses its spaces and stays "c:".
        return drive.Length == 1 && char.IsLetter(drive[0]) ? drive.ToUpperInvariant() + ":" : drive;
    }

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        // The ?? covers both a missing dictionary and a "drive" key stored with a null value; in
        // either case C: is used.
        var drive = NormalizeDrive(parameters?.GetValueOrDefault("drive", "C:") ?? "C:");
        // Only the exact lowercase string "true" selects TRIM; "True" or "1" fall through to
        // defragmentation.
        var isSsd = parameters?.GetValueOrDefault("isSsd", "false") == "true";

        // Rejects anything but letter-plus-colon, such as "C:\" or "CD", before a command line is
        // built from it.
        if (drive.Length != 2 || !char.IsLetter(drive[0]) || drive[1] != ':')
        {
            result.Status = FixStatus.Failed;
            result.Error = "Drive must be a drive letter plus colon, e.g. C:.";
            return result;
        }

        try
        {
            var args = isSsd ? $"{drive} /L" : $"{drive} /O";
            result.BeforeMetric = isSsd ? "SSD TRIM" : "HDD Defrag";

            var psi = new ProcessStartInfo
            {
                FileName = "defrag.exe",
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process != null)
            {
                // Standard output is read to the end before waiting for exit, so defrag cannot
                // stall on a full output pipe.
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                // Only exit code 0 counts as success; the completion message below is set either
                // way.
                result.Status = process.ExitCode == 0 ? FixStatus.Success : FixStatus.Failed;
                result.Message = isSsd ? $"SSD TRIM completed on {drive}" : $"Defrag optimization completed on {drive}";
                result.AfterMetric = output.Length > 200 ? output[..200] : output;
            }
        }
        catch (Exception ex)
        {
            result.Status = FixStatus.Failed;
            result.Error = ex.Message;
        }

        return result;
    }
}
