using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Infrastructure.Settings;
using PCHealthAI.Infrastructure.History;

namespace PCHealthAI.Infrastructure.DependencyInjection;

public static class InfrastructureServiceExtensions
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        // Singletons so each service's semaphore guards every caller in the process;
        // per-resolution instances would each get their own lock.
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IScanHistoryService, ScanHistoryService>();
        return services;
    }
}
