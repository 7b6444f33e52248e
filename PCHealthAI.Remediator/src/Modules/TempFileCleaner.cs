using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Modules;

/// <summary>
/// Deletes files untouched for over an hour from the user and Windows temp folders, skipping
/// locked ones, then removes old empty subfolders deepest first. Metrics are "N MB", the form
/// DiskCleanAllModule parses.
/// </summary>
public class TempFileCleaner : IFixModule
{
    public ActionId ActionId => ActionId.CleanTempFiles;
    public bool RequiresAdmin => false;

    public Task<FixResult> ExecuteAsync(Dictionary<string, string>? parameters)
    {
        var result = new FixResult { ActionId = ActionId };
        try
        {
            var folders = new List<string> { Path.GetTempPath() };
            // Outside Windows there is no Windows folder; an empty root must not become a relative "Temp".
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows)) folders.Add(Path.Combine(windows, "Temp"));
            folders = folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            long before = folders.Sum(SizeOf);
            var cutoff = DateTime.Now.AddHours(-1);
            int deleted = 0;
            foreach (var folder in folders)
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true }))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff) { File.Delete(file); deleted++; }
                    }
                    catch { }
                }
                // Deepest first, so a folder emptied by removing its children goes too; recent
                // folders may belong to a running program and stay.
                foreach (var dir in Directory.EnumerateDirectories(folder, "*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true })
                             .OrderByDescending(d => d.Length))
                {
                    try
                    {
                        if (Directory.GetLastWriteTime(dir) < cutoff && !Directory.EnumerateFileSystemEntries(dir).Any())
                            Directory.Delete(dir);
                    }
                    catch { }
                }
            }

            long after = folders.Sum(SizeOf);
            result.BeforeMetric = $"{before / 1048576} MB";
            result.AfterMetric = $"{after / 1048576} MB";
            result.Status = FixStatus.Success;
            result.Message = $"Temp files cleaned: {deleted} files, {(before - after) / 1048576} MB freed";
        }
        catch (Exception ex)
        {
            result.Fail(ex.Message);
        }
        return Task.FromResult(result);
    }

    private static long SizeOf(string folder)
    {
        try
        {
            return new DirectoryInfo(folder)
                .EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true })
                .Sum(f => { try { return f.Length; } catch { return 0L; } });
        }
        catch { return 0; }
    }
}
