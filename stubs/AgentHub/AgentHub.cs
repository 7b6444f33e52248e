using Microsoft.AspNetCore.SignalR;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Stubs.AgentHub;

/// <summary>
/// The hub the device connects to. The device's token (access_token or "Authorization: Device")
/// names it; one connection per device, a second copy is refused at RegisterDevice.
/// </summary>
public sealed class AgentHub(HubState state, IHubContext<AgentHub> hubContext) : Hub
{
    public const string AnotherCopy = "Another copy of PCHealthAI is connected";

    private Device? Me => Context.Items.TryGetValue("device", out var d) ? d as Device : null;

    public override Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        var header = http?.Request.Headers.Authorization.ToString() ?? "";
        var token = http?.Request.Query["access_token"].ToString() is { Length: > 0 } q ? q
            : header.StartsWith("Device ", StringComparison.Ordinal) ? header["Device ".Length..] : null;
        var device = state.ByToken(token);
        if (device is null)
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        Context.Items["device"] = device;
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Me is { } device)
            lock (device)
                if (device.ConnectionId == Context.ConnectionId) device.ConnectionId = null;
        return base.OnDisconnectedAsync(exception);
    }

    public RegisterResult RegisterDevice(DeviceManifest manifest)
    {
        var device = Me!;
        lock (device)
        {
            if (device.ConnectionId is not null && device.ConnectionId != Context.ConnectionId)
                return new RegisterResult(false, AnotherCopy, null);
            device.ConnectionId = Context.ConnectionId;
            device.Manifest = manifest;
            return new RegisterResult(true, null, device.LiveSessionId);
        }
    }

    public void ReportMetrics(double cpu, double ram, double disk, int? healthScore, DateTimeOffset? scoreComputedAt) =>
        Me!.Metrics = (cpu, ram, disk, healthScore, scoreComputedAt);

    public StartResult StartCheckup(CheckupRequest request)
    {
        var device = Me!;
        if (device.LiveSessionId is not null) return new StartResult(null, "A checkup is already running on this PC");
        var session = CheckupScript.Open(state, hubContext, device);
        _ = Task.Run(() => session.Script!.RunAsync(request.Complaint ?? ""));
        return new StartResult(session.Id, null);
    }

    public Task Steer(string sessionId, string text) => Script(sessionId)?.SteerAsync(text) ?? Task.CompletedTask;

    public Task Interrupt(string sessionId, string? text) => Script(sessionId)?.InterruptAsync() ?? Task.CompletedTask;

    public Task EndCheckup(string sessionId) => Script(sessionId)?.EndAsync() ?? Task.CompletedTask;

    public AgentEvent[] GetSessionEvents(string sessionId, long fromSeq)
    {
        if (!state.Sessions.TryGetValue(sessionId, out var session) || session.DeviceId != Me!.Id) return [];
        lock (session.Events) return session.Events.Where(e => e.Seq >= fromSeq).ToArray();
    }

    public LastSessionInfo? GetLastSession() =>
        Me!.LastSummary is null ? null : new LastSessionInfo(Me.LastSessionId, Me.LastAt, Me.LastSummary);

    /// <summary>Relayed as an event: the device's screen renders events, never its own sends.</summary>
    public Task ToolOutput(ToolOutput output)
    {
        var chunks = state.Output.GetOrAdd(output.CallId, _ => []);
        lock (chunks) chunks.Add(output.Chunk);
        return state.Sessions.Values.FirstOrDefault(s => s.DeviceId == Me!.Id && s.Id == Me.LiveSessionId)?.Script?.RelayOutputAsync(output)
               ?? Task.CompletedTask;
    }

    public void ToolResult(ToolResult result) => state.Resolve(result.CallId, result);

    public void Decide(PermissionDecision decision) => state.Resolve(decision.RequestId, decision);

    public void AnswerQuestion(string sessionId, string questionId, string answer) => state.Resolve(questionId, answer);

    public void Consent(string sessionId, bool accepted) => state.Resolve("consent:" + sessionId, accepted);

    private CheckupScript? Script(string sessionId) =>
        state.Sessions.TryGetValue(sessionId, out var session) && session.DeviceId == Me!.Id ? session.Script : null;
}
