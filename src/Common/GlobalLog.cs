using System;

namespace Common
{
	/// <summary>
	/// The installer's log: each message is one line on standard output with its time and level.
	/// </summary>
	public static class GlobalLog
	{
		public enum LogLevel
		{
			INFO,
			ERROR
		}

		public static void Log(LogLevel level, string format, params object[] args)
		{
			Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, string.Format(format, args));
		}

		public static void LogError(string format, params object[] args)
		{
			Log(LogLevel.ERROR, format, args);
		}

		public static void LogError(Exception exception, string format, params object[] args)
		{
			Log(LogLevel.ERROR, "{0} {1}", string.Format(format, args), exception);
		}
	}
}
