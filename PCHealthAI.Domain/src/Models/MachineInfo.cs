using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Models;

/// <summary>Machine type detection result with multi-signal classification data.</summary>
public record MachineInfo
{
    /// <summary>Detected machine type.</summary>
    public MachineType DetectedType { get; set; } = MachineType.Unknown;

    /// <summary>WMI PCSystemType value (2=Laptop, 3=Workstation, 4/5/7=Server).</summary>
    public int WmiPCSystemType { get; set; }

    /// <summary>WMI Bus Type.</summary>
    public string BusType { get; set; } = string.Empty;

    /// <summary>Whether the system has a battery.</summary>
    public bool HasBattery { get; set; }

    /// <summary>System manufacturer.</summary>
    public string Manufacturer { get; set; } = string.Empty;

    /// <summary>System model name.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>Whether running inside a virtual machine.</summary>
    public bool IsVirtualMachine { get; set; }

    /// <summary>PCSystemType from WMI (raw).</summary>
    public int PCSystemType { get; set; }

    /// <summary>Domain role from WMI.</summary>
    public int WmiDomainRole { get; set; }

    /// <summary>Chassis types from WMI.</summary>
    public List<int> WmiChassisTypes { get; set; } = [];

    /// <summary>Detection reasoning (explainable).</summary>
    public string DetectionReason { get; set; } = string.Empty;
}
