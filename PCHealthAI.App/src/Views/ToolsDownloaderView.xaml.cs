using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

/// <summary>
/// Tools downloader view.
/// All business logic lives in <see cref="ToolsDownloaderViewModel"/>.
/// This file only resolves the ViewModel from DI and assigns it as DataContext.
/// </summary>
public partial class ToolsDownloaderView : System.Windows.Controls.UserControl
{
    public ToolsDownloaderView()
    {
        InitializeComponent();
        // The view model comes from the shared service provider. Whether it is shared or new per
        // view depends on its registration.
        DataContext = App.Services.GetRequiredService<ToolsDownloaderViewModel>();
    }
}
