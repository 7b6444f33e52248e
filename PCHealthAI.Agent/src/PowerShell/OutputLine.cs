namespace PCHealthAI.Agent.PowerShell;

/// <summary>One line a command wrote, and whether it came from the error stream.</summary>
public sealed record OutputLine(string Text, bool IsStderr);
