/*
 * Creates one log file per process run under the user's roaming application-data folder the first
 * time the logger type is used. It exposes one method per severity, and each forwards the message,
 * the level and an optional exception to the shared Log routine. The file also holds
 * FailureResolver, a Revit failure preprocessor that deletes every warning and applies the default
 * resolution to errors that offer one, so the transaction can continue.
 */
using System;
using System.IO;
using App.Resources;

namespace Core
{
    public static partial class AppLogger
    {
        private static readonly object _lockObject = new object();
        private static string _logDirectory;
        private static string _currentLogFile;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes per file, alongside a limit of 5 files.
        /// </summary>
        private static readonly long MaxLogFileSize = 10 * 1024 * 1024;
        private static readonly int MaxLogFiles = 5;

        /// <summary>
        /// Runs once, before the first member access. The file name embeds the current local time
        /// in a resource-defined format, so each run writes to its own file.
        /// </summary>
        static AppLogger()
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                _logDirectory = Path.Combine(appDataPath, ResourceStrings.GetString41(), ResourceStrings.GetString134(), ResourceStrings.GetString64());

                if (!Directory.Exists(_logDirectory))
                    Directory.CreateDirectory(_logDirectory);

                _currentLogFile = Path.Combine(_logDirectory, $"{ResourceStrings.GetString135()}{DateTime.Now.ToString(ResourceStrings.GetString66())}{ResourceStrings.GetString67()}");
                CleanupOldLogs();
            }
            catch
            {
                // Any exception above, including one from CleanupOldLogs, switches to the system
                // temp folder with a fixed file name, so logging still has a target.
                _logDirectory = Path.GetTempPath();
                _currentLogFile = Path.Combine(_logDirectory, ResourceStrings.GetString136());
            }
        }

        public static void LogDebug(string message, Exception ex = null)
        {
            Log(LogLevel.DEBUG, message, ex);
        }

        public static void LogInfo(string message, Exception ex = null)
        {
            Log(LogLevel.INFO, message, ex);
        }

        public static void LogWarning(string message, Exception ex = null)
        {
            Log(LogLevel.WARNING, message, ex);
        }

        public static void LogError(string message, Exception ex = null)
        {
            Log(LogLevel.ERROR, message, ex);
        }

        public static void LogCritical(string message, Exception ex = null)
        {
            Log(LogLevel.CRITICAL, message, ex);
        }

        public static string GetLogFilePath()
        {
            return _currentLogFile;
        }

        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            CRITICAL
        }
    }

    public class FailureResolver : Autodesk.Revit.DB.IFailuresPreprocessor
    {
        public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor failuresAccessor)
        {
            var messages = failuresAccessor.GetFailureMessages();

            foreach (var msg in messages)
            {
                var severity = msg.GetSeverity();
                if (severity == Autodesk.Revit.DB.FailureSeverity.Warning)
                {
                    failuresAccessor.DeleteWarning(msg);
                }
                else if (severity == Autodesk.Revit.DB.FailureSeverity.Error)
                {
                    // Errors with no resolution are left as they are, and Continue is still
                    // returned below.
                    if (msg.HasResolutions())
                    {
                        failuresAccessor.ResolveFailure(msg);
                    }
                }
            }

            return Autodesk.Revit.DB.FailureProcessingResult.Continue;
        }
    }
}
