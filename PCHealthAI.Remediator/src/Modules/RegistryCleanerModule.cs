using Microsoft.Win32;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using static PCHealthAI.Domain.Agent.JsonSchema;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Removes one registry issue the Registry Cleaner found. The agent can call this by name with any
/// arguments, so only keys inside the five places the cleaner scans are touched, and success is
/// reported only once the key or value is confirmed gone.
/// </summary>
public class RegistryCleanerModule : IFixModule
{
    private const string MuiCache = @"HKCU\Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";

    /// <summary>Per issue type, the parents whose direct child key (or, for MuiCache, value) may be removed.</summary>
    private static readonly Dictionary<RegistryIssueType, string[]> Places = new()
    {
        [RegistryIssueType.OrphanedUninstall] = [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"],
        [RegistryIssueType.BrokenFileAssociation] = [@"HKCR\."],
        [RegistryIssueType.InvalidCom] = [@"HKCR\CLSID\{"],
        [RegistryIssueType.ObsoleteAppPath] = [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\"],
        [RegistryIssueType.StaleMuiCache] = [MuiCache],
    };

    public ActionId ActionId => ActionId.CleanRegistryKey;
    public bool RequiresAdmin => true;

    public FixDescriptor Descriptor => FixCatalog.Describe(ActionId, RequiresAdmin,
        Object(new SchemaProp("keyPath", "string", "The issue's key path, as the Registry Cleaner lists it.", null, true),
               new SchemaProp("valueName", "string", "The issue's value name, or (Default).", null, true),
               new SchemaProp("issueType", "string", "The issue's type.", Enum.GetNames<RegistryIssueType>(), true)), false);

    /// <summary>The issue type and the hive-relative key, or an error when the key is outside the scanned places.</summary>
    internal static string? Validate(Dictionary<string, string>? parameters, out RegistryIssueType type, out string keyPath, out string valueName)
    {
        keyPath = parameters?.GetValueOrDefault("keyPath")?.Trim() ?? "";
        valueName = parameters?.GetValueOrDefault("valueName") ?? "";
        if (!Enum.TryParse(parameters?.GetValueOrDefault("issueType"), out type) || !Enum.IsDefined(type))
            return "issueType must name a registry issue type";
        if (keyPath.Contains(@"\\") || keyPath.Contains("..") || keyPath.EndsWith('\\'))
            return $"Malformed key path: {keyPath}";
        var path = keyPath;
        var t = type;
        bool inside = Places[type].Any(p => t == RegistryIssueType.StaleMuiCache
            ? path.Equals(p, StringComparison.OrdinalIgnoreCase)
            : path.StartsWith(p, StringComparison.OrdinalIgnoreCase) && AllowedTail(t, path[(p.LastIndexOf('\\') + 1)..]));
        return inside ? null : $"Refused: {keyPath} is outside the places the Registry Cleaner scans for {type}";
    }

    /// <summary>The key below the scanned parent: one entry, or for file associations .ext\shell\open\command.</summary>
    private static bool AllowedTail(RegistryIssueType type, string tail) => type switch
    {
        RegistryIssueType.BrokenFileAssociation => tail.EndsWith(@"\shell\open\command", StringComparison.OrdinalIgnoreCase) && tail.Count(c => c == '\\') == 3,
        RegistryIssueType.InvalidCom => tail.EndsWith(@"\InprocServer32", StringComparison.OrdinalIgnoreCase) && tail.Count(c => c == '\\') == 1,
        _ => tail.Length > 0 && !tail.Contains('\\'),
    };

    private static (RegistryKey Root, string Sub) Split(string keyPath)
    {
        var i = keyPath.IndexOf('\\');
        var root = keyPath[..i] switch { "HKLM" => Registry.LocalMachine, "HKCU" => Registry.CurrentUser, _ => Registry.ClassesRoot };
        return (root, keyPath[(i + 1)..]);
    }

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        if (Validate(parameters, out var type, out var keyPath, out var valueName) is { } error)
            return Task.FromResult(result.Fail(error));
        try
        {
            var (root, sub) = Split(keyPath);
            if (type == RegistryIssueType.StaleMuiCache)
            {
                using (var key = root.OpenSubKey(sub, true)) key?.DeleteValue(valueName, false);
                using var check = root.OpenSubKey(sub);
                if (check?.GetValue(valueName) is not null) return Task.FromResult(result.Fail($"{valueName} is still in {keyPath}"));
            }
            else
            {
                root.DeleteSubKeyTree(sub, false);
                using var check = root.OpenSubKey(sub);
                if (check is not null) return Task.FromResult(result.Fail($"{keyPath} is still present"));
            }
            result.Status = FixStatus.Success;
            result.Message = $"Removed {type}: {keyPath}{(type == RegistryIssueType.StaleMuiCache ? $" [{valueName}]" : "")}";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    /// <summary>Only a MuiCache value can be backed up: BackupService restores values, not whole keys.</summary>
    public Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string>? parameters)
    {
        if (Validate(parameters, out var type, out _, out var valueName) is not null || type != RegistryIssueType.StaleMuiCache)
            return Task.FromResult<BackupEntry?>(null);
        return Task.FromResult<BackupEntry?>(ModuleSupport.RegistryValueBackup(
            ActionId, $"MuiCache entry {valueName}", "HKCU", MuiCache[5..], valueName));
    }
}
