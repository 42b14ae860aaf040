/*
 * Writes timestamped text lines to a log file under the user's local application data folder.
 * SetMinimumLevel must run first: it sets the level filter, creates the folder and picks a file
 * name from the current time, and until it succeeds every message is dropped. The Log methods only
 * choose a level and pass the calling member's name, which the compiler fills in, to Write. Write
 * filters by level, formats the line and appends it through one shared writer that it keeps open
 * behind a lock.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using App.Resources;
using Diagnostics2;

namespace Finishes
{
    public static class FileLogger
    {
        // =============================================
        // ENUMERACIONES
        // =============================================

        public enum LogLevel2
        { // niveles de log

            /// <summary>
            /// Declaration order is the severity order: Write drops a message whose level compares
            /// lower than the minimum, so with the default Info only Debug lines are dropped.
            /// </summary>
            Debug,
            Info,
            Warning,
            Error,
        }

        // =============================================
        // VARIABLES PRIVADAS
        // =============================================

        private static FileLogger.LogLevel2 _minimumLevel = FileLogger.LogLevel2.Info;
        private static string _logFilePath = null;
        private static readonly object _lock = new object();
        private static bool _initialized = false;
        private static StreamWriter _writer = null;

        // =============================================
        // MÉTODOS PÚBLICOS
        // =============================================

        /// <summary>
        /// Inicializar el logger.
        /// </summary>
        public static void SetMinimumLevel(FileLogger.LogLevel2 a = FileLogger.LogLevel2.Info)
        {
            FileLogger._minimumLevel = a;

            try
            {
                string b = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData
                    ),
                    StringTable.DecodedString202(),
                    StringTable.DecodedString259(),
                    StringTable.GetStringSlot2977()
                );
                Directory.CreateDirectory(b);
                // The current time goes into the file name, so the name changes with each call to
                // this method.
                string c = string.Format(StringTable.LookupString6313(), DateTime.Now);
                lock (FileLogger._lock)
                {
                    StreamWriter w = FileLogger._writer;
                    FileLogger._writer = null;
                    w?.Dispose();
                    FileLogger._logFilePath = Path.Combine(b, c);
                }
                FileLogger._initialized = true;
            }
            catch
            {
                // Any failure to resolve or create the folder leaves logging disabled, and Write
                // then discards messages without error.
                FileLogger._initialized = false;
            }
        }

        public static void LogDebug(
            string message,
            [CallerMemberName] string caller = ""
        )
        {
            FileLogger.Write(FileLogger.LogLevel2.Debug, message, caller);
        }

        public static void LogInfo(
            string message,
            [CallerMemberName] string caller = ""
        )
        {
            FileLogger.Write(FileLogger.LogLevel2.Info, message, caller);
        }

        public static void LogWarning(
            string message,
            [CallerMemberName] string caller = ""
        )
        {
            FileLogger.Write(FileLogger.LogLevel2.Warning, message, caller);
        }

        public static void LogError(
            string message,
            [CallerMemberName] string caller = ""
        )
        {
            FileLogger.Write(FileLogger.LogLevel2.Error, message, caller);
        }

        public static void LogException(
            Exception ex,
            string context = "",
            [CallerMemberName] string caller = ""
        )
        {
            // With no context the text is the message, a separator and the stack trace; with a
            // context, the context and another separator come first. A null exception throws here,
            // before Write is reached.
            string b =
                string.IsNullOrEmpty(context)
                    ? ex.Message + StringTable.DecodedString175() + ex.StackTrace
                    : context + StringTable.DecodedString180() + ex.Message + StringTable.DecodedString175() + ex.StackTrace;
            FileLogger.Write(FileLogger.LogLevel2.Error, b, caller);
        }

        // =============================================
        // MÉTODOS PRIVADOS
        // =============================================

        private static void Write(
            FileLogger.LogLevel2 level,
            string message,
            string caller
        )
        {
            // Messages below the minimum level are dropped before any formatting or file access.
            if (level < FileLogger._minimumLevel)
                return;
            string a = DateTime.Now.ToString(StringTable.GetString4844());
            // Upper-cased and padded to seven characters, the length of WARNING, so the caller
            // column lines up; for example, INFO becomes INFO plus three spaces.
            string b = level.ToString().ToUpper().PadRight(7);
            string c =
                StringTable.GetString566() + a + StringTable.LookupString6314() + b + StringTable.LookupString6314() + caller + StringTable.GetCachedString6188() + message;
            if (FileLogger._initialized && !string.IsNullOrEmpty(FileLogger._logFilePath))
                try
                {
                    lock (FileLogger._lock)
                    {
                        // The writer opens on the first accepted message, in append mode so
                        // earlier lines in the file survive, and AutoFlush puts each line on disk
                        // as it is written; it is never closed here.
                        if (FileLogger._writer == null)
                            FileLogger._writer = new StreamWriter(
                                FileLogger._logFilePath,
                                true
                            )
                            {
                                AutoFlush = true
                            };
                        FileLogger._writer.WriteLine(c);
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is reported to ErrorLogger and swallowed, so logging never
                    // raises an exception into the caller.
                    ErrorLogger.LogException(StringTable.DecodedString259(), StringTable.LookupString6315(), ex);
                }
        }
    }
}
