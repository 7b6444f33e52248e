/*
 * Edits the application settings held by ISettingsService. InitializeAsync copies the service's
 * current values into observable properties for binding, and SaveAsync writes them back in a
 * single UpdateAsync call. ActivateLicenseAsync stores the license key as the service's AuthToken,
 * and a non-empty stored token is what marks the view as licensed on the next load. When built
 * with a CheckupViewModel, saving also copies the remote-checkup flag to it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Infrastructure.Settings;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;

    public string AppVersion => "2.3.0";

    [ObservableProperty] private string _serverUrl = "";
    [ObservableProperty] private string _theme = "Dark";
    [ObservableProperty] private string _logLevel = "Information";
    [ObservableProperty] private int _dataRetentionDays = 30;
    [ObservableProperty] private bool _minimizeToTray = true;
    [ObservableProperty] private bool _showNotifications = true;
    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _licenseStatus = "Unregistered - Free Edition";
    [ObservableProperty] private bool _isLicensed;
    [ObservableProperty] private bool _allowRemoteCheckups = true;

    public SettingsViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Stays null when the one-argument constructor is used, so SaveAsync then skips the copy to
    /// the Checkup screen.
    /// </summary>
    private readonly Checkup.CheckupViewModel? _checkup;

    public SettingsViewModel(ISettingsService settingsService, Checkup.CheckupViewModel checkup) : this(settingsService)
    {
        _checkup = checkup;
    }

    public override Task InitializeAsync()
    {
        var settings = _settingsService.Current;
        ServerUrl = settings.ServerUrl;
        Theme = settings.Theme;
        LogLevel = settings.LogLevel;
        DataRetentionDays = settings.DataRetentionDays;
        MinimizeToTray = settings.MinimizeToTray;
        ShowNotifications = settings.ShowNotifications;
        AllowRemoteCheckups = settings.AllowRemoteCheckups;
        // A null token becomes an empty key, which leaves IsLicensed and LicenseStatus at their
        // unregistered defaults.
        LicenseKey = settings.AuthToken ?? "";
        if (!string.IsNullOrEmpty(LicenseKey))
        {
            IsLicensed = true;
            LicenseStatus = "Licensed - Full Edition";
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        // A blank or whitespace-only key only changes the status text and writes nothing to
        // settings.
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            LicenseStatus = "Please enter a license key";
            return;
        }
        // The stored token is trimmed, but the bound LicenseKey keeps whatever spacing the user
        // typed.
        await _settingsService.UpdateAsync(s => s.AuthToken = LicenseKey.Trim());
        IsLicensed = true;
        LicenseStatus = "Licensed - Full Edition. Thank you!";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // AuthToken is not part of this update, so saving leaves the license key as
        // ActivateLicenseAsync stored it.
        await _settingsService.UpdateAsync(s =>
        {
            s.ServerUrl = ServerUrl;
            s.Theme = Theme;
            s.LogLevel = LogLevel;
            s.DataRetentionDays = DataRetentionDays;
            s.MinimizeToTray = MinimizeToTray;
            s.ShowNotifications = ShowNotifications;
            s.AllowRemoteCheckups = AllowRemoteCheckups;
        });
        // The Checkup screen's auto-decline reads its own copy of the setting.
        if (_checkup is not null) _checkup.AllowRemoteCheckups = AllowRemoteCheckups;
    }
}
