/*
 * Registers the fix modules and the remediation service in a dependency injection container.
 * AddRemediator makes one instance from each entry of DefaultModules and registers it as a
 * singleton IFixModule. It then registers an IRemediationService factory that, when first
 * resolved, collects every IFixModule registration and an optional backup service. Because
 * TryAddSingleton is used, an IRemediationService registered earlier is kept and this factory is
 * ignored.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PCHealthAI.Remediator.Modules;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Infrastructure.Backup;
using System.Collections.Generic;

namespace PCHealthAI.Remediator.DependencyInjection;

public static class RemediatorServiceExtensions
{
    /// <summary>
    /// Each call enumerates DefaultModules again, so calling this twice adds a second set of module
    /// instances, while the service registration from the first call stays.
    /// </summary>
    public static IServiceCollection AddRemediator(this IServiceCollection services)
    {
        foreach (var module in DefaultModules())
            services.AddSingleton(module);

        // GetServices returns every IFixModule registered in the container in registration order,
        // including any registered outside this method, and GetService yields null when no
        // IBackupService is registered.
        services.TryAddSingleton<IRemediationService>(sp =>
            new RemediationService(sp.GetServices<IFixModule>(), sp.GetService<IBackupService>()));

        return services;
    }

    /// <summary>
    /// A fresh set of instances is created on every enumeration, in a fixed order. Static factory
    /// calls build one module class configured for different actions. For example, TpmBypass and
    /// SetupBypass produce two Win11BypassModule objects that differ only in ActionId.
    /// </summary>
    public static IEnumerable<IFixModule> DefaultModules()
    {
        yield return new TempFileCleaner();
        yield return new BrowserCacheCleaner();
        yield return new StartupManagerDisable();
        yield return new RamFlusher();
        yield return new PowerPlanModule();
        yield return RegistryTweakModule.DisableGameBar();
        yield return RegistryTweakModule.DisableGameDVR();
        yield return RegistryTweakModule.DisableFullscreenOptimizations();

        yield return RegistryTweakModule.SetGpuScheduling();
        yield return RegistryTweakModule.DisableNagle();
        yield return RegistryTweakModule.DisableNetworkThrottling();
        yield return RegistryTweakModule.DisableCortana();
        yield return RegistryTweakModule.DisableTelemetry();
        yield return RegistryTweakModule.DisableSuperfetch();
        yield return new DefragModule();
        yield return ServiceManagerModule.Disable();
        yield return ServiceManagerModule.Enable();

        yield return NetworkOptimizerModule.FlushDns();
        yield return NetworkOptimizerModule.ResetWinsock();
        yield return NetworkOptimizerModule.TcpTuning();
        yield return new PowerPlanManagerModule();
        yield return GpuOptimizationModule.PerformanceMode();
        yield return GpuOptimizationModule.PowerLimit();

        yield return new RegistryCleanerModule();
        yield return NetworkEditorModule.SetStaticIp();
        yield return NetworkEditorModule.SetDhcp();
        yield return NetworkEditorModule.SetDnsServers();
        yield return NetworkEditorModule.EnableAdapter();
        yield return NetworkEditorModule.DisableAdapter();
        yield return Win11BypassModule.TpmBypass();
        yield return Win11BypassModule.SetupBypass();
        yield return new FirewallModule();
        yield return new AppCacheCleaner();
        yield return new RecycleBinCleaner();
        yield return new WindowsUpdateCleaner();
        yield return new DiskCleanAllModule();
        yield return new RegistryTweakAllModule();
    }
}
