/*
 * Shows a tray balloon through the running app's MainWindow, and returns false when there is no
 * application or no MainWindow.
 */
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
namespace FutureCap.Helpers;

public static class InstanceManager
{
	public static bool TryNotifyMainProcess(string title, string text, BalloonIcon icon)
	{
		if (!(Application.Current?.MainWindow is MainWindow mainWindow))
		{
			return false;
		}
		mainWindow.TrayIcon.ShowBalloonTip(title, text, icon);
		return true;
	}
}
