/*
 * Empties the Windows Update download cache and reports its size before and after. ExecuteAsync
 * measures the folder with GetDirSize, then deletes files one at a time, counting only bytes from
 * deletions that succeed. Afterwards it removes subdirectories left empty. The after figure is the
 * before size minus the freed bytes, not a new measurement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

public class WindowsUpdateCleaner : IFixModule
{
    public ActionId ActionId => ActionId.CleanWindowsUpdate;
    public bool RequiresAdmin => true;

    /// <summary>
    /// Clears the Windows Update download cache (SoftwareDistribution\Download).
    /// Files that cannot be deleted are skipped.
    /// </summary>
    public Task<FixResult> ExecuteAsync(Dictionary<string, string> parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            // Taken from the Windows folder, wherever Windows is installed; outside Windows there is
            // none, and an empty root must not become a relative path.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // With an empty path, Directory.Exists is false and GetDirSize returns 0, so the run
            // reports Success with 0 MB cleared.
            var wuPath = string.IsNullOrEmpty(windows) ? "" : Path.Combine(windows, "SoftwareDistribution", "Download");
            long beforeSize = GetDirSize(wuPath);
            // Integer division truncates to whole megabytes: 5,000,000 bytes / 1,048,576 gives 4
            // MB, not 4.77.
            result.BeforeMetric = $"{beforeSize / (1024 * 1024)} MB";

            long freed = 0;
            if (Directory.Exists(wuPath))
            {
                foreach (var file in Directory.EnumerateFiles(wuPath, "*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }))
                {
                    // The length is read before deleting, and freed grows only if File.Delete does
                    // not throw. A locked file leaves the total unchanged and the loop continues.
                    try { long sz = new FileInfo(file).Length; File.Delete(file); freed += sz; } catch { }
                }

                // Clean empty subdirectories
                try
                {
                    // Sorting by path length, longest first, puts nested folders before their
                    // parents. A parent that becomes empty once its child is deleted can then be
                    // removed in the same pass, because non-recursive Directory.Delete only
                    // removes empty folders.
                    foreach (var dir in Directory.EnumerateDirectories(wuPath, "*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }).OrderByDescending(d => d.Length))
                    {
                        try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
                    }
                }
                catch { }
            }

            result.AfterMetric = $"{(beforeSize - freed) / (1024 * 1024)} MB";
            result.Status = FixStatus.Success;
            result.Message = $"Cleared {freed / (1024 * 1024)} MB of Windows Update cache";
        }
        catch (Exception ex) { result.Status = FixStatus.Failed; result.Error = ex.Message; }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Returns 0 for a missing path or any enumeration error. IgnoreInaccessible skips unreadable
    /// entries, so their sizes are not counted.
    /// </summary>
    private static long GetDirSize(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            var d = new DirectoryInfo(path);
            return d.EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }).Sum(f => f.Length);
        }
        catch { return 0; }
    }
}
