/*
 * A finding row for a scan feed. Its text, severity and optional action are set once at creation,
 * while selection, info expansion and fix state change later and notify bound views through
 * PropertyChanged.
 */
using System.ComponentModel;
using PCHealthAI.Domain.Enums;
using System.Runtime.CompilerServices;

namespace PCHealthAI.Domain.Models;

/// <summary>Finding row with severity, selection state, and fix state.</summary>
public class FindingMessage : ScanMessageBase, INotifyPropertyChanged
{
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public RiskLevel Severity { get; init; }
    public ActionId? ActionId { get; init; }
    /// <summary>
    /// A finding is fixable exactly when it carries an action id, so a null ActionId means no fix
    /// can be offered.
    /// </summary>
    public bool IsFixable => ActionId.HasValue;

    public string InfoText { get; init; } = string.Empty;
    public bool HasInfo => !string.IsNullOrEmpty(InfoText);
    public Dictionary<string, string> Parameters { get; init; } = new();

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Raises PropertyChanged on every assignment, even when the value is unchanged, and
        // CallerMemberName supplies the property name.
        set { _isSelected = value; OnPropertyChanged(); }
    }

    private bool _isInfoExpanded;
    public bool IsInfoExpanded
    {
        get => _isInfoExpanded;
        set { _isInfoExpanded = value; OnPropertyChanged(); }
    }

    private FixState _fixState;
    public FindingMessage()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public FixState FixState
    {
        get => _fixState;
        set { _fixState = value; OnPropertyChanged(); }
    }
}
