/*
 * Writes timestamped lines to a log file under the user's roaming application data folder. Until
 * OpenLogFile succeeds, _writer is null and every Log call writes nothing. Opening and writing
 * share _lock, so lines from several threads do not interleave and a reopen cannot race a write.
 * Errors go to ErrorLogger and never reach the caller.
 */
using System;
using System.IO;
using App.Resources;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    public static class AppLogger
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;

        public static void OpenLogFile()
        {
            try
            {
                lock (_lock)
                {
                    // Any earlier file is closed first, so each call starts a new log.
                    _writer?.Dispose();
                    _writer = null;
                    var basePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        StringTable.DecodedString164(), "Logs");
                    Directory.CreateDirectory(basePath);
                    var path = Path.Combine(basePath,
                        string.Format("metrados_{0:yyyyMMdd_HHmmss}.log", DateTime.Now));
                    // Append mode with AutoFlush sends each line to disk as soon as it is written.
                    _writer = new StreamWriter(path, true) { AutoFlush = true };
               }
           }
           catch (Exception ex)
           {
               ErrorLogger.LogException(StringTable.DecodedString266(), "Init", ex);
           }
        }

        public static void LogInfo(string message) => Log("INFO", message);
        public static void LogWarning(string message) => Log("WARN", message);
        public static void LogError(string message) => Log("ERROR", message);
        /// <summary>
        /// Only ex.Message is written; the stack trace is not.
        /// </summary>
        public static void LogException(Exception ex, string message) => Log("ERROR", message + " " + ex.Message);

        private static void Log(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    _writer?.WriteLine(
                        string.Format("{0:HH:mm:ss} [{1}] {2}",
                            DateTime.Now, level, message));
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), "Log", ex);
            }
        }
    }
}
