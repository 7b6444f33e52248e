using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Stubs.AgentHub;

namespace PCHealthAI.Tests.Agent;

/// <summary>
/// The stand-in hub started in-process on a free loopback port, with the device's hub address
/// pointed at it. HubUrl is process-wide, so tests that use it run in the "Hub" collection.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public WebApplication App { get; }
    public string Url { get; }
    public HubState State => App.Services.GetRequiredService<HubState>();
    public string IdentityDir { get; } = Path.Combine(TestEnvironment.Root, "identity-" + Guid.NewGuid().ToString("N"));

    private StandIn(WebApplication app)
    {
        App = app;
        Url = app.Urls.First();
        HubUrl.BaseUrl = Url;
    }

    public static async Task<StandIn> StartAsync()
    {
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--DevicesFile", ""], b => b.Logging.ClearProviders());
        await app.StartAsync();
        return new StandIn(app);
    }

    public static DeviceManifest Manifest(IReadOnlyList<FixDescriptor>? fixes = null) =>
        new("test-pc", "3.0.0", "Linux", MachineType.Desktop, fixes ?? []);

    public AgentConnection Connection(ILogger<AgentConnection>? logger = null) =>
        new(new DeviceIdentityStore(IdentityDir), new HttpClient(), logger ?? NullLogger<AgentConnection>.Instance);

    /// <summary>Waits until the condition holds, polling; fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(25);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>Keeps what a component logged, so a test can see a step that raises no event.</summary>
public sealed class ListLogger<T> : ILogger<T>
{
    public List<string> Lines { get; } = [];
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Lines) Lines.Add(formatter(state, exception));
    }
}

[CollectionDefinition("Hub", DisableParallelization = true)]
public class HubCollection { }
