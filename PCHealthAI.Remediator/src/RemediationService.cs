using PCHealthAI.Remediator.DependencyInjection;
using PCHealthAI.Remediator.Modules;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator;

/// <summary>
/// Holds the registered fix modules, runs them by ActionId (batch) or by descriptor name (single),
/// and stores a backup before each run when a backup service is present.
/// </summary>
public class RemediationService : IRemediationService
{
    // Optional: a translated backupId only needs a module that captures state to work. The app
    // and the agent host both pass a BackupService; without one, fixes run with no backup.
    readonly Infrastructure.Backup.IBackupService? _backupService;

    public RemediationService(Infrastructure.Backup.IBackupService? backupService = null)
        : this(RemediatorServiceExtensions.DefaultModules(), backupService) { }

    readonly Dictionary<ActionId, IFixModule> _modules = new();
    // Invariant: a fix exists under the exact name its tools[] entry
    // advertises, and the two directions of that map cannot drift.
    readonly Dictionary<string, IFixModule> _byName = new(StringComparer.Ordinal);

    public RemediationService(
        IEnumerable<IFixModule> modules,
        Infrastructure.Backup.IBackupService? backupService = null)
    {
        _backupService = backupService;
        foreach (var module in modules)
        {
            RegisterModule(module);
        }
    }

    public void RegisterModule(IFixModule module)
    {
        // A later module with the same ActionId or name replaces the earlier one in that map only,
        // so the two maps can point at different modules after such a replace.
        _modules[module.ActionId] = module;
        // Reading Descriptor here means any lookup or schema work a module does in that getter
        // happens at registration time.
        _byName[module.Descriptor.Name] = module;
    }

    // The map the agent endpoint serves from GET /tools, built from the registered modules on each read.
    public IReadOnlyList<FixDescriptor> Descriptors =>
        _byName.Values.Select(m => m.Descriptor).OrderBy(d => d.Name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The name match is ordinal, so it is case-sensitive and must equal the descriptor name
    /// exactly.
    /// </summary>
    public bool TryGetByName(string fixName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IFixModule? module) => _byName.TryGetValue(fixName, out module);

    // Single by-name apply, expressed through the same internal RunWithBackupAsync the batch path
    // uses so the agent endpoint can never become a second code path.
    public async Task<FixResult> ApplyFixAsync(string fixName, Dictionary<string, string>? args)
    {
        // An unknown name is reported as Failed, while an unknown ActionId in the batch path is
        // reported as Skipped.
        if (!TryGetByName(fixName, out var module))
        {
            return new FixResult { Status = FixStatus.Failed, Error = $"Unknown fix: {fixName}", Message = "No module is registered under that name." };
        }

        ProgressChanged?.Invoke($"Applying {module.Descriptor.Name}...");
        return await RunWithBackupAsync(module, args);
    }

    public event Action<string>? ProgressChanged;
    public IReadOnlyDictionary<ActionId, IFixModule> AvailableModules => _modules;

    public async Task<List<FixResult>> ApplyAsync(List<Recommendation> recommendations)
    {
        var results = new List<FixResult>();

        // Modules run one after another in list order, and each result is added before the next
        // fix starts.
        for (int i = 0; i < recommendations.Count; i++)
        {
            var rec = recommendations[i];
            ProgressChanged?.Invoke($"Applying {rec.Title}... ({i + 1}/{recommendations.Count})");

            if (_modules.TryGetValue(rec.ActionId, out var module))
            {
                var result = await RunWithBackupAsync(module, rec.Parameters);
                results.Add(result);
            }
            else
            {
                results.Add(new FixResult
                {
                    ActionId = rec.ActionId,
                    Status = FixStatus.Skipped,
                    Message = $"No module found for action: {rec.ActionId}"
                });
            }
        }

        // This message is raised even when every item was skipped or failed.
        ProgressChanged?.Invoke("All fixes applied");
        return results;
    }

    // Backup, then the fix itself. CaptureStateAsync runs BEFORE ExecuteAsync (the fix mutates
    // state); a failed capture runs the fix without a backup, a failed backup write fails it.
    async Task<FixResult> RunWithBackupAsync(IFixModule module, Dictionary<string, string>? parameters)
    {
        string? backupId = null;
        if (_backupService is not null)
        {
            BackupEntry? pending = null;
            try
            {
                // A null return means the module has nothing to back up, so the fix runs without a
                // backupId.
                pending = await module.CaptureStateAsync(parameters);
            }
            catch { /* no target, or the capture itself failed — run without a backup */ }

            if (pending is not null)
            {
                try
                {
                    // Once a capture exists, a failed write aborts the fix and returns Failed, so
                    // ExecuteAsync never runs.
                    var stored = await _backupService.CreateBackupAsync(pending);
                    backupId = stored.Id;
                    ProgressChanged?.Invoke($"  Backup created for: {pending.Title}");
                }
                catch (Exception ex)
                {
                    // A backup write failure must not silently run the fix unguarded.
                    return new FixResult
                    {
                        ActionId = module.ActionId,
                        Status = FixStatus.Failed,
                        Error = "backup could not be written",
                        Message = ex.Message
                    };
                }
            }
        }

        var result = await module.ExecuteAsync(parameters);
        // This stays null when there is no service or no capture, so callers can tell there is
        // nothing to restore.
        result.BackupId = backupId;
        return result;
    }
}
