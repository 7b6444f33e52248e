using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Connection;

/// <summary>The device's one channel to the agent hub; AgentConnection is the implementation.</summary>
public interface IAgentConnection
{
    /// <summary>
    /// Connected does not imply registered; check IsRegistered before relying on the hub accepting
    /// calls.
    /// </summary>
    ConnectionState State { get; }
    string? DeviceId { get; }
    string? LiveSessionId { get; }
    bool IsRegistered { get; }

    event Action<ConnectionState>? StateChanged;
    event Action<RegisterResult>? Registered;
    event Action<string, string>? Rejected;
    event Func<AgentEvent, Task>? EventReceived;
    /// <summary>
    /// ExecuteToolRequested subscribers run detached; the other Func events are awaited in the
    /// order the hub delivers messages.
    /// </summary>
    event Func<ToolCall, Task>? ExecuteToolRequested;
    event Func<string, string, Task>? CancelToolRequested;
    event Func<PermissionRequest, Task>? PermissionRequested;
    event Func<string, string, string?, string[], Task>? AnswerRequested;
    event Func<string, string, Task>? ConsentRequested;

    Task StartAsync(DeviceManifest manifest, CancellationToken ct);
    Task ResetRegistrationAsync();
    /// <summary>
    /// The calls below throw InvalidOperationException unless the hub is Connected at the moment of
    /// the call.
    /// </summary>
    Task<StartResult> StartCheckupAsync(string? complaint);
    Task SteerAsync(string sessionId, string text);
    Task InterruptAsync(string sessionId, string? text);
    Task AnswerQuestionAsync(string sessionId, string questionId, string answer);
    Task DecideAsync(PermissionDecision decision);
    Task ConsentAsync(string sessionId, bool accepted);
    /// <summary>
    /// SendToolOutputAsync completes without any acknowledgement from the server.
    /// </summary>
    Task SendToolOutputAsync(ToolOutput output);
    Task SendToolResultAsync(ToolResult result);
    Task EndCheckupAsync(string sessionId);
    Task<IReadOnlyList<AgentEvent>> GetSessionEventsAsync(string sessionId, long fromSeq);
    Task<LastSessionInfo> GetLastSessionAsync();
    Task ReportMetricsAsync(double cpu, double ram, double disk, int? healthScore, DateTimeOffset? scoreComputedAt);
}
