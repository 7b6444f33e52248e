using System.Text.Json;

namespace PCHealthAI.Classifier;

/// <summary>
/// The commands, native tools, .NET types and methods the classifier may treat as read-only, read
/// from the embedded readonly.catalog.json. Names compare case-insensitively, as PowerShell does;
/// type names are stored lowered without "system.", the form CommandClassifier looks them up in.
/// </summary>
public sealed class ReadOnlyCatalog
{
    public int DefaultTimeoutSeconds { get; }
    public IReadOnlyDictionary<string, CmdletRule> Cmdlets { get; }
    public IReadOnlySet<string> Deny { get; }
    public IReadOnlyDictionary<string, NativeRule> Natives { get; }
    public IReadOnlySet<string> NativeDeny { get; }
    public IReadOnlySet<string> Types { get; }
    public IReadOnlyDictionary<string, IReadOnlySet<string>> TypeMembers { get; }
    public IReadOnlySet<string> Methods { get; }
    private readonly IReadOnlyDictionary<string, string> _aliases;

    private ReadOnlyCatalog(Raw raw)
    {
        // Every set and map below uses this comparer, so catalog names match whatever casing a
        // command uses.
        var ci = StringComparer.OrdinalIgnoreCase;
        HashSet<string> Set(IEnumerable<string> items) => new(items, ci);
        DefaultTimeoutSeconds = raw.DefaultTimeoutSeconds;
        _aliases = new Dictionary<string, string>(raw.Aliases, ci);
        // A cmdlet without TimeoutSeconds gets the catalog-wide default. That default is 30 unless
        // the JSON sets it.
        Cmdlets = raw.Cmdlets.ToDictionary(kv => kv.Key, kv => new CmdletRule(
            Set(kv.Value.ForbiddenParams), Set(kv.Value.ForbiddenArgs),
            kv.Value.FirstPositionalMustBeScriptBlock, kv.Value.TimeoutSeconds ?? DefaultTimeoutSeconds), ci);
        Deny = Set(raw.Deny);
        // Deny tokens are compared with lowered text, so they are stored lowered.
        Natives = raw.Natives.ToDictionary(kv => kv.Key, kv => new NativeRule(
            kv.Value.ArgsPattern, Set(kv.Value.DenyTokens.Select(t => t.ToLowerInvariant())),
            kv.Value.TimeoutSeconds ?? DefaultTimeoutSeconds), ci);
        NativeDeny = Set(raw.NativeDeny);
        Types = Set(raw.Types.Select(t => t.ToLowerInvariant()));
        // Keys are lowered like Types, while the member names in each set keep their casing and
        // compare case-insensitively.
        TypeMembers = raw.TypeMembers.ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => (IReadOnlySet<string>)Set(kv.Value), ci);
        Methods = Set(raw.Methods);
    }

    /// <summary>The command an alias stands for, or the name itself when it is not an alias.</summary>
    public string ResolveAlias(string name) => _aliases.TryGetValue(name, out var target) ? target : name;

    /// <summary>
    /// Throws when the resource is absent. The stream is disposed once the text has been read.
    /// </summary>
    public static ReadOnlyCatalog Load()
    {
        using Stream stream = typeof(ReadOnlyCatalog).Assembly.GetManifestResourceStream("readonly.catalog.json")
            ?? throw new InvalidOperationException("Embedded resource readonly.catalog.json is missing.");
        return Parse(new StreamReader(stream).ReadToEnd());
    }

    /// <summary>
    /// A JSON null yields null, and that falls back to an empty Raw: a catalog with no entries and
    /// a 30-second default. Property names in the JSON match case-insensitively.
    /// </summary>
    public static ReadOnlyCatalog Parse(string json) =>
        new(JsonSerializer.Deserialize<Raw>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Raw());

    private sealed class Raw
    {
        /// <summary>
        /// Applies only when the JSON omits the value.
        /// </summary>
        public int DefaultTimeoutSeconds { get; set; } = 30;
        public Dictionary<string, string> Aliases { get; set; } = [];
        public Dictionary<string, RawCmdlet> Cmdlets { get; set; } = [];
        public List<string> Deny { get; set; } = [];
        public Dictionary<string, RawNative> Natives { get; set; } = [];
        public List<string> NativeDeny { get; set; } = [];
        public List<string> Types { get; set; } = [];
        public Dictionary<string, List<string>> TypeMembers { get; set; } = [];
        public List<string> Methods { get; set; } = [];
    }

    private sealed class RawCmdlet
    {
        public List<string> ForbiddenParams { get; set; } = [];
        public List<string> ForbiddenArgs { get; set; } = [];
        public bool FirstPositionalMustBeScriptBlock { get; set; }
        public int? TimeoutSeconds { get; set; }
    }

    private sealed class RawNative
    {
        /// <summary>
        /// A native without a pattern gets "^$", which matches only an empty string.
        /// </summary>
        public string ArgsPattern { get; set; } = "^$";
        public List<string> DenyTokens { get; set; } = [];
        public int? TimeoutSeconds { get; set; }
    }
}
