/*
 * Code-behind that takes the power plan view model from the service container and sets it as the
 * data context, with no further logic.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.App;
using PCHealthAI.Core.ViewModels;

namespace PCHealthAI.App.Views;


public partial class PowerPlanView : UserControl
{
    public PowerPlanView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<PowerPlanViewModel>();
    }
}
