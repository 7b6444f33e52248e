using System.Collections.Concurrent;
using System.Net.Security;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Core.DependencyInjection;
using PCHealthAI.Core.Services;
using PCHealthAI.Core.ViewModels;
using PCHealthAI.Core.ViewModels.Checkup;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Infrastructure.DependencyInjection;
using PCHealthAI.Infrastructure.History;
using PCHealthAI.Infrastructure.Settings;
using PCHealthAI.Remediator;
using PCHealthAI.Remediator.Modules;
using PCHealthAI.Tests.Agent;

namespace PCHealthAI.Tests.Core;

/// <summary>The app's own composition, built the way App.xaml.cs builds it, without WPF.</summary>
internal static class Composition
{
    /// <summary>
    /// The replace callback runs after the app's own registrations. With Microsoft DI, a
    /// single-service lookup takes the last registration, so a test's singleton wins.
    /// </summary>
    public static ServiceProvider Build(Action<IServiceCollection>? replace = null)
    {
        var services = new ServiceCollection().AddLogging().AddInfrastructure().AddCore();
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }
}

/// <summary>
/// Tests in one xUnit collection run one at a time. These tests share the settings and history
/// files on disk.
/// </summary>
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
        // The checkup view model is a singleton, so both lookups give the same instance.
        Assert.Same(sp.GetRequiredService<CheckupViewModel>(), sp.GetRequiredService<CheckupViewModel>());
    }

    [Fact]
    public async Task Dashboard_scans_scores_and_a_fixed_finding_reaches_the_remediator_and_history()
    {
        await using var sp = Composition.Build();
        var history = sp.GetRequiredService<IScanHistoryService>();
        // History is cleared first, so the single entry asserted below is this test's own.
        await history.ClearLogsAsync();
        var dashboard = sp.GetRequiredService<DashboardViewModel>();

        await dashboard.RunScanCommand.ExecuteAsync(null);
        Assert.True(dashboard.HasScanResults, dashboard.ErrorMessage);
        Assert.InRange(dashboard.HealthScore, 0, 100);
        Assert.NotEmpty(dashboard.Findings);

        // This machine has no gaming tweaks applied, so that finding is its one fixable finding.
        dashboard.SelectAllFindingsCommand.Execute(null);
        Assert.Equal(ActionId.RegistryTweaks, Assert.Single(dashboard.Findings, f => f.IsSelected).ActionId);
        await dashboard.FixAllCommand.ExecuteAsync(null);
        Assert.Contains(dashboard.FixLog, l => l.Contains("Completed: "));
        // Its module runs the nine tweaks; here each registry write fails through its own error path.
        var entry = Assert.Single(await history.GetLogsAsync());
        Assert.Equal(ActionId.RegistryTweaks, entry.ActionId);
        Assert.Equal(FixStatus.Failed, entry.Status);
        Assert.Contains("DisableSuperfetch: ", entry.Error);
    }

    [Fact]
    public async Task Gaming_profiles_saved_in_the_settings_appear_on_the_page()
    {
        // A first container saves and is disposed. The second container then reads the file, which
        // stands in for a restart.
        await using (var before = Composition.Build())
            await before.GetRequiredService<ISettingsService>().UpdateAsync(s => s.GamingProfiles = [new() { Name = "Shooter" }, new() { Name = "Racing" }]);
        await using var sp = Composition.Build();
        var settings = sp.GetRequiredService<ISettingsService>();
        await settings.LoadAsync();
        Assert.Equal(["Shooter", "Racing"], sp.GetRequiredService<GamingProfilesViewModel>().Profiles.Select(p => p.Name));
        // The profiles are reset so later tests in the collection see none.
        await settings.UpdateAsync(s => s.GamingProfiles = []);
    }

    private sealed class RestoringBackups : IBackupService
    {
        /// <summary>
        /// There is one existing backup. RestoreAsync succeeds only for an id it holds.
        /// </summary>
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

        // The restore reports success, so the view model drops that row.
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
        // Saving pushes the flag to the singleton checkup view model without a restart.
        Assert.False(sp.GetRequiredService<CheckupViewModel>().AllowRemoteCheckups);

        await using var restarted = Composition.Build();
        await restarted.GetRequiredService<ISettingsService>().LoadAsync();
        var reloaded = restarted.GetRequiredService<SettingsViewModel>();
        await reloaded.InitializeAsync();
        Assert.Equal("http://127.0.0.1:5443", reloaded.ServerUrl);
        Assert.False(reloaded.AllowRemoteCheckups);
        Assert.False(restarted.GetRequiredService<CheckupViewModel>().AllowRemoteCheckups);
        // The defaults are restored so other tests in the collection start from them.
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
        // This value is read before toggling, so the expected values follow from it.
        var before = sp.GetRequiredService<ISettingsService>().Current.AlwaysOnTop;

        await main.ToggleAlwaysOnTopCommand.ExecuteAsync(null);
        await main.ToggleAutoCleanRamCommand.ExecuteAsync(null);

        // A fresh SettingsService reads the persisted file, not the container's in-memory copy.
        var saved = new SettingsService();
        await saved.LoadAsync();
        Assert.Equal(!before, saved.Current.AlwaysOnTop);
        // Events are raised in toggle order, each carrying the new value.
        Assert.Equal(new[] { $"top:{!before}", $"ram:{main.AutoCleanRam}" }, raised);

        main.NavigateCommand.Execute("Logs");
        Assert.Equal("Logs", main.CurrentPage);
        // Toggling again puts both settings back as they were.
        await main.ToggleAlwaysOnTopCommand.ExecuteAsync(null);
        await main.ToggleAutoCleanRamCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Disk_cleanup_with_nothing_selected_says_so_and_counts_only_what_it_cleaned()
    {
        await using var sp = Composition.Build();
        var disk = sp.GetRequiredService<DiskCleanupViewModel>();
        disk.CleanTemp = disk.CleanBrowserCache = disk.CleanRecycleBin = disk.CleanWindowsUpdate = false;
        await disk.CleanSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("No categories selected", disk.CleanupResult);

        // The unselected recycle bin's 1 MB counts neither way.
        var scans = sp.GetRequiredService<IScanDataService>();
        // Sizes reach the view model through a profile update. Only the selected temp files' 3 MB
        // may be counted.
        scans.LastProfile = new SystemProfile { Disk = { TempFilesSizeMb = 3, RecycleBinSizeMb = 1 } };
        scans.NotifyProfileUpdated();
        disk.CleanTemp = true;
        await disk.CleanSelectedCommand.ExecuteAsync(null);
        Assert.Equal(3, disk.TotalCleanedMb);
    }

    [Fact]
    public async Task Network_optimizer_posts_progress_to_the_thread_that_built_it()
    {
        await using var sp = Composition.Build();
        var ui = new UiQueue();
        // The context is set only while resolving, because the view model captures it when
        // constructed.
        SynchronizationContext.SetSynchronizationContext(ui);
        NetworkOptimizerViewModel network;
        try { network = sp.GetRequiredService<NetworkOptimizerViewModel>(); }
        finally { SynchronizationContext.SetSynchronizationContext(null); }

        await network.FlushDnsCommand.ExecuteAsync(null);
        // Nothing posted has run until the queue is pumped.
        Assert.DoesNotContain(network.Log, l => l.Contains("Applying Flush DNS Cache"));
        ui.Pump();
        Assert.Contains(network.Log, l => l.Contains("Applying Flush DNS Cache"));
    }

    private sealed class ThrowingFix(ActionId actionId) : IFixModule
    {
        public ActionId ActionId => actionId;
        public bool RequiresAdmin => false;
        /// <summary>
        /// This fix throws instead of returning a failed result, which exercises the page's
        /// exception path.
        /// </summary>
        public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters) => throw new InvalidOperationException("powercfg crashed");
    }

    [Fact]
    public async Task A_power_plan_whose_fix_throws_logs_it_and_leaves_the_page_usable()
    {
        await using var sp = Composition.Build(s => s.AddSingleton<IRemediationService>(new RemediationService([new ThrowingFix(ActionId.SetPowerPlan)])));
        var power = sp.GetRequiredService<PowerPlanViewModel>();
        await power.ApplyPlanCommand.ExecuteAsync("balanced");
        // The applying flag must be cleared even though the fix threw.
        Assert.False(power.IsApplying);
        Assert.Contains(power.Log, l => l.EndsWith("[ERROR] powercfg crashed"));
    }

    [Fact]
    public async Task Trusting_self_signed_certificates_covers_only_this_machine()
    {
        await using var sp = Composition.Build();
        sp.GetRequiredService<ISettingsService>().Current.TrustSelfSignedCerts = true;
        var handler = sp.GetRequiredService<IHttpMessageHandlerFactory>().CreateHandler("agent");
        while (handler is DelegatingHandler outer) handler = outer.InnerHandler!;
        var check = ((HttpClientHandler)handler).ServerCertificateCustomValidationCallback!;
        // The call simulates a chain error with no certificate or chain supplied.
        bool Accepts(string url) => check(new HttpRequestMessage(HttpMethod.Get, url), null, null, SslPolicyErrors.RemoteCertificateChainErrors);
        Assert.True(Accepts("https://127.0.0.1:5443/api/health"));
        // The setting is on, yet a host other than this machine is still rejected.
        Assert.False(Accepts("https://hub.example.com/api/health"));
    }
}

