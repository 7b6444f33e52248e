using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>One part of the system scan; it fills its section of the shared profile.</summary>
public interface ICollector
{
    ScanCategory Category { get; }
    Task CollectAsync(SystemProfile profile);
}

public interface IFirewallCollector
{
    Task<FirewallStatus> CheckAsync();
}

public interface IRegistryCleanerCollector
{
    Task<List<RegistryIssue>> ScanAsync(Action<string>? progress = null);
}

public interface IWin11CompatCollector
{
    Task<Win11CompatResult> CheckAsync();
}
