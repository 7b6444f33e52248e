/*
 * Deletes the cache and code-cache folders of the Default Chrome and Edge profiles and everything
 * under the Firefox Profiles folder, and reports before and after sizes in whole megabytes.
 * ExecuteAsync sizes every folder first and then deletes through CleanDirectory. It derives the
 * after-size by subtracting the bytes actually deleted, not by measuring again.
 */
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

public class BrowserCacheCleaner : IFixModule
{
    public ActionId ActionId => ActionId.CleanBrowserCache;
    public bool RequiresAdmin => false;

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        long freedBytes = 0;

        try
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Only the Default profile of Chrome and Edge is listed; caches of other profiles are
            // left as they are.
            var cachePaths = new[]
            {
                Path.Combine(localData, "Google", "Chrome", "User Data", "Default", "Cache"),
                Path.Combine(localData, "Google", "Chrome", "User Data", "Default", "Code Cache"),
                Path.Combine(localData, "Microsoft", "Edge", "User Data", "Default", "Cache"),
                Path.Combine(localData, "Microsoft", "Edge", "User Data", "Default", "Code Cache"),
                Path.Combine(localData, "Mozilla", "Firefox", "Profiles"),
            };

            long totalSize = cachePaths.Sum(p => GetDirSize(p));
            result.BeforeMetric = $"{totalSize / 1048576} MB";

            foreach (var path in cachePaths)
            {
                freedBytes += CleanDirectory(path);
            }

            // Example: 314,572,800 bytes measured and 262,144,000 deleted gives 52,428,800 /
            // 1048576 = 50, so "50 MB", which is the size of the files that could not be deleted.
            result.AfterMetric = $"{(totalSize - freedBytes) / 1048576} MB";
            result.Status = FixStatus.Success;
            result.Message = $"Cleared {freedBytes / 1048576} MB of browser cache";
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
            // Unlike AppCacheCleaner there is no age check: every file found at any depth is
            // deleted. A file held open by a running browser makes the delete throw; the empty
            // catch skips it and leaves it out of freed.
            foreach (var file in Directory.EnumerateFiles(path, "*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
            }))
            {
                try
                {
                    var size = new FileInfo(file).Length;
                    File.Delete(file);
                    freed += size;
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
            // A missing folder or any enumeration error yields 0.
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
