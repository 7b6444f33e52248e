using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Connection;

/// <summary>Disconnected comes first: it is the state before anything starts.</summary>
public enum ConnectionState { Disconnected, Connecting, Connected, Reconnecting }

/// <summary>The hub's answer to RegisterDevice; LiveSessionId names a checkup still running for this device.</summary>
public sealed record RegisterResult(bool Ok, string? Reason, string? LiveSessionId);

/// <summary>The hub's answer to StartCheckup: the new session's id, or why it would not start one.</summary>
public sealed record StartResult(string? SessionId, string? Rejection);

/// <summary>The device's last finished checkup, as the hub keeps it.</summary>
public sealed record LastSessionInfo(string? SessionId, DateTimeOffset? At, ReportPayload? Summary);

/// <summary>The hub refused this device.</summary>
public sealed class AgentConnectionException(string message) : Exception(message);
