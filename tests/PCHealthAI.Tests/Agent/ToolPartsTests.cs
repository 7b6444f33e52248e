using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Agent.Tools;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Tests.Agent;

public class ReadFileToolTests
{
    /// <summary>
    /// The empty map gives the tool no environment values, so no path with a variable in it can be
    /// expanded.
    /// </summary>
    private static readonly ReadFileTool Tool = new(PathPolicy.Default, new Dictionary<string, string>());
    /// <summary>
    /// Created once per test class. CreateDirectory also succeeds when the folder is left over from
    /// an earlier run.
    /// </summary>
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "readfile")).FullName;

    /// <summary>
    /// The error flag is checked before parsing, because success and error results are both JSON
    /// objects and would otherwise look alike.
    /// </summary>
    private static JsonElement Run(object args, bool expectError)
    {
        var outcome = Tool.Execute(JsonSerializer.Serialize(args));
        Assert.Equal(expectError, outcome.IsError);
        return JsonDocument.Parse(outcome.ResultJson).RootElement;
    }

    [Theory]
    // Paths in this machine's own form: the policy folds separators, so the rules are the same.
    [InlineData("/home/me/.ssh/id_rsa", "refused by policy")]
    [InlineData("//server/share/log.txt", "network paths")]
    [InlineData("relative/log.txt", "absolute")]
    [InlineData("$env:PATH/log.txt", "dynamic")]
    public void Refused_and_remote_paths_are_errors(string path, string expected)
    {
        Assert.Contains(expected, Run(new { path }, true).GetProperty("error").GetString());
    }

    [Fact]
    public void A_directory_and_a_missing_file_are_errors()
    {
        Assert.Contains("not a directory", Run(new { path = Dir }, true).GetProperty("error").GetString());
        Assert.Contains("does not exist", Run(new { path = Path.Combine(Dir, "nope.log") }, true).GetProperty("error").GetString());
    }

    [Fact]
    public void Tail_and_line_limits_pick_and_mark_the_slice()
    {
        var file = Path.Combine(Dir, "lines.log");
        File.WriteAllLines(file, Enumerable.Range(1, 50).Select(i => $"line {i}"));

        var head = Run(new { path = file, maxLines = 3 }, false);
        Assert.Equal("line 1\nline 2\nline 3", head.GetProperty("text").GetString());
        Assert.True(head.GetProperty("truncated").GetBoolean());

        var tail = Run(new { path = file, maxLines = 2, tail = true }, false);
        Assert.Equal("line 49\nline 50", tail.GetProperty("text").GetString());
    }

    [Fact]
    public void A_large_file_is_clipped_with_an_omission_marker()
    {
        var file = Path.Combine(Dir, "big.log");
        // Each line is 63 to 66 characters plus a newline, so 1500 lines come to about 98 KB.
        // maxLines 2000 admits every line, so only the byte cap can clip the text.
        File.WriteAllLines(file, Enumerable.Range(1, 1500).Select(i => $"{i}: " + new string('x', 60)));
        var result = Run(new { path = file, maxLines = 2000 }, false);
        var text = result.GetProperty("text").GetString()!;
        // The check allows 64 bytes beyond 24 KiB on top of the kept text.
        Assert.True(Encoding.UTF8.GetByteCount(text) <= 24 * 1024 + 64);
        Assert.Contains("lines omitted", text);
        // Both ends are kept and the middle is dropped, so the first and last lines must both
        // survive.
        Assert.StartsWith("1: ", text);
        Assert.EndsWith("1500: " + new string('x', 60), text);
    }
}

public class OutputBatcherTests
{
    private static (OutputBatcher Batcher, List<ToolOutput> Sent) Make(int chunkBytes)
    {
        var sent = new List<ToolOutput>();
        // The 60 s flush interval never fires during a test, so chunks go out only on the size
        // cap, a stream switch or CompleteAsync. The lock guards the list in case the sink runs on
        // another thread.
        var batcher = new OutputBatcher("c1", o => { lock (sent) sent.Add(o); return Task.CompletedTask; },
            flushMs: 60_000, chunkBytes: chunkBytes);
        return (batcher, sent);
    }

    [Fact]
    public async Task Chunks_stay_under_the_cap_and_a_sink_switch_flushes()
    {
        // Each line is 11 bytes with its newline. Two lines make 22 bytes, and a third would make
        // 33, over the 32 cap, so it starts a second chunk. The stderr line then forces a third
        // chunk because the stream changes.
        var (batcher, sent) = Make(32);
        await batcher.AddAsync(new OutputLine("0123456789", false));
        await batcher.AddAsync(new OutputLine("0123456789", false));
        await batcher.AddAsync(new OutputLine("0123456789", false));
        await batcher.AddAsync(new OutputLine("oops", true));
        await batcher.CompleteAsync();

        Assert.All(sent, o => Assert.True(Encoding.UTF8.GetByteCount(o.Chunk) <= 32));
        Assert.Equal(new[] { false, false, true }, sent.Select(o => o.IsStderr));
        // A chunk may carry the line's trailing newline.
        Assert.Equal("oops", sent[^1].Chunk.TrimEnd('\n'));
    }

