/*
 * Defines the entries a checkup transcript can hold, and all of them derive from TranscriptItem,
 * which supplies an id and a timestamp. Init-only members fix what an entry is when it is created.
 * The [ObservableProperty] fields are the parts that change later and raise change notifications:
 * streaming text, answered flags and tool progress such as output lines, chip, elapsed time and
 * running state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Core.ViewModels.Checkup;

public abstract class TranscriptItem : ObservableObject
{
    /// <summary>
    /// Each item gets a new 32-hex-digit id without hyphens, separate from MessageId or CallId.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("n");
    /// <summary>
    /// At stays at the default DateTimeOffset unless the creator sets it.
    /// </summary>
    public DateTimeOffset At { get; init; }
}

public partial class UserMessageItem : TranscriptItem
{
    public string MessageId { get; init; } = "";
    public string Text { get; init; } = "";
    [ObservableProperty] private bool _delivered;
    public string Source { get; init; } = "device";
}

public partial class NarrationItem : TranscriptItem
{
    [ObservableProperty] private string _text = "";
    /// <summary>
    /// New narration counts as in progress until Streaming is set to false.
    /// </summary>
    [ObservableProperty] private bool _streaming = true;
}

public partial class ThinkingItem : TranscriptItem
{
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private bool _streaming = true;
    [ObservableProperty] private bool _collapsed;
}

public partial class ToolCardItem : TranscriptItem
{
    public string CallId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Area { get; init; }
    [ObservableProperty] private string _title = "";
    /// <summary>
    /// A tool card is "read_only" unless the creator says otherwise.
    /// </summary>
    public string Permission { get; init; } = "read_only";
    [ObservableProperty] private string? _command;
    public ObservableCollection<string> OutputLines { get; } = new();
    [ObservableProperty] private ToolChip _chip;
    [ObservableProperty] private long _elapsedMs;
    [ObservableProperty] private int _lineCount;
    /// <summary>
    /// A card starts as running, so callers must clear Running when the tool call finishes.
    /// </summary>
    [ObservableProperty] private bool _running = true;
    [ObservableProperty] private bool _showAll;
}

public partial class PermissionCardItem : TranscriptItem
{
    /// <summary>
    /// This property must be assigned before the card is used; the null! default only satisfies
    /// nullable checks.
    /// </summary>
    public PermissionRequest Request { get; set; } = null!;
    [ObservableProperty] private bool _answered;
    [ObservableProperty] private string? _answeredBy;
}

public partial class QuestionCardItem : TranscriptItem
{
    public string SessionId { get; init; } = "";
    public string QuestionId { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>
    /// Options is an empty list rather than null when a question offers no choices.
    /// </summary>
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    [ObservableProperty] private bool _answered;
    [ObservableProperty] private string? _answerText;
}

public partial class ConsentCardItem : TranscriptItem
{
    public string SessionId { get; init; } = "";
    public string StartedBy { get; init; } = "";
    [ObservableProperty] private bool _answered;
}

public class ErrorLineItem : TranscriptItem
{
    public string Message { get; init; } = "";
}

public class SummaryCardItem : TranscriptItem
{
    public ReportPayload? Payload { get; init; }
    public TimeSpan Elapsed { get; init; }
    public int Steps { get; init; }
    public int Changes { get; init; }
    public int Undoable { get; init; }
    public string Subtitle { get; init; } = "";
}
