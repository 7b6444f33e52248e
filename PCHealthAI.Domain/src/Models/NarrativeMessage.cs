/*
 * A prose message whose Text can be rewritten after creation, with each assignment notifying bound
 * views, while Style is fixed at initialization.
 */
using System.ComponentModel;
using PCHealthAI.Domain.Enums;
using System.Runtime.CompilerServices;

namespace PCHealthAI.Domain.Models;

/// <summary>Narrator prose message.</summary>
public class NarrativeMessage : ScanMessageBase, INotifyPropertyChanged
{
    private string _text = string.Empty;
    public string Text
    {
        get => _text;
        // Every set notifies, so text built up over several assignments triggers one notification
        // per assignment.
        set { _text = value; OnPropertyChanged(); }
    }
    public NarrativeStyle Style { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
