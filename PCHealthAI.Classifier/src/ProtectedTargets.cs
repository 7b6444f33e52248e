/*
 * Loads lists of protected services, registry keys and commands from JSON and tests a command's
 * tokens against them. Load reads the embedded resource and hands its text to Parse, which builds
 * case-insensitive sets and normalizes every registry key once. Matches checks the command name
 * first, then service names when the command is a service verb, then each argument as a registry
 * key prefix. It reports the first hit as the subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCHealthAI.Classifier;

/// <summary>
/// Services, registry keys and commands that must not be targeted, read from an embedded JSON resource.
/// </summary>
public sealed class ProtectedTargets
{
    public IReadOnlySet<string> Services { get; }
    public IReadOnlyList<string> RegistryKeys { get; }
    public IReadOnlySet<string> Commands { get; }

    private ProtectedTargets(
        IEnumerable<string> services,
        IEnumerable<string> registryKeys,
        IEnumerable<string> commands)
    {
        Services = new HashSet<string>(services, StringComparer.OrdinalIgnoreCase);
        // Keys are normalized here so that Matches compares both sides in the same HKLM:\ or
        // HKCU:\ form, with no trailing backslash.
        RegistryKeys = registryKeys.Select(NormalizeKey).ToList();
        Commands = new HashSet<string>(commands, StringComparer.OrdinalIgnoreCase);
    }

    public static ProtectedTargets Load()
    {
        using Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("protected.targets.json")
            ?? throw new InvalidOperationException("Embedded resource protected.targets.json is missing.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static ProtectedTargets Parse(string json)
    {
        // A JSON literal null deserializes to null and falls back to an empty Raw, so every list
        // ends up empty.
        var raw = System.Text.Json.JsonSerializer.Deserialize<Raw>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new Raw();
        return new ProtectedTargets(raw.Services, raw.RegistryKeys, raw.Commands);
    }

    /// <summary>
    /// Returns true and writes <paramref name="subject"/> when the tokens name a protected command,
    /// a protected service, or a protected registry key.
    /// </summary>
    public bool Matches(
        string commandName,
        IEnumerable<string> stringArguments,
        out string subject)
        => Matches(commandName, stringArguments, Enumerable.Empty<string>(), out subject);

    /// <summary>
    /// Like the shorter overload, but also reads a service target out of
    /// <paramref name="upstreamArguments"/>.
    /// </summary>
    public bool Matches(
        string commandName,
        IEnumerable<string> stringArguments,
        IEnumerable<string> upstreamArguments,
        out string subject)
    {
        subject = string.Empty;
        // A protected command name wins over the later checks, and its case is ignored.
        if (Commands.Contains(commandName))
        {
            subject = commandName;
            return true;
        }

        var stringArgs = stringArguments.ToList();
        // Service names are looked for only under a service verb. Quotes are trimmed just for the
        // comparison, so the subject keeps the token as written, such as "'wuauserv'". String
        // arguments are searched before upstream ones.
        if (ServiceVerbs.Contains(commandName))
        {
            string? svc = stringArgs
                .Concat(upstreamArguments)
                .FirstOrDefault(a => Services.Contains(a.Trim('"', '\'')));
            if (svc is not null)
            {
                subject = svc;
                return true;
            }
        }

        foreach (string arg in stringArgs)
        {
            string key = NormalizeKey(arg.Trim('"', '\''));
            // This is a prefix test on normalized forms. A protected HKLM:\SYSTEM matches the
            // argument HKEY_LOCAL_MACHINE\SYSTEM\Setup, and the subject is the protected key
            // rather than the argument.
            string? hit = RegistryKeys.FirstOrDefault(
                k => key.StartsWith(k, StringComparison.OrdinalIgnoreCase));
            if (hit is not null)
            {
                subject = hit;
                return true;
            }
        }
        return false;
    }

    private static readonly HashSet<string> ServiceVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Stop-Service", "Set-Service", "Restart-Service", "Suspend-Service", "Remove-Service",
        "sc.exe", "sc", "net", "net1",
    };

    private static readonly string[] ProviderPrefixes =
    [
        @"Microsoft.PowerShell.Core\Registry::", "Registry::",
    ];

    /// <summary>
    /// At most one provider prefix is removed. Worked example:
    /// Registry::HKEY_CURRENT_USER/Software/ becomes HKEY_CURRENT_USER\Software\, then
    /// HKCU:\Software\, then HKCU:\Software. A key already written as HKLM:\ only loses its
    /// trailing backslashes.
    /// </summary>
    private static string NormalizeKey(string key)
    {
        string k = key.Replace('/', '\\');
        foreach (string prefix in ProviderPrefixes)
            if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                k = k[prefix.Length..];
                break;
            }
        if (k.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
            k = @"HKLM:\" + k["HKEY_LOCAL_MACHINE\\".Length..];
        else if (k.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
            k = @"HKLM:\" + k["HKLM\\".Length..];
        else if (k.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase))
            k = @"HKCU:\" + k["HKEY_CURRENT_USER\\".Length..];
        else if (k.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
            k = @"HKCU:\" + k["HKCU\\".Length..];
        return k.TrimEnd('\\');
    }

    private sealed class Raw
    {
        [System.Text.Json.Serialization.JsonPropertyName("services")]
        public List<string> Services { get; set; } = [];
        [System.Text.Json.Serialization.JsonPropertyName("registryKeys")]
        public List<string> RegistryKeys { get; set; } = [];
        [System.Text.Json.Serialization.JsonPropertyName("commands")]
        public List<string> Commands { get; set; } = [];
    }
}
