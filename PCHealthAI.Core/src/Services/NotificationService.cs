/*
 * Passes each message and its type, Info by default, to subscribers, and with none the message is
 * dropped.
 */
namespace PCHealthAI.Core.Services;

public class NotificationService : INotificationService
{
    public event Action<string, NotificationType>? NotificationReceived;

    public void Show(string message, NotificationType type = NotificationType.Info)
    {
        NotificationReceived?.Invoke(message, type);
    }
}
