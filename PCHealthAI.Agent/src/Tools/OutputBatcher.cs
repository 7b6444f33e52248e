using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Constants;

namespace PCHealthAI.Agent.Tools;

/// <summary>
/// Batches a tool's output and sends it through the ToolOutput stream, rather
/// than sending every line on its own.
///
/// A long scan produces thousands of lines. One send per line means one
/// SignalR message per line. As chunks it is far fewer messages, while the
/// transcript still shows output arriving as it is produced: the flush timer
/// is what keeps it live rather than arriving in one lump at the end.
///
/// Stderr and stdout are batched separately because the stream carries the
/// distinction - the app renders them differently - and a chunk holding both
/// could not say which a given line was.
///
/// Per-chunk caps: totals are preserved in full, but one chunk never exceeds
/// the cap, so the app's transcript and the logs it notes in are not handed
/// something it has to defend against.
/// </summary>
public sealed class OutputBatcher : IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly StringBuilder _pending = new();
    private readonly string _callId;
    private readonly Func<ToolOutput, Task> _send;
    private readonly ILogger? _logger;
    private readonly int _chunkBytes;
    private readonly TimeSpan _flushAfter;
    private readonly ITimer _timer;

    private int _pendingBytes;
    private bool _pendingIsStderr;
    private bool _timerArmed;
    private bool _completed;

    public OutputBatcher(
        string callId,
        Func<ToolOutput, Task> send,
        TimeProvider? timeProvider = null,
        ILogger? logger = null,
        int flushMs = AppConstants.ToolOutputFlushMs,
        int chunkBytes = AppConstants.ToolOutputChunkBytes)
    {
        _callId = callId;
        _send = send;
        _logger = logger;
        _chunkBytes = chunkBytes;
        _flushAfter = TimeSpan.FromMilliseconds(flushMs);
        // Created disarmed; AddAsync arms it once per open chunk and FlushAsync disarms it again.
        _timer = (timeProvider ?? TimeProvider.System).CreateTimer(
            _ => _ = FlushAsync(),
            null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public int ChunksSent { get; private set; }
    public long BytesSent { get; private set; }

    /// <summary>Adds a line and flushes when the chunk is full or the sink flips.</summary>
    public async ValueTask AddAsync(OutputLine line)
    {
        // A single line longer than one chunk is split rather than sent whole -
        // otherwise the cap above would be a suggestion. Splits never break a
        // surrogate pair, and the inputs are text, so UTF-8 is enough here; the
        // chunk itself carries no binary.
        foreach (var piece in Split(line.Text, _chunkBytes - 1))
        {
            // With a 16384-byte cap, pieces are split at 16383 bytes so piece plus newline never
            // exceeds one chunk.
            var bytes = Encoding.UTF8.GetByteCount(piece) + 1; // + the newline appended below

            bool flushFirst;
            lock (_sync)
            {
                if (_completed)
                {
                    // Lines after CompleteAsync are dropped silently.
                    return;
                }

                // Flush the open chunk first if this one belongs to the other
                // sink or would push it past the cap.
                flushFirst = _pending.Length > 0 &&
                    (_pendingIsStderr != line.IsStderr || _pendingBytes + bytes > _chunkBytes);
            }

            if (flushFirst)
            {
                // The flush runs outside the lock, so another AddAsync may append in between; the
                // next lock re-reads the state.
                await FlushAsync();
            }

            lock (_sync)
            {
                _pendingIsStderr = line.IsStderr;
                _pending.Append(piece).Append('\n');
                _pendingBytes += bytes;
                // A chunk that reaches the cap exactly is sent now, without waiting for the timer.
                flushFirst = _pendingBytes >= _chunkBytes;
                if (!flushFirst && !_timerArmed)
                {
                    _timerArmed = true;
                    _timer.Change(_flushAfter, Timeout.InfiniteTimeSpan);
                }
            }

            if (flushFirst)
            {
                await FlushAsync();
            }
        }
    }

    /// <summary>Sends what is pending. Safe to call from the timer and directly.</summary>
    public async Task FlushAsync()
    {
        try
        {
            // Serialises sends so chunks leave in the order they were taken and the counters are
            // not updated concurrently.
            await _sendGate.WaitAsync();
        }
        catch (ObjectDisposedException)
        {
            // The timer can fire after DisposeAsync has torn the gate down -
            // cancelling the timer does not wait out a callback already running.
            return;
        }

        try
        {
            string chunk;
            bool isStderr;
            lock (_sync)
            {
                if (_pending.Length == 0)
                {
                    // A timer tick with nothing pending just disarms itself.
                    _timerArmed = false;
                    return;
                }

                chunk = _pending.ToString();
                isStderr = _pendingIsStderr;
                _pending.Clear();
                _pendingBytes = 0;
                _timerArmed = false;
                // Stops a pending tick, since this chunk is already going out.
                _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            // Sent outside the lock so AddAsync keeps accepting lines during a
            // slow send, and in order because this method runs one at a time.
            try
            {
                await _send(new ToolOutput(_callId, chunk, isStderr));
                ChunksSent++;
                // Counted only once the send succeeds, so a dropped chunk adds nothing to
                // ChunksSent or BytesSent.
                BytesSent += Encoding.UTF8.GetByteCount(chunk);
            }
            catch (Exception ex)
            {
                // A lost chunk must not fail the call that is producing it -
                // catch here as well as in the sender, because this method is
                // the awaited unit everywhere.
                _logger?.LogWarning(ex, "ToolOutput chunk for {CallId} could not be sent ({Bytes} bytes dropped)",
                    _callId, Encoding.UTF8.GetByteCount(chunk));
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>Flushes whatever remains and stops accepting lines.</summary>
    public async Task CompleteAsync()
    {
        await FlushAsync();
        lock (_sync)
        {
            // Set after the final flush, so a line added during that flush is still accepted; the
            // flush below sends it before the timer is disposed.
            _completed = true;
        }

        await FlushAsync();
        _timer.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await CompleteAsync();
        // Disposed last; a timer callback that arrives later sees ObjectDisposedException in
        // FlushAsync and returns.
        _sendGate.Dispose();
    }

    /// <summary>Splits on character boundaries so no chunk exceeds the cap.</summary>
    public static IEnumerable<string> Split(string text, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
        {
            yield return text;
            yield break;
        }

        var start = 0;
        while (start < text.Length)
        {
            var end = start;
            var used = 0;
            while (end < text.Length)
            {
                // A high surrogate with its low surrogate following is measured and moved as one
                // pair, so the pair is never split.
                var step = char.IsHighSurrogate(text[end]) && end + 1 < text.Length ? 2 : 1;
                var bytes = Encoding.UTF8.GetByteCount(text.AsSpan(end, step));
                // The end > start guard always moves forward, so a character wider than maxBytes
                // still goes out alone instead of looping forever.
                if (used + bytes > maxBytes && end > start)
                {
                    break;
                }

                used += bytes;
                end += step;
            }

            yield return text[start..end];
            start = end;
        }
    }
}
