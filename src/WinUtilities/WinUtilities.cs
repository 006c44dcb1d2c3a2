using System;
using System.Diagnostics;

namespace WinUtilities
{
	public class WinUtilities
	{
		/// <summary>
		/// Now plus the given number of seconds, in the current culture's full date/time pattern.
		/// </summary>
		public string GetTimeInFullDateTimePattern(string secondsToAdd)
		{
			return DateTime.Now.AddSeconds(double.Parse(secondsToAdd)).ToString("F");
		}

		/// <summary>
		/// Runs the program without a shell, waits for it to exit and returns its standard output.
		/// </summary>
		public string RunExecutable(string fileName, string arguments)
		{
			var startInfo = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			using (var process = Process.Start(startInfo))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
