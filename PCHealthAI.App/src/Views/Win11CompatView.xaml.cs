/*
 * Hosts the Windows 11 compatibility page and binds it to a view model taken from the app's
 * service container.
 */
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class Win11CompatView : UserControl
{
    private static readonly object _logLock = new();

    public Win11CompatView()
    {
        InitializeComponent();
        var viewModel = App.Services.GetRequiredService<Win11CompatViewModel>();
        DataContext = viewModel;
        // WPF reads Log under this static lock when other threads add entries.
        BindingOperations.EnableCollectionSynchronization(viewModel.Log, _logLock);
    }
}
