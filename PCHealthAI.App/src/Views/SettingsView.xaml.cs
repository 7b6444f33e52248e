/*
 * Hosts the settings page. It loads the saved settings on Loaded and opens the product website
 * when that link is clicked.
 */
using System.Diagnostics;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<SettingsViewModel>();
        // Nothing else loads the saved settings into the page.
        Loaded += async (_, _) => await ((SettingsViewModel)DataContext).InitializeAsync();
    }

    private void Website_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser instead of trying
        // to run it as a program.
        Process.Start(new ProcessStartInfo("https://www.vendor.example/pchealthai") { UseShellExecute = true });
    }
}
