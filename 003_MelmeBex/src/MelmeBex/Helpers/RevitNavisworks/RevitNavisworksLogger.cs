/*
 * Holds one process-wide Serilog logger that writes to a size-rolled file under the configured log
 * directory. Info and Error produce output only after Initialize has succeeded; until then they do
 * nothing.
 */
using System;
using Serilog;
using System.IO;

namespace MelmeBex.Helpers.RevitNavisworks
{
    public static class RevitNavisworksLogger
    {
        private static Serilog.ILogger _logger;

        public static void Initialize()
        {
            // Repeat calls keep the first logger, and a failed attempt leaves it null so a later
            // call can retry.
            if (_logger != null) return;
            try
            {
                var logDir = MelmeBex.Models.RevitNavisworks.Config.LogPath;
                Directory.CreateDirectory(logDir);
                // The logger passes Debug events, but the file sink keeps only Information and
                // above. Each file is capped at 52428800 bytes (50 MiB), a new one starts when
                // that is reached, and only the 10 newest are kept.
                _logger = new Serilog.LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.File(Path.Combine(logDir, "RevitNavisworks-.log"),
                                  restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                                  outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                  fileSizeLimitBytes: 52428800,
                                  rollOnFileSizeLimit: true,
                                  retainedFileCountLimit: 10)
                    .CreateLogger();
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "RevitNavisworksLogger.Initialize", "[RevitNavisworks] Logger init failed: " + ex.Message, ex); }
        }

        /// <summary>
        /// The null-conditional makes these no-ops before Initialize runs or after it fails.
        /// </summary>
        public static void Info(string message) => _logger?.Information(message);
        public static void Error(string message, Exception ex = null) => _logger?.Error(ex, message);
    }
}
