using System.Security.Cryptography;
using System.Text.Json;
using PCHealthAI.Domain.Models;
using Microsoft.AspNetCore.SignalR;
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
        // A device manifest lists every fix with its schema, well past SignalR's 32 KB default.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024).AddJsonProtocol(o => o.PayloadSerializerOptions = new JsonSerializerOptions(AgentJson.Options));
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
        // An admin starts a checkup on a device; it runs once the person at the PC consents.
        app.MapPost("/api/devices/{deviceId}/checkups", (string deviceId, string? admin, HubState state, IHubContext<AgentHub> hub) =>
        {
            if (!state.Devices.TryGetValue(deviceId, out var device) || device.ConnectionId is null) return Results.NotFound();
            if (device.LiveSessionId is not null) return Results.Conflict();
            var session = CheckupScript.Open(state, hub, device);
            _ = Task.Run(() => session.Script!.RunForAdminAsync(admin ?? "Admin"));
            return Results.Json(new { sessionId = session.Id }, AgentJson.Options);
        });
        // Updates: with --UpdateFile and --UpdateVersion set, that file is offered as the new
        // installer, with its SHA-256; otherwise there is no update.
        app.MapGet("/api/update/check", (HttpRequest request) =>
        {
            var file = app.Configuration["UpdateFile"];
            var version = app.Configuration["UpdateVersion"];
            if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(version) || !File.Exists(file))
                return Results.Json(new UpdateCheckResult());
            return Results.Json(new UpdateCheckResult
            {
                IsUpdateAvailable = version != request.Query["currentVersion"],
                LatestVersion = version,
                DownloadUrl = $"{request.Scheme}://{request.Host}/api/update/download",
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
                ReleaseNotes = $"PCHealthAI {version}",
                Changelog = [new ChangelogEntry { Version = version, Description = "Served by the stand-in hub." }],
            });
        });
        app.MapGet("/api/update/download", () =>
            app.Configuration["UpdateFile"] is { Length: > 0 } file && File.Exists(file)
                ? Results.File(file, "application/octet-stream", Path.GetFileName(file))
                : Results.NotFound());
        var state = app.Services.GetRequiredService<HubState>();
        state.ReadFilePath = app.Configuration["ReadFile"];
        // --DevicesFile "" keeps devices in memory only, as the tests do.
        state.DevicesFile = app.Configuration["DevicesFile"] ?? Path.Combine(Path.GetTempPath(), "pchealthai-agenthub-devices.json");
        if (state.DevicesFile.Length == 0) state.DevicesFile = null;
        state.LoadDevices();
        return app;
    }
}
