using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Remediator;

namespace PCHealthAI.Agent.Tools;

/// <summary>What the Checkup screen needs of the tool host: a way to hand it the user's decisions, and the local cards it raises.</summary>
public interface IToolHost
{
    event Action<PermissionRequest>? LocalCardNeeded;
    void BindApproval(PermissionDecision decision, PermissionRequest request);
}

/// <summary>
/// Runs the hub's tool calls on this PC: run_powershell {command}, read_file {path, maxLines?,
/// tail?} and apply_fix {fix, args?}. Commands are classified again here, with this machine's
/// environment; one that either side flags runs only after the user allows this call and this
/// operation, and apply_fix always waits for that. Every outcome, failures included, goes back
/// as a ToolResult, since nothing else reaches the hub.
/// </summary>
public sealed class ToolHost : IToolHost
{
    public const string LocalRequestPrefix = "local-";

    private readonly IAgentConnection _connection;
    private readonly CommandClassifier _classifier;
    private readonly ReadFileTool _readFile;
    private readonly IRemediationService _remediation;
    private readonly ApprovalRegistry _approvals;
    private readonly PowerShellRunner _runner;
    private readonly ILogger<ToolHost> _logger;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Cts, string? Reason)> _calls = new();

    public ToolHost(IAgentConnection connection, CommandClassifier classifier, ReadFileTool readFile,
        IRemediationService remediation, ApprovalRegistry approvals, PowerShellRunner runner,
        ILogger<ToolHost> logger, TimeProvider? timeProvider = null)
    {
        _connection = connection;
        _classifier = classifier;
        _readFile = readFile;
        _remediation = remediation;
        _approvals = approvals;
        _runner = runner;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
        // Nothing else attaches the host: without these the connection only logs each call.
        _connection.ExecuteToolRequested += ExecuteAsync;
        _connection.CancelToolRequested += CancelAsync;
    }

    public event Action<PermissionRequest>? LocalCardNeeded;

    /// <summary>Local cards never reach the hub, so their decisions must not be sent to it.</summary>
    public static bool IsLocalRequest(string requestId) => requestId.StartsWith(LocalRequestPrefix, StringComparison.Ordinal);

    public void BindApproval(PermissionDecision decision, PermissionRequest request) => _approvals.Bind(decision, request);

    public async Task ExecuteAsync(ToolCall call)
    {
        var cts = new CancellationTokenSource();
        _calls[call.CallId] = (cts, null);
        ToolResult result;
        try
        {
            result = call.Name switch
            {
                "run_powershell" => await RunPowerShellAsync(call, cts.Token),
                "read_file" => ReadFile(call),
                "apply_fix" => await ApplyFixAsync(call, cts.Token),
                _ => Error(call, $"unknown tool: {call.Name}"),
            };
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            result = Error(call, $"cancelled: {(_calls.TryGetValue(call.CallId, out var c) ? c.Reason : null) ?? "by the hub"}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "tool call {CallId} ({Name}) failed", call.CallId, call.Name);
            result = Error(call, ex.Message);
        }
        finally
        {
            _calls.TryRemove(call.CallId, out _);
            cts.Dispose();
        }
        await _connection.SendToolResultAsync(result);
    }

    /// <summary>Stops a waiting or running call; an unknown call id is ignored.</summary>
    public Task CancelAsync(string callId, string reason)
    {
        if (_calls.TryGetValue(callId, out var entry) && _calls.TryUpdate(callId, (entry.Cts, reason), entry))
        {
            try { entry.Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        return Task.CompletedTask;
    }

    private ToolResult ReadFile(ToolCall call)
    {
        var outcome = _readFile.Execute(call.ArgsJson);
        return new ToolResult(call.CallId, outcome.ResultJson, outcome.IsError);
    }

    private async Task<ToolResult> RunPowerShellAsync(ToolCall call, CancellationToken ct)
    {
        using var args = JsonDocument.Parse(call.ArgsJson);
        var command = args.RootElement.ValueKind == JsonValueKind.Object && args.RootElement.TryGetProperty("command", out var c)
                      && c.ValueKind == JsonValueKind.String ? c.GetString()! : "";
        if (string.IsNullOrWhiteSpace(command)) return Error(call, "run_powershell needs a command.");

        var local = _classifier.Classify(command, LocalEnvironment.Build());
        if (call.Verdict != ToolVerdict.ReadOnly || local.Verdict != ToolVerdict.ReadOnly)
        {
            // The hub asked the user itself when it marked the call; a call only this PC flags
            // gets a card here, answered on this PC alone.
            Func<PermissionRequest>? localCard = call.Verdict == ToolVerdict.ReadOnly
                ? () => new PermissionRequest(LocalRequestPrefix + Guid.NewGuid().ToString("N"), _connection.LiveSessionId ?? "",
                    call.CallId, PermissionKind.Command, local.Reason, "Run a PowerShell command on this PC", command, "",
                    call.ArgsJson, "", local.Triggers.Any(t => t.Code == TriggerCode.SecurityFeature) ? RiskLevel.High : RiskLevel.Medium,
                    command, false, local.Triggers.Any(t => t.Code == TriggerCode.SecurityFeature))
                : null;
            if (await ApprovalErrorAsync(call, r => r.Kind == PermissionKind.Command && r.CommandText == command, localCard, ct) is { } refused)
                return Error(call, refused);
        }

        // The smaller timeout wins, counted from the start of the run, not from the wait for a person.
        var seconds = call.TimeoutSeconds > 0 ? Math.Min(call.TimeoutSeconds, local.TimeoutSeconds) : local.TimeoutSeconds;
        return await RunCommandAsync(call, command, seconds, ct);
    }

    private async Task<ToolResult> RunCommandAsync(ToolCall call, string command, int seconds, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(seconds));
        var kept = new HeadTail(AppConstants.ToolResultHeadBytes, AppConstants.ToolResultTailBytes);
        long total = 0, streamed = 0;
        bool killed = false, hadErrors = false;
        string? stopped = null;

        await using (var batcher = new OutputBatcher(call.CallId, _connection.SendToolOutputAsync, _time, _logger,
                         AppConstants.ToolOutputFlushMs, AppConstants.ToolOutputChunkBytes))
        {
            try
            {
                hadErrors = await _runner.RunAsync(command, async line =>
                {
                    var bytes = Encoding.UTF8.GetByteCount(line.Text) + 1;
                    total += bytes;
                    kept.Add(line.Text, bytes);
                    // Streaming stops at its cap; the result still keeps the head and the tail.
                    if (streamed + bytes <= AppConstants.ToolOutputStreamMaxBytes)
                    {
                        streamed += bytes;
                        await batcher.AddAsync(line);
                    }
                    if (total > AppConstants.ToolOutputKillBytes && !killed)
                    {
                        killed = true;
                        limit.Cancel();
                    }
                }, limit.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                stopped = killed
                    ? $"stopped: output passed {AppConstants.ToolOutputKillBytes / (1024 * 1024)} MB"
                    : $"timed out after {seconds}s";
            }
            await batcher.CompleteAsync();
        }

        var body = new Dictionary<string, object?>
        {
            ["output"] = kept.ToString(),
            ["truncated"] = kept.Truncated,
            ["hadErrors"] = hadErrors,
        };
        if (stopped is not null) body["error"] = stopped;
        return new ToolResult(call.CallId, JsonSerializer.Serialize(body, AgentJson.Options), stopped is not null);
    }

    private async Task<ToolResult> ApplyFixAsync(ToolCall call, CancellationToken ct)
    {
        using var args = JsonDocument.Parse(call.ArgsJson);
        var root = args.RootElement;
        var fix = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("fix", out var f) && f.ValueKind == JsonValueKind.String
            ? f.GetString()! : "";
        if (!_remediation.TryGetByName(fix, out _)) return Error(call, $"unknown fix: {fix}");
        var fixArgs = FixArgsConverter.ToStringArgs(root.TryGetProperty("args", out var a) ? a : default);

        // A fix always waits for the user; the approval must name this fix with these arguments.
        if (await ApprovalErrorAsync(call, r => r.Kind == PermissionKind.Fix && r.FixName == fix && r.ArgsJson == call.ArgsJson, null, ct) is { } refused)
            return Error(call, refused);

        var result = await _remediation.ApplyFixAsync(fix, fixArgs);
        var body = new { status = result.Status, message = result.Message, error = result.Error,
            before = result.BeforeMetric, after = result.AfterMetric, backupId = result.BackupId };
        return new ToolResult(call.CallId, JsonSerializer.Serialize(body, AgentJson.Options), result.Status != FixStatus.Success);
    }

    /// <summary>
    /// Waits, with no timeout, for the decision on this call, raising a local card first when one
    /// is given. Null when the decision allows this very operation, else why not.
    /// </summary>
    private async Task<string?> ApprovalErrorAsync(ToolCall call, Func<PermissionRequest, bool> sameOperation,
        Func<PermissionRequest>? localCard, CancellationToken ct)
    {
        if (!_approvals.TryTake(call.CallId, out var approval))
        {
            if (localCard is not null) LocalCardNeeded?.Invoke(localCard());
            approval = await _approvals.WaitAsync(call.CallId, ct);
        }
        if (approval!.Request.CallId != call.CallId || !sameOperation(approval.Request))
            return "refused: the decision was for a different operation";
        return approval.IsAllow ? null : "denied by the user";
    }

    private static ToolResult Error(ToolCall call, string message) =>
        new(call.CallId, JsonSerializer.Serialize(new { error = message }, AgentJson.Options), true);

    /// <summary>The first and last bytes of the output, with a marker where lines were left out.</summary>
    private sealed class HeadTail(int headBytes, int tailBytes)
    {
        private readonly List<string> _head = [];
        private readonly Queue<(string Text, int Bytes)> _tail = new();
        private int _headUsed, _tailUsed, _omitted;
        private bool _headFull;

        public bool Truncated => _omitted > 0;

        public void Add(string line, int bytes)
        {
            if (!_headFull && _headUsed + bytes <= headBytes)
            {
                _head.Add(line);
                _headUsed += bytes;
                return;
            }
            _headFull = true;
            _tail.Enqueue((line, bytes));
            _tailUsed += bytes;
            while (_tailUsed > tailBytes && _tail.Count > 0)
            {
                _tailUsed -= _tail.Dequeue().Bytes;
                _omitted++;
            }
        }

        public override string ToString() => string.Join('\n', _omitted > 0
            ? _head.Append($"... [{_omitted} lines omitted] ...").Concat(_tail.Select(t => t.Text))
            : _head.Concat(_tail.Select(t => t.Text)));
    }
}
