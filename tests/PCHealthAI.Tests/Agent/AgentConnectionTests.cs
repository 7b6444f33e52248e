using PCHealthAI.Agent.Connection;
using PCHealthAI.Stubs.AgentHub;

namespace PCHealthAI.Tests.Agent;

/// <summary>
/// Each StandIn points the process-wide HubUrl at its own port, so these tests must not run beside
/// the other "Hub" tests.
/// </summary>
[Collection("Hub")]
public class AgentConnectionTests
{
    [Fact]
    public async Task First_start_registers_and_stores_the_identity_and_a_second_start_reuses_it()
    {
        await using var hub = await StandIn.StartAsync();
        string? firstId;
        // The first connection is disposed before the second starts. Otherwise the second would be
        // told another copy holds the device, as the retry test below shows.
        await using (var first = hub.Connection())
        {
            await first.StartAsync(StandIn.Manifest(), CancellationToken.None);
            Assert.True(first.IsRegistered);
            firstId = first.DeviceId;
            // The identity is written under IdentityDir, which the second connection reads back.
            Assert.Equal(firstId, new DeviceIdentityStore(hub.IdentityDir).Load()?.DeviceId);
        }
        await using var second = hub.Connection();
        await second.StartAsync(StandIn.Manifest(), CancellationToken.None);
        Assert.Equal(firstId, second.DeviceId);
        // A single device proves the second start reused the stored identity instead of
        // registering again. This hub keeps devices in memory only, so none come from earlier
        // runs.
        Assert.Single(hub.State.Devices);
    }

    [Fact]
    public async Task StartCheckup_then_GetSessionEvents_returns_the_sessions_events_in_order()
    {
        await using var hub = await StandIn.StartAsync();
        await using var conn = hub.Connection();
        await conn.StartAsync(StandIn.Manifest(), CancellationToken.None);

        var start = await conn.StartCheckupAsync("My PC is slow");
        Assert.NotNull(start.SessionId);
        IReadOnlyList<PCHealthAI.Domain.Agent.AgentEvent> events = [];
        // With no tool host attached the script stops at its first tool step.
        await StandIn.Until(() => (events = conn.GetSessionEventsAsync(start.SessionId!, 0).Result).Any(e => e.Type == "ToolStarted"));

        // Sequence numbers run 1, 2, 3… with no gaps, because HubState.Append numbers each event
        // as the count so far plus one.
        Assert.Equal(Enumerable.Range(1, events.Count).Select(i => (long)i), events.Select(e => e.Seq));
        Assert.Equal("UserMessage", events[0].Type);
        Assert.Equal("My PC is slow", events[0].Payload.GetProperty("text").GetString());
        // ToolStarted is emitted before ExecuteTool is sent, so it appears even though no tool
        // result ever comes.
        Assert.Equal(["UserMessage", "Narration", "ToolStarted"], events.Select(e => e.Type));
    }

    [Fact]
    public async Task A_second_copy_is_told_another_copy_and_retried()
    {
        await using var hub = await StandIn.StartAsync();
        // This is not "await using", because the test disposes it midway to free the device.
        var first = hub.Connection();
        await first.StartAsync(StandIn.Manifest(), CancellationToken.None);

        var log = new ListLogger<AgentConnection>();
        await using var second = hub.Connection(log);
        // This is not awaited. The start keeps retrying while the first connection still holds the
        // device.
        var starting = second.StartAsync(StandIn.Manifest(), CancellationToken.None);
        // The logger writes under a lock on Lines from other threads, so the reader takes the same
        // lock.
        await StandIn.Until(() => { lock (log.Lines) return log.Lines.Any(l => l.Contains(AgentHub.AnotherCopy) && l.Contains("retry 1")); });
        Assert.False(second.IsRegistered);

        // Once the first copy is gone, the second's retry registers within the 15 s allowed.
        await first.DisposeAsync();
        await starting.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.True(second.IsRegistered);
    }

    [Fact]
    public async Task The_stand_in_going_away_leaves_the_connected_state()
    {
        // This is disposed by hand below to take the hub away while the connection is live.
        var hub = await StandIn.StartAsync();
        await using var conn = hub.Connection();
        await conn.StartAsync(StandIn.Manifest(), CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, conn.State);

        await hub.DisposeAsync();
        // Either state passes, since the connection may still be retrying when the condition is
        // polled.
        await StandIn.Until(() => conn.State is ConnectionState.Reconnecting or ConnectionState.Disconnected);
    }

    [Fact]
    public async Task ResetRegistration_makes_the_next_start_register_a_new_device()
    {
        await using var hub = await StandIn.StartAsync();
        await using var conn = hub.Connection();
        await conn.StartAsync(StandIn.Manifest(), CancellationToken.None);
        var before = conn.DeviceId;

        await conn.ResetRegistrationAsync();
        // The reset removes the stored identity, so the next start has nothing to reuse.
        Assert.Null(new DeviceIdentityStore(hub.IdentityDir).Load());
        await conn.StartAsync(StandIn.Manifest(), CancellationToken.None);

        Assert.NotEqual(before, conn.DeviceId);
        // The old device stays in the hub's memory, so registering again makes two.
        Assert.Equal(2, hub.State.Devices.Count);
    }
}
