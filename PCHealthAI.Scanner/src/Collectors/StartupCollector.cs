using Microsoft.Win32;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Collects programs that start with Windows from the Run keys and the Startup folders. The
/// location strings are the ones StartupManagerDisable accepts.
/// </summary>
public class StartupCollector : ICollector
{
    public const string HkcuRun = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
    public const string HklmRun = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    public const string HklmRun32 = @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    public const string StartupFolder = "StartupFolder";
    public const string CommonStartupFolder = "CommonStartupFolder";
    public const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    public ScanCategory Category => ScanCategory.Startup;

    public Task CollectAsync(SystemProfile profile)
    {
        // Each source in its own try, so one unreadable key leaves the others.
        // Explorer keeps the enabled state of Run entries under StartupApproved\Run (Run32 for
        // the 32-bit view), in the same hive as the Run key.
        try { ReadRunKey(profile, Registry.CurrentUser, HkcuRun, "Run"); } catch { }
        try { ReadRunKey(profile, Registry.LocalMachine, HklmRun, "Run"); } catch { }
        try { ReadRunKey(profile, Registry.LocalMachine, HklmRun32, "Run32"); } catch { }
        try { ReadFolder(profile, Environment.SpecialFolder.Startup, StartupFolder); } catch { }
        try { ReadFolder(profile, Environment.SpecialFolder.CommonStartup, CommonStartupFolder); } catch { }
        return Task.CompletedTask;
    }

    private static void ReadRunKey(SystemProfile profile, RegistryKey root, string location, string approvedName)
    {
        using var key = root.OpenSubKey(location[5..]);
        if (key is null) return;
        foreach (var name in key.GetValueNames())
        {
            if (string.IsNullOrEmpty(name)) continue;
            profile.StartupEntries.Add(new StartupEntry
            {
                Name = name,
                Command = key.GetValue(name)?.ToString() ?? "",
                Location = location,
                IsEnabled = IsApproved(root, approvedName, name),
            });
        }
    }

    private static void ReadFolder(SystemProfile profile, Environment.SpecialFolder folder, string location)
    {
        var path = Environment.GetFolderPath(folder);
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
        // The common folder's approvals live in HKLM, the user's in HKCU.
        var root = folder == Environment.SpecialFolder.CommonStartup ? Registry.LocalMachine : Registry.CurrentUser;
        foreach (var file in Directory.GetFiles(path))
        {
            var name = Path.GetFileName(file);
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            bool enabled = true;
            try { enabled = IsApproved(root, "StartupFolder", name); } catch { }
            profile.StartupEntries.Add(new StartupEntry { Name = name, Command = file, Location = location, IsEnabled = enabled });
        }
    }

    /// <summary>
    /// A missing value means enabled; otherwise the first byte is even when enabled (0x02) and
    /// odd when disabled (0x03), the way Task Manager writes it.
    /// </summary>
    private static bool IsApproved(RegistryKey root, string approvedName, string valueName)
    {
        using var approved = root.OpenSubKey($@"{ApprovedKey}\{approvedName}");
        return approved?.GetValue(valueName) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
    }
}
