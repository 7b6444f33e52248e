namespace PCHealthAI.Domain.Models;

/// <summary>
/// A command the fleet server queues for this PC in a heartbeat reply. Nothing reads its fields
/// yet, so it carries none; CommandReceived hands each one on as it arrives.
/// </summary>
public class RemoteCommand
{
}
