/*
 * Declares immutable records that hold limits for cmdlets and native commands: forbidden
 * parameters or tokens, an argument pattern and a timeout in seconds.
 */
using System.Collections.Generic;

namespace PCHealthAI.Classifier;

public sealed record CmdletRule(
    IReadOnlySet<string> ForbiddenParams,
    IReadOnlySet<string> ForbiddenArgs,
    bool FirstPositionalMustBeScriptBlock,
    int TimeoutSeconds);

public sealed record NativeRule(
    string ArgsPattern,
    IReadOnlySet<string> DenyTokens,
    int TimeoutSeconds,
    bool CaseSensitive = false);
