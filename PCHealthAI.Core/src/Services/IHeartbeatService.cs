/*
 * Heartbeat contract where Start begins it, the Update and Add methods supply status, and
 * CommandReceived raises remote commands.
 */
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Core.Services;

public interface IHeartbeatService
{
    event Action<RemoteCommand> CommandReceived;
    void Start();
    void UpdateHealthScore(int score);
    void UpdateMetrics(double cpu, double ram, double disk);
    void UpdateLastScanTime(DateTime scanTime);
    void AddRecentFix(string fixName);
}
