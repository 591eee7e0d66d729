/*
 * Kinds of capture that CaptureRegion accepts; All is the only one.
 */
namespace FutureCap;

public enum HotkeyType
{
	All
}
