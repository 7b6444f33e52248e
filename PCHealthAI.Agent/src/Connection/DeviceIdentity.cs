namespace PCHealthAI.Agent.Connection;

/// <summary>A device's registration.</summary>
public sealed record DeviceIdentity(string DeviceId, string Token);
