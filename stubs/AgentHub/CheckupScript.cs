using Microsoft.AspNetCore.SignalR;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Stubs.AgentHub;

/// <summary>
/// The stand-in's plain scripted checkup. It emits the user's message and narration, then a
/// summary and Idle; the summary is built from what the device returned.
/// </summary>
public sealed class CheckupScript(HubState state, IHubContext<AgentHub> hub, Session session, Device device)
{
    private readonly List<ReportFixedItem> _fixed = [];
    private readonly List<ReportCallItem> _needsYourCall = [];
    private readonly List<string> _findings = [];

    private static string NewId() => Guid.NewGuid().ToString("N");

    private IClientProxy? Client => device.ConnectionId is { } c ? hub.Clients.Client(c) : null;

    /// <summary>Keeps the event and sends it live to the device when it is connected.</summary>
    private async Task EmitAsync(string type, object? payload = null)
    {
        var e = state.Append(session, type, payload);
        if (Client is { } client) await client.SendAsync("Event", e);
    }

    public async Task RunAsync(string complaint)
    {
        var ct = session.Stop.Token;
        try
        {
            await EmitAsync("UserMessage", new { messageId = NewId(), text = complaint, source = "device" });
            await EmitAsync("Narration", new { text = "Let me take a look at your PC. " });
            ct.ThrowIfCancellationRequested();
            await FinishAsync();
        }
        catch (OperationCanceledException) { }
    }

    private ReportPayload BuildSummary() => new(
        _findings.Count == 0 && _fixed.Count == 0
            ? "I looked over your PC and found nothing that needs a change."
            : $"I ran {_findings.Count} checks and made {_fixed.Count} changes.",
        _fixed.ToList(),
        _needsYourCall.ToList(),
        ["Run a checkup again if the problem comes back."]);

    private async Task FinishAsync()
    {
        session.Summary = BuildSummary();
        await EmitAsync("Summary", session.Summary);
        await EmitAsync("Idle");
    }

    public async Task SteerAsync(string text)
    {
        var id = NewId();
        await EmitAsync("UserMessage", new { messageId = id, text, source = "device" });
        await EmitAsync("UserMessageDelivered", new { messageId = id });
        await EmitAsync("Narration", new { text = $"Noted: {text}. " });
    }

    public async Task InterruptAsync()
    {
        session.Stop.Cancel();
        await EmitAsync("Idle");
    }

    public async Task EndAsync()
    {
        session.Stop.Cancel();
        if (session.Ended) return;
        session.Ended = true;
        device.LastSummary = session.Summary ?? BuildSummary();
        device.LastSessionId = session.Id;
        device.LastAt = DateTimeOffset.UtcNow;
        device.LiveSessionId = null;
        await EmitAsync("Completed");
    }

    public Task RelayOutputAsync(ToolOutput output) =>
        EmitAsync("ToolOutput", new { callId = output.CallId, chunk = output.Chunk, isStderr = output.IsStderr });
}
