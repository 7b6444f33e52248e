using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

/// <summary>
/// Recommendations checklist view.
/// All business logic lives in RecommendationsViewModel; this file handles
/// only view setup, scroll-to-bottom on new log entries, and per-item
/// CheckBox click wiring.
/// </summary>
public partial class RecommendationsView : System.Windows.Controls.UserControl
{
    // Synchronisation lock for BindingOperations cross-thread collection updates.
    private static readonly object _fixLogLock = new();

    public RecommendationsView()
    {
        InitializeComponent();

        // The view model is resolved from the service provider, so its lifetime depends on how it
        // was registered.
        var vm = App.Services.GetRequiredService<RecommendationsViewModel>();
        DataContext = vm;

        // Allow background threads to append to FixLog directly.
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
            vm.FixLog, _fixLogLock);

        // Auto-scroll to bottom whenever a new fix log entry arrives.
        // Dispatcher.InvokeAsync handles cross-thread CollectionChanged correctly.
        vm.FixLog.CollectionChanged += (_, _) =>
            Dispatcher.InvokeAsync(() =>
                (FindName("FixLogScroll") as System.Windows.Controls.ScrollViewer)?.ScrollToEnd());
    }
    /// <summary>
    /// This runs after the checkbox binding has updated the item, so the recomputed count includes
    /// this click.
    /// </summary>
    private void RecommendationCheckbox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is RecommendationsViewModel vm)
            vm.UpdateSelectedCountCommand.Execute(null);
    }
}
