using Microsoft.Win32;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using static PCHealthAI.Domain.Agent.JsonSchema;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Stops one program from starting with Windows. A Run-key entry is deleted after a backup of its
/// command; a Startup-folder entry is marked disabled the way Task Manager does it.
/// </summary>
public class StartupManagerDisable : IFixModule
{
    private const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32SubKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedFolderKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    /// <summary>The locations the Startup collector reports, with the hive and key each one means.</summary>
    private static readonly Dictionary<string, (string Root, string SubKey)> Locations = new(StringComparer.OrdinalIgnoreCase)
    {
        [@"HKCU\" + RunSubKey] = ("HKCU", RunSubKey),
        [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"] = ("HKLM", RunSubKey),
        [@"HKLM\" + Run32SubKey] = ("HKLM", Run32SubKey),
        ["StartupFolder"] = ("HKCU", ApprovedFolderKey),
        ["CommonStartupFolder"] = ("HKLM", ApprovedFolderKey),
    };

    public ActionId ActionId => ActionId.DisableStartupEntry;
    public bool RequiresAdmin => true;

    public FixDescriptor Descriptor => FixCatalog.Describe(ActionId, RequiresAdmin,
        Object(new SchemaProp("entryName", "string", "Name of the startup entry, as the scan lists it.", null, true),
               new SchemaProp("location", "string", "Where the entry lives, as the scan lists it.", Locations.Keys.ToArray(), true)), true);

    private static bool TryTarget(Dictionary<string, string>? parameters, out string name, out string location, out (string Root, string SubKey) target)
    {
        name = parameters?.GetValueOrDefault("entryName")?.Trim() ?? "";
        location = parameters?.GetValueOrDefault("location")?.Trim() ?? "";
        return Locations.TryGetValue(location, out target) && name.Length > 0;
    }

    private static RegistryKey Root(string root) => root == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        if (!TryTarget(parameters, out var name, out var location, out var target))
            return Task.FromResult(result.Fail($"entryName and a known location are required; locations: {string.Join(", ", Locations.Keys)}"));
        try
        {
            if (location.EndsWith("StartupFolder", StringComparison.OrdinalIgnoreCase))
            {
                // 12 bytes, first byte 0x03: disabled in Explorer's approval list.
                using var approved = Root(target.Root).CreateSubKey(target.SubKey, true);
                var data = new byte[12];
                data[0] = 0x03;
                approved.SetValue(name, data, RegistryValueKind.Binary);
            }
            else
            {
                using var run = Root(target.Root).OpenSubKey(target.SubKey, true);
                if (run?.GetValue(name) is null)
                    return Task.FromResult(result.Fail($"No startup entry named {name} in {location}"));
                run.DeleteValue(name);
            }
            result.Status = FixStatus.Success;
            result.BeforeMetric = "Enabled";
            result.AfterMetric = "Disabled";
            result.Message = $"{name} will no longer start with Windows";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Run entries back up their command so Undo puts them back; folder approvals are binary,
    /// which BackupService cannot restore, so they get none.
    /// </summary>
    public Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string>? parameters)
    {
        if (!TryTarget(parameters, out var name, out var location, out var target)
            || location.EndsWith("StartupFolder", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<BackupEntry?>(null);
        return Task.FromResult<BackupEntry?>(ModuleSupport.RegistryValueBackup(
            ActionId, $"Startup entry: {name}", target.Root, target.SubKey, name));
    }
}
