using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Agent.Tools;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;
using PCHealthAI.Remediator.Modules;
using PCHealthAI.Stubs.AgentHub;
using AgentHubType = PCHealthAI.Stubs.AgentHub.AgentHub;

namespace PCHealthAI.Tests.Agent;

[Collection("Hub")]
public class ToolHostTests : IAsyncLifetime
{
    /// <summary>
    /// This fix module records the parameters it was given and always reports success.
    /// </summary>
    private sealed class RecordingFix : IFixModule
    {
        public Dictionary<string, string>? Received { get; private set; }
        /// <summary>
        /// This is the module that "flush_dns" should reach, as
        /// Apply_fix_reaches_the_named_fix_with_its_arguments checks.
        /// </summary>
        public ActionId ActionId => ActionId.FlushDns;
        public bool RequiresAdmin => false;
        public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
        {
            Received = parameters;
            return Task.FromResult(new FixResult { ActionId = ActionId, Status = FixStatus.Success, Message = "flushed" });
        }
    }

    private StandIn _hub = null!;
    private AgentConnection _connection = null!;
    private ToolHost _host = null!;
    private readonly RecordingFix _fix = new();
    /// <summary>
    /// Filled from the host's event off the test thread, so every access is under a lock on the
    /// list.
    /// </summary>
    private readonly List<PermissionRequest> _localCards = [];

