/*
 * Application-wide enums for machine types, scan and health categories, fix status, the catalogue
 * of fix actions and risk levels; none sets explicit values, so each number follows declaration
 * order.
 */
namespace PCHealthAI.Domain.Enums;

/// <summary>
/// Unknown is first, so an unset MachineType defaults to it.
/// </summary>
public enum MachineType
{
    Unknown,
    GamingDesktop,
    Desktop,
    Laptop,
    Workstation,
    Server,
    VirtualMachine,
    HybridVm,
    PcDoctor
}

public enum ScanCategory
{
    Disk,
    Ram,
    Gpu,
    Cpu,
    Startup,
    Network,
    Registry,
    Device,
    Program,
    WindowsInfo,
    MachineType,
    Maintenance,
    Repair,
    DevSuggestions,
    Uncategorized
}

/// <summary>
/// Runs from best (Excellent = 0) to worst (Critical = 4), the reverse direction of RiskLevel.
/// </summary>
public enum HealthCategory
{
    Excellent,
    Good,
    Fair,
    Poor,
    Critical
}

public enum FixStatus
{
    Pending,
    InProgress,
    Success,
    Failed,
    Skipped,
    RequiresReboot
}

/// <summary>
/// Values count on across the grouping comments, so CleanTempFiles is 0, DisableNagle 15 and
/// NoAction 63; an unset ActionId therefore means CleanTempFiles, and inserting a member renumbers
/// everything after it.
/// </summary>
public enum ActionId
{
    // Disk
    CleanTempFiles, CleanBrowserCache, CleanAppCache, CleanRecycleBin,
    CleanWindowsUpdate, CleanAllDisk, RunDiskCleanup, RunDismCleanup,

    // Startup
    DisableStartupEntry, EnableStartupEntry,

    // Gaming
    DisableGameBar, DisableGameDVR, SetHighPerformancePowerPlan,
    DisableFullscreenOptimizations, SetGpuScheduling,

    // Performance
    DisableNagle, SetTcpAckFrequency, DisableNetworkThrottling,
    DisableCortana, DisableSearchIndexing, DisableTelemetry, DisableSuperfetch,
    SetVisualPerformance, SetNvidiaPerformanceMode, SetNvidiaPowerLimit,
    UpdateNvidiaDriver,

    // Memory
    FlushStandbyMemory, FlushWorkingSets,

    // Drivers
    UpdateDeviceDriver, DisableDevice, EnableDevice,

    // Storage
    DefragOptimize, SsdTrim,

    // Services
    DisableService, EnableService,

    // Network
    FlushDns, ResetWinsock, TcpTuning,

    // Laptop
    SetPowerPlan, SetProcessorState,

    // Tools
    DownloadTool,

    // Registry
    CleanRegistryKey, CleanAllRegistryIssues,

    // Network Adapter
    SetStaticIp, SetDhcp, SetDnsServers, EnableAdapter, DisableAdapter,

    // Windows 11
    ApplyWin11TpmBypass, ApplyWin11SetupBypass, EnableFirewall,

    // Windows Server
    DisableDesktopExperience, HardenRemoteDesktop, OptimizeIISAppPool,
    DisableServerManagerStartup, SetServerPowerPlan,

    // Laptop Battery
    OptimizeBatteryProfile, EnableBatterySaver, SetLaptopPowerPlan,

    DevtoolUpgrade, WslUpdate, ChkDskReadOnly, RegistryTweaks, NoAction
}

/// <summary>
/// Rises with risk, Info = 0 to Critical = 4, so a greater value means more risk.
/// </summary>
public enum RiskLevel
{
    Info,
    Low,
    Medium,
    High,
    Critical
}
