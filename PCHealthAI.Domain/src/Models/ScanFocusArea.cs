/*
 * A selectable focus area that pairs a display name and icon with the scan categories it covers;
 * only IsSelected changes after creation and notifies bound views.
 */
using System.ComponentModel;
using PCHealthAI.Domain.Enums;
using System.Runtime.CompilerServices;

namespace PCHealthAI.Domain.Models;

/// <summary>Maps a human-readable focus area to the scan categories it covers.</summary>
public class ScanFocusArea : INotifyPropertyChanged
{
    public string Name { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public ScanCategory[] Categories { get; init; } = Array.Empty<ScanCategory>();

    /// <summary>
    /// Starts selected, so every focus area is included until something clears it.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
