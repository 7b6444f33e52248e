/*
 * Reads display name, version, publisher, install date and size from each subkey of the 64-bit and
 * WOW6432Node HKLM uninstall keys into profile.InstalledPrograms, then replaces the list with a
 * copy sorted by name.
 */
using Microsoft.Win32;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>Collects installed programs from registry uninstall paths.</summary>
public class ProgramCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Program;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            string[] regPaths =
            [
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            ];

            // Duplicates are detected by DisplayName, ignoring case, across both keys; the 64-bit
            // key is read first, so its entry wins when both views list the same name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var regPath in regPaths)
            {
                using var key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key == null) continue;

                foreach (var subName in key.GetSubKeyNames())
                {
                    // A subkey that fails to open or read is skipped on its own by the inner
                    // catch, while the outer catch covers failures on the base keys.
                    try
                    {
                        using var subKey = key.OpenSubKey(subName);
                        if (subKey == null) continue;

                        var name = subKey.GetValue("DisplayName")?.ToString();
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (!seen.Add(name)) continue; // dedup

                        var sizeVal = subKey.GetValue("EstimatedSize");
                        long sizeMb = 0;
                        // EstimatedSize is used only when stored as an int and is treated as KB;
                        // integer division turns 204800 into 200 MB, and any other value kind
                        // leaves 0.
                        if (sizeVal is int sz) sizeMb = sz / 1024;

                        profile.InstalledPrograms.Add(new InstalledProgram
                        {
                            Name = name,
                            Version = subKey.GetValue("DisplayVersion")?.ToString() ?? "",
                            Publisher = subKey.GetValue("Publisher")?.ToString() ?? "",
                            InstallDate = subKey.GetValue("InstallDate")?.ToString() ?? "",
                            EstimatedSizeMb = sizeMb,
                        });
                    }
                    catch { }
                }
            }

            // Sort by name
            profile.InstalledPrograms = [.. profile.InstalledPrograms.OrderBy(p => p.Name)];
        }
        catch { }

        return Task.CompletedTask;
    }
}
