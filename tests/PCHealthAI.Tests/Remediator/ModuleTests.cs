using PCHealthAI.Domain.Enums;
using PCHealthAI.Remediator.Modules;

namespace PCHealthAI.Tests.Remediator;

/// <summary>
/// The cleaners delete from the shared scratch temp folder, so they run apart from parallel tests.
/// </summary>
[Collection("AppData")]
public class CleanerTests
{
    private static string OldFile(string dir, string name, int megabytes)
    {
        var path = Path.Combine(dir, name);
        // 1048576 bytes is one MB, so megabytes = 3 writes a 3 MB file.
        File.WriteAllBytes(path, new byte[megabytes * 1048576]);
        // Two hours back puts the file past the cleaner's one-hour age limit.
        File.SetLastWriteTime(path, DateTime.Now.AddHours(-2));
        return path;
    }

    [Fact]
    public async Task TempFileCleaner_removes_only_files_older_than_an_hour_and_reports_MB()
    {
        // This folder sits under the temp path, which TestEnvironment points at scratch, so the
        // cleaner reaches it.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cleaner-" + Guid.NewGuid())).FullName;
        var old = OldFile(dir, "old.bin", 3);
        var fresh = Path.Combine(dir, "fresh.bin");
        // Written just now, so it is younger than an hour and must be kept.
        File.WriteAllBytes(fresh, new byte[1024]);

        var result = await new TempFileCleaner().ExecuteAsync(null);

        Assert.Equal(FixStatus.Success, result.Status);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        Assert.Matches(@"^\d+ MB$", result.BeforeMetric!);
        Assert.Matches(@"^\d+ MB$", result.AfterMetric!);
        // The 3 MB file must show up as at least 2 MB freed, leaving a megabyte for rounding to
        // whole MB.
        Assert.True(long.Parse(result.BeforeMetric!.Split(' ')[0]) - long.Parse(result.AfterMetric!.Split(' ')[0]) >= 2);
    }

    [Fact]
    public async Task DiskCleanAll_sums_the_MB_its_children_free()
    {
        OldFile(Path.GetTempPath(), "big-" + Guid.NewGuid() + ".bin", 5);
        var result = await new DiskCleanAllModule().ExecuteAsync(null);
        Assert.Equal(FixStatus.Success, result.Status);
        // The 5 MB file must show up as at least 4 MB, again leaving a megabyte for rounding.
        Assert.True(long.Parse(result.BeforeMetric!.Split(' ')[0]) >= 4, result.BeforeMetric);
    }
}

public class ParameterCheckTests
{
    /// <summary>
    /// Each row holds a module, an input it must refuse, and text its error must contain.
    /// </summary>
    public static TheoryData<IFixModule, Dictionary<string, string>, string> BadInput => new()
    {
        { new DefragModule(), new() { ["drive"] = "C: & del" }, "drive letter" },
        { new PowerPlanManagerModule(), new() { ["plan"] = "turbo" }, "Unknown power plan" },
        { GpuOptimizationModule.PowerLimit(), new() { ["PowerLimitWatts"] = "lots" }, "PowerLimitWatts" },
        { NetworkEditorModule.SetStaticIp(), new() { ["adapterName"] = "eth0\" & x", ["ip"] = "1.2.3.4" }, "No network adapter" },
        { NetworkEditorModule.SetDnsServers(), new() { ["adapterName"] = "lo", ["primary"] = "1.1.1.1; x" }, "IPv4" },
        { new RegistryCleanerModule(), new() { ["keyPath"] = @"HKLM\SYSTEM\CurrentControlSet", ["valueName"] = "(Default)", ["issueType"] = "OrphanedUninstall" }, "Refused" },
        { new RegistryCleanerModule(), new() { ["keyPath"] = @"HKCR\.txt\shell\open\command\..\x", ["valueName"] = "(Default)", ["issueType"] = "BrokenFileAssociation" }, "Malformed" },
        { ServiceManagerModule.Disable(), new() { ["serviceName"] = "RpcSs" }, "essential" },
        { new StartupManagerDisable(), new() { ["entryName"] = "x", ["location"] = @"HKLM\SOFTWARE\Classes" }, "known location" },
    };

    /// <summary>
    /// Inputs carry shell characters, unknown names or protected registry paths and services; each
    /// must fail validation with no process started.
    /// </summary>
    [Theory]
    [MemberData(nameof(BadInput))]
    public async Task Bad_input_is_refused_before_any_process_starts(IFixModule module, Dictionary<string, string> parameters, string expected)
    {
        var result = await module.ExecuteAsync(parameters);
        Assert.Equal(FixStatus.Failed, result.Status);
        Assert.Contains(expected, result.Error);
    }
}

/// <summary>PATH is process-wide like the hub address, so this runs in the Hub collection, apart from the rest.</summary>
[Collection("Hub")]
public class FirewallModuleTests
{
    [Fact]
    public async Task A_netsh_that_refuses_fails_the_fix()
    {
        // A netsh that refuses as it does without rights: it prints why and exits with 1.
        var bin = Path.Combine(TestEnvironment.Root, "netsh-bin");
        Directory.CreateDirectory(bin);
        var netsh = Path.Combine(bin, "netsh");
        File.WriteAllText(netsh, "#!/bin/sh\necho 'The requested operation requires elevation.'\nexit 1\n");
        // Without the execute bit the shell script could not be started.
        File.SetUnixFileMode(netsh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so this netsh is found before any other.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var result = await new FirewallModule().ExecuteAsync(null);
            Assert.Equal(FixStatus.Failed, result.Status);
            Assert.Contains("requires elevation", result.Error);
        }
        finally
        {
            // PATH is process-wide, so it is put back even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
