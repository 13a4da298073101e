/*
 * Wraps one lazily created NLog logger with level-named helpers that each check whether the level
 * is enabled before building a LogEventInfo, and attach the caller's StackTrace when one is given.
 * Several Trace and Debug overloads also query WMI's Win32_OperatingSystem and append its
 * FreeVirtualMemory value to the message. The Create*LogEvent methods build events from
 * compiler-supplied caller information instead of a stack trace and return them for the caller to
 * log. The helpers build their events through the private CreateLogEventInfo overloads, which read
 * the culture from LogManager.Configuration.
 */
using NLog;

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Management;

namespace VALTELIN.Common
{
    public static class TraceUtil
    {
        /// <summary>
        /// Exposes the shared logger for callers that log or check levels directly.
        /// </summary>
        public static Logger Logger => s_Logger.Value;
        /// <summary>
        /// Lazy defers creating the logger until the first call that needs it.
        /// </summary>
        private static readonly Lazy<Logger> s_Logger = new Lazy<Logger>(LogManager.GetCurrentClassLogger);

        public static void Off(StackTrace stack, string message) { if (!Logger.IsWarnEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Off, message)); }
        public static void Off(StackTrace stack, string message, params object[] args) { if (!Logger.IsWarnEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Off, message, args)); }

        public static void Trace(StackTrace stack)
        {
            // The enabled check comes first, so the WMI query below runs only when trace output is
            // wanted.
            if (!Logger.IsTraceEnabled) { return; }
            var memory = string.Empty;
            // Each Win32_OperatingSystem instance adds a line made of "\n:" and its
            // FreeVirtualMemory value, and a null value adds just "\n:"; with no message, this
            // overload logs only those lines.
            using (ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem"))
                using (ManagementObjectCollection managementObjects = managementClass.GetInstances())
                    foreach (ManagementObject managementObject in managementObjects)
                    {
                        memory += "\n:" + managementObject["FreeVirtualMemory"]?.ToString();
                        managementObject.Dispose();
                    }

            Logger.Log(CreateLogEventInfo(stack, LogLevel.Trace, memory));
        }

        public static void Trace(StackTrace stack, string message)
        {
            if (!Logger.IsTraceEnabled) { return; }
            using (ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem"))
                using (ManagementObjectCollection managementObjects = managementClass.GetInstances())
                    foreach (ManagementObject managementObject in managementObjects)
                    {
                        // Appending changes only the local copy of message; for example
                        // "Filepath='x'" becomes "Filepath='x'\n:123456" when the figure is
                        // 123456.
                        message += "\n:" + managementObject["FreeVirtualMemory"]?.ToString();
                        managementObject.Dispose();
                    }

            Logger.Log(CreateLogEventInfo(stack, LogLevel.Trace, message));
        }

        public static void Trace(StackTrace stack, string message, params object[] args)
        {
            if (!Logger.IsTraceEnabled) { return; }
            using (ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem"))
                using (ManagementObjectCollection managementObjects = managementClass.GetInstances())
                    foreach (ManagementObject managementObject in managementObjects)
                    {
                        message += "\n:" + managementObject["FreeVirtualMemory"]?.ToString();
                        managementObject.Dispose();
                    }

            // The appended figure becomes part of the format string passed to NLog together with
            // args.
            Logger.Log(CreateLogEventInfo(stack, LogLevel.Trace, message, args));
        }

        public static void Debug(StackTrace stack, string message)
        {
            if (!Logger.IsDebugEnabled) { return; }
            using (ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem"))
                using (ManagementObjectCollection managementObjects = managementClass.GetInstances())
                    foreach (ManagementObject managementObject in managementObjects)
                    {
                        // Unlike the overload with args, this Debug overload also appends the
                        // memory figures.
                        message += "\n:" + managementObject["FreeVirtualMemory"]?.ToString();
                        managementObject.Dispose();
                    }

            Logger.Log(CreateLogEventInfo(stack, LogLevel.Debug, message));
        }

        public static void Debug(StackTrace stack, string message, params object[] args)
        {
            if (!Logger.IsDebugEnabled) { return; }
            Logger.Log(CreateLogEventInfo(stack, LogLevel.Debug, message, args));
        }

        public static void Info(StackTrace stack, string message) { if (!Logger.IsInfoEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Info, message)); }
        public static void Info(StackTrace stack, string message, params object[] args) { if (!Logger.IsInfoEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Info, message, args)); }

        /// <summary>
        /// Logged at Info level with "[Operation] " put in front of the text.
        /// </summary>
        public static void OperationInfo(StackTrace stack, string message) { if (!Logger.IsInfoEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Info, "[Operation] " + message)); }
        public static void OperationInfo(StackTrace stack, string message, params object[] args) { if (!Logger.IsInfoEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Info, "[Operation] " + message, args)); }

        public static void Warn(StackTrace stack, string message) { if (!Logger.IsWarnEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Warn, message)); }
        public static void Warn(StackTrace stack, string message, params object[] args) { if (!Logger.IsWarnEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Warn, message, args)); }

        public static void Error(StackTrace stack, string message) { if (!Logger.IsErrorEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Error, message)); }
        public static void Error(StackTrace stack, string message, params object[] args) { if (!Logger.IsErrorEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Error, message, args)); }

        /// <summary>
        /// With an empty message the event carries only the exception.
        /// </summary>
        public static void Exception(StackTrace stack, Exception ex) { if (!Logger.IsErrorEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Error, ex, string.Empty)); }
        public static void Exception(StackTrace stack, Exception ex, string message)
        {
            if (!Logger.IsErrorEnabled) { return; }

            // Exception.Data entries are appended one per line as "key: value" after a newline,
            // and a final newline is added unless the last entry already ends with \n.
            if (ex.Data.Count > 0)
            {
                var dataString = string.Join(Environment.NewLine, ex.Data.Cast<System.Collections.DictionaryEntry>().Select(pair => { return string.Format("{0}: {1}", pair.Key, pair.Value); }));
                // Example: Data {FfmpegExitCode: 1, FfmpegError: "...\r\n"} gives the message, a
                // newline, "FfmpegExitCode: 1", a newline and the error text, with no extra
                // newline because that text already ends with \n.
                var newLineCode = (dataString.EndsWith("\n")) ? null : Environment.NewLine;
                message = message + Environment.NewLine + dataString + newLineCode;
            }
            Logger.Log(CreateLogEventInfo(stack, LogLevel.Error, ex, message));
        }
        public static void Exception(StackTrace stack, Exception ex, string message, params object[] args) { if (!Logger.IsErrorEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Error, ex, message, args)); }

        public static void Fatal(StackTrace stack, string message) { if (!Logger.IsFatalEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Fatal, message)); }
        public static void Fatal(StackTrace stack, string message, params object[] args) { if (!Logger.IsFatalEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Fatal, message, args)); }

        public static void FatalException(StackTrace stack, Exception ex) { if (!Logger.IsFatalEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Fatal, ex, string.Empty)); }
        public static void FatalException(StackTrace stack, Exception ex, string message) { if (!Logger.IsFatalEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Fatal, ex, message)); }
        public static void FatalException(StackTrace stack, Exception ex, string message, params object[] args) { if (!Logger.IsFatalEnabled) { return; } Logger.Log(CreateLogEventInfo(stack, LogLevel.Fatal, ex, message, args)); }

        /// <summary>
        /// The compiler fills the caller attributes at the call site and they are forwarded
        /// explicitly, so CreateLogEvent records this method's caller rather than this method.
        /// </summary>
        public static LogEventInfo CreateInfoLogEvent(string message,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0) => CreateLogEvent(LogLevel.Info, message, null, callerMemberName, callerFilePath, callerLineNumber);

        /// <summary>
        /// Error events may carry an exception; Info events never do.
        /// </summary>
        public static LogEventInfo CreateErrorLogEvent(string message, Exception except = null,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0) => CreateLogEvent(LogLevel.Error, message, except, callerMemberName, callerFilePath, callerLineNumber);

        public static LogEventInfo CreateLogEvent(LogLevel level, string message, Exception except = null,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            // Trims the source path so it starts at the last occurrence of the fixed root folder
            // name; when the name is absent the full path is kept.
            var rootIndex = callerFilePath.LastIndexOf("valtelin_v3");
            if (rootIndex >= 0) { callerFilePath = callerFilePath.Substring(rootIndex); }
            // The member name carries the location too, for example "Load
            // (root\Common\Util.cs:42)", so layouts that print only the member still show where
            // the call came from.
            callerMemberName = $"{callerMemberName} ({callerFilePath}:{callerLineNumber})";

            var evInfo = LogEventInfo.Create(level, Logger.Name, except, LogManager.Configuration.DefaultCultureInfo, message);
            // These events carry caller information instead of a StackTrace, and the class name is
            // passed as null.
            evInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
            return evInfo;
        }

        private static LogEventInfo CreateLogEventInfo(StackTrace stack, LogLevel level, string message)
        {
            var evInfo = LogEventInfo.Create(level, Logger.Name, LogManager.Configuration.DefaultCultureInfo, message);
            // A null stack is allowed and leaves the event without stack information; 0 marks the
            // first frame as the user frame.
            if (stack != null) { evInfo.SetStackTrace(stack, 0); }
            return evInfo;
        }

        private static LogEventInfo CreateLogEventInfo(StackTrace stack, LogLevel level, string message, object[] args)
        {
            // The args are handed to NLog, which formats the message with them when the event is
            // rendered.
            var evInfo = LogEventInfo.Create(level, Logger.Name, LogManager.Configuration.DefaultCultureInfo, message, args);
            if (stack != null) { evInfo.SetStackTrace(stack, 0); }
            return evInfo;
        }

        private static LogEventInfo CreateLogEventInfo(StackTrace stack, LogLevel level, Exception ex, string message)
        {
            var evInfo = LogEventInfo.Create(level, Logger.Name, ex, LogManager.Configuration.DefaultCultureInfo, message);
            if (stack != null) { evInfo.SetStackTrace(stack, 0); }
            return evInfo;
        }

        private static LogEventInfo CreateLogEventInfo(StackTrace stack, LogLevel level, Exception ex, string message, object[] args)
        {
            // Unlike the other args overload, the message is formatted here with string.Format in
            // the configured default culture, so the event holds finished text.
            var evInfo = LogEventInfo.Create(level, Logger.Name, ex, LogManager.Configuration.DefaultCultureInfo, string.Format(LogManager.Configuration.DefaultCultureInfo, message, args));
            if (stack != null) { evInfo.SetStackTrace(stack, 0); }
            return evInfo;
        }
    }
}
