using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Remediator;
using PCHealthAI.Scanner;

namespace PCHealthAI.Core.Services;

/// <summary>
/// Builds what the hub is told about this PC: its name, the app version, the Windows build, the
/// machine type a scan detects, and the fixes the Remediator offers. Current keeps the last one built.
/// </summary>
public sealed class DeviceManifestProvider(ISystemScanner scanner, IRemediationService remediation)
{
    public DeviceManifest? Current { get; set; }

    public async Task<DeviceManifest> BuildAsync(CancellationToken ct = default)
    {
        var profile = await scanner.ScanAsync(ct);
        var windows = profile.WindowsInfo;
        var os = windows.Build.Length > 0 ? $"{windows.Version} (Build {windows.Build})" : Environment.OSVersion.VersionString;
        Current = new DeviceManifest(Environment.MachineName, AppConstants.AppVersion, os,
            profile.MachineInfo?.DetectedType ?? MachineType.Unknown, remediation.Descriptors);
        return Current;
    }
}