    [Fact]
    public void A_long_line_splits_without_breaking_a_surrogate_pair()
    {
        // Each "a😀" is 5 UTF-8 bytes and three UTF-16 chars. A 7-byte limit can never hold two
        // repeats, so a split that ignored pairs would cut inside the emoji.
        var text = string.Concat(Enumerable.Repeat("a😀", 20));
        var pieces = OutputBatcher.Split(text, 7).ToList();
        Assert.Equal(text, string.Concat(pieces));
        Assert.All(pieces, p =>
        {
            Assert.True(Encoding.UTF8.GetByteCount(p) <= 7);
            Assert.False(char.IsHighSurrogate(p[^1]));
        });
    }
}

public class ApprovalRegistryTests
{
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// The registry is keyed by the call id. The request id is built from the call id only so that
    /// each request is distinct.
    /// </summary>
    private static PermissionRequest Request(string callId) => new("r-" + callId, "s", callId, PermissionKind.Command,
        "h", "t", "Get-Date", "", "{}", "", RiskLevel.Low, "", false, false);

    private static readonly PermissionDecision Allow = new("r", PermissionChoice.AllowOnce);

    [Fact]
    public async Task A_decision_reaches_the_caller_whether_bound_before_or_after_the_wait()
    {
        var registry = new ApprovalRegistry();
        // A decision bound before anyone waits is held and handed over when the wait starts.
        registry.Bind(Allow, Request("before"));
        Assert.True((await registry.WaitAsync("before", CancellationToken.None)).IsAllow);

        var waiting = registry.WaitAsync("after", CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        registry.Bind(new PermissionDecision("r", PermissionChoice.Deny), Request("after"));
        Assert.False((await waiting).IsAllow);
        // Both entries were removed when delivered, so nothing is left behind.
        Assert.Equal(0, registry.Count);
    }

    [Fact]
    public async Task Cancel_drops_the_waiter_so_a_late_decision_is_kept_instead()
    {
        var registry = new ApprovalRegistry();
        using var cts = new CancellationTokenSource();
        var waiting = registry.WaitAsync("c", cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        // The cancelled waiter is gone, so this decision is stored as an entry instead of
        // completing the dead wait.
        registry.Bind(Allow, Request("c"));
        Assert.Equal(1, registry.Count);
    }

    [Fact]
    public void An_entry_older_than_MaxAge_is_pruned()
    {
        var clock = new Clock();
        var registry = new ApprovalRegistry(clock);
        registry.Bind(Allow, Request("old"));
        // One minute past MaxAge makes the entry strictly older than the limit.
        clock.Now += ApprovalRegistry.MaxAge + TimeSpan.FromMinutes(1);
        Assert.False(registry.TryTake("old", out _));
    }
}

public class FixArgsConverterTests
{
    [Fact]
    public void Scalars_become_strings_null_is_dropped_and_nested_values_are_refused()
    {
        using var doc = JsonDocument.Parse("""{"drive":"C:","watts":250.50,"isSsd":true,"skip":null}""");
        var args = FixArgsConverter.ToStringArgs(doc.RootElement);
        // Numbers keep their raw JSON text, "250.50" rather than "250.5", and booleans come out
        // lower case.
        Assert.Equal(new Dictionary<string, string> { ["drive"] = "C:", ["watts"] = "250.50", ["isSsd"] = "true" }, args);
        // An undefined element gives an empty map instead of throwing.
        Assert.Empty(FixArgsConverter.ToStringArgs(default));

        using var nested = JsonDocument.Parse("""{"list":[1,2]}""");
        Assert.Throws<ArgumentException>(() => FixArgsConverter.ToStringArgs(nested.RootElement));
    }
}

public class PowerShellRunnerTests
{
    [Fact]
    public async Task A_stop_that_lands_before_the_command_starts_is_a_cancel()
    {
        await using var sp = PCHealthAI.Tests.Core.Composition.Build();
        using var cts = new CancellationTokenSource();
        // The token is already cancelled, so the runner must refuse before running. ThrowsAny also
        // accepts TaskCanceledException.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            sp.GetRequiredService<PowerShellRunner>().RunAsync("Get-Date", _ => default, cts.Token));
    }
}
