using Microsoft.Win32;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>Registry cleaner implementation that scans for common issues.</summary>
public class RegistryCleanerCollector : IRegistryCleanerCollector
{

    /// <inheritdoc />
    public Task<List<RegistryIssue>> ScanAsync(Action<string>? progress = null)
    {
        // Scans run in a fixed order and append to one list. The final count includes every
        // category.
        var issues = new List<RegistryIssue>();

        progress?.Invoke("Scanning orphaned uninstall entries...");
        ScanOrphanedUninstall(issues);

        progress?.Invoke("Scanning broken file associations...");
        ScanBrokenFileAssociations(issues);

        progress?.Invoke("Scanning invalid COM/ActiveX entries...");
        ScanInvalidCom(issues);

        progress?.Invoke("Scanning stale MUI cache...");
        ScanStaleMuiCache(issues);

        progress?.Invoke("Scanning obsolete App Paths...");
        ScanObsoleteAppPaths(issues);

        progress?.Invoke($"Scan complete: {issues.Count} issue(s) found.");

        // All work is synchronous; the returned task is already complete.
        return Task.FromResult(issues);
    }

    /// <summary>Scans HKLM\Software\...\Uninstall for entries with invalid install locations.</summary>
    private static void ScanOrphanedUninstall(List<RegistryIssue> issues)
    {
        var uninstallPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        foreach (var basePath in uninstallPaths)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(basePath);
                if (key == null) continue;

                foreach (var subName in key.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = key.OpenSubKey(subName);
                        if (subKey == null) continue;

                        var installLoc = subKey.GetValue("InstallLocation")?.ToString();
                        if (string.IsNullOrWhiteSpace(installLoc)) continue;

                        // Only entries that set InstallLocation are checked. Entries without one
                        // are never reported.
                        if (!Directory.Exists(installLoc))
                        {
                            // Falls back to the subkey name when DisplayName is absent.
                            var displayName = subKey.GetValue("DisplayName")?.ToString() ?? subName;
                            issues.Add(new RegistryIssue
                            {
                                KeyPath = $@"HKLM\{basePath}\{subName}",
                                ValueName = "InstallLocation",
                                IssueType = RegistryIssueType.OrphanedUninstall,
                                Description = $"Uninstall entry \"{displayName}\" points to missing folder: {installLoc}"
                            });
                        }
                    }
                    catch { /* Skip locked subkeys */ }
                }
            }
            catch { /* Skip inaccessible keys */ }
        }
    }

    /// <summary>Scans for file association issues (e.g., .txt → notepad.exe missing).</summary>
    private static void ScanBrokenFileAssociations(List<RegistryIssue> issues)
    {
        try
        {
            // Open the HKCR hive
            using var classesRoot = Registry.ClassesRoot;
            foreach (var extName in classesRoot.GetSubKeyNames())
            {
                // Only extension keys such as ".txt" are checked. ProgID keys are skipped.
                if (!extName.StartsWith('.')) continue;

                try
                {
                    using var assocKey = classesRoot.OpenSubKey($@"{extName}\shell\open\command");
                    var command = assocKey?.GetValue(null)?.ToString();
                    if (string.IsNullOrWhiteSpace(command)) continue;

                    // Extract the executable path (handle quoted paths)
                    var exePath = ExtractExePath(command);
                    // Environment variables are expanded and a bare name is looked up as Windows
                    // finds it before the existence check.
                    if (!string.IsNullOrEmpty(exePath) && !File.Exists(ResolveBareName(Environment.ExpandEnvironmentVariables(exePath))))
                    {
                        issues.Add(new RegistryIssue
                        {
                            KeyPath = $@"HKCR\{extName}\shell\open\command",
                            ValueName = "(Default)",
                            IssueType = RegistryIssueType.BrokenFileAssociation,
                            Description = $"File association for {extName} points to missing executable: {exePath}"
                        });
                    }
                }
                catch { /* Skip */ }

                // Cap at 50 issues for file associations to avoid overwhelming results
                if (issues.Count(i => i.IssueType == RegistryIssueType.BrokenFileAssociation) >= 50)
                    break;
            }
        }
        catch { /* Skip */ }
    }

    /// <summary>Scans HKCR\CLSID\{GUID}\InprocServer32 for DLLs that don't exist.</summary>
    private static void ScanInvalidCom(List<RegistryIssue> issues)
    {
        try
        {
            using var clsidRoot = Registry.ClassesRoot.OpenSubKey("CLSID");
            if (clsidRoot == null) return;

            // Limits this scan alone to 50 reported DLLs.
            int count = 0;
            foreach (var guid in clsidRoot.GetSubKeyNames())
            {
                try
                {
                    using var inprocKey = clsidRoot.OpenSubKey($@"{guid}\InprocServer32");
                    var dllPath = inprocKey?.GetValue(null)?.ToString();
                    if (string.IsNullOrWhiteSpace(dllPath)) continue;

                    // Skip environment variable paths — too complex to resolve reliably
                    if (dllPath.Contains('%')) continue;

                    var resolvedPath = dllPath.Trim('"');
                    // Bare "combase.dll" names are excluded. Other bare DLL names are looked up as
                    // the loader finds them.
                    if (!File.Exists(ResolveBareName(resolvedPath)) && !resolvedPath.StartsWith("combase.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add(new RegistryIssue
                        {
                            KeyPath = $@"HKCR\CLSID\{guid}\InprocServer32",
                            ValueName = "(Default)",
                            IssueType = RegistryIssueType.InvalidCom,
                            Description = $"COM class {guid} references missing DLL: {resolvedPath}"
                        });
                        count++;
                    }
                }
                catch { /* Skip */ }

                if (count >= 50) break; // Cap results to avoid overwhelming output
            }
        }
        catch { /* Skip */ }
    }

    /// <summary>Scans HKCU\Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache.</summary>
    private static void ScanStaleMuiCache(List<RegistryIssue> issues)
    {
        try
        {
            using var muiKey = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
            if (muiKey == null) return;

            int count = 0;
            foreach (var valueName in muiKey.GetValueNames())
            {
                // Names without a dot cannot contain a file extension.
                if (!valueName.Contains('.')) continue;

                try
                {
                    // The path is typically everything up to the last .exe or .dll
                    int exeIndex = valueName.LastIndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIndex < 0) exeIndex = valueName.LastIndexOf(".dll", StringComparison.OrdinalIgnoreCase);
                    if (exeIndex < 0) continue;

                    var possiblePath = valueName.Substring(0, exeIndex + 4);
                    if (!File.Exists(possiblePath))
                    {
                        issues.Add(new RegistryIssue
                        {
                            KeyPath = @"HKCU\Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
                            ValueName = valueName,
                            IssueType = RegistryIssueType.StaleMuiCache,
                            Description = $"MUI cache entry for missing file: {possiblePath}"
                        });
                        count++;
                    }
                }
                catch { /* Skip */ }

                // Limits this scan to 50 stale entries.
                if (count >= 50) break;
            }
        }
        catch { /* Skip */ }
    }

    /// <summary>Scans HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths for entries with missing .exe.</summary>
    private static void ScanObsoleteAppPaths(List<RegistryIssue> issues)
    {
        try
        {
            using var appPathsKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
            if (appPathsKey == null) return;

            // This scan has no result cap; every App Paths entry with a missing target is
            // reported.
            foreach (var appName in appPathsKey.GetSubKeyNames())
            {
                try
                {
                    using var appKey = appPathsKey.OpenSubKey(appName);
                    var exePath = appKey?.GetValue(null)?.ToString();
                    if (string.IsNullOrWhiteSpace(exePath)) continue;

                    // Quotes are stripped and '%' variables expanded before the existence check,
                    // unlike the COM scan.
                    var resolvedPath = exePath.Trim('"');
                    // Resolve environment variables
                    if (resolvedPath.Contains('%'))
                        resolvedPath = Environment.ExpandEnvironmentVariables(resolvedPath);

                    if (!File.Exists(resolvedPath))
                    {
                        issues.Add(new RegistryIssue
                        {
                            KeyPath = $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{appName}",
                            ValueName = "(Default)",
                            IssueType = RegistryIssueType.ObsoleteAppPath,
                            Description = $"App path for {appName} points to missing executable: {resolvedPath}"
                        });
                    }
                }
                catch { /* Skip */ }
            }
        }
        catch { /* Skip */ }
    }

    /// <summary>Extracts the executable path from a registry command string (handles quoted paths).</summary>
    private static string ExtractExePath(string command)
    {
        // For example, "\"C:\App\a.exe\" \"%1\"" gives "C:\App\a.exe", and "C:\App\a.exe %1" also
        // gives "C:\App\a.exe".
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            // Quoted path: "C:\Program Files\App.exe" "%1" — take text between first and second quote
            var closingQuote = command.IndexOf('"', 1);
            // An opening quote with no closing quote, or an empty pair "", returns empty, which
            // the caller skips.
            if (closingQuote <= 1) return string.Empty;
            return command.Substring(1, closingQuote - 1);
        }

        // Unquoted: C:\Program Files\App.exe %1 — take up to first space
        var spaceIndex = command.IndexOf(' ');
        // As Windows does, a space ends the path only where the text before it names a file, so
        // "C:\Program Files\x.exe %1" stays whole; when none does, the path ends at the first space.
        for (var i = spaceIndex; i > 0; i = command.IndexOf(' ', i + 1))
            if (File.Exists(command[..i])) return command[..i];
        if (File.Exists(command)) return command;
        return spaceIndex > 0 ? command.Substring(0, spaceIndex) : command;
    }

    /// <summary>
    /// A bare file name is found where Windows finds it: the system folder, the Windows folder, then
    /// each folder on PATH. A name with a folder part, or one found nowhere, is returned as given.
    /// </summary>
    private static string ResolveBareName(string path)
    {
        if (path.Contains('\\') || path.Contains('/')) return path;
        var folders = new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        return folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, path)).FirstOrDefault(File.Exists) ?? path;
    }
}
