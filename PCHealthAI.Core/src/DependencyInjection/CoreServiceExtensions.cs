/*
 * Registers the application's services with a Microsoft dependency-injection container through
 * AddCore, which startup calls once and can chain. The shared services, view models and Checkup
 * stack go in as singletons or transients. The typed and named HTTP clients all get their primary
 * handler from CreateDevCertHandler. ISettingsService and logging must be resolvable from the same
 * container, because the handler factory and the CheckupViewModel factory read them when first
 * resolved.
 */
using System.Net.Http;
using System.Net.Security;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Infrastructure.Settings;
using PCHealthAI.Remediator;
using PCHealthAI.Scanner;
using PCHealthAI.Scanner.Collectors;
using PCHealthAI.Core.Services;
using PCHealthAI.Core.ViewModels;
using PCHealthAI.Core.ViewModels.Checkup;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Agent.Metrics;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Agent.Tools;
using PCHealthAI.Classifier;
using Microsoft.Extensions.Logging;

namespace PCHealthAI.Core.DependencyInjection;

public static class CoreServiceExtensions
{
    /// <summary>
    /// Registrations only record how to build each service, and nothing is constructed until the
    /// built provider first resolves it. So the Load and Build calls below run lazily, once per
    /// singleton.
    /// </summary>
    public static IServiceCollection AddCore(this IServiceCollection services)
    {
        // ── Navigation ────────────────────────────────────────────────────────
        services.AddSingleton<INavigationService, NavigationService>();

        // ── Shared data ───────────────────────────────────────────────────────
        services.AddSingleton<IScanDataService, ScanDataService>();

        // ── Infrastructure services ───────────────────────────────────────────
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<INotificationService, NotificationService>();
        // The factory gives RemediationService the container's single IBackupService, so
        // remediation shares the backup instance registered above.
        services.AddSingleton<IRemediationService>(sp =>
            new RemediationService(sp.GetRequiredService<IBackupService>()));

        // ── Backend API client ────────────────────────────────────────────────
        services.AddHttpClient<IApiService, ApiService>()
                .ConfigurePrimaryHttpMessageHandler(CreateDevCertHandler);

        // ── Auto-Update Service ───────────────────────────────────────────────
        services.AddHttpClient<IAutoUpdateService, AutoUpdateService>()
                .ConfigurePrimaryHttpMessageHandler(CreateDevCertHandler);

        // ── Heartbeat Service ─────────────────────────────────────────────────
        services.AddHttpClient<IHeartbeatService, HeartbeatService>()
                .ConfigurePrimaryHttpMessageHandler(CreateDevCertHandler);

        // ── Collectors ────────────────────────────────────────────────────────
        services.AddTransient<ICollector, CpuCollector>();
        // Each AddTransient for ICollector adds another registration rather than replacing one. A
        // consumer of IEnumerable<ICollector> gets a fresh instance of every collector in
        // registration order, while resolving one ICollector gives only the last,
        // MachineTypeCollector.
        services.AddTransient<ICollector, RamCollector>();
        services.AddTransient<ICollector, GpuCollector>();
        services.AddTransient<ICollector, DiskCollector>();
        services.AddTransient<ICollector, NetworkCollector>();
        services.AddTransient<ICollector, StartupCollector>();
        services.AddTransient<ICollector, RegistryCollector>();
        services.AddTransient<ICollector, DeviceCollector>();
        services.AddTransient<ICollector, ProgramCollector>();
        services.AddTransient<ICollector, WindowsInfoCollector>();
        services.AddTransient<ICollector, MachineTypeCollector>();

        services.AddTransient<ISystemScanner, SystemScanner>();
        services.AddTransient<IRegistryCleanerCollector, RegistryCleanerCollector>();
        services.AddTransient<IWin11CompatCollector, Win11CompatCollector>();
        services.AddTransient<IFirewallCollector, FirewallCollector>();

        // ── ViewModels (shared pages registered as singletons) ────────────────
        services.AddSingleton<MainViewModel>();
        // Singleton view models keep their state for the life of the container, but a transient
        // one is built anew on each resolution.
        services.AddSingleton<DashboardViewModel>();
        services.AddTransient<ScanResultsViewModel>();
        services.AddSingleton<RecommendationsViewModel>();
        services.AddTransient<DiskCleanupViewModel>();
        services.AddTransient<StartupManagerViewModel>();
        services.AddTransient<RegistryTweaksViewModel>();
        services.AddTransient<GpuOptimizerViewModel>();
        services.AddTransient<DriverUpdaterViewModel>();
        services.AddTransient<GamingProfilesViewModel>();
        services.AddTransient<ScheduledScansViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<LogsViewModel>();
        services.AddTransient<DefragViewModel>();
        services.AddTransient<ServicesManagerViewModel>();
        services.AddTransient<NetworkOptimizerViewModel>();
        services.AddTransient<PowerPlanViewModel>();
        services.AddTransient<ToolsDownloaderViewModel>();
        services.AddTransient<RegistryCleanerViewModel>();
        services.AddTransient<NetworkEditorViewModel>();
        services.AddTransient<Win11CompatViewModel>();
        services.AddTransient<FirewallCheckerViewModel>();

        // ── Checkup: the hub connection, the tool host and the screen ─────────
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<DeviceIdentityStore>(_ => new DeviceIdentityStore());
        services.AddSingleton<DeviceManifestProvider>();
        services.AddHttpClient("agent").ConfigurePrimaryHttpMessageHandler(CreateDevCertHandler);
        // The agent client is created from the factory once and then held by this singleton
        // connection.
        services.AddSingleton<IAgentConnection>(sp => new AgentConnection(
            sp.GetRequiredService<DeviceIdentityStore>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("agent"),
            sp.GetRequiredService<ILogger<AgentConnection>>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILoggerFactory>()));
        services.AddSingleton(_ => ReadOnlyCatalog.Load());
        services.AddSingleton(_ => ProtectedTargets.Load());
        services.AddSingleton(PathPolicy.Default);
        services.AddSingleton<CommandClassifier>();
        // LocalEnvironment.Build() runs once, when the tool is first resolved, and its result
        // stays fixed for this singleton.
        services.AddSingleton(sp => new ReadFileTool(sp.GetRequiredService<PathPolicy>(), LocalEnvironment.Build()));
        services.AddSingleton<ApprovalRegistry>(sp => new ApprovalRegistry(sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<PowerShellRunner>();
        services.AddSingleton<IToolHost, ToolHost>();
        // One instance: the shell, the Checkup view and its templates all resolve it. It starts
        // with the saved "Allow remote checkups" choice; Settings updates it on save.
        services.AddSingleton(sp =>
        {
            // ActivatorUtilities fills the constructor from the container without looking up
            // CheckupViewModel itself; asking the provider for CheckupViewModel here would call
            // this same factory again.
            var checkup = ActivatorUtilities.CreateInstance<CheckupViewModel>(sp);
            checkup.AllowRemoteCheckups = sp.GetRequiredService<ISettingsService>().Current.AllowRemoteCheckups;
            return checkup;
        });
        // IHealthScoreSource resolves to the same CheckupViewModel instance, not a second one, so
        // both share state.
        services.AddSingleton<IHealthScoreSource>(sp => sp.GetRequiredService<CheckupViewModel>());
        services.AddSingleton<MetricsReporter>();

        return services;
    }

    /// <summary>
    /// The settings are read when the factory builds a handler, not per request, so a changed
    /// TrustSelfSignedCerts affects only handlers built afterwards.
    /// </summary>
    private static HttpClientHandler CreateDevCertHandler(IServiceProvider sp)
    {
        var handler = new HttpClientHandler();
        var opts = sp.GetRequiredService<ISettingsService>().Current;
        // Only a server on this machine, such as a development hub, may present a certificate
        // whose chain does not verify; any other host still needs a trusted one.
        if (opts.TrustSelfSignedCerts)
            handler.ServerCertificateCustomValidationCallback =
                (message, cert, chain, errors) =>
                    errors == SslPolicyErrors.None ||
                    (errors == SslPolicyErrors.RemoteCertificateChainErrors && message.RequestUri is { IsLoopback: true });
        return handler;
    }
}
