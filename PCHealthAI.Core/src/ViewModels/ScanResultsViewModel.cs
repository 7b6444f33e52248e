/*
 * Holds the latest scanned profile for display, taking it at construction when one exists and
 * replacing it whenever the scan service reports an update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.ViewModels;

public partial class ScanResultsViewModel : ViewModelBase
{
    [ObservableProperty] private SystemProfile? _profile;
    [ObservableProperty] private string _selectedTab = "CPU";

    public ScanResultsViewModel(IScanDataService scanDataService)
    {
        scanDataService.ProfileUpdated += () =>
        {
            Profile = scanDataService.LastProfile;
        };
        if (scanDataService.LastProfile != null)
        {
            Profile = scanDataService.LastProfile;
        }
    }
}
