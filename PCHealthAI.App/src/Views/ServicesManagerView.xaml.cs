using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class ServicesManagerView : UserControl
{
    public ServicesManagerView()
    {
        InitializeComponent();
        // The view model comes from the app's service container.
        DataContext = App.Services.GetRequiredService<ServicesManagerViewModel>();
        // Nothing else lists the services: the page loads them when shown.
        Loaded += (_, _) => ((ServicesManagerViewModel)DataContext).LoadServicesCommand.Execute(null);
    }
}
