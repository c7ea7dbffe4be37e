/*
 * Formats each log entry into a single line and passes it to Trace.WriteLine, so where entries end
 * up depends on the trace listeners set up for the process. Each public method calls Write with a
 * fixed level name and passes null for the exception or source type it does not take.
 */
using System;
using System.Diagnostics;

namespace Encore.Logger
{
    /// <summary>
    /// Writes one line per entry through System.Diagnostics.Trace: level, source type, message
    /// and, where given, the exception.
    /// </summary>
    public static class Log
    {
        public static void LogDebug(string message, Type source)
        {
            Write("DEBUG", message, null, source);
        }

        public static void LogDebug(string message, System.Exception exception, Type source)
        {
            Write("DEBUG", message, exception, source);
        }

        public static void LogInfo(string message)
        {
            Write("INFO", message, null, null);
        }

        public static void LogWarn(string message, System.Exception exception, Type source)
        {
            Write("WARN", message, exception, source);
        }

        public static void LogError(string message, Type source)
        {
            Write("ERROR", message, null, source);
        }

        public static void LogError(string message, System.Exception exception, Type source)
        {
            Write("ERROR", message, exception, source);
        }

        private static void Write(string level, string message, System.Exception exception, Type source)
        {
            // For LogError("Save failed", source), the line is the local time in round-trip
            // format, then ERROR, then source.FullName in brackets, then Save failed; with no
            // source type the brackets hold a dash.
            string line = string.Format("{0:o} {1} [{2}] {3}", DateTime.Now, level, source == null ? "-" : source.FullName, message);
            if (exception != null)
            {
                // Only the exception's type name and message are added, with Environment.NewLine
                // sequences turned into spaces so the entry stays on one line; the stack trace and
                // inner exceptions are not written.
                line += " | " + exception.GetType().FullName + ": " + exception.Message.Replace(Environment.NewLine, " ");
            }
            Trace.WriteLine(line);
        }
    }
}
