/*
 * Writes information, warning and error entries to the Windows Event Log under the DevCoordSvc
 * source, adding the full exception text to errors.
 */
using System.Diagnostics;

namespace JalnoNia.DeviceService
{
	internal static class Log
	{
		public static void Info(string message) => Write(message, EventLogEntryType.Information);

		public static void Warning(string message) => Write(message, EventLogEntryType.Warning);

		public static void Error(string message, Exception ex = null)
		{
			Write(ex is null ? message : $"{message}{Environment.NewLine}{ex}", EventLogEntryType.Error);
		}

		private static void Write(string message, EventLogEntryType type)
		{
			try
			{
				EventLog.WriteEntry("DevCoordSvc", message, type);
			}
			catch
			{
				// There is nowhere else to report this from.
			}
		}
	}
}
