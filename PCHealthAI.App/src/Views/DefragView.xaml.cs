using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class DefragView : UserControl
{
    private static readonly object _logLock = new();

    public DefragView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<DefragViewModel>();
        DataContext = vm;
        BindingOperations.EnableCollectionSynchronization(vm.Log, _logLock);
    }
}
