/*
 * Keeps the observable state for a checkup session's findings rail and header. A fixed table of
 * area keys and display labels drives the rail's to-check list: FindingsRailViewModel.Reset fills
 * StillToCheck with every label, and MarkAreaSeen removes one label each time a known area key
 * arrives. Reset also moves the current health score into the "before" slot and zeroes the
 * counters. SessionHeaderViewModel.Reset puts the header back into a "Working" state with no admin
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Core.ViewModels.Checkup;

public class RailFinding : ObservableObject
{
    public string Id { get; init; } = "";
    public string Area { get; init; } = "";
    /// <summary>
    /// Unless the creator sets it, a finding is treated as "info".
    /// </summary>
    public string Severity { get; init; } = "info";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
}

public static class WorkupAreaLabels
{
    /// <summary>
    /// Keys are the area strings that MarkAreaSeen accepts, matched case-sensitively by the default
    /// comparer; values are the texts shown in StillToCheck.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        ["crashes"]         = "Crash history and minidumps",
        ["gpu"]             = "GPU health and drivers",
        ["devices"]         = "Device Manager problems",
        ["windows_update"]  = "Windows Update status",
        ["disk"]            = "Disk health and space",
        ["memory"]          = "Memory and RAM",
        ["startup_services"]= "Startup programs and services",
        ["browsers"]        = "Browser extensions and settings",
        ["security"]        = "Security and firewall",
    };
}

public partial class FindingsRailViewModel : ObservableObject
{
    public ObservableCollection<RailFinding> Findings { get; } = new();
    public ObservableCollection<string> StillToCheck { get; } = new();

    [ObservableProperty] private int? _healthScoreBefore;
    [ObservableProperty] private int? _healthScoreAfter;
    [ObservableProperty] private int? _healthScore;
    [ObservableProperty] private int _stepCount;
    [ObservableProperty] private int _readOnlyCount;
    [ObservableProperty] private int _changesMadeCount;

    /// <summary>
    /// HealthScoreBefore is copied from HealthScore first, and HealthScore itself is left alone.
    /// For example, a score of 72 gives Before = 72 and After = null for the new run.
    /// </summary>
    public void Reset()
    {
        HealthScoreBefore = HealthScore;
        HealthScoreAfter = null;
        StepCount = 0;
        ReadOnlyCount = 0;
        ChangesMadeCount = 0;
        Findings.Clear();
        StillToCheck.Clear();
        // Every area starts unchecked again, so StillToCheck holds all nine labels after each
        // reset.
        foreach (var label in WorkupAreaLabels.Labels.Values)
            StillToCheck.Add(label);
    }

    /// <summary>
    /// An area that is null, empty, unknown or differently cased changes nothing. Marking the same
    /// area twice is also harmless, because the second Remove finds no label.
    /// </summary>
    public void MarkAreaSeen(string area)
    {
        if (string.IsNullOrEmpty(area))
            return;
        if (WorkupAreaLabels.Labels.TryGetValue(area, out var label))
            StillToCheck.Remove(label);
    }
}

public class GrantChip : ObservableObject
{
    public string Pattern { get; init; } = "";
    public string SessionId { get; init; } = "";
}

public partial class SessionHeaderViewModel : ObservableObject
{
    [ObservableProperty] private DateTimeOffset? _startedAt;
    [ObservableProperty] private string _sessionStatus = "";
    [ObservableProperty] private bool _adminAttached;
    [ObservableProperty] private string? _adminName;

    /// <summary>
    /// The header always restarts as "Working" with no admin, whatever the previous session showed.
    /// </summary>
    public void Reset(DateTimeOffset startedAt)
    {
        StartedAt = startedAt;
        SessionStatus = "Working";
        AdminAttached = false;
        AdminName = null;
    }
}
