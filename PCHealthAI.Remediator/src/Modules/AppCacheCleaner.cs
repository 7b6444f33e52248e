/*
 * Clears five per-user cache folders (crash dumps, the local Temp folder, and the npm, NuGet and
 * pip caches) by deleting files not written in the last hour. It reports their size before and
 * after in whole megabytes. ExecuteAsync sizes all five with GetDirSize first, then empties each
 * with CleanDirectory, and derives the after-size by subtracting the bytes actually deleted from
 * the first total rather than measuring again.
 */
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

public class AppCacheCleaner : IFixModule
{
    public ActionId ActionId => ActionId.CleanAppCache;
    public bool RequiresAdmin => false;

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        long freedBytes = 0;

        try
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Both helpers return 0 for a folder that does not exist, so a machine without one of
            // these tools just contributes nothing.
            var cachePaths = new[]
            {
                Path.Combine(localData, "CrashDumps"),
                Path.Combine(localData, "Temp"),
                Path.Combine(roamingData, "npm-cache"),
                Path.Combine(localData, "NuGet", "v3-cache"),
                Path.Combine(localData, "pip", "cache"),
            };

            long totalSize = cachePaths.Sum(p => GetDirSize(p));
            // Integer division by 1048576 (one MiB) truncates, so 5,000,000 bytes shows as "4 MB".
            // DiskCleanAllModule parses this and the after string to add up what was freed.
            result.BeforeMetric = $"{totalSize / 1048576} MB";

            foreach (var path in cachePaths)
            {
                freedBytes += CleanDirectory(path);
            }

            result.AfterMetric = $"{(totalSize - freedBytes) / 1048576} MB";
            result.Status = FixStatus.Success;
            result.Message = $"Cleared {freedBytes / 1048576} MB of application cache";
        }
        catch (Exception ex)
        {
            result.Status = FixStatus.Failed;
            result.Error = ex.Message;
        }

        return Task.FromResult(result);
    }

    static long CleanDirectory(string path)
    {
        long freed = 0;
        if (!Directory.Exists(path)) return 0;

        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
            }))
            {
                try
                {
                    var info = new FileInfo(file);
                    // Only files last written more than an hour ago are deleted; a file written
                    // ten minutes ago is kept. Subfolders themselves are never removed, only the
                    // files in them.
                    if (info.LastWriteTime < DateTime.Now.AddHours(-1))
                    {
                        // The size is read before the delete and added only after the delete
                        // returns, so a file that fails to delete is not counted as freed.
                        var size = info.Length;
                        info.Delete();
                        freed += size;
                    }
                }
                catch { }
            }
        }
        catch { }

        return freed;
    }

    static long GetDirSize(string path)
    {
        try
        {
            // A missing folder, or any exception while enumerating, yields 0, so that folder adds
            // nothing to the before-total.
            if (!Directory.Exists(path)) return 0;
            return new DirectoryInfo(path)
                .EnumerateFiles("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = true
                })
                .Sum(f => f.Length);
        }
        catch { return 0; }
    }
}
