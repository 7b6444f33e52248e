/*
 * Parses a PowerShell command string into a syntax tree and walks every node, including those
 * inside nested script blocks, to collect Triggers for anything that could change the machine or
 * session, read outside permitted paths, or run code the catalog does not list. Each command node
 * goes either to a cmdlet check or to a native-program check, both driven by the shared catalog.
 * Reader cmdlets also have their path arguments and their pipeline producers tested against the
 * path policy. Assignments, member calls, type references, splatting and file redirections are
 * judged straight from the tree. The largest timeout seen becomes the result's timeout, and Finish
 * turns the triggers into a ReadOnly or NeedsPermission Classification with a deduplicated reason.
 */
using System.Management.Automation.Language;
using System.Text.RegularExpressions;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Classifier;

/// <summary>
/// Decides whether a PowerShell command is provably read-only. Every reason found is collected as a
/// Trigger. An empty trigger list yields a ReadOnly verdict, and anything else yields a NeedsPermission
/// verdict with a plain-language reason.
/// </summary>
public sealed class CommandClassifier
{
    // Verb-Noun form of a cmdlet name.
    private static readonly Regex CmdletName = new(@"^[A-Za-z]+-[A-Za-z0-9]+$", RegexOptions.Compiled);

    // Reader cmdlets that take the path of the file to read.
    private static readonly HashSet<string> PathByValueReaders = new(StringComparer.OrdinalIgnoreCase)
        { "Get-Content", "Get-FileHash", "Import-Csv", "Select-Xml" };

    /// <summary>
    /// Select-String also reads files, but one of its values is the search text. CheckReadPaths
    /// uses this set to leave the value named by -Pattern out of the path checks.
    /// </summary>
    private static readonly HashSet<string> ContentByValueReaders = new(StringComparer.OrdinalIgnoreCase)
        { "Select-String" };

    /// <summary>
    /// Union of both reader sets. Membership decides whether ClassifyCmdlet runs CheckReadPaths on
    /// the command's arguments and pipeline input.
    /// </summary>
    private static readonly HashSet<string> ReaderCmdlets =
        new(PathByValueReaders.Concat(ContentByValueReaders), StringComparer.OrdinalIgnoreCase);

    // Listing cmdlets whose emitted paths a downstream reader receives unchanged.
    private static readonly HashSet<string> ListingCmdlets = new(StringComparer.OrdinalIgnoreCase)
        { "Get-Item", "Get-ChildItem", "Get-ItemProperty" };

    // The listing sources whose emitted paths are exactly their operands;
    // Get-ChildItem emits the children of its operands instead.
    private static readonly HashSet<string> AccountableSources =
        new(StringComparer.OrdinalIgnoreCase) { "Get-Item", "Get-ItemProperty" };

    // Pipeline stages that neither change the emitted paths nor their rooting.
    // Select-Object is in only when it provably selects exact fields:
    // computed properties and expression labels are .NET code.
    private static readonly HashSet<string> PassThroughStages =
        new(StringComparer.OrdinalIgnoreCase) { "Where-Object", "Sort-Object" };

    /// <summary>
    /// Cmdlets flagged as WritesFile outright. ClassifyCmdlet also flags any Export-* name and any
    /// Tee-Object that lacks -Variable, before the catalog is consulted.
    /// </summary>
    private static readonly HashSet<string> WriterCmdlets = new(StringComparer.OrdinalIgnoreCase)
        { "Out-File", "Set-Content", "Add-Content" };

    // PowerShell providers whose writable items mutate the session.
    private static readonly HashSet<string> StateDrives = new(StringComparer.OrdinalIgnoreCase)
        { "alias", "function", "env", "variable" };

    /// <summary>
    /// A drive-letter rooted path such as C:\data. A listing operand counts as rooted only if it
    /// matches this after every '/' is turned into '\'.
    /// </summary>
    private static readonly Regex RootedPath = new(@"^[A-Za-z]:\\", RegexOptions.Compiled);

    /// <summary>
    /// Characters that let a path expand to names not written out. Any checked path that contains
    /// one becomes DynamicPath, '[' included, whichever parameter carries the path.
    /// </summary>
    private static readonly char[] WildcardChars = ['*', '?', '['];

    /// <summary>
    /// The catalog supplies allow and deny lists, aliases and timeouts. The path policy judges each
    /// literal path. The protected targets decide the SecurityFeature trigger.
    /// </summary>
    private readonly ReadOnlyCatalog _catalog;
    private readonly PathPolicy _paths;
    private readonly ProtectedTargets _protected;

    public CommandClassifier(ReadOnlyCatalog catalog, PathPolicy paths, ProtectedTargets protectedTargets)
    {
        _catalog = catalog;
        _paths = paths;
        _protected = protectedTargets;
    }

