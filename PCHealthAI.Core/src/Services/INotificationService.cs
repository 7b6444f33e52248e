/*
 * Show posts a message with a type, Info when omitted; NotificationReceived carries both.
 */
namespace PCHealthAI.Core.Services;

public enum NotificationType { Success, Warning, Error, Info }

public interface INotificationService
{
    void Show(string message, NotificationType type = NotificationType.Info);
    event Action<string, NotificationType>? NotificationReceived;
}
