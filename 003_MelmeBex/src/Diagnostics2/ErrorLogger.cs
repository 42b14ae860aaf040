/*
 * The add-in's log of errors and notes: callers pass a source (a category or module name), where
 * it happened and what, and the exception when there is one. Each call becomes one trace line, so
 * logging never throws into the caller.
 */
using System;
using System.Diagnostics;

namespace Diagnostics2
{
    public static class ErrorLogger
    {
        public static void LogException(string source, string message, Exception exception = null)
        {
            Write(source, null, message, exception);
        }

        public static void LogException(string source, string location, string message, Exception exception)
        {
            Write(source, location, message, exception);
        }

        private static void Write(string source, string location, string message, Exception exception)
        {
            try
            {
                Trace.WriteLine(string.Join(" | ", DateTime.Now.ToString("s"), source, location, message, exception?.ToString()));
            }
            catch
            {
            }
        }
    }
}
