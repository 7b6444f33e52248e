using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCHealthAI.Classifier;

/// <summary>
/// Deny-scopes for protected targets that are files. Decides which path operands a rule may act on.
/// </summary>
public sealed class PathPolicy
{
    public const string ShortNameRule = "8.3 short name";

    public static readonly IReadOnlySet<string> ExpandableVariables = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "TEMP", "TMP", "LOCALAPPDATA", "APPDATA", "PROGRAMDATA", "SystemRoot", "windir",
        "USERPROFILE", "ProgramFiles", "ProgramFiles(x86)", "SystemDrive",
    };

    private static readonly string[] DefaultDenyGlobs =
    [
        // SSH and signing material
        "*_key", "*.key", "id_rsa*", "id_ed25519*", "id_ecdsa*", "*.pem", "*.pfx", "*.p12", "*.ppk",
        // Secrets and shell state
        "*.kdbx", ".env*", ".npmrc", ".git-credentials", ".netrc", "_netrc", ".pypirc",
        "ConsoleHost_history.txt",
        // Browser and OS credential stores
        "Login Data*", "Cookies*", "Web Data*", "Local State",
        @"*\Microsoft\Credentials\*", @"*\Microsoft\Crypto\*", @"*\Microsoft\Protect\*",
        @"*\Microsoft\Vault\*", @"*\.ssh\*", @"*\.aws\*", @"*\.azure\*", @"*\.gnupg\*", @"*\.kube\*",
        @"*\.docker\config.json",
    ];

    private readonly IReadOnlyList<(string Glob, Regex Regex)> _deny;

    public PathPolicy(IEnumerable<string> denyGlobs)
    {
        _deny = denyGlobs.Select(g => (g, GlobToRegex(g))).ToList();
    }

    public PathVerdict Check(string path, out string? rule)
    {
        rule = null;
        // Forward slashes are folded to backslashes first, so "//host/share" is caught as UNC and
        // the globs only need one separator form.
        string normalized = path.Replace('/', '\\');
        // Device-prefixed paths are handled before the plain UNC test, because "\\?\C:\x" also
        // starts with two backslashes and would otherwise be refused as remote.
        if (TryStripDevicePrefix(normalized, out string stripped, out bool isUnc))
        {
            if (isUnc)
                return PathVerdict.Unc;
            normalized = stripped;
        }
        else if (normalized.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return PathVerdict.Unc;
        }

        // Windows opens "name::$DATA", "name." and "name " as "name", so the globs see that name.
        if (normalized.EndsWith("::$DATA", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^7];
        normalized = TrailingDotsOrSpaces.Replace(normalized, string.Empty);

        string[] segments = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        foreach ((string glob, Regex regex) in _deny)
        {
            // Globs that contain a separator are matched against the whole path, once more with a
            // trailing backslash so a bare directory like "C:\Users\a\.ssh" still matches
            // "*\.ssh\*". Globs without one are matched against each segment.
            bool hit = glob.Contains('\\')
                ? regex.IsMatch(normalized) || regex.IsMatch(normalized.TrimEnd('\\') + "\\")
                : segments.Any(regex.IsMatch);
            if (hit)
            {
                rule = glob;
                return PathVerdict.Denied;
            }
        }

        // The short-name test runs only after every deny glob, so a glob hit reports its own glob
        // as the rule.
        if (segments.Any(ShortNameSegment.IsMatch))
        {
            rule = ShortNameRule;
            return PathVerdict.Denied;
        }

        return PathVerdict.Allowed;
    }

    /// <summary>
    /// PowerShell substitutes <c>$env:NAME</c> at an unquoted command argument, so a path like
    /// <c>$env:TEMP\foo</c> is a single ordinary value at run time.
    /// </summary>
    /// <returns>
    /// The expanded string, or <c>null</c> when it cannot be expanded faithfully — an unknown
    /// variable, a subexpression, a backtick escape, or a residual variable reference.
    /// </returns>
    public static string? Expand(string text, IReadOnlyDictionary<string, string> environment)
    {
        // Subexpressions and backtick escapes are never expanded.
        if (text.Contains("$(", StringComparison.Ordinal) || text.Contains('`'))
            return null;

        bool unsafeExpansion = false;
        // Every $env: reference must be on the allow list and present in the supplied environment.
        // A single miss fails the whole expansion.
        string expanded = EnvVarPattern.Replace(text, m =>
        {
            string name = m.Groups["name"].Value;
            if (ExpandableVariables.Contains(name) && environment.TryGetValue(name, out string? value))
                return value;
            unsafeExpansion = true;
            return m.Value;
        });
        if (unsafeExpansion)
            return null;

        // No other dollar survived substitution (`${home}`, `$HOME`, `$Items`…).
        return expanded.Contains('$') ? null : expanded;
    }

    // Device-namespace spellings: `\\?\UNC\host\share` and `\\?\\\host` are remote like the rest of
    // the UNC forms; only a path behind the prefix that is not UNC may proceed.
    private static bool TryStripDevicePrefix(string p, out string stripped, out bool isUnc)
    {
        stripped = p;
        isUnc = false;
        // Anything shorter than four characters, or without a "\\?\" or "\\.\" prefix, is left
        // unchanged.
        if (p.Length < 4 ||
            (p[..4] != @"\\?\" && p[..4] != @"\\.\"))
            return false;

        string rest = p[4..];
        // An empty remainder, "\\" or "UNC\" after the prefix all count as remote.
        if (rest.Length == 0 || rest.StartsWith(@"\\", StringComparison.Ordinal) ||
            rest.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
        {
            isUnc = true;
            return true;
        }

        stripped = rest;
        return true;
    }

    private static Regex GlobToRegex(string glob)
    {
        // Only * and ? are wildcards. Every other character, including backslash and dot, is
        // escaped and matched literally.
        string escaped = Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".");
        return new Regex("^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    // Dots and spaces that end a segment, leaving "." and ".." segments whole.
    private static readonly Regex TrailingDotsOrSpaces = new(@"(?<=[^\\.])[. ]+(?=\\|$)", RegexOptions.Compiled);

    // 8.3 short names are another spelling of a path segment, so any of them is denied.
    private static readonly Regex ShortNameSegment = new(
        @"^[^.]{1,8}~\d+(\.[^.]{0,3})?$", RegexOptions.Compiled);

    /// <summary>
    /// Default uses only the built-in deny globs.
    /// </summary>
    public static PathPolicy Default { get; } = new PathPolicy(DefaultDenyGlobs);

    private static readonly Regex EnvVarPattern = new(
        @"\$\{?env:(?<name>[A-Za-z0-9_()]+)\}?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
