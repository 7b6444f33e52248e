using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// One fix. Descriptor and CaptureStateAsync have defaults because only some modules define them:
/// a module without parameters is described from the catalogue, and one that changes nothing
/// restorable captures no backup.
/// </summary>
public interface IFixModule
{
    ActionId ActionId { get; }
    bool RequiresAdmin { get; }
    FixDescriptor Descriptor => FixCatalog.Describe(ActionId, RequiresAdmin);
    Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters);
    Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string>? parameters)
        => Task.FromResult<BackupEntry?>(null);
}
