/*
 * Code-behind for a control that gets its view model from the application's service container. It
 * makes the view model's log and adapter collections bindable across threads, and selects an
 * adapter when its card is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.App;
using PCHealthAI.Core.ViewModels;
using System.Windows.Data;

namespace PCHealthAI.App.Views;


public partial class NetworkEditorView : UserControl
{
    private static readonly object _logLock = new();
    private static readonly object _adaptersLock = new();

    public NetworkEditorView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<NetworkEditorViewModel>();
        DataContext = vm;
        // WPF bindings can read these collections while other threads change them only if those
        // threads lock the same object, so each collection gets its own static lock.
        BindingOperations.EnableCollectionSynchronization(vm.Log, _logLock);
        BindingOperations.EnableCollectionSynchronization(vm.Adapters, _adaptersLock);
    }

    private void AdapterCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on elements whose data context is not a NetworkAdapter are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is PCHealthAI.Domain.Models.NetworkAdapter adapter)
        {
            if (DataContext is NetworkEditorViewModel vm)
            {
                vm.SelectedAdapter = adapter;
            }
        }
    }
}