/// <summary>
/// Stands in for the app's UI thread: what the view model posts waits until the test pumps it, so
/// work done on the hub's thread runs before the posted changes, as it does in the app.
/// </summary>
internal sealed class UiQueue : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();
    public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
    /// <summary>
    /// Callbacks posted while pumping run in the same pass, because the loop drains until the queue
    /// is empty.
    /// </summary>
    public void Pump() { while (_posted.TryDequeue(out var p)) p.Callback(p.State); }
}

[Collection("Hub")]
public class CheckupViewModelTests : IAsyncLifetime
{
    private readonly UiQueue _ui = new();
    private StandIn _hub = null!;
    private ServiceProvider _sp = null!;
    private CheckupViewModel _vm = null!;

    public async Task InitializeAsync()
    {
        _hub = await StandIn.StartAsync();
        _sp = Composition.Build(s => s.AddSingleton(new DeviceIdentityStore(_hub.IdentityDir)));
        // Built on the UI thread, as the app builds it.
        SynchronizationContext.SetSynchronizationContext(_ui);
        try { _vm = _sp.GetRequiredService<CheckupViewModel>(); }
        finally { SynchronizationContext.SetSynchronizationContext(null); }
        var manifest = await _sp.GetRequiredService<DeviceManifestProvider>().BuildAsync();
        await _sp.GetRequiredService<IAgentConnection>().StartAsync(manifest, CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The client side is disposed first, then the hub it is connected to.
        await _sp.DisposeAsync();
        await _hub.DisposeAsync();
    }

    /// <summary>
    /// Every poll pumps the queue, since the view model's changes land only when pumped.
    /// </summary>
    private Task Until(Func<bool> condition, int seconds = 10) =>
        StandIn.Until(() => { _ui.Pump(); return condition(); }, seconds);

    /// <summary>
    /// Decides each card on this PC as it appears (commands allowed, the fix denied, the question
    /// answered "No") until a summary past the <paramref name="earlier"/> ones shows.
    /// </summary>
    private async Task<SummaryCardItem> DecideUntilSummaryAsync(int earlier = 0)
    {
        await Until(() =>
        {
            // The list is copied first because deciding a card changes the transcript while it is
            // being enumerated.
            foreach (var card in _vm.Transcript.OfType<PermissionCardItem>().Where(c => !c.Answered).ToList())
                _vm.DecideCommand.ExecuteAsync(new PermissionChoiceArgs(card.Request.RequestId,
                    card.Request.Kind == PermissionKind.Fix ? PermissionChoice.Deny : PermissionChoice.AllowOnce, null)).Wait();
            foreach (var q in _vm.Transcript.OfType<QuestionCardItem>().Where(q => !q.Answered).ToList())
                _vm.AnswerCommand.ExecuteAsync(new QuestionAnswerArgs(q.SessionId, q.QuestionId, "No")).Wait();
            // "earlier" counts the summaries already present, so only a new one ends the wait.
            return _vm.Transcript.OfType<SummaryCardItem>().Count() > earlier;
        }, 60);
        return _vm.Transcript.OfType<SummaryCardItem>().Last();
    }

    private async Task RunLocalCheckupToItsEndAsync()
    {
        await _vm.StartOrSendCommand.ExecuteAsync(null);
        await DecideUntilSummaryAsync();
        await _vm.EndCheckupCommand.ExecuteAsync(null);
        await Until(() => !_vm.HasSession);
    }

    [Fact]
    public async Task A_checkup_fills_the_transcript_runs_allowed_tools_and_keeps_the_summary_for_offline()
    {
        // The file is deleted first, so its existence afterwards proves this checkup wrote it.
        File.Delete(_vm.LastCheckupPath);
        _vm.ComposerText = "My PC is slow";
        await _vm.StartOrSendCommand.ExecuteAsync(null);
        var summary = (await DecideUntilSummaryAsync()).Payload!;

        var tools = _vm.Transcript.OfType<ToolCardItem>().ToList();
        Assert.Contains(tools, t => t.Chip == ToolChip.ChangedRan);
        Assert.Contains(tools, t => t.Chip == ToolChip.Denied);
        Assert.Contains(summary.NeedsYourCall, c => c.Detail.Contains("denied"));
        Assert.True(File.Exists(_vm.LastCheckupPath));

        // The text is cleared, so matching it later proves it was set again from the saved file
        // after the hub stopped.
        _vm.LastSummaryText = null;
        // A short stop: the offline path is what is tested, not a graceful shutdown.
        await _hub.App.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);
        await Until(() => _vm.LastSummaryText == summary.Summary);
    }

