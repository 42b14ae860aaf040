/*
 * Writes levelled diagnostic lines to a per-day log file and keeps running timing statistics,
 * which are summarised in the log and appended to a CSV. Initialize builds the paths, writes a
 * header and deletes old logs. Every log call initializes on demand if needed, filters by level,
 * formats one line and appends it through a single buffered StreamWriter, which is rotated once
 * the file passes the size limit. StartOperation and EndOperation share a stack of timing scopes
 * and feed the same metrics dictionary as LogMetric. Shutdown appends the session report, closes
 * the writer and exports the metrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Resources;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Logging with file rotation, levels and performance metrics
    /// </summary>
    public static class Logger2
    {
        #region Private Fields

        /// <summary>
        /// Fixed from the date at initialization, so the same file receives every line for the rest
        /// of the session unless rotation moves it aside.
        /// </summary>
        private static string _logPath = null;
        /// <summary>
        /// Target of FlushMetrics; stays null until Initialize gets past path setup, and
        /// FlushMetrics checks for that to skip exporting.
        /// </summary>
        private static string _metricsPath = null;
        /// <summary>
        /// Log drops lines below this level; Initialize overwrites it, by default with Info.
        /// </summary>
        private static LogLevel2 _minLevel = LogLevel2.Debug;
        /// <summary>
        /// Set only after the paths exist, before old logs are cleaned; it stays false after a failed
        /// Initialize, so every later log call tries again.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Counts lines written since the last flush of _logWriter; Log and FlushLog reset it
        /// whenever they flush.
        /// </summary>
        private static int _writesSinceFlush = 0;      // Counter for batching disk flushes
        /// <summary>
        /// Used for the header timestamp and for the duration in BuildSessionReport.
        /// </summary>
        private static DateTime _sessionStart;
        /// <summary>
        /// Updated with Interlocked in Log, and only for lines that pass the level filter.
        /// </summary>
        private static int _totalLogs = 0;
        /// <summary>
        /// Error and Critical lines both count here.
        /// </summary>
        private static int _errorCount = 0;
        private static int _warningCount = 0;

        // StreamWriter pre-abierto en lugar de File.AppendAllText
        private static StreamWriter _logWriter = null;
        /// <summary>
        /// Lines below Warning reach disk at the latest on the 20th write since the last flush;
        /// Warning and above flush at once.
        /// </summary>
        private const int FLUSH_INTERVAL = 20;         // Hacer flush cada 20 escrituras

        // Lock for thread safety
        private static readonly object _lock = new object();
        /// <summary>
        /// Guards _metrics only, separate from _lock so that recording a timing does not wait on
        /// file writes.
        /// </summary>
        private static readonly object _metricsLock = new object();

        // Metrics tracking
        private static readonly Dictionary<string, MetricStats> _metrics = new Dictionary<string, MetricStats>();
        /// <summary>
        /// One stack shared by all threads and locked on itself; scopes must end in reverse order
        /// of starting, because EndOperation pops whatever is on top.
        /// </summary>
        private static readonly Stack<OperationScope2> _operationStack = new Stack<OperationScope2>();

        // Configuration
        private const int MAX_LOG_SIZE_MB = 50;
        /// <summary>
        /// Compared with file last-write times in CleanOldLogs, e.g. a log last written 31 days ago
        /// is deleted at the next Initialize.
        /// </summary>
        private const int LOG_RETENTION_DAYS = 30;
        private const string LOG_FORMAT_VERSION = "4.0";

        #endregion

        /// <summary>
        /// Becomes true once Initialize has set the paths, and stays true after Shutdown.
        /// </summary>
        public static bool IsInitialized => _initialized;

        #region Public Enums

        /// <summary>
        /// Filtering compares the numeric values: Log drops levels below _minLevel, so Performance
        /// (6) passes every setting and is the only level written when _minLevel is Performance.
        /// </summary>
        public enum LogLevel2
        {
            Trace = 0,      // Everything including method entry/exit
            Debug = 1,      // Detailed debugging info
            Info = 2,       // General informational messages
            Warning = 3,    // Warning conditions
            Error = 4,      // Error conditions
            Critical = 5,   // Critical errors causing termination
            Performance = 6 // Performance metrics
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initialize logger (called once per session)
        /// </summary>
        public static void Initialize(LogLevel2 minLevel = LogLevel2.Info)
        {
            // Fast exit without locking; the check is repeated inside the lock so two threads
            // arriving together initialize only once.
            if (_initialized) return;

            lock (_lock)
            {
                if (_initialized) return;

                try
                {
                    _minLevel = minLevel;
                    _sessionStart = DateTime.Now;

                    // Setup log directory
                    string logDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        StringTable.DecodedString164(),
                        StringTable.DecodedString258(),
                        StringTable.GetStringSlot2977());

                    // CreateDirectory succeeds when the folder already exists, so no existence
                    // check is needed.
                    Directory.CreateDirectory(logDir);

                    // Setup log files
                    _logPath = Path.Combine(logDir, $"AH_DEBUG_{DateTime.Now:yyyyMMdd}.log");
                    // Both names carry the day, as AH_DEBUG_yyyyMMdd.log and
                    // AH_METRICS_yyyyMMdd.csv, so each day starts new files while later runs on
                    // the same day append to them.
                    _metricsPath = Path.Combine(logDir, $"AH_METRICS_{DateTime.Now:yyyyMMdd}.csv");

                    // Set before the header is written, so a header failure, which is only
                    // reported, does not leave the logger uninitialized.
                    _initialized = true;

                    // Write session header
                    WriteSessionHeader();

                    // Clean old logs; after the flag is set, so its own log line does not
                    // initialize again.
                    CleanOldLogs(logDir);
                }
                catch (Exception ex)
                {
                    // On failure the error goes to ErrorLogger instead of the log file, which may
                    // not exist yet.
                    _initialized = false;
                    ErrorLogger.LogException(StringTable.DecodedString210(),
                        "Failed to initialize logging system", StringTable.PooledString5656() + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Write session start header
        /// </summary>
        private static void WriteSessionHeader()
        {
            // Each content line is padded to 79 characters before the closing border so it lines
            // up with the 80-character box lines; longer content is not cut and pushes the border
            // out.
            var header = new StringBuilder();
            header.AppendLine();
            header.AppendLine("╔═══════════════════════════════════════════════════════════════════════════════╗");
            header.AppendLine("║                         AH SUITE - NUEVA SESIÓN                              ║");
            header.AppendLine("╠═══════════════════════════════════════════════════════════════════════════════╣");
            header.AppendLine($"║ Iniciado: {_sessionStart:yyyy-MM-dd HH:mm:ss}".PadRight(79) + "║");
            header.AppendLine(("║ Usuario: " + Environment.UserName).PadRight(79) + "║");
            header.AppendLine(("║ Máquina: " + Environment.MachineName).PadRight(79) + "║");
            header.AppendLine($"║ SO: {Environment.OSVersion}".PadRight(79) + "║");
            header.AppendLine($"║ .NET: {Environment.Version}".PadRight(79) + "║");
            header.AppendLine(("║ Log: " + _logPath).PadRight(79) + "║");
            header.AppendLine(StringTable.PooledString5667().PadRight(79) + "║");
            header.AppendLine("╚═══════════════════════════════════════════════════════════════════════════════╝");
            header.AppendLine();

            try
            {
                // Appended directly rather than through _logWriter, which Log opens on its first
                // write.
                File.AppendAllText(_logPath, header.ToString());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString258(), "Failed to write session header", ex);
            }
        }

        /// <summary>
        /// Clean old log files
        /// </summary>
        private static void CleanOldLogs(string logDir)
        {
            try
            {
                // Only files matching AH_*.log whose last write is older than 30 days before now
                // are collected.
                var cutoffDate = DateTime.Now.AddDays(-LOG_RETENTION_DAYS);
                var oldFiles = Directory.GetFiles(logDir, "AH_*.log")
                    .Select(f => new FileInfo(f))
                    .Where(f => f.LastWriteTime < cutoffDate)
                    .ToList();

                foreach (var file in oldFiles)
                {
                    // Each deletion has its own catch, so a file that cannot be deleted is
                    // reported and the others are still removed.
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.PooledString5664(), ex);
                    }
                }

                if (oldFiles.Count > 0)
                {
                    // Reported only when something was actually deleted.
                    LogDebug($"Cleaned {oldFiles.Count} old log files (>{LOG_RETENTION_DAYS} days)");
                }
            }
            catch (Exception ex)
            {
                // A failure while listing the directory is reported and initialization continues.
                ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.PooledString5664(), ex);
            }
        }

        #endregion

        #region Logging Methods

        /// <summary>
        /// Log trace message (very detailed)
        /// </summary>
        public static void LogTrace(string message)
        {
            Log(LogLevel2.Trace, message);
        }

        /// <summary>
        /// Log debug message
        /// </summary>
        public static void LogDebug(string message)
        {
            Log(LogLevel2.Debug, message);
        }

        /// <summary>
        /// Log informational message
        /// </summary>
        public static void LogInfo(string message)
        {
            Log(LogLevel2.Info, message);
        }

        /// <summary>
        /// Log warning message
        /// </summary>
        public static void LogWarning(string message, Exception ex = null)
        {
            // The optional exception is formatted below the message, the same way as for errors.
            Log(LogLevel2.Warning, message, ex);
        }

        /// <summary>
        /// Log error message
        /// </summary>
        public static void LogError(Exception ex, string context = null)
        {
            // With no context the exception message becomes the log text; the exception is always
            // attached for its type, inner message and stack lines.
            Log(LogLevel2.Error, context ?? ex.Message, ex);
        }

        /// <summary>
        /// Log critical error
        /// </summary>
        public static void LogCritical(string message, Exception ex = null)
        {
            Log(LogLevel2.Critical, message, ex);
        }

        /// <summary>
        /// Log performance metric
        /// </summary>
        public static void LogMetric(string metricName, double valueMs, Dictionary<string, object> metadata = null)
        {
            // Stats are created on first use of a name, so LogMetric values and StartOperation
            // timings with the same name share one MetricStats.
            lock (_metricsLock)
            {
                if (!_metrics.ContainsKey(metricName))
                    _metrics[metricName] = new MetricStats { Name = metricName };

                _metrics[metricName].Record(valueMs);
            }

            // Log to file
            string extraData = metadata != null ?
                " | Metadata: " + string.Join(", ", metadata.Select(kvp => $"{kvp.Key}={kvp.Value}")) : "";
            // The value is written with two decimals, e.g. 12.345 becomes 12.35ms, and any
            // metadata follows as key=value pairs.
            Log(LogLevel2.Performance, $"METRIC: {metricName} = {valueMs:F2}ms{extraData}");
        }

        /// <summary>
        /// Start timing an operation
        /// </summary>
        public static void StartOperation(string operationName, Dictionary<string, object> metadata = null)
        {
            // Initializes on demand so timing can start before any explicit Initialize.
            if (!_initialized) Initialize(LogLevel2.Info);

            // Memory is taken in whole megabytes by integer division, e.g. 157,286,399 bytes gives
            // 149; EndOperation subtracts this from a second reading.
            var context = new OperationScope2
            {
                Name = operationName,
                Timer = Stopwatch.StartNew(),
                StartTime = DateTime.Now,
                StartMemoryMB = (int)(GC.GetTotalMemory(false) / 1048576),
                Metadata = metadata ?? new Dictionary<string, object>()
            };

            lock (_operationStack)
            {
                _operationStack.Push(context);
            }

            // Log entry
            string indent = new string('│', Math.Max(0, _operationStack.Count - 1));
            // One bar per enclosing scope: the first scope has no indent, and a scope started
            // inside it gets one bar.
            LogInfo($"{indent}┌─ {operationName}");
        }

        /// <summary>
        /// End timing an operation
        /// </summary>
        public static void EndOperation(string operationName, bool success = true, Dictionary<string, object> results = null)
        {
            OperationScope2 context = null;

            lock (_operationStack)
            {
                if (_operationStack.Count > 0)
                {
                    // The top scope is taken whatever operationName says, so the name passed here
                    // labels the metric and the message while the timer comes from that scope.
                    context = _operationStack.Pop();
                }
            }

            if (context == null)
            {
                // An end call with an empty stack only warns; nothing is recorded.
                LogWarning($"EndOperation called without StartOperation: {operationName}");
                return;
            }

            context.Timer.Stop();
            long elapsedMs = context.Timer.ElapsedMilliseconds;
            // Delta of whole megabytes against the start reading; a garbage collection in between
            // can make it negative.
            int memoryDeltaMB = (int)(GC.GetTotalMemory(false) / 1048576) - context.StartMemoryMB;

            // Log to metrics
            lock (_metricsLock)
            {
                if (!_metrics.ContainsKey(operationName))
                    _metrics[operationName] = new MetricStats { Name = operationName };

                // Elapsed milliseconds go under operationName and join any LogMetric values with
                // that name.
                _metrics[operationName].Record(elapsedMs);
            }

            // Prepare log message
            string indent = new string('│', Math.Max(0, _operationStack.Count));
            string status = success ? "" : "";
            string statusText = success ? "Exitoso" : "Fallido";

            // The indent uses the count after the pop, which is the count StartOperation saw minus
            // one, so the closing line matches its opening line.
            var logMessage = new StringBuilder();
            logMessage.Append($"{indent}└─ {status} {operationName}: {statusText}{StringTable.GetString567()}");
            logMessage.Append(StringTable.PooledString5682() + FormatTime(elapsedMs));
            // Format +0;-0;0 signs both sides of zero: 3 prints +3, -2 prints -2 and 0 prints 0.
            logMessage.Append($" [{memoryDeltaMB:+0;-0;0}MB]");

            if (results != null && results.Count > 0)
            {
                logMessage.Append(" | Resultados: ");
                logMessage.Append(string.Join(", ", results.Select(kvp => $"{kvp.Key}={kvp.Value}")));
            }

            // Written at Info, so the line is dropped when _minLevel is above Info, although the
            // metric has already been recorded.
            LogInfo(logMessage.ToString());
        }

        /// <summary>
        /// Execute operation with automatic timing and error handling
        /// </summary>
        public static T TimeOperation<T>(string operationName, Func<T> operation, Dictionary<string, object> metadata = null)
        {
            // Start and end bracket the call, so nested TimeOperation calls produce nested scopes
            // and deeper indents.
            StartOperation(operationName, metadata);
            try
            {
                T result = operation();
                EndOperation(operationName, true);
                return result;
            }
            catch (Exception ex)
            {
                // The error is logged and the scope closed as failed so the stack stays balanced;
                // throw; then rethrows with the original stack trace.
                LogError(ex, $"Excepción en operación: {operationName}");
                EndOperation(operationName, false);
                throw;
            }
        }

        /// <summary>
        /// Execute void operation with automatic timing and error handling
        /// </summary>
        public static void TimeOperation(string operationName, Action operation, Dictionary<string, object> metadata = null)
        {
            // Same flow as the generic overload, for operations that return nothing.
            StartOperation(operationName, metadata);
            try
            {
                operation();
                EndOperation(operationName, true);
            }
            catch (Exception ex)
            {
                LogError(ex, $"Excepción en operación: {operationName}");
                EndOperation(operationName, false);
                throw;
            }
        }

        #endregion

        #region Log Summary and Metrics

        /// <summary>
        /// Get summary of logged events
        /// </summary>
        public static string BuildSessionReport()
        {
            // Reads the counters and metrics as they stand and resets nothing, so a call
            // mid-session gives a running report.
            var summary = new StringBuilder();
            var duration = DateTime.Now - _sessionStart;

            summary.AppendLine();
            summary.AppendLine("╔═══════════════════════════════════════════════════════════════════════════════╗");
            summary.AppendLine("║                          RESUMEN DE SESIÓN                                   ║");
            summary.AppendLine("╠═══════════════════════════════════════════════════════════════════════════════╣");
            summary.AppendLine($"║ Duración: {duration:hh\\:mm\\:ss}".PadRight(79) + "║");
            summary.AppendLine($"║ Total de logs: {_totalLogs,6} | Errores: {_errorCount,4} | Advertencias: {_warningCount,4}".PadRight(79) + "║");
            summary.AppendLine("╠═══════════════════════════════════════════════════════════════════════════════╣");
            summary.AppendLine("║ MÉTRICAS DE RENDIMIENTO:".PadRight(79) + "║");
            summary.AppendLine(StringTable.PooledString5687());

            lock (_metricsLock)
            {
                // Sorted by total time, largest first, so the operations that cost the most
                // overall are listed first.
                foreach (var metric in _metrics.Values.OrderByDescending(m => m.TotalMs))
                {
                    // Names longer than 30 characters are not cut and push the line and its border
                    // to the right.
                    string metricLine = $"  {metric.Name,-30} → Count: {metric.Count,4} | Avg: {metric.AvgMs,7:F1}ms | Min: {metric.MinMs,7:F1}ms | Max: {metric.MaxMs,7:F1}ms";
                    summary.AppendLine(metricLine.PadRight(79) + "║");
                }
            }

            summary.AppendLine("╚═══════════════════════════════════════════════════════════════════════════════╝");

            return summary.ToString();
        }

        /// <summary>
        /// Export metrics to CSV for analysis
        /// </summary>
        public static void FlushMetrics()
        {
            // Does nothing until Initialize has set the path.
            if (string.IsNullOrEmpty(_metricsPath)) return;

            try
            {
                var csv = new StringBuilder();
                
                // The header row is written only when the file is new, so repeated flushes on the
                // same day append rows under one header.
                if (!File.Exists(_metricsPath))
                {
                    csv.AppendLine("Timestamp,Operation,Count,TotalMs,AvgMs,MinMs,MaxMs");
                }

                lock (_metricsLock)
                {
                    // All rows of one flush share a timestamp; the values are session totals, so
                    // each flush repeats the full totals rather than the change since the previous
                    // flush.
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    foreach (var metric in _metrics.Values)
                    {
                        csv.AppendLine($"{timestamp},{metric.Name},{metric.Count},{metric.TotalMs},{metric.AvgMs:F2},{metric.MinMs},{metric.MaxMs}");
                    }
                }

                File.AppendAllText(_metricsPath, csv.ToString());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString258(), "Failed to export metrics", ex);
            }
        }

        /// <summary>
        /// Flush log buffer to disk
        /// </summary>
        public static void FlushLog()
        {
            try
            {
                lock (_lock)
                {
                    // Forces buffered lines to disk and restarts the batch count; nothing is
                    // written when no writer is open yet.
                    _logWriter?.Flush();
                    _writesSinceFlush = 0;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), "Failed to flush log buffer",
                    StringTable.PooledString5694() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Finalize logging session
        /// </summary>
        public static void Shutdown()
        {
            // Does nothing if logging was never initialized.
            if (!_initialized) return;

            try
            {
                // Built before taking _lock, because the report only needs _metricsLock.
                string summary = BuildSessionReport();
                
                lock (_lock)
                {
                    // Flush y cerrar StreamWriter si está abierto
                    if (_logWriter != null)
                    {
                        // The writer is disposed and cleared, but _initialized stays true, so a
                        // later log call opens a new writer on the same path.
                        _logWriter.Write(summary);
                        _logWriter.Flush();
                        _logWriter.Dispose();
                        _logWriter = null;
                    }
                    else
                    {
                        // Fallback si el writer nunca se abrió
                        File.AppendAllText(_logPath, summary);
                    }
                }

                // Metrics are exported after the log is closed; FlushMetrics catches its own
                // errors.
                FlushMetrics();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString258(), "Failed to finalize logger", ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shared writer behind every public log method: it initializes on demand, filters by
        /// level, counts the entry, builds one line with any exception detail, rotates an oversized
        /// file and writes through the buffered writer, doing all file work under _lock.
        /// </summary>
        private static void Log(LogLevel2 level, string message, Exception ex = null)
        {
            if (!_initialized) Initialize(LogLevel2.Info);
            if (level < _minLevel) return;

            try
            {
                // Counters change before the lock, so they include entries whose write later
                // fails.
                Interlocked.Increment(ref _totalLogs);

                if (level == LogLevel2.Error || level == LogLevel2.Critical)
                    Interlocked.Increment(ref _errorCount);
                else if (level == LogLevel2.Warning)
                    Interlocked.Increment(ref _warningCount);

                lock (_lock)
                {
                    var logLine = new StringBuilder();
                    
                    // Timestamp y nivel
                    logLine.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ");
                    
                    // Level tags come from the string table; the default arm formats any value
                    // outside the enum.
                    string levelStr = level switch
                    {
                        LogLevel2.Trace => StringTable.PooledString5697(),
                        LogLevel2.Debug => StringTable.PooledString5698(),
                        LogLevel2.Info => StringTable.PooledString5699(),
                        LogLevel2.Warning => StringTable.PooledString5700(),
                        LogLevel2.Error => StringTable.PooledString5701(),
                        LogLevel2.Critical => StringTable.PooledString5702(),
                        LogLevel2.Performance => StringTable.PooledString5703(),
                        _ => string.Format(StringTable.PooledString5704(), level)
                    };
                    logLine.Append($"{levelStr}");

                    // Thread ID
                    logLine.Append($"[Thr-{Thread.CurrentThread.ManagedThreadId}] ");

                    // Mensaje
                    logLine.Append(message);

                    // Excepción (si existe)
                    if (ex != null)
                    {
                        // Exception detail adds its own lines: type, message, inner message if
                        // present, then the first stack line and up to two more, at most three in
                        // all.
                        logLine.AppendLine();
                        logLine.Append($"    ┌─ Excepción: {ex.GetType().FullName}");
                        logLine.AppendLine();
                        logLine.Append($"    │ Mensaje: {ex.Message}");
                        
                        if (ex.InnerException != null)
                        {
                            logLine.AppendLine();
                            logLine.Append($"    │ Interna: {ex.InnerException.Message}");
                        }

                        if (ex.StackTrace != null)
                        {
                            // Splitting on both \r and \n and dropping empty entries gives one
                            // entry per frame whatever the line endings.
                            var stackLines = ex.StackTrace.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            logLine.AppendLine();
                            logLine.Append($"    └─ Stack: {stackLines.FirstOrDefault()?.Trim() ?? "N/A"}");

                            // Mostrar más líneas del stack
                            for (int i = 1; i < Math.Min(3, stackLines.Length); i++)
                            {
                                logLine.AppendLine();
                                logLine.Append($"{stackLines[i].Trim()}");
                            }
                        }
                    }

                    string logEntry = logLine.ToString();

                    // Verificar tamaño de archivo y rotar si es necesario
                    if (!string.IsNullOrEmpty(_logPath))
                    {
                        try
                        {
                            var fileInfo = new FileInfo(_logPath);
                            // Rotation triggers above 50 × 1,048,576 = 52,428,800 bytes and is
                            // checked on every write; the writer is flushed and closed first so
                            // the file can be moved.
                            if (fileInfo.Exists && fileInfo.Length > MAX_LOG_SIZE_MB * 1048576L)
                            {
                                // Cerrar StreamWriter antes de rotar
                                _logWriter?.Flush();
                                _logWriter?.Dispose();
                                _logWriter = null;

                                // The archive name puts the current time before the extension, as
                                // AH_DEBUG_yyyyMMdd.log becoming AH_DEBUG_yyyyMMdd_HHmmss.log; the
                                // next write then creates a new file at _logPath.
                                string archivedPath = _logPath.Replace(".log", $"_{DateTime.Now:HHmmss}.log");
                                File.Move(_logPath, archivedPath);
                            }
                        }
                        catch (Exception rotateEx)
                        {
                            // A failed rotation is reported and writing continues into the current
                            // file.
                            ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString4980(), rotateEx);
                        }

                        // StreamWriter buffered en lugar de File.AppendAllText
                        if (_logWriter == null)
                        {
                            // Opened on the first write and again after each rotation, with an
                            // 8192-byte buffer and AutoFlush off, so lines reach disk only on the
                            // flushes below, FlushLog or Shutdown.
                            _logWriter = new StreamWriter(_logPath, append: true, Encoding.UTF8, bufferSize: 8192)
                            {
                                AutoFlush = false  // Manual control del flush para batching
                            };
                        }

                        _logWriter.WriteLine(logEntry);
                        _writesSinceFlush++;

                        // Hacer flush cada N escrituras o inmediatamente en warnings/errors/critical
                        bool isImportantLog = (level == LogLevel2.Warning || level == LogLevel2.Error || level == LogLevel2.Critical);
                        // E.g. 19 Info lines stay buffered and the 20th flushes all of them; a
                        // Warning flushes at once and restarts the count.
                        if (_writesSinceFlush >= FLUSH_INTERVAL || isImportantLog)
                        {
                            _logWriter.Flush();
                            _writesSinceFlush = 0;
                        }
                    }
                }
            }
            catch (Exception logEx)
            {
                // Failures while logging are reported to ErrorLogger and never thrown to the
                // caller.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4980(),
                    StringTable.PooledString5711() + logEx.Message, logEx);
            }
        }

        /// <summary>
        /// Picks a unit by size: 850 gives 850ms, 2500 gives 2.5s, and 125250 gives 02m 05s 250ms.
        /// </summary>
        private static string FormatTime(long milliseconds)
        {
            if (milliseconds < 1000)
                return $"{milliseconds}ms";
            else if (milliseconds < 60000)
                return $"{milliseconds / 1000.0:F1}s";
            else
            {
                var time = TimeSpan.FromMilliseconds(milliseconds);
                // TotalMinutes is truncated to whole minutes, so hours fold into the minute count,
                // e.g. 3,725,000 ms gives 62m 05s 000ms.
                return $"{(int)time.TotalMinutes:D2}m {time.Seconds:D2}s {time.Milliseconds:D3}ms";
            }
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// One timing scope on _operationStack, holding the running Stopwatch and the start memory
        /// reading that EndOperation uses.
        /// </summary>
        private class OperationScope2
        {
            public string Name { get; set; } = "";
            public Stopwatch Timer { get; set; }
            public DateTime StartTime { get; set; }
            public int StartMemoryMB { get; set; }
            public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Running statistics for one metric name, changed only through Record under _metricsLock.
        /// </summary>
        private class MetricStats
        {
            public string Name { get; set; } = "";
            public int Count { get; set; }
            public double TotalMs { get; set; }
            /// <summary>
            /// Starts at double.MaxValue so the first recorded value always becomes the minimum.
            /// </summary>
            public double MinMs { get; set; } = double.MaxValue;
            public double MaxMs { get; set; }
            /// <summary>
            /// Zero when nothing has been recorded, which avoids dividing by zero.
            /// </summary>
            public double AvgMs => Count > 0 ? TotalMs / Count : 0;

            public void Record(double value)
            {
                Count++;
                TotalMs += value;
                MinMs = Math.Min(MinMs, value);
                MaxMs = Math.Max(MaxMs, value);
            }
        }

        #endregion
    }
}
