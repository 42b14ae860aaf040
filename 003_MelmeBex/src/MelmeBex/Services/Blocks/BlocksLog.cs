/*
 * The block library's log: entries go to the add-in's log under the "Blocks" module; LogFile is
 * today's log file.
 */
namespace MelmeBex.Services.Blocks
{
    public static class BlocksLog
    {
        public static string LogFile => Licensing.Logger.CurrentLogFile;
        public static void Warn(string message) => Diagnostics2.ErrorLogger.LogWarning("Blocks", message);
        public static void Info(string message) => Diagnostics2.ErrorLogger.Info("Blocks", message);
        public static void Error(string message, System.Exception ex) => Diagnostics2.ErrorLogger.LogException("Blocks", message, ex);
    }
}
