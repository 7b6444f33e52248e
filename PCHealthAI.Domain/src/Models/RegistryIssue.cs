using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PCHealthAI.Domain.Models;

/// <summary>Represents a single issue detected in the Windows registry.</summary>
public sealed record RegistryIssue : INotifyPropertyChanged
{
    /// <summary>The full registry key path (e.g., HKLM\SOFTWARE\...).</summary>
    public required string KeyPath { get; init; }

    /// <summary>Name of the value within the key, or "(Default)" for the key's default value.</summary>
    public required string ValueName { get; init; }

    /// <summary>Category of this issue.</summary>
    public required RegistryIssueType IssueType { get; init; }

    /// <summary>Human-readable description of the problem.</summary>
    public required string Description { get; init; }

    private bool _isSelected;
    /// <summary>Whether the Registry Cleaner screen will clean this issue; raises PropertyChanged.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
