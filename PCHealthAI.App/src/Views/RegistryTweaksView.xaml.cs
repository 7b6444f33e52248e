/*
 * Hosts the registry tweaks page and binds it to a view model taken from the app's service
 * container.
 */
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class RegistryTweaksView : UserControl
{
    private static readonly object _logLock = new();

    public RegistryTweaksView()
    {
        InitializeComponent();
        var viewModel = App.Services.GetRequiredService<RegistryTweaksViewModel>();
        DataContext = viewModel;
        // WPF reads Log under this static lock when other threads add entries.
        BindingOperations.EnableCollectionSynchronization(viewModel.Log, _logLock);
    }
}
