/*
 * Holds a batch of pending table edits and writes leveled log lines to a per-day file under the
 * roaming application data folder, deleting day files older than thirty days. All FileLogger
 * instances share one static writer guarded by one static lock. Each write asks for the current
 * day's path and reopens the writer when the date has changed, so a session that runs past
 * midnight moves to a new file with no explicit call. Every file-system failure is caught and sent
 * to the diagnostics trace instead of reaching the caller.
 */
namespace Budgeting
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Collects cell edits, keyed by parameter, row and column, and whole new rows, keyed by table
    /// and matrix row; Vacio is true only when both lists are empty.
    /// </summary>
    public sealed class PendingEdits
    {
        public List<(string Parametro, int Fila, int Columna, object Valor)> Celdas { get; } = new();
        public List<(string Tabla, int FilaMatriz, object[] Valores)> FilasNuevas { get; } = new();
        public bool Vacio { get => Celdas.Count == 0 && FilasNuevas.Count == 0; }
    }

    public class FileLogger : IDisposable
    {
        /// <summary>
        /// A single lock serves every instance, because _writer and _archivoAbierto are static and
        /// shared by all loggers.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _logPath;
        private static StreamWriter _writer;
        private static string _archivoAbierto = "";

        public FileLogger()
        {
            _logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Evvilin", "Logs", "evvilin.log");
            try
            {
                // The whole _logPath, name ending in .log included, is created as a folder, and
                // GetLogFilePath places the dated files inside it.
                Directory.CreateDirectory(_logPath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Logger: no se pudo crear el directorio: " + ex.Message);
            }
        }

        public void Info(string mensaje) => EscribirLinea("INFO", mensaje);
        public void Warn(string mensaje) => EscribirLinea("AVISO", mensaje);
        public void Error(string mensaje) => EscribirLinea("ERROR", mensaje);

        public void LogException(string mensaje, Exception ex)
            => EscribirLinea("ERROR", mensaje + Environment.NewLine +
                "  Excepción: " + ex.Message + Environment.NewLine +
                "  StackTrace: " + ex.StackTrace);

        public void Trace(string mensaje)
        {
        }

        private void EscribirLinea(string nivel, string texto)
        {
            try
            {
                lock (_lock)
                {
                    StreamWriter w = ObtenerEscritor();
                    if (w == null)
                        return;
                    // For example, Info("inicio") at 14:05:09 writes the line "[14:05:09] [INFO]
                    // inicio".
                    w.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{nivel}] {texto}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Logger: no se pudo escribir: " + ex.Message);
            }
        }

        private StreamWriter ObtenerEscritor()
        {
            string archivoActual = GetLogFilePath();
            // The open writer is reused only while the dated path is unchanged; the first write
            // after midnight gets a new path and falls through to close the old writer and open
            // the new one.
            if (_writer != null && _archivoAbierto == archivoActual)
                return _writer;
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
            try
            {
                // Append keeps the earlier lines of the same day, and FileShare.ReadWrite lets
                // other processes read or write the file while it stays open.
                FileStream fs = new FileStream(
                    archivoActual, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite);
                // UTF-8 without a byte-order mark; AutoFlush pushes each line to the file at once,
                // so lines already written survive even if Dispose is never called.
                _writer = new StreamWriter(fs, new System.Text.UTF8Encoding(false))
                { AutoFlush = true };
                _archivoAbierto = archivoActual;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Logger: no se pudo abrir el archivo: " + ex.Message);
                // With _writer left null and the name cleared, the next write tries to open the
                // file again.
                _archivoAbierto = "";
            }
            return _writer;
        }

        public void DeleteOldFiles()
        {
            try
            {
                foreach (string archivo in Directory.GetFiles(_logPath, "evvilin-*.log"))
                {
                    FileInfo info = new FileInfo(archivo);
                    // Age is judged by file creation time, not by the date in the name, and only
                    // files created more than 30 days ago are deleted.
                    if (info.CreationTime >= DateTime.Now.AddDays(-30))
                        continue;
                    lock (_lock)
                    {
                        // The file the shared writer holds open is never deleted; the check runs
                        // under the lock so a concurrent rollover cannot change _archivoAbierto
                        // during it.
                        if (string.Equals(archivo, _archivoAbierto, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    File.Delete(archivo);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Logger: no se pudo limpiar: " + ex.Message);
            }
        }

        public string GetLogFilePath() =>
            Path.Combine(_logPath,
                $"evvilin-{DateTime.Now:yyyyMMdd}.log");

        public void Dispose()
        {
            try
            {
                // Only flushes; the shared static writer stays open for other instances and later
                // writes.
                lock (_lock) { _writer?.Flush(); }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Logger: error: " + ex.Message);
            }
            GC.SuppressFinalize(this);
        }
    }
}