    public Classification Classify(string command, IReadOnlyDictionary<string, string> environment)
    {
        // Only the environment is guarded here. It is used to expand "$env"-style strings in every
        // later step.
        ArgumentNullException.ThrowIfNull(environment);

        var triggers = new List<Trigger>();
        // The timeout only ever grows through Math.Max. The result is therefore the larger of the
        // default and every command's timeout: with a default of 30 and commands returning 10 and
        // 60, the result is 60.
        int timeout = _catalog.DefaultTimeoutSeconds;

        // When the parser reports errors, only the first message is kept and no node is inspected.
        // The verdict is NeedsPermission without looking further.
        Ast ast = Parser.ParseInput(command, out _, out ParseError[] errors);
        if (errors.Length > 0)
        {
            triggers.Add(new Trigger(TriggerCode.UnparsableTail, errors[0].Message));
            return Finish(triggers, timeout);
        }

        // The predicate matches every node, so a command inside a script block or a subexpression
        // is judged just like a top-level one. The children of a command, such as its
        // redirections, are also visited here on their own.
        foreach (Ast node in ast.FindAll(_ => true, searchNestedScriptBlocks: true))
        {
            switch (node)
            {
                case CommandAst cmd:
                {
                    // ClassifyCommand adds this command's triggers to the shared list and returns
                    // its timeout, which can only raise the running maximum.
                    timeout = Math.Max(timeout, ClassifyCommand(cmd, environment, triggers));
                    break;
                }
                // A splatted @variable supplies parameters at run time, so the arguments cannot be
                // read from the text. This is recorded under the EncodedCommand code.
                case VariableExpressionAst v when v.Splatted:
                {
                    triggers.Add(new Trigger(TriggerCode.EncodedCommand, $"@{v.VariablePath.UserPath}"));
                    break;
                }
                // Defining a function adds an entry to the session's function table, even if the
                // body is harmless.
                case FunctionDefinitionAst fn:
                {
                    triggers.Add(new Trigger(TriggerCode.StateChange, $"function {fn.Name}"));
                    break;
                }
                // Only assignments that reach session state, preference variables, provider items
                // such as files, or property setters are flagged. Assignments to plain local
                // variables pass.
                case AssignmentStatementAst asg:
                {
                    ClassifyAssignment(asg, triggers);
                    break;
                }
                case InvokeMemberExpressionAst im:
                {
                    ClassifyMemberInvoke(im, triggers);
                    break;
                }
                case TypeExpressionAst te:
                {
                    // A type literal such as [IO.File] is checked against the catalog even when it
                    // is not called, because it alone can expose static members.
                    ClassifyTypeName(te.TypeName.FullName, triggers);
                    break;
                }
                case ConvertExpressionAst ce:
                {
                    // A cast such as [SomeType]$x constructs or converts through that type, so it
                    // gets the same catalog check as a type literal.
                    ClassifyTypeName(ce.Type.TypeName.FullName, triggers);
                    break;
                }
                // A redirection to $null only discards output and passes. ClassifyCmdlet records
                // the same redirection again, and Finish merges the identical pair.
                case FileRedirectionAst fr when !IsNullDiscard(fr):
                {
                    triggers.Add(new Trigger(TriggerCode.WritesFile, fr.Location.Extent.Text));
                    break;
                }
                default:
                    break;
            }
        }

        return Finish(triggers, timeout);
    }

    private int ClassifyCommand(CommandAst cmd, IReadOnlyDictionary<string, string> env,
        List<Trigger> triggers)
    {
        // GetCommandName returns null when the first element is not a literal name, as in & $cmd
        // or & ('a'+'b'). The target then cannot be known.
        string? literalName = cmd.GetCommandName();
        if (literalName is null)
        {
            triggers.Add(new Trigger(TriggerCode.DynamicName,
                Truncate(cmd.CommandElements[0].Extent.Text)));
            return _catalog.DefaultTimeoutSeconds;
        }

        // A separator or colon means a path to a specific program, or a drive- or module-qualified
        // name. The catalog is keyed by bare names, so none of these can be matched.
        if (literalName.Contains('\\') || literalName.Contains('/') || literalName.Contains(':'))
        {
            triggers.Add(new Trigger(TriggerCode.ToolPath, literalName));
            return _catalog.DefaultTimeoutSeconds;
        }

        // --% disables parameter binding, so placing it after the command name
        // routes PowerShell into native argument passing and every verdict
        // below applies to the wrong grammar. Refuse rather than guess.
        if (cmd.CommandElements.Any(e => e.Extent.Text == "--%"))
        {
            triggers.Add(new Trigger(TriggerCode.DynamicName, "--% (unparsed arguments)"));
            return _catalog.DefaultTimeoutSeconds;
        }

        // Aliases are mapped through the catalog first, so every later lookup, deny check and
        // regex uses the resolved name.
        var resolved = _catalog.ResolveAlias(literalName);

        // Stripping ".exe" lets "tool.exe" and "tool" reach the same native catalog entry.
        var nativeBare = resolved.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? resolved[..^".exe".Length]
            : resolved;
        // A native or native-deny entry sends the command to the native check even if its name has
        // Verb-Noun shape. The catalog's native listing overrides the name pattern.
        bool listedNative = _catalog.Natives.ContainsKey(resolved) || _catalog.Natives.ContainsKey(nativeBare)
            || _catalog.NativeDeny.Contains(resolved) || _catalog.NativeDeny.Contains(nativeBare);

        // Computed once and reused for ForbiddenArgs matching and the protected-target check
        // below.
        var stringArgs = ArgumentValues(cmd, env);

        // Every string in this command's own elements (nested script blocks excluded) is checked
        // for a UNC prefix, whatever parameter it feeds. Expandable strings are expanded first and
        // fall back to their raw value.
        foreach (var literal in cmd.FindAll(
                     a => a is StringConstantExpressionAst or ExpandableStringExpressionAst,
                     searchNestedScriptBlocks: false))
        {
            string? value = literal switch
            {
                StringConstantExpressionAst s => s.Value,
                ExpandableStringExpressionAst e => PathPolicy.Expand(e.Value, env) ?? e.Value,
                _ => null
            };
            if (value is not null &&
                (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)))
            {
                triggers.Add(new Trigger(TriggerCode.UncPath, value));
            }
        }

        // Remembers the count so the protected-target gate below fires only when this command
        // raised a trigger of its own.
        int before = triggers.Count;
        // Names of Verb-Noun shape that are not listed as natives are treated as cmdlets.
        // Everything else, including unlisted names without a hyphen, goes to the native check.
        int timeout = !listedNative && CmdletName.IsMatch(resolved)
            ? ClassifyCmdlet(cmd, resolved, stringArgs, env, triggers)
            : ClassifyNative(cmd, resolved, env, triggers);

