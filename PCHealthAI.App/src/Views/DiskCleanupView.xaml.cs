using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class DiskCleanupView : UserControl
{
    public DiskCleanupView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<DiskCleanupViewModel>();
        DataContext = vm;
    }
}
