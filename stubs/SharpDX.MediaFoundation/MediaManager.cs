// Stand-in for SharpDX.MediaFoundation 4.0.1 (not served by any registry here): MediaManager.
// Windows Media Foundation is an OS component that is not on this machine.
using System;

namespace SharpDX.MediaFoundation
{
	/// <summary>Starts and shuts down Media Foundation. There is none here to start, so the app can still run; the Media Foundation objects throw <see cref="NotSupportedException"/> when used.</summary>
	public static class MediaManager
	{
		public static void Startup()
		{
		}

		public static void Shutdown()
		{
		}

		internal static NotSupportedException NotAvailable()
		{
			return new NotSupportedException("Windows Media Foundation is not available: it is an OS component that is not on this machine (SharpDX.MediaFoundation is a stand-in here).");
		}
	}
}
