using System;
using System.Diagnostics;

namespace Seldevel.Net
{
	/// <summary>
	/// Static logger the e-mail queue writes to: debug lines go to the trace listeners, errors to
	/// standard error.
	/// </summary>
	public static class Log_v1
	{
		public static void LogDebug(string format, params object[] args) => Trace.WriteLine(string.Format(format, args));

		public static void LogError(string format, params object[] args) => Console.Error.WriteLine(string.Format(format, args));

		public static void LogException(Exception e) => Console.Error.WriteLine(e);
	}
}
