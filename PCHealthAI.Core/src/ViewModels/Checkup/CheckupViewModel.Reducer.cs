/*
 * Turns one agent event into changes on the transcript, the findings rail, the header and the
 * change counters; ApplyEventAsync has already deduplicated the event and holds the reduce lock.
 * Payload fields are read with Str, Bool and Long, so a missing or wrongly typed property gives
 * null, false or 0 and a fallback value instead of an exception. Cards are found through the
 * id-keyed dictionaries that the Ensure methods fill. Transcript and card changes go through Post,
 * so they are queued in event order, while counters such as _changesCount and Rail.StepCount
 * change at once on the calling thread.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PCHealthAI.Agent.Connection;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.ViewModels.Checkup;

public partial class CheckupViewModel
{
    /// <summary>
    /// Applies one event to the transcript/rail/header. Always called under
    /// <see cref="_reduceLock"/> from <see cref="ApplyEventAsync"/>; the awaits inside are
    /// for summary/health-score follow-up work, which must not release the
    /// lock early and let events apply out of order.
    /// </summary>
    private async Task ApplyEventCoreAsync(AgentEvent e)
    {
        // The payload can be any JSON value; the helpers check for an object first, so a
        // non-object payload makes every field fall back to its default.
        var payload = e.Payload;

        // Type names must match exactly, including case; any other name falls through to default
        // and is only logged.
        switch (e.Type)
        {
            case "UserMessage":
            {
                // A missing source defaults to "device", and a missing messageId becomes "", which
                // the delivery lookup below also matches.
                var item = new UserMessageItem
                {
                    At = _timeProvider.GetUtcNow(),
                    MessageId = Str(payload, "messageId") ?? "",
                    Text = Str(payload, "text") ?? "",
                    Source = Str(payload, "source") ?? "device",
                };
                Post(() => Transcript.Add(item));
                break;
            }
            case "UserMessageDelivered":
            {
                // A missing id is "", so the receipt marks the newest user message that has no id.
                var messageId = Str(payload, "messageId") ?? "";
                // Looked up inside the Post, after the posted add of its UserMessage has run.
                Post(() =>
                {
                    // LastOrDefault marks only the newest message with this id; an id with no
                    // matching message is ignored.
                    var item = Transcript.OfType<UserMessageItem>().LastOrDefault(m => m.MessageId == messageId);
                    if (item != null)
                        item.Delivered = true;
                });
                break;
            }
            case "Narration":
            {
                var text = Str(payload, "text") ?? "";
                // Streamed text joins a block only when the very last transcript item is a
                // streaming narration; any other item in between, such as a tool card, starts a
                // new narration block.
                var last = Transcript.LastOrDefault() as NarrationItem;
                if (last is { Streaming: true })
                    Post(() => last.Text += text);
                else
                {
                    var item = new NarrationItem { At = _timeProvider.GetUtcNow(), Text = text };
                    Post(() => Transcript.Add(item));
                }
                break;
            }
            case "Thinking":
            {
                var text = Str(payload, "text") ?? "";
                // Same joining rule as narration: a tool card or narration in between starts a
                // fresh thinking block.
                var last = Transcript.LastOrDefault() as ThinkingItem;
                if (last is { Streaming: true })
                    Post(() => last.Text += text);
                else
                {
                    var item = new ThinkingItem { At = _timeProvider.GetUtcNow(), Text = text };
                    Post(() => Transcript.Add(item));
                }
                break;
            }
            case "ToolStarted":
            {
                // A missing callId becomes "", and a later ToolStarted with the same id replaces
                // the map entry, so output and finish events reach the newest card.
                var callId = Str(payload, "callId") ?? "";
                // A missing permission counts as read_only, so it also adds to ReadOnlyCount.
                var permission = Str(payload, "permission") ?? "read_only";
                // The chip starts as LookedUp only for looked_up permission; every other
                // permission starts as Running until ToolFinished or a Deny answer changes it.
                var card = new ToolCardItem
                {
                    At = _timeProvider.GetUtcNow(),
                    CallId = callId,
                    Name = Str(payload, "name") ?? "",
                    Title = Str(payload, "title") ?? "",
                    Area = Str(payload, "area"),
                    Permission = permission,
                    Command = Str(payload, "commandText"),
                    Chip = permission == "looked_up" ? ToolChip.LookedUp : ToolChip.Running,
                };
                _toolCards[callId] = card;
                // Every tool start adds a step, including looked_up ones, and the summary subtitle
                // reports this count.
                Rail.StepCount++;
                if (permission == "read_only")
                    Rail.ReadOnlyCount++;
                Rail.MarkAreaSeen(card.Area);
                Post(() =>
                {
                    // A thinking block right before a tool call collapses.
                    if (Transcript.LastOrDefault() is ThinkingItem lastThinking)
                        lastThinking.Collapsed = true;
                    Transcript.Add(card);
                });
                break;
            }
            case "ToolOutput":
            {
                var callId = Str(payload, "callId") ?? "";
                var chunk = Str(payload, "chunk") ?? "";
                // Output for a call id with no card, for example one that arrives before its
                // ToolStarted, is dropped.
                if (!_toolCards.TryGetValue(callId, out var card)) break;
                Post(() =>
                {
                    card.OutputLines.Add(chunk);
                    // LineCount counts chunks, not newlines: one chunk that holds three lines adds
                    // 1.
                    card.LineCount = card.OutputLines.Count;
                    // From the 401st chunk on, every chunk sets ShowAll to false again, so the
                    // card collapses even if it was expanded earlier.
                    if (card.OutputLines.Count > 400)
                    {
                        // Collapse heavy live output.
                        card.ShowAll = false;
                    }
                });
                break;
            }
            case "ToolFinished":
            {
                var callId = Str(payload, "callId") ?? "";
                var isError = Bool(payload, "isError");
                var elapsedMs = Long(payload, "elapsedMs");
                var outcome = Str(payload, "outcome") ?? "";
                // Denial is a case-insensitive substring test: an outcome of "Denied by user"
                // gives a Denied chip, even when isError is also true.
                var denied = outcome.Contains("denied", StringComparison.OrdinalIgnoreCase);
                if (!_toolCards.TryGetValue(callId, out var card)) break;

                // Example: a card with permission "asked" that finishes without error falls to the
                // default arm, ChangedRan; the same card with isError true becomes Failed.
                var chip = denied
                    ? ToolChip.Denied
                    : isError
                        ? ToolChip.Failed
                        : card.Permission switch
                        {
                            "read_only" => ToolChip.ReadOnlyRan,
                            "allowed_for_checkup" => ToolChip.AllowedRan,
                            "looked_up" => ToolChip.LookedUp,
                            _ => ToolChip.ChangedRan,
                        };

                Post(() =>
                {
                    card.Running = false;
                    card.Chip = chip;
                    card.ElapsedMs = elapsedMs;
                });

                // Changing tools count as changes; apply_fix is counted by FixApplied.
                var changeTools =
                    card.Permission == "asked"
                    || card.Permission == "allowed_for_checkup";
                // Only successful tools with asked or allowed_for_checkup permission count as
                // changes, so a read_only or looked_up tool never raises the count.
                if (!isError && !denied && changeTools && card.Name != "apply_fix")
                {
                    _changesCount++;
                    Rail.ChangesMadeCount = _changesCount;
                    // The unforced score run is skipped when another one started less than 30
                    // seconds ago.
                    _ = TriggerHealthScoreAsync(force: false);
                }
                break;
            }
            case "PermissionAsked":
            {
                // The whole payload is deserialized as the request; a JSON null payload gives null
                // and adds no card.
                var request = JsonSerializer.Deserialize<PermissionRequest>(payload.GetRawText(), AgentJson.Options);
                if (request == null) break;
                EnsurePermissionCard(request);
                break;
            }
            case "PermissionAnswered":
            {
                var requestId = Str(payload, "requestId") ?? "";
                // A missing choice reads as "deny", and ParseChoice maps any unknown string to
                // Deny as well.
                var choiceText = Str(payload, "choice") ?? "deny";
                var by = Str(payload, "by") ?? "device";
                var choice = ParseChoice(choiceText);

                // Answers for request ids with no card still go on to the admin branch below.
                if (_permissionCards.TryGetValue(requestId, out var card))
                {
                    Post(() =>
                    {
                        card.Answered = true;
                        card.AnsweredBy = by == "admin"
                            ? "Answered by LorraLor"
                            : "Answered on this PC";
                    });
                    // Only a Deny changes the linked tool card; an allow leaves its chip as it is
                    // until ToolFinished arrives.
                    if (_toolCards.TryGetValue(card.Request.CallId, out var toolCard)
                        && choice == PermissionChoice.Deny)
                        Post(() =>
                        {
                            toolCard.Chip = ToolChip.Denied;
                            toolCard.Running = false;
                        });
                }

                // A cross-device (admin) answer has to reach the device that actually resumes
                // the tool, or it stays blocked. So mirror the answer locally from the
                // still-pending request. A device's own answer already released it via DecideAsync.
                if (by == "admin" && _pendingRequests.TryGetValue(requestId, out var request))
                {
                    // The admin's answer carries no reason, and it releases the host waiter for
                    // the stored request.
                    var decision = new PermissionDecision(requestId, choice, null);
                    _toolHost.BindApproval(decision, request);

                    // Remember an admin's "allow for this checkup" grant here too.
                    if (choice == PermissionChoice.AllowSession)
                        Post(() => Grants.Add(new GrantChip { Pattern = request.Pattern, SessionId = request.SessionId }));
                }
                break;
            }
            case "QuestionAsked":
            {
                var questionId = Str(payload, "questionId") ?? "";
                var text = Str(payload, "text") ?? "";
                // Non-string entries become "" so the positions of the options stay the same; a
                // missing or non-array property gives no options.
                var options = payload.TryGetProperty("options", out var o) && o.ValueKind == JsonValueKind.Array
                    ? o.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToArray()
                    : Array.Empty<string>();
                // EnsureQuestionCard ignores a question id it already has, so a question that also
                // came through OnAnswerRequestedAsync shows one card.
                EnsureQuestionCard(e.SessionId, questionId, text, options);
                break;
            }
            case "QuestionAnswered":
            {
                var questionId = Str(payload, "questionId") ?? "";
                var answer = Str(payload, "answer") ?? "";
                // Answers for question ids with no card are ignored.
                if (!_questionCards.TryGetValue(questionId, out var card)) break;
                Post(() =>
                {
                    card.Answered = true;
                    card.AnswerText = answer;
                });
                break;
            }
            case "Finding":
            {
                var area = Str(payload, "area");
                // A finding without an id gets a new GUID in "n" form (32 hex digits, no hyphens),
                // so two id-less findings never share an id; severity defaults to "info".
                var finding = new RailFinding
                {
                    Id = Str(payload, "id") ?? Guid.NewGuid().ToString("n"),
                    Area = area ?? "",
                    Severity = Str(payload, "severity") ?? "info",
                    Title = Str(payload, "title") ?? "",
                    Detail = Str(payload, "detail") ?? "",
                };
                Rail.MarkAreaSeen(area);
                Post(() => Rail.Findings.Add(finding));
                break;
            }
            case "FixApplied":
            {
                // Every applied change counts, but only one with undoable true adds to
                // _undoableCount; a missing flag reads as false.
                var undoable = Bool(payload, "undoable");
                _changesCount++;
                if (undoable) _undoableCount++;
                Rail.ChangesMadeCount = _changesCount;
                _ = TriggerHealthScoreAsync(force: false);
                break;
            }
            case "AdminJoined":
            {
                // A missing name falls back to a fixed display name; the AdminAttached property
                // changes at once, while the header fields change through Post.
                var name = Str(payload, "name") ?? "LorraLor";
                AdminAttached = true;
                Post(() => { Header.AdminAttached = true; Header.AdminName = name; });
                break;
            }
            case "AdminLeft":
            {
                AdminAttached = false;
                Post(() => { Header.AdminAttached = false; Header.AdminName = null; });
                break;
            }
            case "ConsentAsked":
            {
                // EnsureConsentCard adds nothing when this session already has an unanswered
                // consent card.
                EnsureConsentCard(e.SessionId, "LorraLor");
                break;
            }
            case "ConsentAnswered":
            {
                // The newest unanswered card for this session is marked; with none, the event does
                // nothing.
                var card = _consentCards.LastOrDefault(c => c.SessionId == e.SessionId && !c.Answered);
                if (card == null) break;
                Post(() => card.Answered = true);
                break;
            }
            case "Summary":
            {
                // A JSON null payload becomes an empty report, so a summary card is still added.
                var payloadValue = JsonSerializer.Deserialize<ReportPayload>(payload.GetRawText(), AgentJson.Options)
                    ?? new ReportPayload("", Array.Empty<ReportFixedItem>(), Array.Empty<ReportCallItem>(), Array.Empty<string>());

                // Refresh health numbers right after Summary so displayed values match the rail.
                await Task.WhenAny(TriggerHealthScoreAsync(force: true), Task.Delay(TimeSpan.FromSeconds(5), _timeProvider));
                // The wait above ends at the forced scan or after five seconds on _timeProvider's
                // clock, whichever comes first; on timeout the scan goes on in the background, and
                // LastScore can still hold the earlier value.
                Rail.HealthScoreAfter = LastScore;

                // With no start time in the header, the elapsed time is zero and prints as "0s".
                var elapsed = Header.StartedAt.HasValue
                    ? _timeProvider.GetUtcNow() - Header.StartedAt.Value
                    : TimeSpan.Zero;
                // Example: 0 undoable gives "not undoable" (also when there are 0 changes), 3 of 3
                // gives "all undoable", and 2 of 3 gives "2 undoable from Logs & Undo".
                var undoableText = _undoableCount == 0
                    ? "not undoable"
                    : _undoableCount == _changesCount
                        ? "all undoable"
                        : $"{_undoableCount} undoable from Logs & Undo";
                // Example subtitle: "4m 12s · 9 steps · 3 changes · all undoable".
                var subtitle = $"{FormatElapsed(elapsed)} · {Rail.StepCount} steps · {_changesCount} changes · {undoableText}";

                var summaryItem = new SummaryCardItem
                {
                    At = _timeProvider.GetUtcNow(),
                    Payload = payloadValue,
                    Subtitle = subtitle,
                    Elapsed = elapsed,
                    Steps = Rail.StepCount,
                    Changes = _changesCount,
                    Undoable = _undoableCount,
                };
                Post(() => Transcript.Add(summaryItem));
                LastSummaryText = payloadValue.Summary;
                // The write is awaited while the reduce lock is still held, so the next event
                // waits for it; write failures are only logged.
                await WriteLastCheckupAsync(payloadValue);
                break;
            }
            case "Idle":
            {
                // HasSession stays true, so the next composer send steers this session instead of
                // starting a new one.
                IsIdle = true;
                Post(() => Header.SessionStatus = "Finished — ask me anything or pick a follow-up");
                break;
            }
            case "Error":
            {
                var message = Str(payload, "message") ?? "Something went wrong";
                AddErrorLine(message);
                break;
            }
            case "Completed":
            {
                // HasSession becomes false, so the next composer send starts a new checkup;
                // SessionId and LastSeenSeq are left as they are.
                HasSession = false;
                IsIdle = true;
                _pendingLocalRequestId = null;
                Post(() => Header.SessionStatus = "Finished");
                break;
            }
            default:
                // An unknown event type still counts as applied, because LastSeenSeq already moved
                // past it.
                _logger.LogDebug("Unhandled checkup event type {Type}", e.Type);
                break;
        }
    }
}
