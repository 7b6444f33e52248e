using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PCHealthAI.Domain.Models;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.Core.ViewModels;

public partial class GamingProfilesViewModel : ViewModelBase
{
    /// <summary>The settings are loaded at start, so the saved profiles are there when the page is created.</summary>
    public GamingProfilesViewModel(ISettingsService settingsService)
    {
        Profiles = new ObservableCollection<GamingProfile>(settingsService.Current.GamingProfiles);
    }

    /// <summary>
    /// The generator emits a public Profiles property raising change notifications; replacing the
    /// whole collection notifies, item changes notify via the collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GamingProfile> _profiles = new();

    /// <summary>
    /// Null means no profile is selected.
    /// </summary>
    [ObservableProperty]
    private GamingProfile? _selectedProfile;

    [ObservableProperty]
    private bool _isEditing;
}
