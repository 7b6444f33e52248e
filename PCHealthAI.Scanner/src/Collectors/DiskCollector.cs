/*
 * Fills profile.Disk with one entry per ready fixed drive, then sets SSD flags from the storage
 * WMI namespace and adds folder-size totals in whole megabytes. These totals cover temp folders,
 * browser caches, the Windows Update download cache, app caches and recycle bins. The SSD lookup
 * has its own try, so a failure there leaves IsSsd unset but the size totals still run. Every size
 * comes from GetDirectorySizeMb, which gives 0 for a missing folder or one that fails.
 */
using System.Management;
using EnumerationOptions = System.IO.EnumerationOptions;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner.Collectors;

/// <summary>
/// Collects disk drive information and temp file sizes
/// </summary>
public class DiskCollector : ICollector
{
    public ScanCategory Category => ScanCategory.Disk;

    public Task CollectAsync(SystemProfile profile)
    {
        try
        {
            // Drive information
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed);
            foreach (var drive in drives)
            {
                // Sizes are in GiB (1024³ bytes); for example, 512,000,000,000 bytes gives about
                // 476.8.
                var totalGb = drive.TotalSize / (1024.0 * 1024 * 1024);
                var freeGb = drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);
                var usedGb = totalGb - freeGb;

                // Used space and percent come from the unrounded values, and rounding happens only
                // on output. A drive named "C:\" is stored as "C:", and a zero total gives 0%
                // instead of dividing by zero.
                profile.Disk.Drives.Add(new DriveEntry
                {
                    Letter = drive.Name.TrimEnd('\\'),
                    Label = drive.VolumeLabel,
                    TotalGb = Math.Round(totalGb, 1),
                    FreeGb = Math.Round(freeGb, 1),
                    UsedGb = Math.Round(usedGb, 1),
                    UsagePercent = totalGb > 0 ? Math.Round(usedGb / totalGb * 100, 1) : 0,
                    FileSystem = drive.DriveFormat
                });
            }

            // SSD detection via MSFT WMI (works on Win8+)
            try
            {
                var scope = new ManagementScope(@"\\.\root\microsoft\windows\storage");
                scope.Connect();
                using var searcher = new ManagementObjectSearcher(
                    scope, new ObjectQuery("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"));
                // Holds the DeviceId strings of disks whose MediaType is 4 or 5; the partition
                // loop looks up disk numbers in this set.
                var ssdDisks = new HashSet<string>();
                foreach (ManagementObject mo in searcher.Get())
                {
                    var mediaType = Convert.ToInt32(mo["MediaType"] ?? 0);
                    // MediaType: 3=HDD, 4=SSD, 5=SCM
                    var isSsd = (mediaType == 4 || mediaType == 5);
                    if (isSsd) ssdDisks.Add(mo["DeviceId"]?.ToString() ?? "");
                }
                // Each drive takes the flag of the physical disk its partition sits on; a physical
                // disk's DeviceId is its disk number.
                using var partitions = new ManagementObjectSearcher(
                    scope, new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition"));
                foreach (ManagementObject partition in partitions.Get())
                {
                    // A partition with no letter becomes "\0:", which matches no drive entry. A
                    // lettered one becomes e.g. "C:", the same form as Letter set above.
                    var letter = $"{Convert.ToChar(partition["DriveLetter"] ?? '\0')}:";
                    foreach (var d in profile.Disk.Drives.Where(d => d.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase)))
                        d.IsSsd = ssdDisks.Contains(partition["DiskNumber"]?.ToString() ?? "");
                }
            }
            catch { }

            // Temp files
            var tempPath = Path.GetTempPath();
            var windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            // The total is the user temp path plus Windows\Temp, and either one adds 0 if it is
            // absent.
            profile.Disk.TempFilesSizeMb = GetDirectorySizeMb(tempPath) + GetDirectorySizeMb(windowsTemp);

            // Browser cache paths
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var browserCacheDirs = new[]
            {
                Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Cache"),
                Path.Combine(localAppData, @"Mozilla\Firefox\Profiles"),
                Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Cache"),
            };
            // The paths are summed one by one, so a browser that is not installed adds 0.
            profile.Disk.BrowserCacheSizeMb = browserCacheDirs.Sum(GetDirectorySizeMb);

            // Windows Update cache
            // Taken from the Windows folder, as WindowsUpdateCleaner cleans it; none outside Windows.
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // An empty Windows folder yields an empty path; Directory.Exists returns false for it,
            // so the cache counts as 0.
            var wuCache = string.IsNullOrEmpty(windowsFolder) ? "" : Path.Combine(windowsFolder, "SoftwareDistribution", "Download");
            profile.Disk.WindowsUpdateCacheSizeMb = GetDirectorySizeMb(wuCache);

            // App cache directories
            var appCacheDirs = new[]
            {
                Path.Combine(localAppData, "CrashDumps"),
                Path.Combine(localAppData, "Packages"),
                Path.Combine(localAppData, "Temp"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm-cache"),
                Path.Combine(localAppData, @"NuGet\v3-cache"),
                Path.Combine(localAppData, @"pip\cache"),
            };
            // LocalAppData\Temp is often the same folder as the user temp path; it is then left out
            // here, since TempFilesSizeMb already counts it.
            profile.Disk.AppCacheSizeMb = appCacheDirs
                .Where(d => !Path.TrimEndingDirectorySeparator(d).Equals(Path.TrimEndingDirectorySeparator(tempPath), StringComparison.OrdinalIgnoreCase))
                .Sum(GetDirectorySizeMb);

            // Recycle bin (approximate)
            long recycleBinMb = 0;
            // drives is a deferred query, so this loop enumerates the drives again with the same
            // ready and fixed filter.
            foreach (var drive in drives)
            {
                var rb = Path.Combine(drive.Name, "$Recycle.Bin");
                recycleBinMb += GetDirectorySizeMb(rb);
            }
            profile.Disk.RecycleBinSizeMb = recycleBinMb;
        }
        catch { }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Recursively sums file lengths, skipping entries it cannot access, and integer-divides by
    /// 1,048,576. For example, 3,500,000 bytes gives 3. Any exception gives 0.
    /// </summary>
    private static long GetDirectorySizeMb(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            var dirInfo = new DirectoryInfo(path);
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true
            };
            return dirInfo.EnumerateFiles("*", options).Sum(f => f.Length) / (1024 * 1024);
        }
        catch { return 0; }
    }
}
