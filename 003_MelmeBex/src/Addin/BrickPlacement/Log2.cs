/*
 * Leveled logger whose five public wrappers capture the caller's member, file and line through
 * compiler caller-info attributes and pass everything to Log. Log filters by MinimumLogLevel,
 * builds one entry with any exception detail, and hands it to
 * Diagnostics2.ErrorLogger.LogException; Error and Critical entries are also written to
 * System.Diagnostics.Trace. BeginTimedOperation returns a disposable that logs a start line at
 * once and an end line with elapsed milliseconds on disposal. The three settings are static, so
 * changing one affects every caller in the process.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using App.Resources;

namespace Addin.BrickPlacement
{
    /// <summary>Sistema de logging estruturado para debug e auditoria</summary>
    public static class Log2
    {
        public enum LogLevel2 { Debug, Info, Warning, Error, Critical }

        /// <summary>
        /// Filtering compares enum positions, with Debug lowest and Critical highest; the default
        /// of Debug lets every level through.
        /// </summary>
        public static LogLevel2 MinimumLogLevel { get; set; } = LogLevel2.Debug;
        public static bool IncludeTimestamp { get; set; } = true;
        public static bool IncludeCallerInfo { get; set; } = true;

        /// <summary>
        /// Callers pass only the message; the compiler fills the caller-info parameters, and
        /// passing them explicitly replaces what gets logged.
        /// </summary>
        public static void Debug2(string message, [CallerMemberName] string? callerName = "", [CallerFilePath] string? callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
            => Log(LogLevel2.Debug, message, exception: null, callerName: callerName, callerFilePath: callerFilePath, callerLineNumber: callerLineNumber);

        public static void Info2(string message, [CallerMemberName] string? callerName = "", [CallerFilePath] string? callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
            => Log(LogLevel2.Info, message, exception: null, callerName: callerName, callerFilePath: callerFilePath, callerLineNumber: callerLineNumber);

        public static void Warning2(string message, [CallerMemberName] string? callerName = "", [CallerFilePath] string? callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
            => Log(LogLevel2.Warning, message, exception: null, callerName: callerName, callerFilePath: callerFilePath, callerLineNumber: callerLineNumber);

        public static void Error3(string message, Exception? exception = null, [CallerMemberName] string? callerName = "", [CallerFilePath] string? callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
            => Log(LogLevel2.Error, message, exception, callerName, callerFilePath, callerLineNumber);

        public static void Critical2(string message, Exception? exception = null, [CallerMemberName] string? callerName = "", [CallerFilePath] string? callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
            => Log(LogLevel2.Critical, message, exception, callerName, callerFilePath, callerLineNumber);

        private static void Log(LogLevel2 level, string message, Exception? exception, string? callerName, string? callerFilePath, int callerLineNumber)
        {
            // Example: with MinimumLogLevel set to Warning, Info (1) is below Warning (2), so the
            // call returns before any text is built.
            if (level < MinimumLogLevel) return;

            var logMessage = new StringBuilder();
            if (IncludeTimestamp) logMessage.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ");
            // The level name is upper-cased and padded to eight characters so entries line up:
            // WARNING gains one trailing space, while CRITICAL already fills all eight.
            logMessage.Append($"{GetLevelIcon(level)}{StringTable.DecodedString199()}{level.ToString().ToUpper().PadRight(8)}");

            if (IncludeCallerInfo && !string.IsNullOrEmpty(callerName))
            {
                // Usa Path.GetFileNameWithoutExtension para ser cross-platform
                string callerFile = Path.GetFileNameWithoutExtension(callerFilePath);
                logMessage.Append($" [{callerFile}.{callerName}:{callerLineNumber}]");
            }

            logMessage.Append(message);

            if (exception != null)
            {
                logMessage.AppendLine();
                logMessage.Append($"❌ Exception: {exception.GetType().Name}");
                logMessage.AppendLine();
                logMessage.Append($"💬 Message: {exception.Message}");

                if (exception.InnerException != null)
                {
                    logMessage.AppendLine();
                    logMessage.Append($"🔗 Inner: {exception.InnerException.GetType().Name}: {exception.InnerException.Message}");
                }

                if (level >= LogLevel2.Error)
                {
                    logMessage.AppendLine();
                    logMessage.Append($"📚 Stack: {exception.StackTrace}");
                }
            }

            // Every entry that passes the filter goes to LogException with the same first argument
            // the document handler uses for its own steps; only Error and Critical are also copied
            // to Trace.
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), logMessage.ToString());
            if (level >= LogLevel2.Error) System.Diagnostics.Trace.WriteLine(logMessage.ToString());
        }

        private static string GetLevelIcon(LogLevel2 level)
        {
            return level switch
            {
                LogLevel2.Debug => StringTable.DecodedString195(),
                LogLevel2.Info => StringTable.DecodedString195(),
                LogLevel2.Warning => StringTable.DecodedString195(),
                LogLevel2.Error => StringTable.DecodedString195(),
                LogLevel2.Critical => StringTable.DecodedString195(),
                _ => StringTable.DecodedString195()
            };
        }

        /// <summary>
        /// Use in a using block so Dispose runs even when the timed work throws; the start line is
        /// logged as soon as this is called.
        /// </summary>
        public static IDisposable BeginTimedOperation(string operationName) => new TimedOperation(operationName);

        private class TimedOperation : IDisposable
        {
            private readonly string _operationName;
            private readonly System.Diagnostics.Stopwatch _stopwatch;
            private bool _disposed = false;

            public TimedOperation(string operationName)
            {
                _operationName = operationName;
                _stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Because Info2 is called from inside this class, the caller info on the start and
                // end lines names TimedOperation's constructor and Dispose, not the code that
                // began the operation.
                Info2($"⏱️ Iniciando: {_operationName}");
            }

            public void Dispose()
            {
                // Repeated Dispose calls return here, so the completion line and its elapsed time
                // are logged only once.
                if (_disposed) return;
                _stopwatch.Stop();
                Info2($"{GetLevelIcon(LogLevel2.Info)} Concluído: {_operationName} ({_stopwatch.ElapsedMilliseconds}ms)");
                _disposed = true;
            }
        }
    }
}
