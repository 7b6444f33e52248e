/*
 * Applies a named power plan by sending a single SetPowerPlan recommendation to the remediation
 * service, passing the plan name as a parameter. Each returned result is logged with its raw
 * status. Unlike the network view model, this class sets no status message, shows no notification
 * and does not subscribe to progress events. The ultimate-performance command reuses the general
 * apply path with a fixed plan name.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;

namespace PCHealthAI.Core.ViewModels;

public partial class PowerPlanViewModel : ViewModelBase
{
    private readonly IRemediationService _remediationService;

    [ObservableProperty] private bool _isApplying;

    public ObservableCollection<string> Log { get; } = new();

    /// <summary>
    /// This is overwritten with the requested name before the service call, so it shows the
    /// requested plan even if applying it fails.
    /// </summary>
    [ObservableProperty] private string _selectedPlan = "high_performance";

    public PowerPlanViewModel(IRemediationService remediationService)
    {
        _remediationService = remediationService;
    }

    [RelayCommand]
    private async Task ApplyPlanAsync(string planName)
    {
        IsApplying = true;
        SelectedPlan = planName;
        Log.Add($"[{DateTime.Now:HH:mm:ss}] Setting power plan to {planName}...");

        var rec = new Recommendation
        {
            ActionId = ActionId.SetPowerPlan,
            Title = $"Set Power Plan: {planName}",
            Parameters = new Dictionary<string, string> { ["plan"] = planName }
        };

        try
        {
            var results = await Task.Run(() => _remediationService.ApplyAsync(new List<Recommendation> { rec }));

            foreach (var r in results)
            {
                // Statuses are printed by enum name, with no "OK" mapping.
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [{r.Status}] {r.Message}");
            }
        }
        catch (Exception ex)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
        }
        finally
        {
            IsApplying = false;
        }
    }

    [RelayCommand]
    private async Task SetUltimatePerformanceAsync()
    {
        // Because of this delegation, SelectedPlan becomes "ultimate" and IsApplying is handled by
        // ApplyPlanAsync.
        await ApplyPlanAsync("ultimate");
    }
}
