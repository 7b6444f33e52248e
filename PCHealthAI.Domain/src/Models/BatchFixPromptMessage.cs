namespace PCHealthAI.Domain.Models;

/// <summary>Batch fix prompt message.</summary>
public class BatchFixPromptMessage : ScanMessageBase
{
}
