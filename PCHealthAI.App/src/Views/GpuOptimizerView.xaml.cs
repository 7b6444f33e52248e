using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class GpuOptimizerView : UserControl
{
    private static readonly object _logLock = new();

    public GpuOptimizerView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<GpuOptimizerViewModel>();
        DataContext = vm;
        BindingOperations.EnableCollectionSynchronization(vm.Log, _logLock);
    }
}
