using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Agent.Metrics;
using PCHealthAI.App.Views;
using PCHealthAI.Core.DependencyInjection;
using PCHealthAI.Core.Services;
using PCHealthAI.Core.ViewModels;
using PCHealthAI.Core.ViewModels.Checkup;
using PCHealthAI.Infrastructure.DependencyInjection;
using PCHealthAI.Infrastructure.Logging;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.App;

public partial class App : Application
{
    /// <summary>The one container; views and dialogs resolve their view models from it.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Built here, on the UI thread: view models capture its SynchronizationContext.
        Services = new ServiceCollection().AddLogging().AddInfrastructure().AddCore().BuildServiceProvider();
        var settings = Services.GetRequiredService<ISettingsService>();
        await settings.LoadAsync();
        LoggingService.Initialize(settings.Current.LogLevel);
        // Every server address the device uses comes from the ServerUrl setting.
        HubUrl.BaseUrl = settings.Current.ServerUrl;

        var window = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        MainWindow = window;
        window.Show();

        var connection = Services.GetRequiredService<IAgentConnection>();
        var manifests = Services.GetRequiredService<DeviceManifestProvider>();
        Services.GetRequiredService<CheckupViewModel>().RetryConnection = () => ConnectAsync(connection, manifests);
        Services.GetRequiredService<MetricsReporter>().Start();
        await ConnectAsync(connection, manifests);
    }

    private static async Task ConnectAsync(IAgentConnection connection, DeviceManifestProvider manifests)
    {
        try
        {
            await connection.StartAsync(manifests.Current ?? await manifests.BuildAsync(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The connection keeps retrying on its own; the Checkup screen shows it offline meanwhile.
            LoggingService.Logger.Warning(ex, "The agent hub could not be reached");
        }
    }
}
