/*
 * Runs the five cleaner modules one after another with the same parameters and folds their results
 * into one. For each child that succeeds, its before and after metric strings are parsed as
 * megabyte counts and the difference is summed. Child failures are collected as error text, and a
 * child that throws does not stop the rest.
 */
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

public class DiskCleanAllModule : IFixModule
{
    public ActionId ActionId => ActionId.CleanAllDisk;
    public bool RequiresAdmin => false;

    /// <summary>
    /// The cleaners run in this order, each created once along with this module and reused on every
    /// run.
    /// </summary>
    readonly IFixModule[] _cleaners = new IFixModule[]
    {
        new TempFileCleaner(),
        new BrowserCacheCleaner(),
        new AppCacheCleaner(),
        new RecycleBinCleaner(),
        new WindowsUpdateCleaner()
    };

    public async Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        long totalFreedMb = 0;
        int succeeded = 0;
        var errors = new List<string>();

        foreach (var cleaner in _cleaners)
        {
            try
            {
                var r = await cleaner.ExecuteAsync(parameters);
                // A child that fails with a null Error leaves no trace in the final error list.
                if (r.Status == FixStatus.Success)
                {
                    succeeded++;
                    // Strips " MB" and commas before parsing, so "120 MB" and "20 MB" add 100. If
                    // either string does not parse, the child still counts as succeeded but adds
                    // nothing to the total.
                    if (long.TryParse(r.BeforeMetric?.Replace(" MB","").Replace(",",""), out var b)
                     && long.TryParse(r.AfterMetric?.Replace(" MB","").Replace(",",""), out var a))
                        totalFreedMb += b - a;
                }
                else if (r.Error != null)
                    errors.Add($"{cleaner.ActionId}: {r.Error}");
            }
            catch (Exception ex)
            {
                errors.Add($"{cleaner.ActionId}: {ex.Message}");
            }
        }

        // One child that succeeds is enough for Success; errors from the others are then dropped.
        if (succeeded > 0)
        {
            result.Status = FixStatus.Success;
            result.BeforeMetric = $"{totalFreedMb} MB used";
            result.AfterMetric = "cleaned";
            // N0 adds group separators, so 1234 prints as "1,234" under an English culture.
            result.Message = $"Disk cleanup complete — {totalFreedMb:N0} MB freed across {succeeded} categories";
        }
        else
        {
            result.Status = FixStatus.Failed;
            result.Error = string.Join("; ", errors);
        }

        return result;
    }
}
