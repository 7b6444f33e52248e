/*
 * FixState repeats the first five members of FixStatus in the same order, 0 to 4, without
 * RequiresReboot.
 */
namespace PCHealthAI.Domain.Models;

public enum FixState
{
    Pending,
    InProgress,
    Success,
    Failed,
    Skipped
}

public enum NarrativeStyle
{
    Normal,
    Phase,
    Emphasis,
    Subtle,
    FixActivity
}

public enum BackupType
{
    RegistryValue,
    FileList,
    ServiceConfig,
    PowerPlan,
    NetworkConfig,
    RegistrySnapshot
}