    [Fact]
    public async Task An_admins_checkup_after_a_finished_local_one_reaches_the_transcript_with_its_own_changes()
    {
        await RunLocalCheckupToItsEndAsync();
        // The admin's checkup must not add findings to the rail.
        var localFindings = _vm.Rail.Findings.Count;
        using var http = new HttpClient();
        var deviceId = _hub.State.Devices.Keys.Single();
        (await http.PostAsync($"{_hub.Url}/api/devices/{deviceId}/checkups?admin=Dave", null)).EnsureSuccessStatusCode();
        await Until(() => _vm.Transcript.OfType<ConsentCardItem>().Any());
        // The time is taken before consenting, so the summary's elapsed time, measured from
        // consent, cannot exceed it.
        var consentedAt = DateTimeOffset.UtcNow;
        await _vm.ConsentCommand.ExecuteAsync(true);

        // The finished local checkup's summary is already in the transcript, hence earlier: 1.
        var summary = await DecideUntilSummaryAsync(earlier: 1);
        Assert.Equal("Dave", _vm.Header.AdminName);
        Assert.True(_vm.HasSession);
        Assert.Equal(1, summary.Changes);
        // Only tool cards after the consent card belong to this checkup's steps.
        Assert.Equal(_vm.Transcript.SkipWhile(i => i is not ConsentCardItem).OfType<ToolCardItem>().Count(), summary.Steps);
        Assert.True(summary.Elapsed <= DateTimeOffset.UtcNow - consentedAt);
        Assert.Equal(localFindings, _vm.Rail.Findings.Count);
    }

    [Fact]
    public async Task A_second_checkup_counts_only_its_own_changes()
    {
        await RunLocalCheckupToItsEndAsync();
        await _vm.StartOrSendCommand.ExecuteAsync(null);
        // The result is one change, not two: the earlier checkup's change is not carried over.
        Assert.Equal(1, (await DecideUntilSummaryAsync()).Changes);
    }

    [Fact]
    public async Task A_typed_message_is_marked_delivered()
    {
        // The first call starts a session with an empty composer. The second sends the typed text.
        await _vm.StartOrSendCommand.ExecuteAsync(null);
        _vm.ComposerText = "It gets slow after an hour";
        await _vm.StartOrSendCommand.ExecuteAsync(null);
        await Until(() => _vm.Transcript.OfType<UserMessageItem>().Any(m => m.Text == "It gets slow after an hour" && m.Delivered));
    }
}
