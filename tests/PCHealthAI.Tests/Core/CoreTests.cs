using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Core.DependencyInjection;
using PCHealthAI.Core.Services;
using PCHealthAI.Core.ViewModels;
using PCHealthAI.Core.ViewModels.Checkup;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Infrastructure.DependencyInjection;
using PCHealthAI.Infrastructure.History;
using PCHealthAI.Infrastructure.Settings;
using PCHealthAI.Tests.Agent;

namespace PCHealthAI.Tests.Core;

/// <summary>The app's own composition, built the way App.xaml.cs builds it, without WPF.</summary>
internal static class Composition
{
    public static ServiceProvider Build(Action<IServiceCollection>? replace = null)
    {
        var services = new ServiceCollection().AddLogging().AddInfrastructure().AddCore();
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }
}

[Collection("AppData")]
public class ShellAndPagesTests
{
    [Fact]
    public async Task The_container_resolves_every_view_model_a_screen_asks_for()
    {
        await using var sp = Composition.Build();
        foreach (var type in new[]
        {
            typeof(MainViewModel), typeof(DashboardViewModel), typeof(DiskCleanupViewModel), typeof(StartupManagerViewModel),
            typeof(ServicesManagerViewModel), typeof(RegistryCleanerViewModel), typeof(RegistryTweaksViewModel),
            typeof(NetworkOptimizerViewModel), typeof(NetworkEditorViewModel), typeof(GpuOptimizerViewModel),
            typeof(PowerPlanViewModel), typeof(DriverUpdaterViewModel), typeof(DefragViewModel), typeof(FirewallCheckerViewModel),
            typeof(Win11CompatViewModel), typeof(GamingProfilesViewModel), typeof(LogsViewModel), typeof(SettingsViewModel),
            typeof(CheckupViewModel), typeof(DeviceManifestProvider), typeof(PCHealthAI.Agent.Metrics.MetricsReporter),
        })
        {
            // The Defrag page lists drive letters as it is built; this machine's drives have none.
            if (type == typeof(DefragViewModel) && !OperatingSystem.IsWindows())
                Assert.True(sp.GetRequiredService<IServiceProviderIsService>().IsService(type));
            else
                Assert.NotNull(sp.GetRequiredService(type));
        }
        Assert.Same(sp.GetRequiredService<CheckupViewModel>(), sp.GetRequiredService<CheckupViewModel>());
    }

    [Fact]
    public async Task Dashboard_scans_scores_and_a_fixed_finding_reaches_the_remediator_and_history()
    {
        await using var sp = Composition.Build();
        var history = sp.GetRequiredService<IScanHistoryService>();
        await history.ClearLogsAsync();
        var dashboard = sp.GetRequiredService<DashboardViewModel>();

        await dashboard.RunScanCommand.ExecuteAsync(null);
        Assert.True(dashboard.HasScanResults, dashboard.ErrorMessage);
        Assert.InRange(dashboard.HealthScore, 0, 100);
        Assert.NotEmpty(dashboard.Findings);

        var finding = dashboard.Findings.First(f => f.ActionId != null);
        finding.IsSelected = true;
        await dashboard.FixAllCommand.ExecuteAsync(null);
        Assert.Contains(dashboard.FixLog, l => l.Contains("Completed: "));
        Assert.Equal(finding.ActionId, Assert.Single(await history.GetLogsAsync()).ActionId);
    }

    private sealed class RestoringBackups : IBackupService
    {
        public List<BackupEntry> Entries { get; } = [new() { Title = "Disable telemetry" }];
        public Task<BackupEntry> CreateBackupAsync(BackupEntry entry) { Entries.Add(entry); return Task.FromResult(entry); }
        public Task<List<BackupEntry>> GetBackupsAsync() => Task.FromResult(Entries.ToList());
        public Task<bool> RestoreAsync(string backupId) => Task.FromResult(Entries.Any(e => e.Id == backupId));
    }

    [Fact]
    public async Task Logs_loads_history_and_backups_and_an_undo_removes_the_restored_row()
    {
        var backups = new RestoringBackups();
        await using var sp = Composition.Build(s => s.AddSingleton<IBackupService>(backups));
        var history = sp.GetRequiredService<IScanHistoryService>();
        await history.ClearLogsAsync();
        await history.AddLogAsync(new ActionLogEntry { Title = "Temp files cleaned" });
        var logs = sp.GetRequiredService<LogsViewModel>();

        await logs.LoadLogsCommand.ExecuteAsync(null);
        Assert.Equal("Temp files cleaned", Assert.Single(logs.LogEntries).Title);
        var row = Assert.Single(logs.Backups);

        await logs.UndoBackupCommand.ExecuteAsync(row.Id);
        Assert.Empty(logs.Backups);
    }

