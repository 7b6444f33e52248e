using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;

public partial class GamingProfilesView : UserControl
{
    public GamingProfilesView()
    {
        InitializeComponent();
        var vm = App.Services.GetRequiredService<GamingProfilesViewModel>();
        DataContext = vm;
    }
}
