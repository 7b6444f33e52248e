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

namespace PCHealthAI.Core.DependencyInjection;

public static class CoreServiceExtensions
{
    public static IServiceCollection AddCore(this IServiceCollection services)
    {
        // ── Navigation ────────────────────────────────────────────────────────
        services.AddSingleton<INavigationService, NavigationService>();

        // ── Shared data ───────────────────────────────────────────────────────
        services.AddSingleton<IScanDataService, ScanDataService>();

        // ── Infrastructure services ───────────────────────────────────────────
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<INotificationService, NotificationService>();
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
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<AiScanViewModel>();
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

        return services;
    }

    private static HttpClientHandler CreateDevCertHandler(IServiceProvider sp)
    {
        var handler = new HttpClientHandler();
        var opts = sp.GetRequiredService<ISettingsService>().Current;
        if (opts.TrustSelfSignedCerts)
            handler.ServerCertificateCustomValidationCallback =
                (message, cert, chain, errors) =>
                    errors == SslPolicyErrors.None ||
                    errors == SslPolicyErrors.RemoteCertificateChainErrors;
        return handler;
    }
}
