using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class FirewallCheckerView : UserControl
{
    private static readonly object _logLock = new();

    public FirewallCheckerView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<FirewallCheckerViewModel>();
        DataContext = vm;
        BindingOperations.EnableCollectionSynchronization(vm.Log, _logLock);
    }
}
