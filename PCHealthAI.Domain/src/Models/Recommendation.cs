using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Domain.Models;

/// <summary>One fix to apply: the action, the progress title and the action's parameters.</summary>
public class Recommendation : INotifyPropertyChanged
{
    [JsonPropertyName("actionId")]
    public ActionId ActionId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Never null; an empty dictionary means the action takes no parameters.
    /// </summary>
    [JsonPropertyName("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = new();

    private bool _isSelected;
    /// <summary>
    /// Raises PropertyChanged because Select All flips it in code while the list is bound.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
