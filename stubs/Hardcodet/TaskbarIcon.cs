// STAND-IN: Hardcodet.NotifyIcon.Wpf is not served, so this small adapter gives MainWindow the
// TaskbarIcon, BalloonIcon and ShowBalloonTip it uses, over the served H.NotifyIcon.Wpf, whose
// TaskbarIcon does the real work. It is compiled into the App project.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon { None, Info, Warning, Error }

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public void ShowBalloonTip(string title, string message, BalloonIcon icon) =>
        ShowNotification(title, message, icon switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None,
        });
}