        // An upstream producer's arguments bind to this consumer's parameters;
        // a security target anywhere in the pipeline is a hazard here too.
        if (triggers.Count > before
            && _protected.Matches(resolved, stringArgs,
                UpstreamArgumentValues(cmd, env), out var target))
        {
            // Inserted at the position this command's triggers start. The security target is then
            // listed before them, and Finish and Reason keep that order.
            triggers.Insert(before, new Trigger(TriggerCode.SecurityFeature, target!));
        }

        return timeout;
    }

    /// <summary>
    /// Skip(1) drops the command name. A switch with no attached argument adds nothing. In the form
    /// "-Path x", x is a separate element and is added as an ordinary value.
    /// </summary>
    private static List<string> ArgumentValues(CommandAst cmd, IReadOnlyDictionary<string, string> env)
    {
        var values = new List<string>();
        foreach (var element in cmd.CommandElements.Skip(1))
        {
            if (element is CommandParameterAst p)
            {
                if (p.Argument is not null)
                {
                    values.Add(ValueText(p.Argument, env));
                }
            }
            else
            {
                values.Add(ValueText(element, env));
            }
        }

        return values;
    }

    /// <summary>
    /// The value-text arguments supplied by upstream pipeline producers, for the
    /// security-feature gate.
    /// </summary>
    private static List<string> UpstreamArgumentValues(CommandAst cmd, IReadOnlyDictionary<string, string> env)
    {
        // A command outside a pipeline has no producers, so only its own arguments reach the gate.
        var values = new List<string>();
        if (cmd.Parent is not PipelineAst pipe)
        {
            return values;
        }

        var idx = pipe.PipelineElements.IndexOf(cmd);
        // Only elements before this command are collected. Expression producers such as 'x' | Cmd
        // are skipped because they are not CommandAsts.
        for (var i = 0; i < idx; i++)
        {
            if (pipe.PipelineElements[i] is CommandAst producer)
            {
                values.AddRange(ArgumentValues(producer, env));
            }
        }

        return values;
    }

    /// <summary>
    /// Unlike ResolveLiteral, this always yields text. An expandable string that cannot be expanded
    /// falls back to its source text with quotes, and any other node to its extent.
    /// </summary>
    private static string ValueText(Ast el, IReadOnlyDictionary<string, string> env) => el switch
    {
        StringConstantExpressionAst s => s.Value,
        ExpandableStringExpressionAst e => PathPolicy.Expand(e.Value, env) ?? e.Extent.Text,
        ConstantExpressionAst c => c.Value?.ToString() ?? el.Extent.Text,
        // Array literals bind as string[]: arg,arg is exactly two values.
        ArrayLiteralAst a => string.Join(',', a.Elements.Select(x => ValueText(x, env))),
        _ => el.Extent.Text
    };

    /// <summary>
    /// A value is literal only if it resolves without running anything: constants, expandable
    /// strings that expand, and arrays made only of those. Variables and subexpressions are not
    /// literal.
    /// </summary>
    private static bool IsLiteralArgument(Ast el, IReadOnlyDictionary<string, string> env) => el switch
    {
        StringConstantExpressionAst => true,
        ExpandableStringExpressionAst e => PathPolicy.Expand(e.Value, env) is not null,
        ConstantExpressionAst => true,
        ArrayLiteralAst a => a.Elements.All(x => IsLiteralArgument(x, env)),
        _ => false
    };

    /// <summary>
    /// Checks a cmdlet in a fixed order: mode switches, writers, catalog membership, then the
    /// rule's forbidden parameters, forbidden values, dynamic values, script-block shape,
    /// redirections and reader paths. It returns the rule's timeout, or the default when it stops
    /// early.
    /// </summary>
    private int ClassifyCmdlet(CommandAst cmd, string cmdlet, List<string> stringArgs,
        IReadOnlyDictionary<string, string> env, List<Trigger> triggers)
    {
        // CommandParameter.ParameterName is already the abbreviation the author typed.
        foreach (var p in cmd.CommandElements.OfType<CommandParameterAst>())
        {
            // Any prefix counts, a single letter included. Both -F and -Fo are flagged on every
            // cmdlet, even where that letter would bind to some other parameter.
            if (IsAnyPrefixOf(p.ParameterName, "Force"))
            {
                triggers.Add(new Trigger(TriggerCode.ModeHazard, $"{cmdlet} -Force"));
            }
            // Only the attached form -Name:value is examined, and the text is compared literally.
            // -WhatIf:$true raises nothing, while -WhatIf:$false or -Confirm:0 are flagged. A bare
            // -Confirm has no Argument and is skipped.
            if (p.Argument is not null &&
                (IsAnyPrefixOf(p.ParameterName, "Confirm") || IsAnyPrefixOf(p.ParameterName, "WhatIf")))
            {
                // -Confirm:$false and -WhatIf:$false withdraw the prompt and the
                // dry run; every other form keeps them.
                var given = p.Argument.Extent.Text;
                if (!given.Equals("$true", StringComparison.OrdinalIgnoreCase))
                {
                    triggers.Add(new Trigger(TriggerCode.ModeHazard, $"{cmdlet} -{p.ParameterName}:{given}"));
                }
            }
        }

        // Writers are caught before the catalog lookup, so a listed cmdlet still cannot write. For
        // Tee-Object, -Variable needs at least two letters to count, which means -V alone still
        // flags it.
        if (WriterCmdlets.Contains(cmdlet) ||
            cmdlet.StartsWith("Export-", StringComparison.OrdinalIgnoreCase) ||
            (cmdlet.Equals("Tee-Object", StringComparison.OrdinalIgnoreCase) &&
             !cmd.CommandElements.OfType<CommandParameterAst>()
                 .Any(p => IsPrefixOf(p.ParameterName, "Variable"))))
        {
            triggers.Add(new Trigger(TriggerCode.WritesFile, cmdlet));
            return _catalog.DefaultTimeoutSeconds;
        }

        // The deny list wins over the allow list. A cmdlet missing from the allow list is treated
        // the same as a denied one.
        if (_catalog.Deny.Contains(cmdlet) || !_catalog.Cmdlets.TryGetValue(cmdlet, out var rule))
        {
            triggers.Add(new Trigger(TriggerCode.UnlistedCommand, cmdlet));
            return _catalog.DefaultTimeoutSeconds;
        }

        // Abbreviation admissible; collision resolution belongs to the rule, not the shell.
        foreach (var p in cmd.CommandElements.OfType<CommandParameterAst>())
        {
            // Forbidden names are matched by any prefix of what was typed. Every forbidden
            // parameter the typed abbreviation could stand for adds its own trigger.
            foreach (var forbidden in rule.ForbiddenParams)
            {
                if (IsAnyPrefixOf(p.ParameterName, forbidden))
                {
                    triggers.Add(new Trigger(TriggerCode.ModeHazard, $"{cmdlet} -{forbidden}"));
                }
            }
        }

        // Case-insensitive substring match over resolved values. A forbidden value hidden inside a
        // longer argument such as "a,b" still matches.
        foreach (var sa in stringArgs)
        {
            foreach (var forbidden in rule.ForbiddenArgs)
            {
                if (sa.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
                {
                    triggers.Add(new Trigger(TriggerCode.ModeHazard, $"{cmdlet} {forbidden}"));
                }
            }
        }

        // A dynamic argument could hide a forbidden value from the substring
        // match above, so it is flagged whenever the rule forbids any argument.
        if (rule.ForbiddenArgs.Count > 0)
        {
            foreach (var arg in ArgumentExpressions(cmd))
            {
                if (!IsLiteralArgument(arg, env))
                {
                    triggers.Add(new Trigger(TriggerCode.ModeHazard,
                        $"{cmdlet} dynamic argument {Truncate(arg.Extent.Text)}"));
                }
            }
        }

        // The first positional value must be written as a { } block. A string, variable or other
        // expression there is flagged, while a command with no positional value passes.
        if (rule.FirstPositionalMustBeScriptBlock)
        {
            var first = cmd.CommandElements.Skip(1).FirstOrDefault(e => e is not CommandParameterAst);
            if (first is not null && first is not ScriptBlockExpressionAst)
            {
                triggers.Add(new Trigger(TriggerCode.InvokesProgram, $"{cmdlet} {Truncate(first.Extent.Text)}"));
            }
        }

        // Redirections are also checked here, against the command's own list. The copy raised by
        // the walk in Classify collapses in Finish.
        foreach (var fr in cmd.Redirections.OfType<FileRedirectionAst>())
        {
            if (!IsNullDiscard(fr))
            {
                triggers.Add(new Trigger(TriggerCode.WritesFile, fr.Location.Extent.Text));
            }
        }

        if (ReaderCmdlets.Contains(cmdlet))
        {
            CheckReadPaths(cmd, cmdlet, env, triggers);
        }

        // The rule's timeout is returned even when triggers were added above. Only the writer and
        // unlisted branches fall back to the default.
        return rule.TimeoutSeconds;
    }

    /// <summary>
    /// Checks a native program: every argument must be static, then the deny list, then the native
    /// allow list, then deny tokens, and finally the rule's allow pattern. Each failure adds one
    /// ToolPath trigger carrying the written command line.
    /// </summary>
    private int ClassifyNative(CommandAst cmd, string name, IReadOnlyDictionary<string, string> env,
        List<Trigger> triggers)
    {
        // The first non-static argument stops the check with a single trigger and the default
        // timeout. Nothing after it is examined.
        foreach (var element in cmd.CommandElements.Skip(1))
        {
            if (!IsStaticNativeArgument(element, env))
            {
                triggers.Add(new Trigger(TriggerCode.ToolPath,
                    $"dynamic argument {Truncate(element.Extent.Text)}"));
                return _catalog.DefaultTimeoutSeconds;
            }
        }

        var argElements = cmd.CommandElements.Skip(1).ToList();
        // argsText is the arguments as written, with quotes. argsResolved expands strings and
        // rewrites attached parameters as -name:value. Deny tokens are checked against both, and
        // the allow pattern only against argsText.
        string argsText = string.Join(' ', argElements.Select(e => e.Extent.Text)).Trim();
        string argsResolved = string.Join(' ', argElements.Select(e => NativeArgumentValue(e, env))).Trim();

        var bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^".exe".Length]
            : name;

        // The deny list is checked before the allow list, under both the full and the
        // .exe-stripped name.
        if (_catalog.NativeDeny.Contains(name) || _catalog.NativeDeny.Contains(bare))
        {
            triggers.Add(new Trigger(TriggerCode.ToolPath, $"{name} {argsText}".Trim()));
            return _catalog.DefaultTimeoutSeconds;
        }

        // The full name is tried first and the bare name second. A program listed under neither is
        // flagged.
        if (!_catalog.Natives.TryGetValue(name, out var rule) && !_catalog.Natives.TryGetValue(bare, out rule))
        {
            triggers.Add(new Trigger(TriggerCode.ToolPath, $"{name} {argsText}".Trim()));
            return _catalog.DefaultTimeoutSeconds;
        }

        if (HasDenyToken(rule, argsResolved) || HasDenyToken(rule, argsText))
        {
            // DenyTokens cover what the anchored allow-regex cannot: a token in
            // mid-position (-exec, -nmap-command) ALSO satisfies the allowing pattern.
            triggers.Add(new Trigger(TriggerCode.ToolPath, $"{name} {argsText}".Trim()));
            return rule.TimeoutSeconds;
        }

        var regexOptions = rule.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
        // The pattern is matched against the written text, ignoring case unless the rule is marked
        // case-sensitive.
        if (!Regex.IsMatch(argsText, rule.ArgsPattern, regexOptions))
        {
            triggers.Add(new Trigger(TriggerCode.ToolPath, $"{name} {argsText}".Trim()));
        }

        return rule.TimeoutSeconds;
    }

    /// <summary>
    /// Text is lowercased, while tokens are compared as stored, so only tokens whose letters are
    /// lowercase can match. A token with '=' matches as a substring after spaces are removed: "a =
    /// b" becomes "a=b". Any other token must equal a whole word split on spaces or tabs.
    /// </summary>
    private static bool HasDenyToken(NativeRule rule, string text)
    {
        var lower = text.ToLowerInvariant();
        var words = lower.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in rule.DenyTokens)
        {
            var hit = token.Contains('=')
                ? lower.Replace(" ", string.Empty).Contains(token, StringComparison.Ordinal)
                : words.Contains(token);
            if (hit)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The resolved text of a native argument: -name:value for a
    /// parameter with an attached argument, the value text otherwise.</summary>
    private static string NativeArgumentValue(Ast el, IReadOnlyDictionary<string, string> env) =>
        el is CommandParameterAst { Argument: { } argument } named
            ? "-" + named.ParameterName + ":" + NativeArgumentValue(argument, env)
            : ValueText(el, env);

    /// <summary>A native argument value counts as static when it resolves to text
    /// without evaluation: constants, expandable strings that expand, arrays of
    /// static elements, and parameters whose argument, if any, is static.</summary>
    private static bool IsStaticNativeArgument(Ast el, IReadOnlyDictionary<string, string> env) => el switch
    {
        ConstantExpressionAst => true,
        ExpandableStringExpressionAst e => PathPolicy.Expand(e.Value, env) is not null,
        ArrayLiteralAst a => a.Elements.All(e => IsStaticNativeArgument(e, env)),
        CommandParameterAst { Argument: null } => true,
        CommandParameterAst { Argument: { } argument } => IsStaticNativeArgument(argument, env),
        _ => false
    };

    /// <summary>
    /// Checks every argument of a reader cmdlet as a path, except Select-String's named -Pattern
    /// value. When the reader is not first in a pipeline, it also checks what the earlier stages
    /// feed it.
    /// </summary>
    private void CheckReadPaths(CommandAst cmd, string cmdlet, IReadOnlyDictionary<string, string> env,
        List<Trigger> triggers)
    {
        // Select-String's -Pattern value is the text to search for, not a path.
        var pattern = ContentByValueReaders.Contains(cmdlet) ? NamedPattern(cmd) : null;
        // Reference equality skips exactly the node returned by NamedPattern. A pattern passed by
        // position is still checked as a path.
        foreach (var el in ArgumentExpressions(cmd))
        {
            if (!ReferenceEquals(el, pattern))
            {
                CheckPathCandidate(el, env, triggers);
            }
        }

        if (cmd.Parent is not PipelineAst pipe)
        {
            return;
        }

        var idx = pipe.PipelineElements.IndexOf(cmd);
        // At index 0 there is no pipeline input to account for.
        if (idx <= 0)
        {
            return;
        }

        CheckPipelineInput(pipe, idx, cmdlet, env, triggers);
    }

    /// <summary>
    /// The value given to -Pattern by name, or null. "-Pat" is not enough, because it also
    /// abbreviates -Path.
    /// </summary>
    private static Ast? NamedPattern(CommandAst cmd)
    {
        // Returns the attached value for -Pattern:x, or else the element after the parameter. A
        // -Pattern as the last element yields null.
        var elements = cmd.CommandElements;
        for (var i = 1; i < elements.Count; i++)
        {
            // The name must have at least four letters ("Patt") and be a prefix of Pattern, so
            // "-Pat" and shorter never match.
            if (elements[i] is CommandParameterAst { ParameterName.Length: >= 4 } p &&
                IsPrefixOf(p.ParameterName, "Pattern"))
            {
                return p.Argument ??
                    (i + 1 < elements.Count && elements[i + 1] is ExpressionAst next ? next : null);
            }
        }

        return null;
    }

    /// <summary>
    /// Only the first pipeline element is treated as the source of paths. Elements between it and
    /// the reader must not change or add paths. Any failure adds one DynamicPath trigger and stops.
    /// </summary>
    private void CheckPipelineInput(PipelineAst pipe, int idx, string cmdlet,
        IReadOnlyDictionary<string, string> env, List<Trigger> triggers)
    {
        // An expression producer (such as 'C:\x' | Get-Content) or a producer with a dynamic name
        // is treated as unaccountable input.
        if (pipe.PipelineElements[0] is not CommandAst previous ||
            previous.GetCommandName() is not { } prevName)
        {
            triggers.Add(new Trigger(TriggerCode.DynamicPath, "dynamic path (pipeline input)"));
            return;
        }

        var prev = _catalog.ResolveAlias(prevName);
        var prevLists = ListingCmdlets.Contains(prev);
        // When the reader takes paths from its input, or the producer is a listing, every middle
        // stage must be a strict pass-through. Otherwise any stage but a listing is allowed.
        var prevPassesRooted = PathByValueReaders.Contains(cmdlet) || prevLists;

        for (var i = 1; i < idx; i++)
        {
            if (pipe.PipelineElements[i] is not CommandAst stage ||
                stage.GetCommandName() is not { } stageName)
            {
                triggers.Add(new Trigger(TriggerCode.DynamicPath, "dynamic path (pipeline input)"));
                return;
            }

            var resolved = _catalog.ResolveAlias(stageName);
            var passes = prevPassesRooted
                ? IsPassThroughStage(stage, resolved)
                // Otherwise any stage passes except a listing, which would emit
                // paths of its own.
                : !ListingCmdlets.Contains(resolved);
            // Even a permitted stage fails if one of its script blocks contains a command.
            if (!passes || HasCommandGeneratingScriptBlock(stage))
            {
                // A script block that runs commands could emit an out-of-bounds
                // path not written as a path literal.
                triggers.Add(new Trigger(TriggerCode.DynamicPath, "dynamic path (pipeline input)"));
                return;
            }
        }

        // A listing producer is judged by its own operands in CheckListingAccountability.
        if (ListingCmdlets.Contains(prev))
        {
            CheckListingAccountability(previous, prev, env, triggers);
            return;
        }

        // A path-taking reader fed by any other producer is flagged. Select-String fed by a
        // non-listing producer reads its input as text and raises nothing here.
        if (PathByValueReaders.Contains(cmdlet))
        {
            triggers.Add(new Trigger(TriggerCode.DynamicPath, "dynamic path (pipeline input)"));
        }
    }

    /// <summary>
    /// pipeline accountability for a listing command: operands literal and
    /// allowed, emitted paths rooted and Name-free, the cmdlet an accountable
    /// source, and no recursion. Any failure is DynamicPath.
    /// </summary>
    private void CheckListingAccountability(CommandAst listing, string resolved,
        IReadOnlyDictionary<string, string> env, List<Trigger> triggers)
    {
        // sawElement requires at least one path operand. literalRooted stays true only if every
        // path operand is clean, literal and drive-rooted.
        var sawElement = false;
        var literalRooted = true;
        foreach (var (expr, isPathElement) in ListingPathElements(listing))
        {
            // Every operand is run through the path checks, path or not, so a denied value after
            // another parameter still raises its own trigger.
            var clean = CheckPathCandidate(expr, env, triggers);
            if (!isPathElement)
            {
                continue;
            }

            sawElement = true;
            var lit = ResolveLiteral(expr, env);
            // A relative operand such as "logs" fails, because its meaning depends on the current
            // location. "C:/logs" passes once '/' is turned into '\'.
            if (!clean || lit is null || !RootedPath.IsMatch(lit.Replace('/', '\\')))
            {
                literalRooted = false;
            }
        }

        // The emitted set mirrors the operands only for an accountable source;
        // -Name makes a listing emit bare names resolved against the current location.
        if (!AccountableSources.Contains(resolved) ||
            !sawElement || !literalRooted || EmitsRelativeNames(listing))
        {
            triggers.Add(new Trigger(TriggerCode.DynamicPath, "dynamic path (pipeline input)"));
            return;
        }

        // Recursion is checked only after the source is accepted, so a flagged listing gets
        // exactly one DynamicPath trigger.
        if (IsRecursiveListing(listing))
        {
            triggers.Add(new Trigger(TriggerCode.DynamicPath, "recursive listing feeds a reader"));
        }
    }

    /// <summary>The listing emits bare names (-Name/-n switch).</summary>
    private static bool EmitsRelativeNames(CommandAst listing) =>
        listing.CommandElements.OfType<CommandParameterAst>()
            .Any(p => "Name".StartsWith(p.ParameterName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pairs each argument with whether it binds to a path parameter. A named parameter without an
    /// attached value takes the next expression element as its value and skips it. A bare
    /// expression counts as the positional path.
    /// </summary>
    private static IEnumerable<(ExpressionAst Expression, bool IsPath)> ListingPathElements(CommandAst listing)
    {
        var elements = listing.CommandElements;
        for (var i = 1; i < elements.Count; i++)
        {
            if (elements[i] is CommandParameterAst named)
            {
                var isPath = IsPrefixOf(named.ParameterName, "Path")
                    || IsPrefixOf(named.ParameterName, "LiteralPath")
                    || IsPrefixOf(named.ParameterName, "PSPath");
                if (named.Argument is not null)
                {
                    yield return (named.Argument, isPath);
                }
                else if (i + 1 < elements.Count && elements[i + 1] is ExpressionAst followed)
                {
                    yield return (followed, isPath);
                    i++;
                }
            }
            else if (elements[i] is ExpressionAst bare)
            {
                yield return (bare, true); // positional -Path
            }
        }
    }

    /// <summary>
    /// Where-Object and Sort-Object always pass. Select-Object passes only with no hashtable
    /// anywhere, no positional value, no -Property or -ExpandProperty prefix, and only numeric
    /// parameter values. For example, Select-Object -First 5 passes, while Select-Object Name
    /// fails.
    /// </summary>
    private static bool IsPassThroughStage(CommandAst stage, string resolved)
    {
        if (PassThroughStages.Contains(resolved))
        {
            return true;
        }

        if (!resolved.Equals("Select-Object", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Select-Object STRING positional is -Property, which expands wildcards
        // and slices array indices, and hashtables supply computed values.
        if (stage.FindAll(a => a is HashtableAst, true).Any())
        {
            return false;
        }

        var elems = stage.CommandElements;
        for (var i = 1; i < elems.Count; i++)
        {
            if (elems[i] is not CommandParameterAst p)
            {
                return false;
            }

            // A one-letter -P or -E already counts as these names, so the stage is rejected.
            if ("Property".StartsWith(p.ParameterName, StringComparison.OrdinalIgnoreCase) ||
                "ExpandProperty".StartsWith(p.ParameterName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Three cases follow. An attached value must be numeric. A separate next value must be
            // numeric and is consumed. A parameter followed by another parameter, or by nothing,
            // is treated as a switch.
            if (p.Argument is not null)
            {
                if (!IsNumericConstant(p.Argument))
                {
                    return false;
                }
            }
            else if (i + 1 < elems.Count && elems[i + 1] is not CommandParameterAst
                     && !IsNumericConstant(elems[i + 1]))
            {
                return false;
            }
            else if (i + 1 < elems.Count && elems[i + 1] is not CommandParameterAst)
            {
                i++;
            }
        }

        return true;
    }

    /// <summary>
    /// A quoted '5' is a string constant and does not count, even though it would convert to a
    /// number.
    /// </summary>
    private static bool IsNumericConstant(Ast el) =>
        el is ConstantExpressionAst c && c is not StringConstantExpressionAst &&
        c.Value is int or long or double or decimal;

    /// <summary>
    /// Any prefix of Recurse or Depth counts, -r and -d included.
    /// </summary>
    private static bool IsRecursiveListing(CommandAst listing) =>
        listing.CommandElements.OfType<CommandParameterAst>()
            .Any(p => "Recurse".StartsWith(p.ParameterName, StringComparison.OrdinalIgnoreCase)
                   || "Depth".StartsWith(p.ParameterName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only blocks written in this stage are inspected, but commands nested inside them are found.
    /// { $_.Length -gt 0 } passes, while { Get-Item x } fails.
    /// </summary>
    private static bool HasCommandGeneratingScriptBlock(CommandAst stage) =>
        stage.FindAll(a => a is ScriptBlockExpressionAst, searchNestedScriptBlocks: false)
            .Cast<ScriptBlockExpressionAst>()
            .Any(sb => sb.FindAll(a => a is CommandAst, searchNestedScriptBlocks: true).Any());

    /// <summary>
    /// Returns true only for a literal, wildcard-free path that the policy neither denies nor marks
    /// as UNC. Each failure adds exactly one trigger.
    /// </summary>
    private bool CheckPathCandidate(ExpressionAst el, IReadOnlyDictionary<string, string> env,
        List<Trigger> triggers)
    {
        var text = ResolveLiteral(el, env);
        if (text is null)
        {
            triggers.Add(new Trigger(TriggerCode.DynamicPath, $"dynamic path {Truncate(el.Extent.Text)}"));
            return false;
        }

        if (text.IndexOfAny(WildcardChars) >= 0)
        {
            triggers.Add(new Trigger(TriggerCode.DynamicPath, $"wildcard path {text}"));
            return false;
        }

        // Any verdict other than Denied and Unc passes.
        switch (_paths.Check(text, out var reason))
        {
            case PathVerdict.Denied:
                triggers.Add(new Trigger(TriggerCode.DynamicPath, $"{text} ({reason})"));
                return false;
            case PathVerdict.Unc:
                triggers.Add(new Trigger(TriggerCode.UncPath, text));
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Unlike ValueText, anything that cannot be resolved without evaluation yields null, with no
    /// fallback to source text. Numeric constants become their string form.
    /// </summary>
    private static string? ResolveLiteral(ExpressionAst el, IReadOnlyDictionary<string, string> env) => el switch
    {
        StringConstantExpressionAst s => s.Value,
        ExpandableStringExpressionAst e => PathPolicy.Expand(e.Value, env),
        ParenExpressionAst paren => UnwrapParenString(paren),
        ConstantExpressionAst c => c.Value?.ToString(),
        _ => null
    };

    /// <summary>
    /// ('C:\reports\monthly.csv') — a parenthesized single string is the same
    /// value; any other expression underneath stays dynamic.
    /// </summary>
    private static string? UnwrapParenString(ParenExpressionAst paren) =>
        paren.Pipeline is PipelineAst { PipelineElements: { Count: 1 } } p &&
        p.PipelineElements[0] is CommandExpressionAst { Expression: StringConstantExpressionAst s }
            ? s.Value
            : null;

    /// <summary>
    /// The expression nodes behind ArgumentValues. Switches without an attached value and
    /// non-expression elements are skipped.
    /// </summary>
    private static IEnumerable<ExpressionAst> ArgumentExpressions(CommandAst cmd)
    {
        foreach (var element in cmd.CommandElements.Skip(1))
        {
            if (element is CommandParameterAst p)
            {
                if (p.Argument is not null)
                {
                    yield return p.Argument;
                }
            }
            else if (element is ExpressionAst expr)
            {
                yield return expr;
            }
        }
    }

    /// <summary>
    /// Case order matters. State drives and preference variables are tested before the general
    /// drive-qualified case, so $env:X = 1 is a StateChange, not a WritesFile.
    /// </summary>
    private static void ClassifyAssignment(AssignmentStatementAst asg, List<Trigger> triggers)
    {
        switch (asg.Left)
        {
            // A variable without a drive has a null DriveName, which becomes empty and matches no
            // state drive.
            case VariableExpressionAst v when StateDrives.Contains(v.VariablePath.DriveName ?? string.Empty):
                triggers.Add(new Trigger(TriggerCode.StateChange, $"${v.VariablePath.UserPath}"));
                break;
            case VariableExpressionAst v when IsPreferenceVariable(v.VariablePath.UserPath):
                triggers.Add(new Trigger(TriggerCode.StateChange, $"${v.VariablePath.UserPath}"));
                break;
            case IndexExpressionAst { Target: VariableExpressionAst v } when
                StateDrives.Contains(v.VariablePath.DriveName ?? string.Empty) ||
                IsPreferenceVariable(v.VariablePath.UserPath):
                triggers.Add(new Trigger(TriggerCode.StateChange, $"${v.VariablePath.UserPath}[...]"));
                break;
            // Any other drive-qualified variable, as in ${C:\notes.txt}, is a provider item: assigning
            // to it writes that file.
            case VariableExpressionAst v when v.VariablePath.IsDriveQualified:
                triggers.Add(new Trigger(TriggerCode.WritesFile, $"${{{v.VariablePath.UserPath}}}"));
                break;
            case MemberExpressionAst member:
                // Property setters run arbitrary .NET.
                triggers.Add(new Trigger(TriggerCode.InvokesProgram, $"set {Truncate(member.Extent.Text)}"));
                break;
            default:
                break;
        }
    }

    private static bool IsPreferenceVariable(string userPath)
    {
        // Takes the part after the last colon, so $global:ErrorActionPreference is judged as
        // ErrorActionPreference. Any name ending in "Preference" counts, including user variables.
        var member = userPath.Contains(':') ? userPath[(userPath.LastIndexOf(':') + 1)..] : userPath;
        return member.Equals("PSDefaultParameterValues", StringComparison.OrdinalIgnoreCase)
            || member.EndsWith("Preference", StringComparison.OrdinalIgnoreCase);
    }

    private void ClassifyMemberInvoke(InvokeMemberExpressionAst im, List<Trigger> triggers)
    {
        // A member given by expression, as in $x.$name(), is flagged because its target cannot be
        // known.
        var member = (im.Member as StringConstantExpressionAst)?.Value;
        if (member is null)
        {
            triggers.Add(new Trigger(TriggerCode.InvokesProgram,
                $"dynamic member {Truncate(im.Extent.Text)}"));
            return;
        }

        if (im.Static)
        {
            var typeText = (im.Expression as TypeExpressionAst)?.TypeName.FullName
                ?? im.Expression.Extent.Text;
            var normalized = NormalizeType(typeText);
            // Passes if the whole type is listed, or if this member is listed for the type (&&
            // binds tighter than ||).
            bool knownType = _catalog.Types.Contains(normalized)
                || _catalog.TypeMembers.TryGetValue(normalized, out var members) && members.Contains(member);
            if (!knownType)
            {
                triggers.Add(new Trigger(TriggerCode.DotNet, $"[{typeText}]::{member}"));
            }

            return;
        }

        // Instance calls are judged by method name alone, whatever object they are called on.
        if (!_catalog.Methods.Contains(member))
        {
            triggers.Add(new Trigger(TriggerCode.InvokesProgram, $".{member}()"));
        }
    }

    private void ClassifyTypeName(string typeName, List<Trigger> triggers)
    {
        var normalized = NormalizeType(typeName);
        // A type listed only in TypeMembers still passes as a bare reference, since its members
        // are checked on each call.
        if (!_catalog.Types.Contains(normalized) && !_catalog.TypeMembers.ContainsKey(normalized))
        {
            triggers.Add(new Trigger(TriggerCode.DotNet, $"[{typeName}]"));
        }
    }

    /// <summary>
    /// Brackets are trimmed, the name lowercased, and a leading "system." dropped:
    /// "[System.IO.Path]" and "IO.Path" both become "io.path".
    /// </summary>
    private static string NormalizeType(string typeName)
    {
        var lower = typeName.Trim('[', ']').ToLowerInvariant();
        return lower.StartsWith("system.", StringComparison.Ordinal) ? lower["system.".Length..] : lower;
    }

    // A parameter abbreviation of at least two characters, or the exact name.
    private static bool IsPrefixOf(string given, string full) =>
        given.Length >= 2 && full.StartsWith(given, StringComparison.OrdinalIgnoreCase) ||
        given.Equals(full, StringComparison.OrdinalIgnoreCase);

    // Any abbreviation of the parameter name, a single character included.
    private static bool IsAnyPrefixOf(string given, string full) =>
        given.Length >= 1 && full.StartsWith(given, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps results at 60 characters at most: the first 57 plus "...".
    /// </summary>
    private static string Truncate(string s) => s.Length <= 60 ? s : s[..57] + "...";

    /// <summary>
    /// Only a target written as $null (any case, trimmed) counts as a discard.
    /// </summary>
    private static bool IsNullDiscard(FileRedirectionAst fr) =>
        fr.Location.Extent.Text.Trim().Equals("$null", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// No triggers means ReadOnly. Otherwise triggers equal in both Code and Subject are merged,
    /// keeping first-seen order, before the reason is built.
    /// </summary>
    private static Classification Finish(List<Trigger> triggers, int timeout)
    {
        if (triggers.Count == 0)
        {
            return Classification.ReadOnly(timeout);
        }

        var distinct = triggers
            .GroupBy(t => (t.Code, t.Subject))
            .Select(g => g.First())
            .ToList();
        return new Classification(ToolVerdict.NeedsPermission, distinct, timeout, Reason(distinct));
    }

    public static string Reason(IReadOnlyList<Trigger> triggers)
    {
        // Each code maps to a plain-language phrase. Distinct removes phrases that come out
        // identical, such as repeated "could not be parsed safely".
        IEnumerable<string> parts = triggers.Select(t => t.Code switch
        {
            TriggerCode.UnlistedCommand => $"{t.Subject} can change your PC",
            TriggerCode.ModeHazard => t.Subject,
            TriggerCode.WritesFile => $"writes to a file ({t.Subject})",
            TriggerCode.DynamicName => $"runs a command by reference ({t.Subject})",
            TriggerCode.EncodedCommand => $"hides its arguments ({t.Subject})",
            TriggerCode.InvokesProgram => $"calls {t.Subject}",
            TriggerCode.DotNet => $"uses {t.Subject}",
            TriggerCode.StateChange => $"changes the session ({t.Subject})",
            TriggerCode.DynamicPath => $"reads a protected file ({t.Subject})",
            TriggerCode.UncPath => $"reaches a network share ({t.Subject})",
            TriggerCode.UnparsableTail => "could not be parsed safely",
            TriggerCode.SecurityFeature => $"touches a security feature ({t.Subject})",
            _ => t.Subject
        }).Distinct();
        // For example: "Flagged: writes to a file (out.txt); calls .Delete()".
        return "Flagged: " + string.Join("; ", parts);
    }
}
