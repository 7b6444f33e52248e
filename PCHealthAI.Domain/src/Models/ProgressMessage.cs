/*
 * A progress row whose label is fixed at creation and whose done flag and result change later,
 * with each change raising PropertyChanged so a bound view can refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PCHealthAI.Domain.Models;

/// <summary>Progress row with a done flag and an optional result.</summary>
public class ProgressMessage : ScanMessageBase, INotifyPropertyChanged
{
    public string Label { get; init; } = string.Empty;
    private bool _isDone;
    public bool IsDone
    {
        get => _isDone;
        set { _isDone = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Result starts null and is set separately from IsDone, so a row can be marked done without
    /// any result.
    /// </summary>
    private string? _result;
    public string? Result
    {
        get => _result;
        set { _result = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
