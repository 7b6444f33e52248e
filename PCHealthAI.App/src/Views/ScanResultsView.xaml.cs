/*
 * Loads the scan-results XAML, then assigns the view model resolved from the application's service
 * provider as data context so bindings resolve against it.
 */
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

/// <summary>
/// Scan results view.
/// </summary>
public partial class ScanResultsView : System.Windows.Controls.UserControl
{
    public ScanResultsView()
    {
        InitializeComponent();

        var viewModel = App.Services.GetRequiredService<ScanResultsViewModel>();
        DataContext = viewModel;
    }
}
