using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class DashboardView : UserControl
{
    private static readonly object _fixLogLock = new();

    public DashboardView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<DashboardViewModel>();
        DataContext = vm;
        BindingOperations.EnableCollectionSynchronization(vm.FixLog, _fixLogLock);
    }
}
