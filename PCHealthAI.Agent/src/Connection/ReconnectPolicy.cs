namespace PCHealthAI.Agent.Connection;

/// <summary>How the connection retries after a drop, a refusal or a failed first connect.</summary>
public static class ReconnectPolicy
{
    /// <summary>SignalR's own reconnect attempts after a transport drop; after the last it closes.</summary>
    public static readonly TimeSpan[] ReconnectDelays =
        [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    /// <summary>Between fresh connect attempts once the connection has closed or never opened.</summary>
    public static TimeSpan FreshConnectInterval { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The wait before retrying RegisterDevice while another copy holds the device (attempt is
    /// 1-based); null after the tenth attempt stops retrying.
    /// </summary>
    public static TimeSpan? RegisterRetryDelay(int attempt) =>
        attempt <= 10 ? TimeSpan.FromSeconds(Math.Min(2 * attempt, 10)) : null;
}
