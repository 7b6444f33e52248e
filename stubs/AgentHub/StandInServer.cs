using System.Text.Json;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Stubs.AgentHub;

/// <summary>Builds the stand-in hub; tests start it in-process on a free loopback port.</summary>
public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5443";

    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // --urls (or ASPNETCORE_URLS) wins; otherwise the address the app's ServerUrl setting is told to use.
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.Services.AddSingleton<HubState>();
        builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions = new JsonSerializerOptions(AgentJson.Options));
        configure?.Invoke(builder);

        var app = builder.Build();
        app.UseWebSockets();
        app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));
        app.MapPost("/api/devices/register", async (HttpRequest request, HubState state) =>
        {
            var manifest = await request.ReadFromJsonAsync<DeviceManifest>(AgentJson.Options);
            if (manifest is null) return Results.BadRequest();
            var identity = state.RegisterDevice(manifest);
            return Results.Json(new { deviceId = identity.Id, token = identity.Token }, AgentJson.Options);
        });
        app.MapHub<AgentHub>("/hubs/agent");
        return app;
    }
}
