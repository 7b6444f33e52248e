namespace PCHealthAI.Domain.Agent;

/// <summary>A tool invocation parsed from the model, with its call id, verdict and the enforced
/// timeout.</summary>
public sealed record ToolCall(string CallId, string Name, string ArgsJson, ToolVerdict Verdict, int TimeoutSeconds);

/// <summary>One forwarded output frame for a tool, keyed by the call id.</summary>
public sealed record ToolOutput(string CallId, string Chunk, bool IsStderr);

/// <summary>A tool's result, fed back to the model as a tool result.</summary>
public sealed record ToolResult(string CallId, string ResultJson, bool IsError);
