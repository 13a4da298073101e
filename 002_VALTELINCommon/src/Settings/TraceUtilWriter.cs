/*
 * Routes Json.NET's internal trace messages into TraceUtil, choosing the TraceUtil method from the
 * exception and the level.
 */
using System.Diagnostics;
using Newtonsoft.Json.Serialization;

namespace VALTELIN.Common.Settings
{
    class TraceUtilWriter : ITraceWriter
    {
        /// <summary>
        /// Verbose lets Json.NET pass every message through; TraceUtil's own level checks then
        /// decide what is logged.
        /// </summary>
        public TraceLevel LevelFilter { get { return TraceLevel.Verbose; } }

        public void Trace(TraceLevel level, string message, System.Exception ex)
        {
            // Skipping one frame drops this method, so the stack starts at the code that raised
            // the trace.
            var stack = new StackTrace(1, true);
            if (ex != null)
            {
                TraceUtil.Exception(stack, ex, message);
            }
            else
            {
                switch (level)
                {
                    case TraceLevel.Off:
                        TraceUtil.Off(stack, message);
                        break;
                    case TraceLevel.Error:
                        TraceUtil.Error(stack, message);
                        break;
                    case TraceLevel.Warning:
                        TraceUtil.Warn(stack, message);
                        break;
                    // Info and Verbose messages both land here and go through TraceUtil.Trace,
                    // which also appends memory figures.
                    default:
                        TraceUtil.Trace(stack, message);
                        break;
                }
            }
        }
    }
}
