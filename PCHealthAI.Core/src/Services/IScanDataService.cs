/*
 * Holds the latest scanned SystemProfile and an event announcing its updates.
 */
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.Services;

public interface IScanDataService
{
    SystemProfile? LastProfile { get; set; }
    event Action? ProfileUpdated;
    void NotifyProfileUpdated();
}
