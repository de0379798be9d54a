using System;

namespace WELVAVIA.Linux
{
	public static class VersionIO
	{
		/// <summary>
		/// Compares dotted version numbers part by part, so "2.10.0.0" is higher than "2.7.3.0".
		/// A text that is not a version number throws.
		/// </summary>
		public static bool EqualOrHigher(string version, string minVersion)
		{
			return new Version(version) >= new Version(minVersion);
		}
	}
}