    public async Task InitializeAsync()
    {
        _hub = await StandIn.StartAsync();
        _connection = _hub.Connection();
        // The classifier, file reader and PowerShell runner are real; only the fix module is
        // replaced.
        _host = new ToolHost(_connection,
            new CommandClassifier(ReadOnlyCatalog.Load(), PathPolicy.Default, ProtectedTargets.Load()),
            new ReadFileTool(PathPolicy.Default, LocalEnvironment.Build()),
            new RemediationService([_fix]), new ApprovalRegistry(), new PowerShellRunner(), NullLogger<ToolHost>.Instance);
        _host.LocalCardNeeded += r => { lock (_localCards) _localCards.Add(r); };
        await _connection.StartAsync(StandIn.Manifest(), CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _connection.DisposeAsync();
        await _hub.DisposeAsync();
    }

    /// <summary>
    /// This sends the call straight to the device, bypassing the script. The 60 s token bounds the
    /// wait beyond the call's own 30 s timeout.
    /// </summary>
    private Task<ToolResult> Call(string tool, object args, ToolVerdict verdict, out ToolCall call, int timeout = 30)
    {
        call = new ToolCall(Guid.NewGuid().ToString("N"), tool, JsonSerializer.Serialize(args, AgentJson.Options), verdict, timeout);
        return CheckupScript.CallToolAsync(_hub.State, _hub.App.Services.GetRequiredService<IHubContext<AgentHubType>>(),
            _hub.State.Devices[_connection.DeviceId!], call, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
    }

    /// <summary>
    /// The request id is "req-" plus the call id, matching the decisions the tests bind. Its
    /// command is what the host compares against the call.
    /// </summary>
    private static PermissionRequest Request(ToolCall call, string command = "", string fix = "") =>
        new("req-" + call.CallId, "s", call.CallId, fix.Length > 0 ? PermissionKind.Fix : PermissionKind.Command,
            "h", "t", command, fix, call.ArgsJson, "", RiskLevel.Low, "", true, false);

    private static JsonElement Body(ToolResult result) => JsonDocument.Parse(result.ResultJson).RootElement;

    [Fact]
    public async Task A_read_only_command_streams_its_output_and_finishes()
    {
        // 3..1 sorts to 1, 2, 3, and the output joins those lines with "\n".
        var result = await Call("run_powershell", new { command = "3..1 | Sort-Object" }, ToolVerdict.ReadOnly, out var call);
        Assert.False(result.IsError, result.ResultJson);
        Assert.Equal("1\n2\n3", Body(result).GetProperty("output").GetString());
        // The chunks the device streamed are kept by call id, separately from the final result.
        Assert.Contains("3", string.Concat(_hub.State.Output[call.CallId]));
    }

    [Fact]
    public async Task A_needs_permission_command_runs_after_an_allow_and_is_refused_after_a_deny()
    {
        const string command = "Get-ChildItem -Path $HOME -Force | Measure-Object | Select-Object -ExpandProperty Count";
        var allowed = Call("run_powershell", new { command }, ToolVerdict.NeedsPermission, out var first);
        // A 200 ms pause shows the call is still waiting for an approval, though it cannot prove
        // it would wait forever.
        await Task.Delay(200);
        Assert.False(allowed.IsCompleted);
        _host.BindApproval(new PermissionDecision("req-" + first.CallId, PermissionChoice.AllowOnce), Request(first, command));
        Assert.False((await allowed).IsError);

        var denied = Call("run_powershell", new { command }, ToolVerdict.NeedsPermission, out var second);
        _host.BindApproval(new PermissionDecision("req-" + second.CallId, PermissionChoice.Deny), Request(second, command));
        var result = await denied;
        Assert.True(result.IsError);
        Assert.Contains("denied", Body(result).GetProperty("error").GetString());

        // An allow given for another command does not run this one.
        var other = Call("run_powershell", new { command }, ToolVerdict.NeedsPermission, out var third);
        // The approval names "Get-Date" while the call runs the Get-ChildItem command, so the host
        // refuses it.
        _host.BindApproval(new PermissionDecision("req-" + third.CallId, PermissionChoice.AllowOnce), Request(third, "Get-Date"));
        Assert.Contains("different operation", Body(await other).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_command_only_the_device_flags_raises_a_local_card_and_waits()
    {
        // The hub marks this read-only, but ForEach-Object is not in the device's catalogue, so
        // the device classifier flags it.
        const string command = "1..3 | ForEach-Object { $_ * 2 }";
        var running = Call("run_powershell", new { command }, ToolVerdict.ReadOnly, out var call);
        // The card is raised on the device itself, and IsLocalRequest recognises its id.
        await StandIn.Until(() => { lock (_localCards) return _localCards.Count == 1; });
        var card = _localCards[0];
        Assert.True(ToolHost.IsLocalRequest(card.RequestId));
        Assert.Equal(command, card.CommandText);
        Assert.False(running.IsCompleted);

        // Approving the card under its own request id lets the waiting command run.
        _host.BindApproval(new PermissionDecision(card.RequestId, PermissionChoice.AllowOnce), card);
        Assert.Equal("2\n4\n6", Body(await running).GetProperty("output").GetString());
    }

    [Fact]
    public async Task Apply_fix_reaches_the_named_fix_with_its_arguments()
    {
        // The nested args reach the fix module as a string dictionary, hence "reason" = "test".
        var running = Call("apply_fix", new { fix = "flush_dns", args = new { reason = "test" } }, ToolVerdict.NeedsPermission, out var call);
        _host.BindApproval(new PermissionDecision("req-" + call.CallId, PermissionChoice.AllowOnce), Request(call, fix: "flush_dns"));
        var result = await running;
        Assert.False(result.IsError, result.ResultJson);
        Assert.Equal("test", _fix.Received?["reason"]);
        // An unknown fix name ends in an error result; no approval is bound for this call.
        Assert.True((await Call("apply_fix", new { fix = "no_such_fix" }, ToolVerdict.NeedsPermission, out _)).IsError);
    }

    [Fact]
    public async Task Read_file_returns_the_files_lines()
    {
        var file = Path.Combine(TestEnvironment.Root, "hub-read.log");
        await File.WriteAllLinesAsync(file, ["first", "second", "third"]);
        // With tail true and maxLines 2, the last two of the three lines are kept.
        var result = await Call("read_file", new { path = file, maxLines = 2, tail = true }, ToolVerdict.ReadOnly, out _);
        // read_file returns its lines under "text", not "output".
        Assert.Equal("second\nthird", Body(result).GetProperty("text").GetString());
    }

    [Fact]
    public async Task Cancel_stops_a_running_command()
    {
        const string command = "Start-Sleep -Seconds 30";
        // Needing permission, the sleep starts only after the allow below.
        var running = Call("run_powershell", new { command }, ToolVerdict.NeedsPermission, out var call);
        _host.BindApproval(new PermissionDecision("req-" + call.CallId, PermissionChoice.AllowOnce), Request(call, command));
        // A 500 ms pause gives the command time to start, so the cancel reaches a running process.
        await Task.Delay(500);
        var device = _hub.State.Devices[_connection.DeviceId!];
        await _hub.App.Services.GetRequiredService<IHubContext<AgentHubType>>().Clients.Client(device.ConnectionId!)
            .SendAsync("CancelTool", call.CallId, "user stopped it");
        // Waiting at most 10 s against a 30 s sleep shows the cancel, not the sleep's end,
        // finished the call. The reason sent is echoed after "cancelled: ".
        var result = await running.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("cancelled: user stopped it", Body(result).GetProperty("error").GetString());
    }

    [Fact]
    public async Task The_kill_cap_stops_a_command_that_floods_output()
    {
        // Five items of 1,200,000 characters each give about 6,000,000 characters, far past the
        // 256 × 1024 = 262,144 cap.
        var result = await Call("run_powershell", new { command = "1..5 | Sort-Object | Select-Object @{ n = 'x'; e = { 'y' * 1200000 } } | Format-List" },
            ToolVerdict.ReadOnly, out var call);
        Assert.True(result.IsError);
        Assert.StartsWith("stopped: output passed", Body(result).GetProperty("error").GetString());
        Assert.True(Body(result).GetProperty("truncated").GetBoolean());
        // The streamed chunks, summed, stay within the same 262,144-character cap.
        Assert.True(_hub.State.Output[call.CallId].Sum(c => c.Length) <= 256 * 1024);
    }
}
