using System.Runtime.CompilerServices;

namespace PCHealthAI.Tests;

/// <summary>
/// Points the app's data folder (XDG_DATA_HOME on Linux), HOME and TMPDIR at a scratch folder
/// before any test runs, so no test touches a real user's settings, backups or temp files.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "pchealthai-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var (name, sub) in new[] { ("XDG_DATA_HOME", "data"), ("HOME", "home"), ("TMPDIR", "tmp") })
        {
            var dir = Path.Combine(Root, sub);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(name, dir);
        }
    }
}

/// <summary>Tests that share the files under AppDataPath run one after another.</summary>
[CollectionDefinition("AppData")]
public class AppDataCollection { }
