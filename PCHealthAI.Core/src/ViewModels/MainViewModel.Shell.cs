using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Infrastructure.Backup;
using PCHealthAI.Infrastructure.Settings;

namespace PCHealthAI.Core.ViewModels;

/// <summary>
/// What the window shell binds besides updates and Undo: the window-menu toggles, which persist
/// in the settings and tell the window through their events, the About overlay, and the sidebar's
/// navigation.
/// </summary>
public partial class MainViewModel
{
    private readonly ISettingsService? _settings;
    private readonly INavigationService? _navigation;

    /// <summary>
    /// The four-argument constructor runs first, so the update handler is wired before the settings
    /// and navigation are stored. With that constructor alone both stay null, which is why the
    /// shell members check them.
    /// </summary>
    public MainViewModel(IAutoUpdateService autoUpdateService, IApiService apiService, IBackupService backupService,
        INotificationService notify, ISettingsService settings, INavigationService navigation)
        : this(autoUpdateService, apiService, backupService, notify)
    {
        _settings = settings;
        _navigation = navigation;
        CurrentPage = navigation.CurrentPage ?? "";
        // Keeps CurrentPage in step with every later navigation. A null initial page is shown as
        // an empty string.
        navigation.NavigationChanged += page => CurrentPage = page;
    }

    public event Action<bool>? AlwaysOnTopChanged;
    public event Action<bool>? StartWithWindowsChanged;
    public event Action<bool>? AutoCleanRamChanged;

    [ObservableProperty] private bool _alwaysOnTop;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _autoCleanRam;
    [ObservableProperty] private bool _isAboutOpen;
    [ObservableProperty] private string _currentPage = "";

    private void LoadShellSettings()
    {
        if (_settings is null) return;
        AlwaysOnTop = _settings.Current.AlwaysOnTop;
        StartWithWindows = _settings.Current.StartWithWindows;
        AutoCleanRam = _settings.Current.AutoCleanRam;
    }

    [RelayCommand]
    private async Task ToggleAlwaysOnTopAsync()
    {
        // The property flips first and the window is told last. If UpdateAsync throws, the event
        // is not raised.
        AlwaysOnTop = !AlwaysOnTop;
        if (_settings is not null) await _settings.UpdateAsync(s => s.AlwaysOnTop = AlwaysOnTop);
        AlwaysOnTopChanged?.Invoke(AlwaysOnTop);
    }

    [RelayCommand]
    private async Task ToggleStartWithWindowsAsync()
    {
        StartWithWindows = !StartWithWindows;
        if (_settings is not null) await _settings.UpdateAsync(s => s.StartWithWindows = StartWithWindows);
        StartWithWindowsChanged?.Invoke(StartWithWindows);
    }

    [RelayCommand]
    private async Task ToggleAutoCleanRamAsync()
    {
        AutoCleanRam = !AutoCleanRam;
        if (_settings is not null) await _settings.UpdateAsync(s => s.AutoCleanRam = AutoCleanRam);
        AutoCleanRamChanged?.Invoke(AutoCleanRam);
    }

    [RelayCommand]
    private void ToggleAbout() => IsAboutOpen = !IsAboutOpen;

    /// <summary>
    /// Does nothing when no navigation service was given.
    /// </summary>
    [RelayCommand]
    private void Navigate(string page) => _navigation?.NavigateTo(page);
}
