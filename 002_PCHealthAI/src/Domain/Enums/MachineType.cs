namespace PCHealthAI.Domain.Enums;

/// <summary>Detected machine form factor type.</summary>
public enum MachineType
{
    /// <summary>
    /// Default value, and what MachineTypeCollector reports when detection throws.
    /// </summary>
    Unknown,
    Gaming,
    Desktop,
    Laptop,
    Workstation,
    Server,
    VirtualMachine,
    Mobile
}
