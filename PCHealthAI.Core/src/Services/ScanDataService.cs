/*
 * Holds the latest scan profile, and setting it raises nothing until NotifyProfileUpdated is
 * called.
 */
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.Services;

public class ScanDataService : IScanDataService
{
    public SystemProfile? LastProfile { get; set; }

    public event Action? ProfileUpdated;

    public void NotifyProfileUpdated() => ProfileUpdated?.Invoke();
}
