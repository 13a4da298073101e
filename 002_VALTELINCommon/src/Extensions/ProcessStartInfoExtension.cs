/*
 * Sets a ProcessStartInfo to launch elevated through the shell's runas verb with a hidden window.
 */
using System.Diagnostics;

namespace VALTELIN.Common.Extensions
{
	public static class ProcessStartInfoExtension
	{
		public static void UpdateToRunAsAdministrator(this ProcessStartInfo @this)
		{
			@this.Verb = "runas";
			// A verb is applied only with shell execution, which forbids redirected streams, so
			// all three redirects are cleared.
			@this.UseShellExecute = true;
			@this.WindowStyle = ProcessWindowStyle.Hidden;
			@this.RedirectStandardInput = false;
			@this.RedirectStandardOutput = false;
			@this.RedirectStandardError = false;
		}
	}
}
