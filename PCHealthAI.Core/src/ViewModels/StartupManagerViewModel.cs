/*
 * Shows the startup entries from the most recent scan profile together with counts of enabled and
 * total entries. The constructor loads them once and reloads on every ProfileUpdated event.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PCHealthAI.Domain.Models;
using PCHealthAI.Core.Services;

namespace PCHealthAI.Core.ViewModels;

public partial class StartupManagerViewModel : ViewModelBase
{
    [ObservableProperty] private ObservableCollection<StartupEntry> _startupEntries = new();
    [ObservableProperty] private string _searchFilter = string.Empty;
    [ObservableProperty] private int _enabledCount;
    [ObservableProperty] private int _totalCount;

    public StartupManagerViewModel(IScanDataService scanDataService)
    {
        // The handler captures the service, so later profile updates rebuild the list with no
        // further wiring.
        scanDataService.ProfileUpdated += () => LoadFromProfile(scanDataService);
        LoadFromProfile(scanDataService);
    }

    private void LoadFromProfile(IScanDataService scanDataService)
    {
        var profile = scanDataService.LastProfile;
        // With no profile yet, the list stays empty and both counts stay zero.
        if (profile == null) return;
        // A new collection is assigned rather than the old one refilled, so bindings get one
        // property-change notification.
        StartupEntries = new ObservableCollection<StartupEntry>(profile.StartupEntries);
        EnabledCount = profile.StartupEntries.Count(s => s.IsEnabled);
        TotalCount = profile.StartupEntries.Count;
    }
}
