using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Tools;

/// <summary>
/// The decisions a fix carried with it, held until something needs them.
///
/// There are two callers and they are never racing in any way that loses
/// anything, because the whole game is which one arrives first:
///
/// - The app records the decision the instant HandlePermissionAsync answers
///   (or DecideAsync, for the conversational path that has no gate). If no fix
///   is running yet, the record waits here.
///
/// - The worker that is about to run that fix looks here first, before it asks
///   again. If the human has already decided, it proceeds; if not, it asks, and
///   whatever comes back is recorded here for the worker after it - which is
///   how autonomous mode keeps asking once per new fix instead of answering
///   every fix with the first decision.
///
/// Entries are keyed by the call id of the fix they approved and age out.
/// </summary>
public sealed class ApprovalRegistry
{
    // How long an unconsumed decision is kept. Long enough for a person reading
    // a card, not so long that a decision from another run can turn up by
    // coincidence.
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(1);

    private readonly TimeProvider _time;
    private readonly object _sync = new();
    private readonly Dictionary<string, BoundApproval> _bound = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TaskCompletionSource<BoundApproval>> _waiters = new(StringComparer.Ordinal);

    public ApprovalRegistry(TimeProvider? timeProvider = null)
        => _time = timeProvider ?? TimeProvider.System;

    /// <summary>How many decisions are held and not yet consumed.</summary>
    public int Count
    {
        get { lock (_sync) return _bound.Count; }
    }

    /// <summary>
    /// The app recorded a gate decision for a fix. If the worker is already
    /// waiting on this call id it is handed the approval at once; otherwise it
    /// is kept.
    /// </summary>
    public void Bind(PermissionDecision decision, PermissionRequest request)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrEmpty(request.CallId))
        {
            // A request with no call id has nothing a worker could ever ask for.
            return;
        }

        var approval = new BoundApproval(request, decision, _time.GetUtcNow());

        TaskCompletionSource<BoundApproval>? waiter;
        lock (_sync)
        {
            Prune();
            // A worker already waiting gets the approval directly and nothing is stored; removing
            // any stored entry too keeps one call id from being both held and handed over.
            if (_waiters.Remove(request.CallId, out waiter))
            {
                _bound.Remove(request.CallId);
            }
            else
            {
                _bound[request.CallId] = approval;
                return;
            }
        }

        // Completed outside the lock; RunContinuationsAsynchronously also keeps the waiter's
        // continuation off this thread.
        waiter?.TrySetResult(approval);
    }

    /// <summary>
    /// Take the decision for a fix if one is waiting, without blocking.
    /// Returns false when nothing has been decided yet - the caller then asks
    /// the human itself.
    /// </summary>
    public bool TryTake(string callId, out BoundApproval? approval)
    {
        lock (_sync)
        {
            Prune();
            // Taking removes the entry, so one decision is consumed at most once.
            return _bound.Remove(callId, out approval);
        }
    }

    /// <summary>
    /// Wait for a decision on this call, for as long as it takes - a person may
    /// not answer for minutes. Returns immediately if one is already there.
    /// Cancels when the call is cancelled; the registration is removed then so
    /// a late Bind does not resolve a call nobody is waiting on.
    /// </summary>
    public Task<BoundApproval> WaitAsync(string callId, CancellationToken ct)
    {
        TaskCompletionSource<BoundApproval> tcs;
        lock (_sync)
        {
            // Expired entries are pruned first, so a stale decision is never returned.
            Prune();
            if (_bound.Remove(callId, out var ready))
            {
                return Task.FromResult(ready);
            }

            tcs = new TaskCompletionSource<BoundApproval>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A second wait on the same call id replaces the first registration, and the earlier
            // task is then left waiting.
            _waiters[callId] = tcs;
        }

        var registration = ct.Register(() =>
        {
            lock (_sync)
            {
                // Removes the registration only if it is still this one, so cancelling an older
                // wait never drops a newer waiter.
                if (_waiters.TryGetValue(callId, out var current) && ReferenceEquals(current, tcs))
                {
                    _waiters.Remove(callId);
                }
            }

            tcs.TrySetCanceled(ct);
        });

        // Disposes the cancellation registration however the task ends, then rethrows a
        // cancellation or fault as the result.
        return tcs.Task.ContinueWith(
            t =>
            {
                registration.Dispose();
                return t.GetAwaiter().GetResult();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>Drop decisions nobody consumed. Caller holds the lock.</summary>
    private void Prune()
    {
        // With MaxAge at one hour, a decision bound at 10:00 is dropped by the first Bind or
        // TryTake after 11:00.
        var cutoff = _time.GetUtcNow() - MaxAge;
        // Keys are copied into a list first because a Dictionary cannot be modified while it is
        // enumerated.
        foreach (var key in new List<string>(
                     from kv in _bound where kv.Value.BoundAt < cutoff select kv.Key))
        {
            _bound.Remove(key);
        }
    }
}
