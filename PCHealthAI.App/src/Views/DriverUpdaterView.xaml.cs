using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class DriverUpdaterView : UserControl
{
    public DriverUpdaterView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<DriverUpdaterViewModel>();
        DataContext = vm;
    }
}
