/*
 * Short names for the add-in's log: every call goes to RebarLogger's daily file.
 */
using RebarPlacement;

namespace RalnoVan.Helpers
{
    public static class Log
    {
        public static void Debug(string message) => RebarLogger.LogDebug(message);

        public static void Info(string message) => RebarLogger.LogInfo(message);

        public static void Warn(string message) => RebarLogger.LogWarning(message);

        public static void Error(string message, Exception? ex = null)
        {
            if (ex == null) RebarLogger.LogError(message);
            else RebarLogger.LogExceptionWithContext(message, ex);
        }

        /// <summary>RebarLogger writes each line as it comes, so nothing is left to flush.</summary>
        public static void CloseAndFlush() { }
    }
}
