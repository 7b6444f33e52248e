using CommunityToolkit.Mvvm.ComponentModel;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Core.ViewModels;

/// <summary>
/// One Dashboard finding. NavigateTo is the page that deals with it; a finding with an ActionId
/// can also be fixed from the Dashboard, and IsSelected notifies because Select All flips it.
/// </summary>
public partial class ScanFinding : ObservableObject
{
    public string Icon { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Severity { get; init; } = "Info";
    public string NavigateTo { get; init; } = "";
    public ActionId? ActionId { get; init; }
    public Dictionary<string, string> Parameters { get; init; } = new();

    [ObservableProperty] private bool _isSelected;
}
