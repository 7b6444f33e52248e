using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Stubs.AgentHub;

/// <summary>
/// The stand-in's plain scripted checkup: the user's message and narration, then tool steps (a
/// read-only command, a file read when one is configured, a command that needs permission, one the
/// hub passes as read-only that the device must flag, a fix from the device's manifest, and a
/// question), then a summary built from what the device returned and decided, and Idle.
/// </summary>
public sealed class CheckupScript(HubState state, IHubContext<AgentHub> hub, Session session, Device device)
{
    private readonly List<ReportFixedItem> _fixed = [];
    private readonly List<ReportCallItem> _needsYourCall = [];
    private readonly List<string> _ran = [];
    private string? _runningCall;

    private static string NewId() => Guid.NewGuid().ToString("N");

    private IClientProxy? Client => device.ConnectionId is { } c ? hub.Clients.Client(c) : null;

    /// <summary>Opens a live session for the device with its script.</summary>
    public static Session Open(HubState state, IHubContext<AgentHub> hub, Device device)
    {
        var session = new Session(NewId(), device.Id);
        session.Script = new CheckupScript(state, hub, session, device);
        state.Sessions[session.Id] = session;
        device.LiveSessionId = session.Id;
        return session;
    }

    /// <summary>Keeps the event and sends it live to the device when it is connected.</summary>
    private async Task EmitAsync(string type, object? payload = null)
    {
        var e = state.Append(session, type, payload);
        if (Client is { } client) await client.SendAsync("Event", e);
    }

    /// <summary>Sends one tool call to the device and waits for its result.</summary>
    public static async Task<ToolResult> CallToolAsync(HubState state, IHubContext<AgentHub> hub, Device device, ToolCall call, CancellationToken ct)
    {
        var result = state.Expect(call.CallId);
        await hub.Clients.Client(device.ConnectionId!).SendAsync("ExecuteTool", call, ct);
        return (ToolResult)await result.WaitAsync(ct);
    }

