/*
 * Holds one process-wide, settable startup target path, which is null until assigned.
 */
namespace FutureCap.Helpers;

public static class StartupManager
{
	public static string StartupTargetPath { get; set; }
}
