/*
 * Connects the agent to a SignalR hub and keeps it there. StartAsync stores a sanitized manifest,
 * then ConnectCoreAsync loads the stored identity, or registers over HTTP if there is none, builds
 * a hub and calls RegisterDevice on it. Connect attempts, fresh-connect retries and reset all take
 * the same semaphore, while _sync guards the state and the retry token source. Server-to-agent
 * messages are raised as events, and outgoing calls go through Live(), which throws unless the hub
 * is connected. Dropped links recover through SignalR automatic reconnect followed by
 * re-registration, or through a fresh-connect loop once the hub closes for good or the first start
 * fails.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Connection;

/// <summary>The agent's one authenticated channel to the server. Owns the hub lifecycle and
/// exposes hub invocations as clean typed calls. Hub → agent work arrives through events; each
/// is dispatched to the attached tool/session host.</summary>
public sealed class AgentConnection : IAgentConnection, IAsyncDisposable
{
    /// <summary>
    /// Load returns null when no identity has been saved, which makes ConnectCoreAsync register
    /// over HTTP first.
    /// </summary>
    private readonly DeviceIdentityStore _identity;
    private readonly DeviceRegistrationClient _registration;
    private readonly ILogger<AgentConnection> _logger;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serializes StartAsync, each fresh-connect attempt and ResetRegistrationAsync, so only one of
    /// them builds or tears down a hub at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _state and _retryCts, which hub callbacks and background tasks touch concurrently.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Current hub. The handlers compare against it with ReferenceEquals, so callbacks from a
    /// replaced hub do not arm retries or re-register.
    /// </summary>
    private HubConnection? _hub;
    /// <summary>
    /// Sanitized manifest set by StartAsync and reused by every connect and re-registration;
    /// ConnectCoreAsync throws while it is null.
    /// </summary>
    private DeviceManifest? _manifest;
    private ConnectionState _state = ConnectionState.Disconnected;
    /// <summary>
    /// Non-null while a fresh-connect loop is armed; ArmFreshConnectLoop uses this to keep the loop
    /// to one.
    /// </summary>
    private CancellationTokenSource? _retryCts;
    private volatile bool _disposed;
    /// <summary>
    /// Set by reset and dispose so the Closed handler does not arm a retry; StartAsync clears it.
    /// </summary>
    private volatile bool _stoppedByUser;

    public AgentConnection(DeviceIdentityStore identity, HttpClient http,
        ILogger<AgentConnection> logger, TimeProvider? timeProvider = null,
        ILoggerFactory? loggerFactory = null)
    {
        _identity = identity;
        _registration = new DeviceRegistrationClient(http);
        _logger = logger;
        _loggerFactory = loggerFactory;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Read under the lock because SetState writes from hub callbacks and background tasks.
    /// </summary>
    public ConnectionState State { get { lock (_sync) return _state; } }
    public string? DeviceId { get; private set; }
    public string? LiveSessionId { get; private set; }
    public bool IsRegistered { get; private set; }

    public event Action<ConnectionState>? StateChanged;
    public event Action<RegisterResult>? Registered;
    public event Action<string, string>? Rejected;
    /// <summary>
    /// These Func events are awaited one subscriber at a time through InvokeAllAsync, so a throwing
    /// subscriber stops the ones after it.
    /// </summary>
    public event Func<AgentEvent, Task>? EventReceived;
    public event Func<ToolCall, Task>? ExecuteToolRequested;
    public event Func<string, string, Task>? CancelToolRequested;
    public event Func<PermissionRequest, Task>? PermissionRequested;
    public event Func<string, string, string?, string[], Task>? AnswerRequested;
    public event Func<string, string, Task>? ConsentRequested;

    /// <summary>Connects and registers the device; on any failure arms an own retry loop and
    /// rethrows so the caller still learns the first attempt failed.</summary>
    public async Task StartAsync(DeviceManifest manifest, CancellationToken ct)
    {
        ThrowIfDisposed();
        // Replaced even when the call below returns early, so a second StartAsync while connected
        // only affects later registrations.
        _manifest = ManifestSanitizer.Sanitize(manifest);
        _stoppedByUser = false;
        // Cancelled before waiting on the gate, so a loop attempt in progress aborts and releases
        // it instead of racing this start.
        CancelFreshConnectLoop();

        await _gate.WaitAsync(ct);
        try
        {
            // Returns early when already connecting, connected or reconnecting.
            if (State is not ConnectionState.Disconnected) return;
            await ConnectCoreAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation leaves the connection idle; only other failures arm the retry
            // loop.
            SetState(ConnectionState.Disconnected);
            throw;
        }
        catch (Exception)
        {
            SetState(ConnectionState.Disconnected);
            ArmFreshConnectLoop();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Builds and starts a fresh hub connection and registers the device. Holds the
    /// gate.</summary>
    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        var manifest = _manifest ?? throw new InvalidOperationException("StartAsync first");
        SetState(ConnectionState.Connecting);

        // A new identity is saved before the hub starts, so a later hub failure does not register
        // the device again over HTTP.
        var identity = _identity.Load();
        if (identity is null)
        {
            identity = await _registration.RegisterAsync(manifest, ct);
            _identity.Save(identity);
            _logger.LogInformation("Registered as device {DeviceId}", identity.DeviceId);
        }
        DeviceId = identity.DeviceId;

        // _hub is cleared before disposing, so the stale hub's Closed handler fails the
        // ReferenceEquals check and does not arm a retry.
        if (_hub is not null)
        {
            var stale = _hub;
            _hub = null;
            await stale.DisposeAsync();
        }

        var hub = Build(identity.Token);
        _hub = hub;
        try
        {
            await hub.StartAsync(ct);
            // State becomes Connected before registration; IsRegistered only turns true once
            // RegisterDeviceAsync succeeds.
            SetState(ConnectionState.Connected);
            await RegisterDeviceAsync(hub, manifest, ct);
        }
        catch
        {
            // Stops the half-started hub and rethrows the original error; a failing stop is only
            // logged.
            try { await hub.StopAsync(CancellationToken.None); }
            catch (Exception stop) { _logger.LogDebug(stop, "stop after failed start"); }
            throw;
        }
    }

    private HubConnection Build(string token)
    {
        // The token travels both in the URL and in the Authorization header.
        var builder = new HubConnectionBuilder()
            .WithUrl(HubUrl.WithAccessToken(HubUrl.Hub, token), o =>
            {
                o.Headers["Authorization"] = "Device " + token;
                // This endpoint is WebSockets-only, so skip the negotiation round trip.
                o.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
                o.SkipNegotiation = true;
            })
            .AddJsonProtocol(o => o.PayloadSerializerOptions = AgentJson.Options)
            .WithAutomaticReconnect(ReconnectPolicy.ReconnectDelays);
        // Shares the agent's logger factory with the SignalR client when one was given.
        if (_loggerFactory is not null)
            builder.ConfigureLogging(l => l.Services.AddSingleton(_loggerFactory));
        var hub = builder.Build();

        // Tool calls run detached so a slow tool call never blocks the hub's receive loop.
        hub.On<ToolCall>(Methods.ExecuteTool, call =>
        {
            // Snapshot of the handler taken on the receive path; subscribers added after this call
            // are not invoked for this call.
            var handler = ExecuteToolRequested;
            if (handler is null)
            {
                _logger.LogWarning("ExecuteTool {CallId} with no tool host attached", call.CallId);
                return;
            }
            // Fire and forget: the hub callback returns at once, and handler failures end up only
            // in the log.
            _ = Task.Run(async () =>
            {
                try { await InvokeAllAsync(handler, call); }
                catch (Exception ex) { _logger.LogError(ex, "ExecuteTool {CallId} handler failed", call.CallId); }
            });
        });
        // Unlike ExecuteTool, these handlers are awaited inside the hub callback.
        hub.On<string, string>(Methods.CancelTool, (callId, reason) => InvokeAllAsync(CancelToolRequested, callId, reason));
        hub.On<PermissionRequest>(Methods.RequestPermission, request => InvokeAllAsync(PermissionRequested, request));
        hub.On<string, string, string?, string[]>(Methods.RequestAnswer,
            (sessionId, questionId, text, options) => InvokeAllAsync(AnswerRequested, sessionId, questionId, text, options ?? []));
        hub.On<string, string>(Methods.AskConsent, (sessionId, startedByName) => InvokeAllAsync(ConsentRequested, sessionId, startedByName));
        // The payload crosses an async boundary, so materialize it before crossing: a JsonElement
        // borrows the JSON buffer SignalR disposes after this returns.
        hub.On<AgentEvent>(Methods.Event, e => InvokeAllAsync(EventReceived, e with { Payload = e.Payload.Clone() }));
        hub.On<string, string>(Methods.Rejected, (method, reason) =>
        {
            _logger.LogWarning("hub rejected {Method}: {Reason}", method, reason);
            // Synchronous event, raised after logging.
            Rejected?.Invoke(method, reason);
        });

        hub.Reconnecting += ex =>
        {
            _logger.LogWarning(ex, "hub connection lost; reconnecting");
            // Registration is lost with the link; it is restored only by
            // RegisterAfterReconnectAsync.
            IsRegistered = false;
            SetState(ConnectionState.Reconnecting);
            return Task.CompletedTask;
        };
        hub.Reconnected += id =>
        {
            _logger.LogInformation("hub reconnected");
            SetState(ConnectionState.Connected);
            // Re-registration may stop the hub when it fails, so it runs off the hub's
            // invocation path rather than inside this handler.
            _ = Task.Run(() => RegisterAfterReconnectAsync(hub));
            return Task.CompletedTask;
        };
        hub.Closed += ex =>
        {
            if (ex is not null) _logger.LogWarning(ex, "hub connection closed");
            IsRegistered = false;
            SetState(ConnectionState.Disconnected);
            // Arms a retry only for the current hub, and not after dispose, reset or a cancelled
            // start path that set the stop flag.
            if (!_disposed && !_stoppedByUser && ReferenceEquals(_hub, hub))
                ArmFreshConnectLoop();
            return Task.CompletedTask;
        };
        return hub;
    }

    private async Task<RegisterResult> RegisterDeviceAsync(HubConnection hub, DeviceManifest manifest, CancellationToken ct)
    {
        // Counts retries for the duplicate-connection refusal. The first retry asks
        // ReconnectPolicy.RegisterRetryDelay(1), the next (2), and so on.
        var retry = 0;
        while (true)
        {
            // A null reply is treated as a refusal with its own reason.
            var result = await hub.InvokeAsync<RegisterResult>(Methods.RegisterDevice, manifest, ct)
                         ?? new RegisterResult(false, "the server sent no registration reply", null);
            if (result.Ok)
            {
                LiveSessionId = result.LiveSessionId;
                IsRegistered = true;
                _logger.LogInformation("device registered on the hub (live session: {Live})", result.LiveSessionId ?? "none");
                Registered?.Invoke(result);
                return result;
            }

            // Only this exact reason is retried; any other refusal, or a null delay from the
            // policy, ends in an exception.
            var delay = string.Equals(result.Reason, "Another copy of PCHealthAI is connected", StringComparison.Ordinal)
                ? ReconnectPolicy.RegisterRetryDelay(retry + 1)
                : null;
            if (delay is null)
            {
                _logger.LogWarning("RegisterDevice refused: {Reason}", result.Reason);
                // Subscribers also see failed results, with Ok false, before the exception.
                Registered?.Invoke(result);
                throw new AgentConnectionException(result.Reason ?? "Registration refused");
            }
            _logger.LogInformation("RegisterDevice: {Reason}; retry {Retry} in {Delay}s", result.Reason, retry + 1, delay.Value.TotalSeconds);
            // Waits through the injected TimeProvider, so tests can advance time without real
            // delays.
            await Task.Delay(delay.Value, _time, ct);
            retry++;
        }
    }

    private async Task RegisterAfterReconnectAsync(HubConnection hub)
    {
        var manifest = _manifest;
        // Skips the work when a newer hub has replaced this one or StartAsync never ran.
        if (manifest is null || !ReferenceEquals(_hub, hub)) return;
        try
        {
            await RegisterDeviceAsync(hub, manifest, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "registration after reconnect failed; dropping the connection");
            // Stopping makes the connection close; the Closed handler then decides whether to arm
            // a fresh connect.
            try { await hub.StopAsync(CancellationToken.None); }
            catch (Exception stop) { _logger.LogDebug(stop, "stop after failed re-registration"); }
        }
    }

    private void ArmFreshConnectLoop()
    {
        CancellationTokenSource cts;
        lock (_sync)
        {
            // Returns when a loop is already armed or the object is disposed.
            if (_disposed || _retryCts is not null) return;
            cts = _retryCts = new CancellationTokenSource();
        }
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // Each round waits FreshConnectInterval before trying, so the first attempt is
                    // not immediate.
                    await Task.Delay(ReconnectPolicy.FreshConnectInterval, _time, cts.Token);
                    await _gate.WaitAsync(cts.Token);
                    try
                    {
                        // Another path already connected or is connecting, so the loop ends.
                        if (State is not ConnectionState.Disconnected) return;
                        await ConnectCoreAsync(cts.Token);
                        return;
                    }
                    catch (OperationCanceledException) { SetState(ConnectionState.Disconnected); return; }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "fresh connect failed; next try in {Delay}s",
                            ReconnectPolicy.FreshConnectInterval.TotalSeconds);
                        // Any other failure resets the state and the loop goes round again after
                        // the next interval.
                        SetState(ConnectionState.Disconnected);
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (_sync)
                    if (ReferenceEquals(_retryCts, cts)) _retryCts = null;
                cts.Dispose();
            }
        });
    }

    private void CancelFreshConnectLoop()
    {
        CancellationTokenSource? cts;
        lock (_sync)
        {
            cts = _retryCts;
            _retryCts = null;
        }
        // The loop may already have disposed its source after finishing, so a disposed error is
        // ignored.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Returns the device to a never-registered state: tears down the hub,
    /// deletes the stored token + device id, and disarms the fresh-connect loop.
    /// The next StartAsync will register as a NEW device.</summary>
    public async Task ResetRegistrationAsync()
    {
        ThrowIfDisposed();
        // Set before tearing down, so the disposed hub's Closed handler does not arm a retry.
        _stoppedByUser = true;
        CancelFreshConnectLoop();
        await _gate.WaitAsync();
        try
        {
            if (_hub is not null)
            {
                var hub = _hub;
                _hub = null;
                await hub.DisposeAsync();
            }
            IsRegistered = false;
            LiveSessionId = null;
            DeviceId = null;
            // Deletes the stored identity, so the next connect registers over HTTP as a new
            // device.
            _identity.Reset();
            SetState(ConnectionState.Disconnected);
            _logger.LogInformation("device registration reset");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Not taken under the gate; the gate is disposed last, and any waiter gets
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _stoppedByUser = true;
        CancelFreshConnectLoop();
        var hub = _hub;
        _hub = null;
        if (hub is not null)
        {
            try { await hub.DisposeAsync(); }
            catch (Exception ex) { _logger.LogDebug(ex, "hub dispose"); }
        }
        SetState(ConnectionState.Disconnected);
        _gate.Dispose();
    }

    /// <summary>
    /// Every outgoing call goes through Live(), so it throws InvalidOperationException unless the
    /// hub is connected.
    /// </summary>
    public Task<StartResult> StartCheckupAsync(string? complaint) =>
        Live().InvokeAsync<StartResult>(Methods.StartCheckup, new CheckupRequest(null, complaint));

    public Task SteerAsync(string sessionId, string text) => Live().InvokeAsync(Methods.Steer, sessionId, text);

    public Task InterruptAsync(string sessionId, string? text) => Live().InvokeAsync(Methods.Interrupt, sessionId, text);

    public Task AnswerQuestionAsync(string sessionId, string questionId, string answer) =>
        Live().InvokeAsync(Methods.AnswerQuestion, sessionId, questionId, answer);

    public Task DecideAsync(PermissionDecision decision) => Live().InvokeAsync(Methods.Decide, decision);

    public Task ConsentAsync(string sessionId, bool accepted) => Live().InvokeAsync(Methods.Consent, sessionId, accepted);

    /// <summary>
    /// SendAsync does not wait for the server method to finish, unlike the InvokeAsync calls around
    /// it.
    /// </summary>
    public Task SendToolOutputAsync(ToolOutput output) => Live().SendAsync(Methods.ToolOutput, output);

    public Task SendToolResultAsync(ToolResult result) => Live().InvokeAsync(Methods.ToolResult, result);

    public Task EndCheckupAsync(string sessionId) => Live().InvokeAsync(Methods.EndCheckup, sessionId);

    public async Task<IReadOnlyList<AgentEvent>> GetSessionEventsAsync(string sessionId, long fromSeq)
    {
        // A null array from the server becomes an empty list.
        var events = await Live().InvokeAsync<AgentEvent[]>(Methods.GetSessionEvents, sessionId, fromSeq);
        // Materialize the payloads so they aren't views into a JSON buffer SignalR has already disposed.
        return events is null
            ? Array.Empty<AgentEvent>()
            : events.Select(e => e with { Payload = e.Payload.Clone() }).ToList();
    }

    public Task<LastSessionInfo> GetLastSessionAsync() =>
        Live().InvokeAsync<LastSessionInfo>(Methods.GetLastSession);

    public Task ReportMetricsAsync(double cpu, double ram, double disk, int? healthScore,
        DateTimeOffset? scoreComputedAt) =>
        Live().InvokeAsync(Methods.ReportMetrics, cpu, ram, disk, healthScore, scoreComputedAt);

    private HubConnection Live()
    {
        ThrowIfDisposed();
        var hub = _hub;
        // A hub that is reconnecting or connecting counts as unreachable.
        if (hub is null || hub.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Can't reach the PCHealthAI server");
        return hub;
    }

    private void SetState(ConnectionState next)
    {
        lock (_sync)
        {
            // Raises StateChanged only on a real change, and outside the lock so handlers can read
            // State.
            if (_state == next) return;
            _state = next;
        }
        // A throwing StateChanged handler is logged, so it cannot break the connect or callback
        // path that set the state.
        try { StateChanged?.Invoke(next); }
        catch (Exception ex) { _logger.LogError(ex, "StateChanged handler failed"); }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AgentConnection));
    }

    /// <summary>
    /// Awaits each subscriber in turn; the first exception stops the rest and reaches the caller.
    /// </summary>
    private static async Task InvokeAllAsync<T>(Func<T, Task>? handler, T arg)
    {
        if (handler is null) return;
        foreach (Func<T, Task> one in handler.GetInvocationList())
            await one(arg);
    }

    private static async Task InvokeAllAsync<T1, T2>(Func<T1, T2, Task>? handler, T1 a, T2 b)
    {
        if (handler is null) return;
        foreach (Func<T1, T2, Task> one in handler.GetInvocationList())
            await one(a, b);
    }

    private static async Task InvokeAllAsync<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task>? handler, T1 a, T2 b, T3 c, T4 d)
    {
        if (handler is null) return;
        foreach (Func<T1, T2, T3, T4, Task> one in handler.GetInvocationList())
            await one(a, b, c, d);
    }

    /// <summary>Hub method names.</summary>
    private static class Methods
    {
        public const string RegisterDevice = "RegisterDevice";
        public const string ReportMetrics = "ReportMetrics";
        public const string StartCheckup = "StartCheckup";
        public const string Steer = "Steer";
        public const string Interrupt = "Interrupt";
        public const string AnswerQuestion = "AnswerQuestion";
        public const string Decide = "Decide";
        public const string Consent = "Consent";
        public const string ToolOutput = "ToolOutput";
        public const string ToolResult = "ToolResult";
        public const string EndCheckup = "EndCheckup";
        public const string GetSessionEvents = "GetSessionEvents";
        public const string GetLastSession = "GetLastSession";
        // Server → agent.
        public const string ExecuteTool = "ExecuteTool";
        public const string CancelTool = "CancelTool";
        public const string RequestPermission = "RequestPermission";
        public const string RequestAnswer = "RequestAnswer";
        public const string AskConsent = "AskConsent";
        public const string Event = "Event";
        public const string Rejected = "Rejected";
    }
}
