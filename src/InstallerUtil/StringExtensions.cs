/*
 * Strips every whitespace character, wherever it falls, from the string.
 */
using System.Linq;

namespace Installer.InstallerUtil
{
	public static class StringExtensions
	{
		public static string RemoveWhiteSpace(this string value)
		{
			return new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
		}
	}
}