    [Fact]
    public async Task Settings_save_then_load_and_remote_checkups_reach_the_checkup_screen()
    {
        await using var sp = Composition.Build();
        var settings = sp.GetRequiredService<SettingsViewModel>();
        await settings.InitializeAsync();
        settings.ServerUrl = "http://127.0.0.1:5443";
        settings.AllowRemoteCheckups = false;
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.False(sp.GetRequiredService<CheckupViewModel>().AllowRemoteCheckups);

        await using var restarted = Composition.Build();
        await restarted.GetRequiredService<ISettingsService>().LoadAsync();
        var reloaded = restarted.GetRequiredService<SettingsViewModel>();
        await reloaded.InitializeAsync();
        Assert.Equal("http://127.0.0.1:5443", reloaded.ServerUrl);
        Assert.False(reloaded.AllowRemoteCheckups);
        Assert.False(restarted.GetRequiredService<CheckupViewModel>().AllowRemoteCheckups);
        await restarted.GetRequiredService<ISettingsService>().UpdateAsync(s => { s.ServerUrl = AppConstantsUrl; s.AllowRemoteCheckups = true; });
    }

    private const string AppConstantsUrl = PCHealthAI.Domain.Constants.AppConstants.DefaultServerUrl;

    [Fact]
    public async Task Main_window_toggles_persist_and_raise_their_events()
    {
        await using var sp = Composition.Build();
        var main = sp.GetRequiredService<MainViewModel>();
        var raised = new List<string>();
        main.AlwaysOnTopChanged += on => raised.Add($"top:{on}");
        main.AutoCleanRamChanged += on => raised.Add($"ram:{on}");
        var before = sp.GetRequiredService<ISettingsService>().Current.AlwaysOnTop;

        await main.ToggleAlwaysOnTopCommand.ExecuteAsync(null);
        await main.ToggleAutoCleanRamCommand.ExecuteAsync(null);

        var saved = new SettingsService();
        await saved.LoadAsync();
        Assert.Equal(!before, saved.Current.AlwaysOnTop);
        Assert.Equal(new[] { $"top:{!before}", $"ram:{main.AutoCleanRam}" }, raised);

        main.NavigateCommand.Execute("Logs");
        Assert.Equal("Logs", main.CurrentPage);
        await main.ToggleAlwaysOnTopCommand.ExecuteAsync(null);
        await main.ToggleAutoCleanRamCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Disk_cleanup_with_nothing_selected_says_so()
    {
        await using var sp = Composition.Build();
        var disk = sp.GetRequiredService<DiskCleanupViewModel>();
        disk.CleanTemp = disk.CleanBrowserCache = disk.CleanRecycleBin = disk.CleanWindowsUpdate = false;
        await disk.CleanSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("No categories selected", disk.CleanupResult);
    }
}

[Collection("Hub")]
public class CheckupViewModelTests
{
    [Fact]
    public async Task A_checkup_fills_the_transcript_runs_allowed_tools_and_keeps_the_summary_for_offline()
    {
        var hub = await StandIn.StartAsync();
        await using var sp = Composition.Build(s => s.AddSingleton(new DeviceIdentityStore(hub.IdentityDir)));
        var vm = sp.GetRequiredService<CheckupViewModel>();
        var connection = sp.GetRequiredService<IAgentConnection>();
        var manifest = await sp.GetRequiredService<DeviceManifestProvider>().BuildAsync();
        await connection.StartAsync(manifest, CancellationToken.None);
        File.Delete(vm.LastCheckupPath);

        vm.ComposerText = "My PC is slow";
        await vm.StartOrSendCommand.ExecuteAsync(null);
        // Decide each card on this PC as it appears: allow commands, deny the fix, answer the question.
        await StandIn.Until(() =>
        {
            foreach (var card in vm.Transcript.OfType<PermissionCardItem>().Where(c => !c.Answered).ToList())
                vm.DecideCommand.ExecuteAsync(new PermissionChoiceArgs(card.Request.RequestId,
                    card.Request.Kind == PermissionKind.Fix ? PermissionChoice.Deny : PermissionChoice.AllowOnce, null)).Wait();
            foreach (var q in vm.Transcript.OfType<QuestionCardItem>().Where(q => !q.Answered).ToList())
                vm.AnswerCommand.ExecuteAsync(new QuestionAnswerArgs(q.SessionId, q.QuestionId, "No")).Wait();
            return vm.Transcript.OfType<SummaryCardItem>().Any();
        }, 60);

        var tools = vm.Transcript.OfType<ToolCardItem>().ToList();
        Assert.Contains(tools, t => t.Chip == ToolChip.ChangedRan);
        Assert.Contains(tools, t => t.Chip == ToolChip.Denied);
        var summary = vm.Transcript.OfType<SummaryCardItem>().Single().Payload!;
        Assert.Contains(summary.NeedsYourCall, c => c.Detail.Contains("denied"));
        Assert.True(File.Exists(vm.LastCheckupPath));

        vm.LastSummaryText = null;
        await hub.DisposeAsync();
        await StandIn.Until(() => vm.LastSummaryText == summary.Summary);
    }
}
