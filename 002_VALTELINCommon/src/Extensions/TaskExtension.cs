/*
 * Lets a task run unawaited while still logging any fault it ends with.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;

namespace VALTELIN.Common.Extensions
{
	public static class TaskExtension
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public static void FireAndForget(this Task task)
		{
			// The continuation runs only on fault; reading x.Exception observes it, and the stack
			// trace is captured when the continuation runs.
			task.ContinueWith(
				x =>
				{
					TraceUtil.Exception(new StackTrace(true), x.Exception);
				},
				TaskContinuationOptions.OnlyOnFaulted);
		}
	}
}
