using System;
using System.Linq;
using System.Threading;
using Installer.InstallTools;

namespace Example
{
	/// <summary>
	/// Runs the IISManager method named by the first argument with the others, and prints its result.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var method = typeof(IISManager).GetMethod(args[0]);
			Console.WriteLine(method.Invoke(new IISManager(), args.Skip(1).ToArray<object>()));
			// TouchWebPage does not wait for its request; give it time to go out.
			Thread.Sleep(1000);
		}
	}
}
