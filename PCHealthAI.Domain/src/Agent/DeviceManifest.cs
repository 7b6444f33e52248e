using System.Collections.Generic;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Agent;

/// <summary>
/// Everything an agent needs to know about this machine and the fixes it may
/// apply. Serialized (camelCase, string enums) as <c>manifest.json</c>.
/// </summary>
public sealed record DeviceManifest(
    string Hostname,
    string AppVersion,
    /// <summary>Full build identity, e.g. <c>"24H2 (Build 26100.6584)"</c> — not the 2-digit major <see cref="DeviceContext"/> carries.</summary>
    string OsVersion,
    MachineType MachineType,
    IReadOnlyList<FixDescriptor> Fixes);
