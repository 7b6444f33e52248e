/*
 * A snapshot of one machine's hardware, software and settings, serialized with camelCase JSON
 * names. Every component member starts as an empty object or list, so readers need no null checks
 * except for MachineInfo, which starts null.
 */
using System.Text.Json.Serialization;

namespace PCHealthAI.Domain.Models;

public class SystemProfile
{
    [JsonPropertyName("machineInfo")]
    public MachineInfo? MachineInfo { get; set; }

    [JsonPropertyName("scanTimestamp")]
    public DateTime ScanTimestamp { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("cpu")]
    public CpuInfo Cpu { get; set; } = new();

    [JsonPropertyName("gpu")]
    public GpuInfo Gpu { get; set; } = new();

    [JsonPropertyName("ram")]
    public RamInfo Ram { get; set; } = new();

    [JsonPropertyName("disk")]
    public DiskInfo Disk { get; set; } = new();

    [JsonPropertyName("network")]
    public NetworkInfo Network { get; set; } = new();

    [JsonPropertyName("startupEntries")]
    public List<StartupEntry> StartupEntries { get; set; } = new();

    [JsonPropertyName("installedPrograms")]
    public List<InstalledProgram> InstalledPrograms { get; set; } = new();

    [JsonPropertyName("devices")]
    public List<DeviceEntry> Devices { get; set; } = new();

    [JsonPropertyName("registryTweaks")]
    public RegistryTweakStatus RegistryTweaks { get; set; } = new();

    [JsonPropertyName("windowsInfo")]
    public WindowsInfo WindowsInfo { get; set; } = new();
}
