using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>Activates the High performance plan, restoring it from its template when it was removed.</summary>
public class PowerPlanModule : IFixModule
{
    public ActionId ActionId => ActionId.SetHighPerformancePowerPlan;
    public bool RequiresAdmin => false;

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            result.BeforeMetric = await PowerPlanManagerModule.ActiveSchemeNameAsync();
            var (exit, _) = await ModuleSupport.RunAsync("powercfg", $"/setactive {PowerPlanManagerModule.HighPerformanceGuid}");
            if (exit == 0)
            {
                result.AfterMetric = await PowerPlanManagerModule.ActiveSchemeNameAsync();
                result.Status = FixStatus.Success;
                result.Message = $"Power plan set to {result.AfterMetric}";
                return result;
            }
            var copy = await PowerPlanManagerModule.DuplicateAsync(PowerPlanManagerModule.HighPerformanceGuid);
            return await PowerPlanManagerModule.ActivateAsync(result, copy);
        }
        catch (Exception ex)
        {
            return result.Fail(ex.Message);
        }
    }
}
