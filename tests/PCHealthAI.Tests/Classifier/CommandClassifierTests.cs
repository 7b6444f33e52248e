using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Tests.Classifier;

public class CommandClassifierTests
{
    private static readonly CommandClassifier Classifier =
        new(ReadOnlyCatalog.Load(), PathPolicy.Default, ProtectedTargets.Load());

    /// <summary>
    /// Only TEMP is given. The comparer lets $env:temp match it as well.
    /// </summary>
    private static readonly Dictionary<string, string> Env = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TEMP"] = @"C:\Users\me\AppData\Local\Temp",
    };

    private static Classification Classify(string command) => Classifier.Classify(command, Env);

    [Fact]
    public void A_read_only_pipeline_passes_with_its_rules_timeout()
    {
        // "?" is the Where-Object alias, and "> $null" discards output rather than writing a file.
        // The 60 s timeout comes from the catalog rule this pipeline matches.
        var c = Classify("Get-WinEvent -LogName System -MaxEvents 20 | ? { $_.Level -le 2 } | Select-Object TimeCreated, Message | Format-List > $null");
        Assert.Equal(ToolVerdict.ReadOnly, c.Verdict);
        Assert.Empty(c.Triggers);
        Assert.Equal(60, c.TimeoutSeconds);
        Assert.Equal(ToolVerdict.ReadOnly, Classify("ipconfig /all").Verdict);
    }

    [Theory]
    [InlineData("Remove-Item C:\\x.txt", TriggerCode.UnlistedCommand)]
    [InlineData("Get-ChildItem C:\\ -Force", TriggerCode.ModeHazard)]
    [InlineData("Get-Process -Confirm:$false", TriggerCode.ModeHazard)]
    [InlineData("Get-Process | Out-File C:\\p.txt", TriggerCode.WritesFile)]
    [InlineData("Get-Process > C:\\p.txt", TriggerCode.WritesFile)]
    [InlineData("${C:\\notes.txt} = 'x'", TriggerCode.WritesFile)]
    [InlineData("Get-Process @args", TriggerCode.EncodedCommand)]
    [InlineData("(Get-Process)[0].Kill()", TriggerCode.InvokesProgram)]
    [InlineData("[System.Net.WebClient]::new()", TriggerCode.DotNet)]
    [InlineData("function f { Get-Date }", TriggerCode.StateChange)]
    [InlineData("$env:PATH = 'C:\\evil'", TriggerCode.StateChange)]
    [InlineData("ipconfig /release", TriggerCode.ToolPath)]
    // The anchored pattern accepts this shape; only the deny token "reset" flags it.
    [InlineData("netsh advfirewall reset show", TriggerCode.ToolPath)]
    [InlineData("Get-Content \\\\server\\share\\a.txt", TriggerCode.UncPath)]
    [InlineData("Get-Process | Where-Object {", TriggerCode.UnparsableTail)]
    public void Each_trigger_family_flags_the_command(string command, TriggerCode expected)
    {
        // The command only has to raise the expected trigger. Other triggers may be raised
        // alongside it.
        var c = Classify(command);
        Assert.Equal(ToolVerdict.NeedsPermission, c.Verdict);
        Assert.Contains(c.Triggers, t => t.Code == expected);
        Assert.StartsWith("Flagged: ", c.Reason);
    }

    [Fact]
    public void A_protected_service_under_Stop_Service_names_the_security_feature_first()
    {
        var c = Classify("Stop-Service WinDefend");
        // Order matters here: the security feature must come before any other trigger that
        // Stop-Service raises.
        Assert.Equal(TriggerCode.SecurityFeature, c.Triggers[0].Code);
        Assert.Equal("WinDefend", c.Triggers[0].Subject);
        // An unflagged read of the same name is not gated.
        Assert.Equal(ToolVerdict.ReadOnly, Classify("Get-Service WinDefend").Verdict);
    }

    [Fact]
    public void ProtectedTargets_Load_reads_the_embedded_file()
    {
        var targets = ProtectedTargets.Load();
        Assert.Contains("mpssvc", targets.Services);
        // The key goes in under its long hive name with the value name appended. The subject comes
        // back in HKLM: drive form, without the value name.
        Assert.True(targets.Matches("Set-ItemProperty", new[] { @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Lsa\RunAsPPL" }, out var subject));
        Assert.Equal(@"HKLM:\SYSTEM\CurrentControlSet\Control\Lsa", subject);
    }
}

public class PathPolicyTests
{
    [Theory]
    [InlineData(@"C:\Users\me\.ssh\id_rsa", PathVerdict.Denied)]
    [InlineData(@"C:\Users\me\AppData\Local\Google\Chrome\User Data\Default\Login Data", PathVerdict.Denied)]
    // Windows opens these spellings as the file without the trailing dot or the default stream.
    [InlineData(@"C:\Users\me\AppData\Local\Google\Chrome\User Data\Local State.", PathVerdict.Denied)]
    [InlineData(@"C:\Users\me\.npmrc::$DATA", PathVerdict.Denied)]
    [InlineData(@"C:\PROGRA~1\app\log.txt", PathVerdict.Denied)]
    [InlineData(@"\\server\share\log.txt", PathVerdict.Unc)]
    [InlineData(@"//server/share/log.txt", PathVerdict.Unc)]
    [InlineData(@"\\?\UNC\server\share\log.txt", PathVerdict.Unc)]
    [InlineData(@"\\?\C:\Windows\Logs\CBS\CBS.log", PathVerdict.Allowed)]
    [InlineData(@"C:\Windows\Logs\CBS\CBS.log", PathVerdict.Allowed)]
    public void Check_applies_deny_globs_short_names_and_remote_spellings(string path, PathVerdict expected)
    {
        Assert.Equal(expected, PathPolicy.Default.Check(path, out _));
    }

    [Fact]
    public void Expand_takes_only_listed_variables_that_are_present()
    {
        var env = new Dictionary<string, string> { ["TEMP"] = @"C:\T" };
        // Null means the path could not be expanded. The map holds only TEMP, so PATH and APPDATA
        // both fail.
        Assert.Equal(@"C:\T\a.log", PathPolicy.Expand(@"$env:TEMP\a.log", env));
        Assert.Null(PathPolicy.Expand(@"$env:PATH\a.log", env));
        Assert.Null(PathPolicy.Expand(@"$env:APPDATA\a.log", env));
    }
}
