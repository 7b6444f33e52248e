using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using PCHealthAI.App;
using PCHealthAI.App.Views.Checkup;
using PCHealthAI.Core.Services;
using PCHealthAI.Core.ViewModels;
using PCHealthAI.Core.ViewModels.Checkup;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

using Microsoft.Win32;

namespace PCHealthAI.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by the tray Exit item; while false, closing the window hides it to the tray instead
    /// of ending the app.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Recreated for each toast so a new message restarts the five-second countdown rather than
    /// inheriting the old one.
    /// </summary>
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Fires on a thread-pool thread, so anything touching the window or tray icon must go through
    /// the Dispatcher.
    /// </summary>
    private System.Threading.Timer? _autoRamTimer;
    /// <summary>
    /// Per-user Run key; writing under the current user needs no elevation.
    /// </summary>
    private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The update service fills the changelog on its timer's thread, so the banner's list is
    /// guarded by this lock.
    /// </summary>
    private static readonly object _changelogLock = new();

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Minimizing is turned into hiding, so the window leaves the taskbar and is reachable only
    /// through the tray icon.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        // When minimized, go to tray instead. Window is truly hidden from taskbar.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            TrayIcon.ShowBalloonTip("PCHealthAI",
                "Minimized to system tray. Right-click the icon for options.",
                Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }
        base.OnStateChanged(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // If close requested and not forced (X button), minimize to tray instead
        if (!_forceClose)
        {
            // Cancelling keeps the process alive; setting Minimized then routes through
            // OnStateChanged, which hides the window and shows the balloon.
            e.Cancel = true;
            WindowState = WindowState.Minimized;
        }
        else
        {
            // Disposing the icon on a real close stops a stale icon lingering in the notification
            // area after exit.
            TrayIcon.Dispose();
        }
        base.OnClosing(e);
    }

    private void ShowFromTray()
    {
        Show();
        // Show alone would leave a hidden, minimized window minimized; restoring the state makes
        // it visible and usable.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
    {
        ShowFromTray();
    }

    private void TrayOpen_Click(object sender, RoutedEventArgs e)
    {
        ShowFromTray();
    }

    private void TrayRamFlush_Click(object sender, RoutedEventArgs e)
    {
        ShowFromTray();
        var dialog = new RamFlushDialog { Owner = this };
        dialog.ShowDialog();
    }

    private void TrayScan_Click(object sender, RoutedEventArgs e)
    {
        ShowFromTray();
        // Navigate to Checkup and start scan
        var nav = App.Services.GetRequiredService<INavigationService>();
        nav.NavigateTo("Checkup");
        var vm = App.Services.GetRequiredService<CheckupViewModel>();
        // Executing only when allowed avoids starting a second scan while one is already running.
        if (vm.StartOrSendCommand.CanExecute(null))
            vm.StartOrSendCommand.Execute(null);
    }

    private void TrayExit_Click(object sender, RoutedEventArgs e)
    {
        // Set before Shutdown so the Closing handler lets the window close instead of cancelling
        // it.
        _forceClose = true;
        TrayIcon.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    // ===== Menu Left-Click Handler =====
    private void MenuMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    // ===== Menu Dropdown Handlers =====
    private void MenuAlwaysOnTop_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ToggleAlwaysOnTopCommand.Execute(null);
    }

    private void MenuStartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ToggleStartWithWindowsCommand.Execute(null);
    }

    private void MenuAutoCleanRam_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ToggleAutoCleanRamCommand.Execute(null);
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ToggleAboutCommand.Execute(null);
    }

    private void ApplyAlwaysOnTop(bool enabled)
    {
        // Window property must be set on UI thread; use Dispatcher.Invoke to block until done
        Dispatcher.Invoke(() => Topmost = enabled);
    }

    private void ApplyStartWithWindows(bool enabled)
    {
        try
        {
            // Opened writable; a missing key is ignored quietly, leaving the setting unchanged.
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true);
            if (key is null) return;
            if (enabled)
            {
                // ProcessPath can be null, in which case nothing is written.
                var exe = System.Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(exe))
                    key.SetValue("PCHealthAI", $"\"{exe}\"");
            }
            else
            {
                key.DeleteValue("PCHealthAI", throwOnMissingValue: false);
            }
        }
        catch { /* registry write failed, non-critical */ }
    }

    private void ApplyAutoCleanRam(bool enabled)
    {
        // Any earlier timer is disposed first, so toggling on twice never leaves two timers
        // flushing RAM.
        _autoRamTimer?.Dispose();
        _autoRamTimer = null;
        if (enabled)
        {
            // The first flush runs 30 minutes after enabling, not immediately, and repeats every
            // 30 minutes after that.
            _autoRamTimer = new System.Threading.Timer(
                async _ =>
                {
                    try
                    {
                        var remediation = App.Services.GetRequiredService<IRemediationService>();
                        var result = await remediation.ApplyAsync(new System.Collections.Generic.List<Recommendation>
                        {
                            new() { ActionId = ActionId.FlushStandbyMemory, Title = "Auto RAM Flush" }
                        });
                        var fix = result.FirstOrDefault();
                        if (fix?.Status == FixStatus.Success)
                            Dispatcher.Invoke(() => TrayIcon.ShowBalloonTip(
                                "PCHealthAI",
                                $"Auto RAM flush: {fix.AfterMetric}",
                                Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info));
                    }
                    catch { /* best-effort RAM flush */ }
                },
                null,
                TimeSpan.FromMinutes(30),
                TimeSpan.FromMinutes(30)
            );
        }
    }

    // ===== Lifecycle =====

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var notifications = App.Services.GetRequiredService<INotificationService>();
        // Events may be raised off the UI thread; Invoke marshals each toast and page change back
        // onto it.
        notifications.NotificationReceived += (message, type) =>
            Dispatcher.Invoke(() => ShowToast(message, type));

        var navigation = App.Services.GetRequiredService<INavigationService>();
        navigation.NavigationChanged += (page) =>
            Dispatcher.Invoke(() => ShowPage(page));

        // Default landing page
        ShowPage(navigation.CurrentPage);

        if (DataContext is MainViewModel vm)
        {
            // Handlers are subscribed before InitializeAsync so setting changes raised while
            // loading are not missed.
            vm.AlwaysOnTopChanged += ApplyAlwaysOnTop;
            vm.StartWithWindowsChanged += ApplyStartWithWindows;
            vm.AutoCleanRamChanged += ApplyAutoCleanRam;
            BindingOperations.EnableCollectionSynchronization(vm.Changelog, _changelogLock);
            await vm.InitializeAsync();
            // Apply initial settings from saved preferences
            ApplyAlwaysOnTop(vm.AlwaysOnTop);
            ApplyAutoCleanRam(vm.AutoCleanRam);
        }
    }

    // ===== Navigation =====

    private void ShowPage(string page)
    {
        // A fresh view is built on every navigation, so page state does not survive leaving a
        // page. Unknown names fall back to Checkup.
        ContentHost.Content = page switch
        {
            "Checkup" => new CheckupView(),
            "Dashboard" => new DashboardView(),
            "DiskCleanup" => new DiskCleanupView(),
            "StartupManager" => new StartupManagerView(),
            "ServicesManager" => new ServicesManagerView(),
            "RegistryCleaner" => new RegistryCleanerView(),
            "RegistryTweaks" => new RegistryTweaksView(),
            "NetworkOptimizer" => new NetworkOptimizerView(),
            "NetworkEditor" => new NetworkEditorView(),
            "GpuOptimizer" => new GpuOptimizerView(),
            "PowerPlan" => new PowerPlanView(),
            "DriverUpdater" => new DriverUpdaterView(),
            "Defrag" => new DefragView(),
            "FirewallChecker" => new FirewallCheckerView(),
            "Win11Compat" => new Win11CompatView(),
            "GamingProfiles" => new GamingProfilesView(),
            "Logs" => new LogsView(),
            "Settings" => new SettingsView(),
            _ => new CheckupView()
        };
    }

    // ===== Toast =====

    private void ShowToast(string message, NotificationType type)
    {
        // Backgrounds are the foreground colour with alpha 0x1A (26/255, about 10%) for a faint
        // tint.
        var (bg, fg, icon) = type switch
        {
            NotificationType.Success => ("#1A16A34A", "#16A34A", "✅"),
            NotificationType.Warning => ("#1AD97706", "#D97706", "⚠"),
            NotificationType.Error => ("#1ADC2626", "#DC2626", "❌"),
            _ => ("#1A2563EB", "#2563EB", "ℹ")
        };

        ToastIcon.Text = icon;
        ToastMessage.Text = message;
        ToastBorder.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bg));
        ToastIcon.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fg));
        ToastMessage.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fg));

        ToastBanner.Visibility = Visibility.Visible;

        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The handler captures the field; since the field is replaced on each toast, every Tick
        // stops the newest timer.
        _toastTimer.Tick += (_, _) =>
        {
            ToastBanner.Visibility = Visibility.Collapsed;
            _toastTimer.Stop();
        };
        _toastTimer.Start();
    }

    private void ToastDismiss_Click(object sender, RoutedEventArgs e)
    {
        ToastBanner.Visibility = Visibility.Collapsed;
        _toastTimer?.Stop();
    }

    private void AboutOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a click directly on the overlay closes About; clicks inside its content have a
        // different OriginalSource.
        if (e.OriginalSource == sender && DataContext is MainViewModel vm)
        {
            vm.ToggleAboutCommand.Execute(null);
        }
    }
}