    public async Task RunAsync(string complaint)
    {
        var ct = session.Stop.Token;
        try
        {
            await EmitAsync("UserMessage", new { messageId = NewId(), text = complaint, source = "device" });
            await EmitAsync("Narration", new { text = "Let me take a look at your PC. " });

            await StepAsync("run_powershell", "Five largest processes", "memory", new
            {
                command = "Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 5 Name, Id, WorkingSet64 | Format-Table -AutoSize",
            }, ToolVerdict.ReadOnly, null, ct);
            if (state.ReadFilePath is { } path)
                await StepAsync("read_file", $"Read {Path.GetFileName(path)}", "crashes", new { path, maxLines = 20, tail = true }, ToolVerdict.ReadOnly, null, ct);
            await StepAsync("run_powershell", "Count everything in your home folder, hidden items too", "disk", new
            {
                command = "Get-ChildItem -Path $HOME -Force | Measure-Object | Select-Object Count",
            }, ToolVerdict.NeedsPermission, "Lists hidden files in your home folder", ct);
            // The hub passes this as read-only; ForEach-Object is not in the device's catalogue.
            await StepAsync("run_powershell", "Names of three running processes", "memory", new
            {
                command = "Get-Process | Select-Object -First 3 | ForEach-Object { $_.Name }",
            }, ToolVerdict.ReadOnly, null, ct);
            if (PickFix() is { } fix)
                await StepAsync("apply_fix", fix.Description, "disk", new { fix = fix.Name, args = new { } }, ToolVerdict.NeedsPermission, fix.Description, ct, fix);
            await AskAsync("Does the slowness happen mostly while gaming?", ["Yes", "No", "Not sure"], ct);
            await FinishAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>A checkup an admin started: it runs only once the person at the PC consents.</summary>
    public async Task RunForAdminAsync(string admin)
    {
        var consent = state.Expect("consent:" + session.Id);
        await Client!.SendAsync("AskConsent", session.Id, admin);
        var accepted = (bool)await consent.WaitAsync(session.Stop.Token);
        await EmitAsync("ConsentAnswered", new { accepted });
        if (!accepted)
        {
            await EndAsync();
            return;
        }
        await EmitAsync("AdminJoined", new { name = admin });
        await RunAsync($"Checkup started by {admin}");
    }

    /// <summary>The device's own harmless fix when it offers it, else its first fix that takes no arguments.</summary>
    private FixDescriptor? PickFix() =>
        device.Manifest.Fixes.FirstOrDefault(f => f.Name == "flush_dns")
        ?? device.Manifest.Fixes.FirstOrDefault(f => !f.InputSchema.TryGetProperty("required", out _));

    private async Task StepAsync(string tool, string title, string area, object args, ToolVerdict verdict,
        string? askHeadline, CancellationToken ct, FixDescriptor? fix = null)
    {
        var callId = NewId();
        var argsJson = JsonSerializer.Serialize(args, AgentJson.Options);
        var command = tool == "run_powershell" ? JsonDocument.Parse(argsJson).RootElement.GetProperty("command").GetString()! : "";
        await EmitAsync("ToolStarted", new
        {
            callId, name = tool, title, area,
            permission = askHeadline is null ? "read_only" : "asked",
            commandText = command,
        });

        Task<object>? decision = null;
        string? requestId = null;
        if (askHeadline is not null)
        {
            requestId = NewId();
            var request = new PermissionRequest(requestId, session.Id, callId,
                fix is null ? PermissionKind.Command : PermissionKind.Fix, askHeadline, title, command,
                fix?.Name ?? "", argsJson, fix?.UndoNote ?? "", fix?.RiskTier ?? RiskLevel.Low,
                fix?.Name ?? command, fix is null, false);
            decision = state.Expect(requestId);
            await Client!.SendAsync("RequestPermission", request, ct);
            await EmitAsync("PermissionAsked", request);
        }

        var watch = Stopwatch.StartNew();
        _runningCall = callId;
        var resultTask = CallToolAsync(state, hub, device, new ToolCall(callId, tool, argsJson, verdict, 30), ct);
        if (decision is not null)
        {
            var d = (PermissionDecision)await decision.WaitAsync(ct);
            await EmitAsync("PermissionAnswered", new { requestId, choice = d.Choice, by = "device" });
        }
        var result = await resultTask;
        var outcome = Outcome(result);
        await EmitAsync("ToolFinished", new { callId, isError = result.IsError, elapsedMs = watch.ElapsedMilliseconds, outcome });
        _ran.Add(title);

        if (result.IsError)
        {
            _needsYourCall.Add(new ReportCallItem(title, outcome, $"Please {char.ToLowerInvariant(title[0])}{title[1..]}"));
            return;
        }
        if (fix is not null)
        {
            await EmitAsync("FixApplied", new { fix = fix.Name, undoable = fix.Undoable });
            _fixed.Add(new ReportFixedItem(fix.Description, fix.UndoNote.Length > 0 ? fix.UndoNote : null));
        }
        else
        {
            await EmitAsync("Finding", new { id = NewId(), area, severity = "info", title, detail = outcome });
        }
    }

    /// <summary>The first line of what the tool returned, or its error.</summary>
    private static string Outcome(ToolResult result)
    {
        using var doc = JsonDocument.Parse(result.ResultJson);
        var root = doc.RootElement;
        string? text = root.TryGetProperty("error", out var e) ? e.GetString()
            : root.TryGetProperty("output", out var o) ? o.GetString()
            : root.TryGetProperty("text", out var t) ? t.GetString()
            : root.TryGetProperty("message", out var m) ? m.GetString() : null;
        var lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // A table's first row is more telling than its header.
        var rule = lines.FindIndex(l => l.Trim('-', ' ').Length == 0);
        var line = rule >= 0 && rule + 1 < lines.Count ? lines[rule + 1] : lines.FirstOrDefault() ?? "done";
        return line.Length > 160 ? line[..160] : line;
    }

    private async Task AskAsync(string text, string[] options, CancellationToken ct)
    {
        var questionId = NewId();
        var answer = state.Expect(questionId);
        await Client!.SendAsync("RequestAnswer", session.Id, questionId, text, options, ct);
        await EmitAsync("QuestionAsked", new { questionId, text, options });
        var reply = (string)await answer.WaitAsync(ct);
        await EmitAsync("QuestionAnswered", new { questionId, answer = reply });
        if (reply == "Yes")
            _nextSteps.Add("Try the Gaming Profiles page before your next game.");
    }

    private readonly List<string> _nextSteps = [];

    private ReportPayload BuildSummary() => new(
        $"I ran {_ran.Count} checks, made {_fixed.Count} change{(_fixed.Count == 1 ? "" : "s")}"
        + (_needsYourCall.Count > 0 ? $" and left {_needsYourCall.Count} for you to decide." : "."),
        _fixed.ToList(),
        _needsYourCall.ToList(),
        [.. _nextSteps, "Run a checkup again if the problem comes back."]);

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
        if (_runningCall is { } callId && Client is { } client) await client.SendAsync("CancelTool", callId, "interrupted");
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
