using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<LogsViewModel>();
        DataContext = vm;
        // Nothing else starts it: the page loads when shown.
        Loaded += (_, _) => vm.LoadLogsCommand.Execute(null);
    }
}
