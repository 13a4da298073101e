/*
 * Identifies Windows releases from an OperatingSystem's version by major and minor number only,
 * ignoring build: 6.1 is Windows 7, 6.3 is Windows 8.1, 10.0 is Windows 10.
 */
using System;

namespace VALTELIN.Common.Extensions
{
	public static class OperatingSystemExtension
	{
		public static bool IsWindows7(this OperatingSystem @this)
		{
			var version = @this.Version;
			return version.Major == 6 && version.Minor == 1;
		}

		public static bool IsWindows8_1(this OperatingSystem @this)
		{
			var version = @this.Version;
			return version.Major == 6 && version.Minor == 3;
		}

		public static bool IsWindows10(this OperatingSystem @this)
		{
			var version = @this.Version;
			return version.Major == 10 && version.Minor == 0;
		}
	}
}
