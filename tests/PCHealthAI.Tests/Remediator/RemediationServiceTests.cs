using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Remediator;
using PCHealthAI.Remediator.DependencyInjection;
using PCHealthAI.Remediator.Modules;

namespace PCHealthAI.Tests.Remediator;

public class RemediationServiceTests
{
    /// <summary>
    /// Records each call so the test can check that capture, backup and execute run in that order.
    /// </summary>
    private sealed class Module : IFixModule
    {
        public List<string> Calls { get; } = [];
        public ActionId ActionId => ActionId.DisableCortana;
        public bool RequiresAdmin => false;
        public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
        {
            Calls.Add("execute");
            return Task.FromResult(new FixResult { ActionId = ActionId, Status = FixStatus.Success });
        }
        public Task<BackupEntry?> CaptureStateAsync(Dictionary<string, string>? parameters)
        {
            Calls.Add("capture");
            return Task.FromResult<BackupEntry?>(new BackupEntry { Title = "before" });
        }
    }

    /// <summary>
    /// Writes into the module's call list so backup calls interleave with module calls; fail makes
    /// every write throw.
    /// </summary>
    private sealed class Backups(bool fail, List<string> calls) : IBackupService
    {
        public Task<BackupEntry> CreateBackupAsync(BackupEntry entry)
        {
            calls.Add("backup");
            return fail ? throw new IOException("disk full") : Task.FromResult(entry);
        }
        public Task<List<BackupEntry>> GetBackupsAsync() => Task.FromResult(new List<BackupEntry>());
        public Task<bool> RestoreAsync(string backupId) => Task.FromResult(false);
    }

    [Fact]
    public async Task Unknown_action_is_skipped_and_unknown_name_fails()
    {
        // With no modules, a recommendation is skipped, while an unknown name fails.
        var service = new RemediationService(Array.Empty<IFixModule>());
        var results = await service.ApplyAsync([new Recommendation { ActionId = ActionId.FlushDns, Title = "x" }]);
        Assert.Equal(FixStatus.Skipped, Assert.Single(results).Status);
        Assert.Equal(FixStatus.Failed, (await service.ApplyFixAsync("no_such_fix", null)).Status);
    }

    [Fact]
    public async Task A_captured_backup_is_stored_before_the_fix_and_its_id_lands_on_the_result()
    {
        var module = new Module();
        var service = new RemediationService([module], new Backups(false, module.Calls));
        // Looked up by its snake-case name, not by ActionId.
        var result = await service.ApplyFixAsync("disable_cortana", null);
        // The backup is stored after capture and before the fix runs.
        Assert.Equal(new[] { "capture", "backup", "execute" }, module.Calls);
        Assert.False(string.IsNullOrEmpty(result.BackupId));
    }

    [Fact]
    public async Task A_backup_that_cannot_be_written_fails_the_fix_without_running_it()
    {
        var module = new Module();
        var service = new RemediationService([module], new Backups(true, module.Calls));
        // A failed backup write must yield a Failed result rather than an exception, and the fix
        // must not run.
        var result = (await service.ApplyAsync([new Recommendation { ActionId = ActionId.DisableCortana }]))[0];
        Assert.Equal(FixStatus.Failed, result.Status);
        Assert.DoesNotContain("execute", module.Calls);
    }

    [Fact]
    public void Every_default_module_has_a_unique_name_that_maps_back()
    {
        var modules = RemediatorServiceExtensions.DefaultModules().ToList();
        var service = new RemediationService(modules);
        // Adding or removing a default module changes this count.
        Assert.Equal(37, modules.Count);
        // Names and action ids must both be unique, or lookup by name would be ambiguous.
        Assert.Equal(modules.Count, modules.Select(m => m.Descriptor.Name).Distinct().Count());
        Assert.Equal(modules.Count, modules.Select(m => m.ActionId).Distinct().Count());
        foreach (var m in modules)
        {
            Assert.True(service.TryGetByName(m.Descriptor.Name, out var found));
            Assert.Equal(m.ActionId, found!.ActionId);
        }
        // Cleaning the browser cache or the recycle bin suits a laptop, not a virtual machine.
        var recycleBin = modules.Single(m => m.ActionId == ActionId.CleanRecycleBin).Descriptor.AllowedMachineTypes;
        Assert.Contains(MachineType.Laptop, recycleBin);
        Assert.DoesNotContain(MachineType.VirtualMachine, recycleBin);
    }
}
