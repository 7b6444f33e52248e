/*
 * Code-behind that takes the optimizer view model from the service container, sets it as data
 * context and makes its log bindable across threads.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.App;
using PCHealthAI.Core.ViewModels;
using System.Windows.Data;

namespace PCHealthAI.App.Views;


public partial class NetworkOptimizerView : UserControl
{
    private static readonly object _logLock = new();

    public NetworkOptimizerView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<NetworkOptimizerViewModel>();
        DataContext = vm;
        // Code that changes Log off the UI thread must lock _logLock while doing so.
        BindingOperations.EnableCollectionSynchronization(vm.Log, _logLock);
    }
}
