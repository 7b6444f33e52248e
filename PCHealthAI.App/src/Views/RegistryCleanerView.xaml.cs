/*
 * Hosts the registry cleaner page. It takes its view model from the app's service container and
 * recounts selected issues whenever an issue checkbox is clicked.
 */
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class RegistryCleanerView : UserControl
{
    private static readonly object _logLock = new();
    private static readonly object _issuesLock = new();

    public RegistryCleanerView()
    {
        InitializeComponent();
        var viewModel = App.Services.GetRequiredService<RegistryCleanerViewModel>();
        DataContext = viewModel;
        // Each collection gets its own static lock, shared by every instance of this view. WPF
        // then reads Log and Issues under that lock when other threads change them.
        BindingOperations.EnableCollectionSynchronization(viewModel.Log, _logLock);
        BindingOperations.EnableCollectionSynchronization(viewModel.Issues, _issuesLock);
    }

    private void IssueCheckbox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is RegistryCleanerViewModel vm)
        {
            vm.UpdateSelectedCount();
        }
    }
}
