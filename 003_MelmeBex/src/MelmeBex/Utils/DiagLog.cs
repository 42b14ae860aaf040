/*
 * The handlers' diagnostic log: File appends a line to the add-in's log, Error records a failure
 * with its exception, and Swallow notes an exception that is deliberately not rethrown.
 */
using System;
using Licensing;

namespace MelmeBex.Utils
{
    public static class DiagLog
    {
        public static void File(string line) => Logger.LogInfo("Diag", line?.TrimEnd('\n'));

        public static void Error(string module, string context, string message, Exception ex) =>
            Diagnostics2.ErrorLogger.LogException(module, context, message, ex);

        public static void Swallow(Exception ex) => Logger.LogThrottled("Diag", "swallowed", ex);

        public static void Swallow(Exception ex, string context) => Logger.LogThrottled("Diag", context, ex);
    }
}
