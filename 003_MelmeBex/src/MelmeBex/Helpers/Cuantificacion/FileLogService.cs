/*
 * Buffers timestamped log lines in memory and appends them in batches to a per-day text file in
 * the log directory. Info, Warning and Debug only queue a line, and a batch is written when the
 * buffer reaches 64 entries, when Flush or Dispose is called, or right after any Error. All buffer
 * access goes through one lock, and FlushInterno expects its caller to hold that lock. Before each
 * append, a day file larger than 5 MB is renamed with the current time, so new lines start a fresh
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Implementación de <see cref="ILogService"/> que persiste los mensajes
    /// en archivos diarios de texto.
    /// Los mensajes se almacenan en un buffer y se vuelcan al disco
    /// cuando el buffer alcanza <see cref="TamanoLote"/> elementos para
    /// reducir el número de escrituras en disco y mejorar el rendimiento.
    /// El buffer se vacía también al llamar a <see cref="Flush"/> o al
    /// registrar un error crítico mediante <see cref="Error"/>.
    /// </summary>
    public sealed class FileLogService : ILogService, IDisposable
    {
        //  Número de mensajes que se acumulan antes de escribir al disco.
        private const int TamanoLote = 64;

        //  Tamaño máximo de un log diario en bytes (5 MB). Si el archivo del día lo
        //  supera, se rota a otro nombre para no crecer sin límite.
        private const long MaxBytes = 5 * 1024 * 1024;

        private readonly List<string> _buffer = new List<string>(TamanoLote);
        private static readonly object _lock = new object();
        private bool _disposed;

        /// <inheritdoc/>
        public void Info(string message)
            => Write("INFO", message);

        /// <inheritdoc/>
        public void Warning(string message)
            => Write("WARN", message);

        /// <inheritdoc/>
        public void Debug(string message)
            => Write("DEBUG", message);

        /// <inheritdoc/>
        public void Error(string message, Exception? ex = null)
        {
            // With an exception, the entry carries the exception's type name, message and stack
            // trace, so one ERROR entry can span several lines in the file.
            var text = ex != null
                ? $"{message} | {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}"
                : message;

            Write("ERROR", text);
            Flush(); // fuerza volcado inmediato ante errores críticos
        }

        /// <summary>Agrega la línea al buffer y vuelca si se alcanza el tamaño del lote.</summary>
        private void Write(string level, string message)
        {
            // Tras Dispose se ignoran los mensajes.
            lock (_lock)
            {
                if (_disposed) return;
                // The timestamp is taken when the message is queued, not when it is written, so a
                // line keeps its real time even if it is flushed much later.
                _buffer.Add($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}");

                // The check runs inside the same lock as the Add, so the 64th line triggers the
                // write; for example, 63 queued lines stay in memory until one more arrives or
                // Flush is called.
                if (_buffer.Count >= TamanoLote)
                    FlushInterno();
            }
        }

        /// <inheritdoc/>
        public void Flush()
        {
            lock (_lock)
            {
                FlushInterno();
            }
        }

        /// <summary>Vuelca el buffer al archivo diario sin tomar el bloqueo.</summary>
        private void FlushInterno()
        {
            if (_buffer.Count == 0) return;

            try
            {
                if (!Directory.Exists(Constants.LOG_DIR))
                    Directory.CreateDirectory(Constants.LOG_DIR);

                // The file name uses the date at flush time, so lines queued just before midnight
                // and flushed after it land in the next day's file.
                var path = Path.Combine(Constants.LOG_DIR, $"{DateTime.Now:yyyy-MM-dd}.log");

                // Rotación simple: si el log diario supera el tamaño máximo, se archiva.
                try
                {
                    var fi = new FileInfo(path);
                    // For example, a 6 MB file for today is moved to a name with hours, minutes
                    // and seconds, and the append below then creates a new file under the day
                    // name.
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        var archivado = Path.Combine(Constants.LOG_DIR, $"{DateTime.Now:yyyy-MM-dd_HHmmss}.log");
                        File.Move(path, archivado);
                    }
                }
                catch (Exception exRot)
                {
                    // A failed rename is only reported, and the append still goes to the existing
                    // day file.
                    Diagnostics2.ErrorLogger.LogException("Cuantificacion", "FileLogService.FlushInterno", exRot);
                }

                // Construye un único bloque de texto para minimizar llamadas a File.AppendAllText.
                var sb = new StringBuilder();
                foreach (var line in _buffer)
                    sb.AppendLine(line);

                // UTF-8 sin BOM.
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Cuantificacion", "FileLogService.FlushInterno", ex);
            }
            finally
            {
                // The buffer is cleared even when the write fails, so that batch is dropped
                // instead of being retried and growing without bound.
                _buffer.Clear();
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                // The flag is set only after flushing, so the remaining lines are written first; after
                // that Write ignores every new message.
                FlushInterno();
                _disposed = true;
            }
        }
    }
}
