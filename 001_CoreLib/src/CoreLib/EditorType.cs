/*
 * Static holder of an Enabled flag and a HideDevice method with an empty body.
 */
using System.Collections.Concurrent;
using Utils;

namespace CoreLib
{
	public static class EditorType
	{
	    public static bool Enabled;

	    public static void HideDevice(string format, params object[] values) {
        }
	}
}
