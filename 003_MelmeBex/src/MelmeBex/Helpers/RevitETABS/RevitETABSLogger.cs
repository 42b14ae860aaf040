/*
 * A static Serilog wrapper writes Debug to Error messages to a daily rolling file under
 * Config.LogPath. Initialize must run first. Before it runs, or if it fails, _fileLogger stays
 * null and every write is silently skipped. All public methods go through WriteLog. Error with an
 * exception also writes a second entry that carries the exception.
 */
using System;
using System.IO;
using System.Threading;
using Serilog;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Helpers.RevitETABS
{
    /// <summary>
    /// Singleton de logging para el Add-In RevitETABS.
    /// </summary>
    public static class RevitETABSLogger
    {
        /// <summary>
        /// Null until Initialize succeeds. Every write uses ?. so that logging never throws for
        /// lack of a logger.
        /// </summary>
        private static ILogger _fileLogger;

        /// <summary>
        /// 0 means not started and 1 means started. It is set before the setup runs, so a failed
        /// setup is never retried.
        /// </summary>
        private static int _initialized;

        /// <summary>
        /// Inicializa el logger. Debe llamarse una sola vez al inicio del Add-In.
        /// </summary>
        public static void Initialize()
        {
            // Only the first caller swaps 0 to 1 and goes on. Concurrent and later calls return at
            // once.
            if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0)
                return;

            try
            {
                Directory.CreateDirectory(Config.LogPath);

                // With a daily interval, Serilog puts the date into this name in front of the
                // extension.
                var path = Path.Combine(Config.LogPath, "RevitETABS-.log");
                // Limits are 50*1024*1024 = 52,428,800 bytes per file and the 10 newest files
                // kept. Without rollOnFileSizeLimit, Serilog stops writing to a full file until
                // the next day. shared:false opens the file for this process only, and buffered
                // events are flushed every 2 seconds.
                _fileLogger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .Enrich.FromLogContext()
                    .Enrich.With(new ThreadIdEnricher())
                    .WriteTo.File(
                        path: path,
                        rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: 50 * 1024 * 1024,
                        retainedFileCountLimit: 10,
                        shared: false,
                        flushToDiskInterval: TimeSpan.FromSeconds(2),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [T{ThreadId}] {Message:lj}{NewLine}{Exception}"
                    )
                    .CreateLogger();

                _fileLogger.Information("=== Puente CSI: registro iniciado ===");
            }
            catch (Exception ex)
            {
                // Si falla la inicialización del logger, lo único que podemos hacer
                // es escribir al TraceListener para no perder el mensaje.
                System.Diagnostics.Trace.TraceError($"[RevitETABS] Logger init failed: {ex.Message}");
            }
        }

        public static void Debug(string message)
        {
            WriteLog(Serilog.Events.LogEventLevel.Debug, message);
        }

        public static void Info(string message)
        {
            WriteLog(Serilog.Events.LogEventLevel.Information, message);
        }

        public static void Warn(string message)
        {
            WriteLog(Serilog.Events.LogEventLevel.Warning, message);
        }

        public static void Warn(string message, Exception ex)
        {
            WriteLog(Serilog.Events.LogEventLevel.Warning, message + " | " + ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>Debug entry for a failure the caller tolerates: area, where it happened, and the exception.</summary>
        public static void DebugException(string area, string origen, Exception ex)
        {
            WriteLog(Serilog.Events.LogEventLevel.Debug, $"[{area}] {origen} | {ex.GetType().Name}: {ex.Message}");
        }

        public static void Error(string message)
        {
            WriteLog(Serilog.Events.LogEventLevel.Error, message);
        }

        public static void Error(string message, Exception ex)
        {
            // Example: message "DocumentChanged" with an InvalidOperationException "x" gives
            // "DocumentChanged | InvalidOperationException: x". ex must not be null here, since
            // its type and message are read.
            var final = message + " | " + ex.GetType().Name + ": " + ex.Message;
            WriteLog(Serilog.Events.LogEventLevel.Error, final);
            // The same failure is logged again with the exception attached, so the template's
            // {Exception} writes the stack trace. Each call therefore makes two Error entries.
            _fileLogger?.Error(ex, message);
        }

        private static void WriteLog(Serilog.Events.LogEventLevel level, string message)
        {
            // Only these four levels are handled. Any other level is dropped.
            switch (level)
            {
                case Serilog.Events.LogEventLevel.Debug:
                    _fileLogger?.Debug(message);
                    break;
                case Serilog.Events.LogEventLevel.Information:
                    _fileLogger?.Information(message);
                    break;
                case Serilog.Events.LogEventLevel.Warning:
                    _fileLogger?.Warning(message);
                    break;
                case Serilog.Events.LogEventLevel.Error:
                    _fileLogger?.Error(message);
                    break;
            }
        }

        private sealed class ThreadIdEnricher : Serilog.Core.ILogEventEnricher
        {
            public void Enrich(Serilog.Events.LogEvent logEvent, Serilog.Core.ILogEventPropertyFactory propertyFactory)
            {
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ThreadId", Thread.CurrentThread.ManagedThreadId));
            }
        }
    }
}
