/*
 * Builds the scheduled-scans settings control from its XAML, then sets the view model resolved
 * from the application's service provider as its data context.
 */
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

/// <summary>
/// Scheduled scans settings view.
/// </summary>
public partial class ScheduledScansView : System.Windows.Controls.UserControl
{
    public ScheduledScansView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<ScheduledScansViewModel>();
    }
}
