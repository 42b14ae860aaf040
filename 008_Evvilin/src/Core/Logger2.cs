/*
 * A static, process-wide logger: every level-specific method sends its text to Write with a
 * matching LogLevel, and the error and critical variants first append the exception's message and
 * stack trace. Its state (log directory, current file, writer, minimum level and initialization
 * flag) lives in static fields, so all callers in the add-in share one logger.
 */
using System;
using System.IO;

namespace Core
{
    /// <summary>
    /// Logging estático simple.
    /// </summary>
    public static partial class Logger2
    {
        #region Fields

        private static readonly object _lock = new object();
        private static string _logDirectory;
        private static string _currentLogFile;
        private static StreamWriter _writer;
        /// <summary>
        /// Debug is the lowest LogLevel value, so by default no level sits below the minimum.
        /// </summary>
        private static LogLevel _minimumLevel = LogLevel.Debug;
        /// <summary>
        /// Starts false; IsInitialized exposes it read-only.
        /// </summary>
        private static bool _isInitialized = false;

        #endregion

        #region Properties

        /// <summary>
        /// Indica si el logger ha sido inicializado correctamente.
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Nivel mínimo de log.
        /// </summary>
        public static LogLevel MinimumLevel
        {
            get => _minimumLevel;
            // No validation: any LogLevel value is stored as given, including a cast integer
            // outside 0 to 4.
            set => _minimumLevel = value;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Registra un mensaje de debug.
        /// </summary>
        public static void LogDebug(string message) => Write(LogLevel.Debug, message);

        /// <summary>
        /// Registra un mensaje informativo.
        /// </summary>
        public static void LogInfo(string message) => Write(LogLevel.Info, message);

        /// <summary>
        /// Registra una advertencia que no detiene la operación.
        /// </summary>
        public static void LogWarning(string message) => Write(LogLevel.Warning, message);

        /// <summary>
        /// Registra un error que impidió completar una operación.
        /// </summary>
        public static void LogError(string message, Exception ex = null)
        {
            // With ex null the text passes unchanged; otherwise "Save failed" with an exception
            // message "Disk full" becomes "Save failed | Exception: Disk full | StackTrace: ...";
            // an exception that was never thrown has a null StackTrace, which interpolates as
            // empty text.
            string fullMessage = ex == null ? message : $"{message} | Exception: {ex.Message} | StackTrace: {ex.StackTrace}";
            Write(LogLevel.Error, fullMessage);
        }

        /// <summary>
        /// Registra un error crítico que puede afectar la estabilidad del plugin.
        /// </summary>
        public static void LogCritical(string message, Exception ex = null)
        {
            // Builds the same combined text as LogError; only the level differs.
            string fullMessage = ex == null ? message : $"{message} | Exception: {ex.Message} | StackTrace: {ex.StackTrace}";
            Write(LogLevel.Critical, fullMessage);
        }

        #endregion

        #region Private Methods

        private static string GetVersionSafe()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return version != null ? version.ToString() : "?";
            }
            catch
            {
                return "?";
            }
        }

        #endregion

        /// <summary>
        /// Nested inside Logger2, so outside code names it Logger2.LogLevel; the values rise from
        /// Debug 0 to Critical 4.
        /// </summary>
        public enum LogLevel
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Critical = 4
        }
    }
}
