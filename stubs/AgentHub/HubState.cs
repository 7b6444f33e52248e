using System.Collections.Concurrent;
using System.Text.Json;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Stubs.AgentHub;

/// <summary>A registered device: its token, its manifest and the connection that holds it.</summary>
public sealed class Device(string id, string token, DeviceManifest manifest)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public DeviceManifest Manifest { get; set; } = manifest;
    public string? ConnectionId { get; set; }
    public string? LiveSessionId { get; set; }
    public ReportPayload? LastSummary { get; set; }
    public string? LastSessionId { get; set; }
    public DateTimeOffset? LastAt { get; set; }
    public (double Cpu, double Ram, double Disk, int? Score, DateTimeOffset? ScoreAt)? Metrics { get; set; }
}

/// <summary>One checkup: its events in order, numbered from 1, and what the script needs to finish it.</summary>
public sealed class Session(string id, string deviceId)
{
    public string Id { get; } = id;
    public string DeviceId { get; } = deviceId;
    public List<AgentEvent> Events { get; } = [];
    public CancellationTokenSource Stop { get; } = new();
    public ReportPayload? Summary { get; set; }
    public bool Ended { get; set; }
    public CheckupScript? Script { get; set; }
}

// The device's wire records, in the shapes the device reads them.
public sealed record RegisterResult(bool Ok, string? Reason, string? LiveSessionId);
public sealed record StartResult(string? SessionId, string? Rejection);
public sealed record LastSessionInfo(string? SessionId, DateTimeOffset? At, ReportPayload? Summary);

/// <summary>Everything the stand-in remembers, in memory only.</summary>
public sealed class HubState
{
    public ConcurrentDictionary<string, Device> Devices { get; } = new();
    public ConcurrentDictionary<string, Session> Sessions { get; } = new();
    /// <summary>The output chunks each tool call streamed back, by call id.</summary>
    public ConcurrentDictionary<string, List<string>> Output { get; } = new();
    /// <summary>A file the checkup asks the device to read (--ReadFile), if any.</summary>
    public string? ReadFilePath { get; set; }

    /// <summary>What the script waits for from the device, keyed by call, request or question id.</summary>
    public ConcurrentDictionary<string, TaskCompletionSource<object>> Pending { get; } = new();

    public Task<object> Expect(string id)
    {
        var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        Pending[id] = tcs;
        return tcs.Task;
    }

    public void Resolve(string id, object value)
    {
        if (Pending.TryRemove(id, out var tcs)) tcs.TrySetResult(value);
    }

    /// <summary>
    /// Where registered devices are kept, so a device's stored token still works after the
    /// stand-in restarts; null keeps them in memory only.
    /// </summary>
    public string? DevicesFile { get; set; }

    private sealed record StoredDevice(string Id, string Token);

    public void LoadDevices()
    {
        if (DevicesFile is null || !File.Exists(DevicesFile)) return;
        foreach (var d in JsonSerializer.Deserialize<List<StoredDevice>>(File.ReadAllText(DevicesFile)) ?? [])
            Devices[d.Id] = new Device(d.Id, d.Token, new DeviceManifest("", "", "", default, []));
    }

    public Device RegisterDevice(DeviceManifest manifest)
    {
        var device = new Device(Guid.NewGuid().ToString("N"), Convert.ToHexString(Guid.NewGuid().ToByteArray()), manifest);
        Devices[device.Id] = device;
        if (DevicesFile is not null)
            lock (Devices)
                File.WriteAllText(DevicesFile, JsonSerializer.Serialize(Devices.Values.Select(d => new StoredDevice(d.Id, d.Token))));
        return device;
    }

    public Device? ByToken(string? token) =>
        string.IsNullOrEmpty(token) ? null : Devices.Values.FirstOrDefault(d => d.Token == token);

    /// <summary>Appends an event with the next sequence number; every event carries a payload object.</summary>
    public AgentEvent Append(Session session, string type, object? payload = null)
    {
        var element = JsonSerializer.SerializeToElement(payload ?? new { }, AgentJson.Options);
        lock (session.Events)
        {
            var e = new AgentEvent(session.Id, session.Events.Count + 1, type, element);
            session.Events.Add(e);
            return e;
        }
    }
}
