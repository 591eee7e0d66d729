// Stand-in for Hardcodet.NotifyIcon.Wpf, which the package registry does not serve:
// only the members FutureCap calls, handed on to the served H.NotifyIcon.Wpf.
using System;
using H.NotifyIcon.Core;
namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
	None,
	Info,
	Warning,
	Error
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
	public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
	{
		ShowNotification(title, message, Enum.Parse<NotificationIcon>(symbol.ToString()));
	}
}
