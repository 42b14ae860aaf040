/*
 * Records diagnostic entries for expCAD. Each level method funnels into Log, which drops entries
 * below MinimumLevel, adds the rest to a capped in-memory list and then writes one line to a
 * per-day file. Initialize must run once to choose and create the directory; until then entries
 * are kept in memory only. Error and Critical first copy exception details into the data
 * dictionary, and CleanOldLogs deletes daily files by creation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace MelmeBex.Helpers.expCAD
{
    /// <summary>
    /// Sistema de logging profesional para expCAD.
    /// Escribe logs estructurados con niveles, contexto y persistencia.
    /// </summary>
    public static class ExpCADLogger
    {
        /// <summary>
        /// One lock serves both the entry list and the file appends. Monitor locks are reentrant,
        /// which lets Initialize call Info while it already holds this lock.
        /// </summary>
        private static readonly object _lockObj = new object();
        private static readonly List<LogEntry> _sessionLogs = new List<LogEntry>();
        /// <summary>
        /// Because the default is Info, Debug calls are dropped until MinimumLevel is lowered.
        /// </summary>
        private static LogLevel _minimumLevel = LogLevel.Info;
        private static bool _isInitialized = false;
        private static string _logDirectory = string.Empty;

        /// <summary>Nivel mínimo de log a registrar (filtro).</summary>
        public static LogLevel MinimumLevel
        {
            get => _minimumLevel;
            set => _minimumLevel = value;
        }

        /// <summary>¿El logger está inicializado y escribiendo a archivo?</summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Inicializa el logger con el directorio de salida.
        /// Crea el directorio si no existe.
        /// </summary>
        public static void Initialize(string logDirectory = null)
        {
            lock (_lockObj)
            {
                if (_isInitialized) return;

                // A null argument falls back to Evvilin\expCAD\Logs under the user's local
                // application data folder.
                _logDirectory = logDirectory ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evvilin", "expCAD", "Logs");

                if (!Directory.Exists(_logDirectory))
                    Directory.CreateDirectory(_logDirectory);

                // This flag is set before the Info call below, so that WriteToFile does not skip
                // the first message.
                _isInitialized = true;

                Info("ExpCADLogger", "Sistema de logging inicializado", new Dictionary<string, object>
                {
                    ["LogDirectory"] = _logDirectory,
                    ["MinimumLevel"] = _minimumLevel.ToString()
                });
            }
        }

        // ================================================================
        //  Métodos de logging por nivel
        // ================================================================

        /// <summary>Log de depuración - detalles internos para diagnóstico.</summary>
        public static void Debug(string source, string message, Dictionary<string, object> data = null)
        {
            Log(LogLevel.Debug, source, message, data);
        }

        /// <summary>Log informativo - operaciones normales.</summary>
        public static void Info(string source, string message, Dictionary<string, object> data = null)
        {
            Log(LogLevel.Info, source, message, data);
        }

        /// <summary>Log de advertencia - condición inesperada pero no crítica.</summary>
        public static void Warning(string source, string message, Dictionary<string, object> data = null)
        {
            Log(LogLevel.Warning, source, message, data);
        }

        /// <summary>Log de error - operación falló pero la app sobrevive.</summary>
        public static void Error(string source, string message, Exception ex = null, Dictionary<string, object> data = null)
        {
            // A dictionary supplied by the caller is changed in place. The exception keys are
            // added to it and overwrite any existing entries with the same names.
            if (data == null) data = new Dictionary<string, object>();
            if (ex != null)
            {
                data["ExceptionType"] = ex.GetType().FullName ?? "Unknown";
                data["ExceptionMessage"] = ex.Message;
                data["StackTrace"] = ex.StackTrace ?? string.Empty;
            }
            Log(LogLevel.Error, source, message, data);
        }

        /// <summary>Log crítico - la aplicación no puede continuar.</summary>
        public static void Critical(string source, string message, Exception ex = null, Dictionary<string, object> data = null)
        {
            if (data == null) data = new Dictionary<string, object>();
            if (ex != null)
            {
                data["ExceptionType"] = ex.GetType().FullName ?? "Unknown";
                data["ExceptionMessage"] = ex.Message;
                data["StackTrace"] = ex.StackTrace ?? string.Empty;
            }
            Log(LogLevel.Critical, source, message, data);
        }

        // ================================================================
        //  Core: escritura de log
        // ================================================================

        private static void Log(LogLevel level, string source, string message, Dictionary<string, object> data)
        {
            // The comparison follows the enum's order. With the default Info, a Debug entry
            // returns here and is neither stored nor written.
            if (level < _minimumLevel) return;

            // Data is held by reference, so later changes the caller makes to that dictionary also
            // show in the in-memory entry.
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Source = source,
                Message = message,
                Data = data
            };

            lock (_lockObj)
            {
                _sessionLogs.Add(entry);

                // Mantener max 5000 entradas en memoria
                if (_sessionLogs.Count > 5000)
                {
                    // The list grows to 5001 entries, and then the oldest 1000 are removed,
                    // leaving 4001. After that, trimming happens only once every 1000 new entries.
                    _sessionLogs.RemoveRange(0, 1000);
                }
            }

            // Escribir a archivo
            WriteToFile(entry);
        }

        /// <summary>
        /// Escribe una entrada de log al archivo diario.
        /// Formato: [FECHA HORA] [NIVEL] [FUENTE] MENSAJE {datos}
        /// </summary>
        private static void WriteToFile(LogEntry entry)
        {
            // Entries logged before Initialize stay in memory but never reach a file.
            if (!_isInitialized) return;

            try
            {
                // There is one file per calendar date, named from the clock at write time rather
                // than from entry.Timestamp.
                var fileName = $"expCAD_{DateTime.Now:yyyy-MM-dd}.log";
                var filePath = Path.Combine(_logDirectory, fileName);

                var sb = new StringBuilder();
                // The level is left-aligned in eight characters, so Info prints as "Info" plus
                // four spaces and the columns stay lined up.
                sb.Append($"[{entry.Timestamp:HH:mm:ss.fff}] [{entry.Level,-8}] [{entry.Source}] {entry.Message}");

                if (entry.Data != null && entry.Data.Count > 0)
                {
                    sb.Append(" | ");
                    // Two entries print as "A=1, B=2", and a null value leaves nothing after the
                    // "=".
                    sb.Append(string.Join(", ", entry.Data.Select(kv => $"{kv.Key}={kv.Value}")));
                }

                lock (_lockObj)
                {
                    File.AppendAllText(filePath, sb.ToString() + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                // We cannot use ExpCADLogger.Error here because it would trigger another WriteToFile, leading to infinite recursion if this fails.
                Diagnostics2.ErrorLogger.LogException("expCAD", "ExpCADLogger.WriteToFile", ex);
            }
        }

        /// <summary>
        /// Limpia logs antiguos (mayor a retentionDays días).
        /// </summary>
        public static void CleanOldLogs(int retentionDays = 30)
        {
            // A single try wraps the whole loop, so the first delete that fails stops cleanup of
            // the remaining files.
            try
            {
                // This also returns when Initialize never ran, because the directory is then still
                // an empty string.
                if (!Directory.Exists(_logDirectory)) return;

                // With the default of 30, files created more than 30 days ago are deleted. A
                // retention of 0 removes every file created before this call, including today's.
                var cutoff = DateTime.Now.AddDays(-retentionDays);
                var files = Directory.GetFiles(_logDirectory, "expCAD_*.log");

                foreach (var file in files)
                {
                    // A file's age is judged by its creation time, not by the date in its name.
                    if (File.GetCreationTime(file) < cutoff)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("expCAD", "ExpCADLogger.CleanOldLogs", ex);
            }
        }
    }
}
