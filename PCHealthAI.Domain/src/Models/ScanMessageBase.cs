/*
 * Base class for scan feed messages that stamps each one with the local time at creation.
 */
namespace PCHealthAI.Domain.Models;

public abstract class ScanMessageBase
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
}
