/*
 * Holds the state of one checkup for the UI and routes user commands and connection callbacks into
 * it. Live events, the backfill after a start and the resume after a reconnect all pass through
 * ApplyEventAsync, which takes _reduceLock, drops any sequence number at or below LastSeenSeq and
 * hands the event to the reducer. Prompt callbacks for permission, questions, consent and local
 * cards go straight to the Ensure methods. UI changes go through Post to the
 * SynchronizationContext captured when the object was built. Health scores come from a system
 * scan, throttled to one unforced run every 30 seconds, and each summary is saved to disk so it
 * can be shown while offline.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Agent.Metrics;
using PCHealthAI.Agent.Tools;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Constants;
using PCHealthAI.Domain.Models;
using PCHealthAI.Scanner;

namespace PCHealthAI.Core.ViewModels.Checkup;

/// <summary>
/// Drives the checkup transcript UI: reduces the agent event log into cards,
/// sends user intents (start/send/interrupt/decide/answer/consent), and keeps the
/// findings rail, session header, and grant chips in sync.
///
/// Event application is serialized through a <see cref="SemaphoreSlim"/> lock so the
/// history backfill and the live subscription can never double-apply
/// or interleave the same sequence number.
/// </summary>
public partial class CheckupViewModel : ObservableObject, IHealthScoreSource
{
    private readonly IAgentConnection _connection;
    private readonly IToolHost _toolHost;
    private readonly ISystemScanner _scanner;
    private readonly ILogger<CheckupViewModel> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Captured once in the constructor; when the object is built with no current context it is
    /// null, and Post runs actions inline on the caller's thread.
    /// </summary>
    private readonly SynchronizationContext? _sync;

    /// <summary>
    /// Card maps are keyed by call, request or question id, so a repeated event or prompt for the
    /// same id never adds a second card. They are concurrent because prompts arrive on the
    /// connection's thread while the user answers cards on the UI thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, ToolCardItem> _toolCards = new();
    private readonly ConcurrentDictionary<string, PermissionCardItem> _permissionCards = new();
    /// <summary>
    /// Every request that EnsurePermissionCard sees is stored here, so DecideAsync can still find a
    /// request without a card, and an admin answer can bind the approval on this device.
    /// </summary>
    private readonly ConcurrentDictionary<string, PermissionRequest> _pendingRequests = new();
    private readonly ConcurrentDictionary<string, QuestionCardItem> _questionCards = new();
    /// <summary>
    /// A queue keeps consent cards in arrival order, so LastOrDefault returns the newest matching
    /// card.
    /// </summary>
    private readonly ConcurrentQueue<ConsentCardItem> _consentCards = new();

    /// <summary>Request id of the local approval card currently pending, if any.</summary>
    private string? _pendingLocalRequestId;
    /// <summary>
    /// Both counters go back to 0 on a new checkup or an accepted consent, and they feed the
    /// summary subtitle and Rail.ChangesMadeCount.
    /// </summary>
    private int _changesCount;
    private int _undoableCount;

    private readonly SemaphoreSlim _reduceLock = new(1, 1);
    /// <summary>
    /// MinValue makes the first unforced score trigger always run.
    /// </summary>
    private DateTimeOffset _lastScoreTrigger = DateTimeOffset.MinValue;

    // ---- Session / transcript state ----

    public ObservableCollection<TranscriptItem> Transcript { get; } = new();
    public FindingsRailViewModel Rail { get; } = new();
    public SessionHeaderViewModel Header { get; } = new();
    public ObservableCollection<GrantChip> Grants { get; } = new();

    /// <summary>Path this VM writes the last-seen checkup summary to.</summary>
    public string LastCheckupPath { get; }

    /// <summary>
    /// Set by starting a checkup, by accepting consent, by registration with a live session, or by
    /// the first applied event when it is still null.
    /// </summary>
    public string? SessionId { get; private set; }

    /// <summary>Last event sequence applied locally; used to resume after a reconnect.</summary>
    public long LastSeenSeq { get; private set; }

    // ---- Bound UI properties ----

    [ObservableProperty] private string _composerText = "";
    [ObservableProperty] private bool _isIdle = true;
    [ObservableProperty] private bool _hasSession;
    [ObservableProperty] private string _statusText = "Connecting...";
    [ObservableProperty] private bool _adminAttached;
    [ObservableProperty] private bool _isOffline = true;
    [ObservableProperty] private string? _lastSummaryText;
    [ObservableProperty] private bool _allowRemoteCheckups = true;
    [ObservableProperty] private int? _lastScore;
    [ObservableProperty] private DateTimeOffset? _computedAt;

    public CheckupViewModel(
        IAgentConnection connection,
        IToolHost toolHost,
        ISystemScanner scanner,
        ILogger<CheckupViewModel> logger,
        TimeProvider? timeProvider = null,
        string? lastCheckupPath = null)
    {
        _connection = connection;
        _toolHost = toolHost;
        _scanner = scanner;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _sync = SynchronizationContext.Current;
        // With no path given, the summary is written to last-checkup.json under the app data
        // folder.
        LastCheckupPath = lastCheckupPath
            ?? Path.Combine(AppConstants.AppDataPath, "last-checkup.json");

        _connection.StateChanged += OnConnectionStateChanged;
        _connection.Registered += OnRegistered;
        _connection.Rejected += OnRejected;
        _connection.EventReceived += OnEventReceivedAsync;
        _connection.PermissionRequested += OnPermissionRequestedAsync;
        _connection.AnswerRequested += OnAnswerRequestedAsync;
        _connection.ConsentRequested += OnConsentRequestedAsync;
        _toolHost.LocalCardNeeded += OnLocalCardNeeded;

        StartOrSendCommand = new AsyncRelayCommand(StartOrSendAsync);
        InterruptCommand = new AsyncRelayCommand(InterruptAsync);
        EndCheckupCommand = new AsyncRelayCommand(EndCheckupAsync);
        DecideCommand = new AsyncRelayCommand<PermissionChoiceArgs>(DecideAsync);
        AnswerCommand = new AsyncRelayCommand<QuestionAnswerArgs>(AnswerAsync);
        ConsentCommand = new AsyncRelayCommand<bool>(ConsentAsync);
        RetryCommand = new AsyncRelayCommand(RetryAsync);

        // Until the first StateChanged, StatusText shows the raw enum name, for example
        // "Reconnecting" rather than "Reconnecting...".
        StatusText = _connection.State.ToString();
        IsOffline = _connection.State != ConnectionState.Connected;
    }

    public IAsyncRelayCommand StartOrSendCommand { get; }
    public IAsyncRelayCommand InterruptCommand { get; }
    public IAsyncRelayCommand EndCheckupCommand { get; }
    public IAsyncRelayCommand<PermissionChoiceArgs> DecideCommand { get; }
    public IAsyncRelayCommand<QuestionAnswerArgs> AnswerCommand { get; }
    public IAsyncRelayCommand<bool> ConsentCommand { get; }
    public IAsyncRelayCommand RetryCommand { get; }

    /// <summary>Set by the shell: reconnects the persistent connection when Retry is pressed.</summary>
    public Func<Task>? RetryConnection { get; set; }

    // ---- Intents ----

    /// <summary>
    /// The single composer/action button: with no current checkup it starts one (the typed
    /// text becomes a preamble); a running checkup gets the typed text as a steering message.
    /// </summary>
    private async Task StartOrSendAsync()
    {
        // Text that is only whitespace counts as empty.
        var text = ComposerText?.Trim() ?? "";
        ComposerText = ""; // clear immediately for responsiveness

        if (!HasSession)
        {
            // An empty composer starts a checkup without a preamble.
            var preamble = text.Length == 0 ? null : text;
            var result = await _connection.StartCheckupAsync(preamble);
            // On rejection nothing is reset and the session state stays as it was, but the typed
            // text has already been cleared.
            if (result.Rejection != null)
            {
                AddErrorLine(result.Rejection);
                return;
            }
            SessionId = result.SessionId;
            // The sequence gate goes back to 0 so that the new session's events, which start low,
            // are not dropped against the previous session's higher numbers.
            LastSeenSeq = 0;
            _changesCount = _undoableCount = 0;
            HasSession = true;
            IsIdle = false;
            Post(() =>
            {
                Transcript.Clear();
                Rail.Reset();
                Header.Reset(_timeProvider.GetUtcNow());
            });
            // Forced so that the starting score runs even if a score was computed less than 30
            // seconds ago.
            _ = TriggerHealthScoreAsync(force: true);

            // Pull the events the new session already has so it never misses its first ones.
            if (SessionId != null)
            {
                // Events that also arrive live are dropped by the sequence gate in
                // ApplyEventAsync, so each one is applied once.
                var backfill = await _connection.GetSessionEventsAsync(SessionId, 0);
                // Sorting matters: if seq 3 were applied before seq 2, the gate would then drop 2.
                foreach (var e in backfill.OrderBy(x => x.Seq))
                    await ApplyEventAsync(e);
            }
            return;
        }

        // In a running checkup, an empty composer sends nothing.
        if (text.Length > 0 && SessionId != null)
            await _connection.SteerAsync(SessionId, text);
    }

    private Task InterruptAsync() =>
        SessionId == null ? Task.CompletedTask : _connection.InterruptAsync(SessionId, null);

    private Task EndCheckupAsync() =>
        SessionId == null ? Task.CompletedTask : _connection.EndCheckupAsync(SessionId);

    private async Task DecideAsync(PermissionChoiceArgs? args)
    {
        // The command can pass null when it is bound without a parameter.
        if (args == null) return;

        PermissionCardItem? card = null;
        PermissionRequest? request = null;
        // The card's own request wins; a request seen without a card is the fallback, and an id
        // found in neither map is ignored.
        if (_permissionCards.TryGetValue(args.RequestId, out card))
            request = card.Request;
        else if (_pendingRequests.TryGetValue(args.RequestId, out var pending))
            request = pending;

        if (request == null) return;

        var decision = new PermissionDecision(args.RequestId, args.Choice, args.Reason);
        // Binding the approval first releases the tool host's waiter before any UI or service
        // call.
        _toolHost.BindApproval(decision, request);

        if (card != null)
            Post(() =>
            {
                card.Answered = true;
                card.AnsweredBy = "Answered on this PC";
            });

        // Local-card path: the service never saw this request, so the host waiter is the
        // only thing to release.
        if (ToolHost.IsLocalRequest(args.RequestId))
        {
            // The pending id is cleared only when it is this request, so a newer local card that
            // is still pending keeps its id.
            if (_pendingLocalRequestId == args.RequestId)
                _pendingLocalRequestId = null;
            return;
        }

        // Remembered locally too, so the chip shows this device approved the command class.
        if (args.Choice == PermissionChoice.AllowSession)
            Post(() => Grants.Add(new GrantChip { Pattern = request.Pattern, SessionId = request.SessionId }));

        // Runs only for requests the service knows of, after the local card and grant chip have
        // been queued.
        await _connection.DecideAsync(decision);
    }

    private Task AnswerAsync(QuestionAnswerArgs? args)
    {
        if (args == null) return Task.CompletedTask;

        if (_questionCards.TryGetValue(args.QuestionId, out var card))
            Post(() =>
            {
                card.Answered = true;
                card.AnswerText = args.Answer;
            });

        // The answer is sent even when no card exists for the question id.
        return _connection.AnswerQuestionAsync(args.SessionId, args.QuestionId, args.Answer);
    }

    private Task ConsentAsync(bool accepted)
    {
        // Take the most recent unanswered card rather than the keyed session id.
        var card = _consentCards.LastOrDefault(c => !c.Answered);
        // When no card is unanswered, nothing is marked and the consent goes to the current
        // session, if there is one.
        if (card != null)
            Post(() => card.Answered = true);

        // An accepted card's session is taken on as a new checkup is, so its events are not
        // dropped against the previous session's sequence numbers, and its rail and header start
        // afresh. The reset runs here, on the UI thread, before the consent is sent, so nothing the
        // hub sends after it (ToolStarted's step, AdminJoined's "Joined by") can come before it.
        if (accepted && card != null)
        {
            // Adopting the card's session follows the same steps as a local start, except that the
            // transcript is kept.
            SessionId = card.SessionId;
            LastSeenSeq = 0;
            _changesCount = _undoableCount = 0;
            HasSession = true;
            IsIdle = false;
            Rail.Reset();
            Header.Reset(_timeProvider.GetUtcNow());
        }

        // With no card and no current session, no consent is sent.
        var sessionId = card?.SessionId ?? SessionId;
        return sessionId == null ? Task.CompletedTask : _connection.ConsentAsync(sessionId, accepted);
    }

    private Task RetryAsync() => RetryConnection?.Invoke() ?? Task.CompletedTask;

    // ---- Connection-state handling ----

    private void OnConnectionStateChanged(ConnectionState state)
    {
        // Any state not listed, such as a disconnect, shows the unreachable-server text.
        StatusText = state switch
        {
            ConnectionState.Connected => "Connected",
            ConnectionState.Connecting => "Connecting...",
            ConnectionState.Reconnecting => "Reconnecting...",
            _ => "Can't reach the PCHealthAI server",
        };
        IsOffline = state != ConnectionState.Connected;

        // On connect, a known session resumes from the last applied sequence; with no session,
        // only the last summary is fetched.
        if (state == ConnectionState.Connected)
        {
            if (SessionId != null)
                _ = ResumeSessionAsync(SessionId, LastSeenSeq);
            else
                _ = LoadLastSessionFromServerAsync();
        }
        else
        {
            // Every state other than Connected reaches here with IsOffline true, so the summary is
            // reloaded from disk on each such change, including Connecting.
            if (IsOffline)
                LoadLastCheckupFromDisk();
        }
    }

    private void OnRegistered(RegisterResult result)
    {
        // A live session from registration is adopted only when none is held, and replayed from 0;
        // a failed registration shows its reason unless it reports another running copy.
        if (result.Ok && !string.IsNullOrEmpty(result.LiveSessionId) && SessionId == null)
        {
            SessionId = result.LiveSessionId;
            HasSession = true;
            IsIdle = false;
            _ = ResumeSessionAsync(SessionId, 0);
        }
        else if (!result.Ok && !string.IsNullOrEmpty(result.Reason)
                 && result.Reason != "Another copy of PCHealthAI is connected")
            AddErrorLine(result.Reason);
    }

    private void OnRejected(string method, string reason) => AddErrorLine(reason);

    private async Task ResumeSessionAsync(string sessionId, long fromSeq)
    {
        try
        {
            // Resume failures are only logged; the transcript keeps whatever was applied before
            // the failure.
            var events = await _connection.GetSessionEventsAsync(sessionId, fromSeq);
            foreach (var e in events.OrderBy(x => x.Seq))
                await ApplyEventAsync(e);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Resume session {SessionId} failed", sessionId);
        }
    }

    private async Task LoadLastSessionFromServerAsync()
    {
        try
        {
            var last = await _connection.GetLastSessionAsync();
            if (last?.Summary != null)
                LastSummaryText = last.Summary.Summary;
        }
        catch { /* offline-tolerant */ }
    }

    private void LoadLastCheckupFromDisk()
    {
        try
        {
            // A missing file is not an error; the previous summary text stays.
            if (!File.Exists(LastCheckupPath)) return;
            var json = File.ReadAllText(LastCheckupPath);
            var record = JsonSerializer.Deserialize<LastCheckupRecord>(json, AgentJson.Options);
            if (record != null)
                LastSummaryText = record.Summary.Summary;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read {Path}", LastCheckupPath);
        }
    }

    /// <summary>
    /// The shape of last-checkup.json, written by WriteLastCheckupAsync and read by
    /// LoadLastCheckupFromDisk.
    /// </summary>
    private sealed record LastCheckupRecord(string SessionId, DateTimeOffset At, ReportPayload Summary);

    // ---- Prompt events from the connection ----

    private Task OnPermissionRequestedAsync(PermissionRequest request)
    {
        EnsurePermissionCard(request);
        return Task.CompletedTask;
    }

    private Task OnAnswerRequestedAsync(string sessionId, string questionId, string text, string[] options)
    {
        EnsureQuestionCard(sessionId, questionId, text, options);
        return Task.CompletedTask;
    }

    private Task OnConsentRequestedAsync(string sessionId, string startedByName)
    {
        // The service still needs a decision, so an unattended PC declines automatically
        // until Settings explicitly allows remote checkups.
        if (!AllowRemoteCheckups)
        {
            // The decline is sent at once, so the service is not left waiting and no consent card
            // is added.
            AddErrorLine("A remote checkup request was declined automatically (Allow remote checkups is off in Settings).");
            return _connection.ConsentAsync(sessionId, false);
        }
        EnsureConsentCard(sessionId, startedByName);
        return Task.CompletedTask;
    }

    private void OnLocalCardNeeded(PermissionRequest request)
    {
        // The id is recorded before the card exists, so DecideAsync can clear it once it is
        // answered.
        _pendingLocalRequestId = request.RequestId;
        EnsurePermissionCard(request);
    }

    private void EnsurePermissionCard(PermissionRequest request)
    {
        // The request is stored even when a card already exists, so the map holds the newest
        // request while the card keeps the first one.
        _pendingRequests[request.RequestId] = request;
        if (_permissionCards.ContainsKey(request.RequestId)) return;

        var card = new PermissionCardItem { At = _timeProvider.GetUtcNow(), Request = request };
        _permissionCards[request.RequestId] = card;
        Post(() => Transcript.Add(card));
    }

    private void EnsureQuestionCard(string sessionId, string questionId, string text, string[] options)
    {
        if (_questionCards.ContainsKey(questionId)) return;

        var card = new QuestionCardItem
        {
            At = _timeProvider.GetUtcNow(),
            SessionId = sessionId,
            QuestionId = questionId,
            Text = text,
            Options = options,
        };
        _questionCards[questionId] = card;
        Post(() => Transcript.Add(card));
    }

    private void EnsureConsentCard(string sessionId, string startedByName)
    {
        // A second prompt for a session whose card is still unanswered is ignored; once that card
        // is answered, a new prompt adds a new card.
        if (_consentCards.Any(c => c.SessionId == sessionId && !c.Answered)) return;

        var card = new ConsentCardItem
        {
            At = _timeProvider.GetUtcNow(), SessionId = sessionId, StartedBy = startedByName,
        };
        _consentCards.Enqueue(card);
        Post(() => Transcript.Add(card));
    }

    private void AddErrorLine(string message)
    {
        var item = new ErrorLineItem { At = _timeProvider.GetUtcNow(), Message = message };
        Post(() => Transcript.Add(item));
    }

    // ---- Event reduction ----

    private Task OnEventReceivedAsync(AgentEvent e) => ApplyEventAsync(e);

    /// <summary>
    /// Applies one event exactly once (gated by <see cref="LastSeenSeq"/>), serially so
    /// backfill and live subscription can't interleave.
    /// </summary>
    public async Task ApplyEventAsync(AgentEvent e)
    {
        await _reduceLock.WaitAsync();
        try
        {
            // Example: with LastSeenSeq 5, events 3 and 5 are dropped and 6 is applied; if 8 comes
            // before 7, then 7 is dropped.
            if (e.Seq <= LastSeenSeq) return;
            LastSeenSeq = e.Seq;
            // Only the first applied event sets the session id when none is known; later events
            // never change it.
            SessionId ??= e.SessionId;
            // Awaited inside the lock, so a Summary event's score wait and file write hold back
            // every later event.
            await ApplyEventCoreAsync(e);
        }
        finally
        {
            _reduceLock.Release();
        }
    }

    private async Task TriggerHealthScoreAsync(bool force)
    {
        var now = _timeProvider.GetUtcNow();
        // Example: unforced triggers at 0s and 20s run only once; another at 31s runs again.
        if (!force && now - _lastScoreTrigger < TimeSpan.FromSeconds(30)) return;
        // The time is stamped before the scan, so a scan that fails still starts a new 30-second
        // window.
        _lastScoreTrigger = now;

        try
        {
            var scanResult = await _scanner.ScanAsync();
            var score = HealthScoreCalculator.Calculate(scanResult);
            // All three values are updated together only when the scan and the calculation both
            // succeed; otherwise they keep their earlier values.
            LastScore = score.OverallScore;
            ComputedAt = _timeProvider.GetUtcNow();
            Rail.HealthScore = score.OverallScore;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health score scan failed");
        }
    }

    private async Task WriteLastCheckupAsync(ReportPayload payload)
    {
        try
        {
            // The folder is created on first write; a path with no directory part skips this step.
            var dir = Path.GetDirectoryName(LastCheckupPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var record = new LastCheckupRecord(
                SessionId ?? "",
                _timeProvider.GetUtcNow(),
                payload);
            // Each summary replaces the previous file.
            var json = JsonSerializer.Serialize(record, AgentJson.Options);
            await File.WriteAllTextAsync(LastCheckupPath, json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write {Path}", LastCheckupPath);
        }
    }

    private void Post(Action action)
    {
        // Post queues the action on the captured context and returns without waiting; with no
        // context the action runs before Post returns.
        if (_sync != null)
            _sync.Post(_ => action(), null);
        else
            action();
    }

    // ---- JSON payload helpers ----

    private static string? Str(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Only JSON true or false count; a missing property or a string such as "true" gives false.
    /// </summary>
    private static bool Bool(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var v)
        && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean()
            : false;

    /// <summary>
    /// GetInt64 throws for a number that is not an integer, such as 1.5, or that is outside the
    /// long range; a missing or non-number property gives 0.
    /// </summary>
    private static long Long(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var v)
        && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64()
            : 0;

    /// <summary>
    /// The match is exact and case-sensitive, so anything else, such as "Allow_Once" or "", counts
    /// as Deny.
    /// </summary>
    private static PermissionChoice ParseChoice(string s) => s switch
    {
        "allow_once" => PermissionChoice.AllowOnce,
        "allow_session" => PermissionChoice.AllowSession,
        _ => PermissionChoice.Deny,
    };

    /// <summary>
    /// Examples: 1h 5m 30s gives "1h 5m", 26h 2m gives "26h 2m" because TotalHours is used, 90s
    /// gives "1m 30s" and 45s gives "45s".
    /// </summary>
    private static string FormatElapsed(TimeSpan span)
    {
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        if (span.TotalMinutes >= 1)
            return $"{(int)span.TotalMinutes}m {span.Seconds}s";
        return $"{span.Seconds}s";
    }
}
