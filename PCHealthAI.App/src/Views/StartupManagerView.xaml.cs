/*
 * Hosts the startup manager page and binds it to a view model taken from the app's service
 * container.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class StartupManagerView : UserControl
{
    public StartupManagerView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<StartupManagerViewModel>();
    }
}
