/*
 * A process-wide logger that keeps recent entries in memory and appends them to a daily file under
 * local application data. Each call builds an entry under a lock and adds it to a capped buffer.
 * It then queues the entry for a background task, which drains the queue every 100 ms. Flush and
 * Dispose drain the same queue on the caller's thread. BeginScope stores a correlation id in the
 * async flow, and later entries copy it. File failures are swallowed so that writing never throws
 * to the host.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;

namespace RalnoVan.VelteTec.Logging
{
    public class LogEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Stored in UTC. Both text formats print it without conversion.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public LogLevel Level { get; set; }
        public string Component { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public long? DurationMilliseconds { get; set; }
        public string CorrelationId { get; set; }
        public string User { get; set; }
        public Dictionary<string, object> Context { get; set; } = new Dictionary<string, object>();

        public string CallerName { get; set; }
        public string FileName { get; set; }
        public int? LineNumber { get; set; }
        public int? ThreadId { get; set; }

        /// <summary>
        /// Produces one line of timestamp, upper-case level, component and message. The exception
        /// adds only its message on a new line, with no stack trace.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>
            {
                 $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}]",
                 $"[{Level.ToString().ToUpper()}]",
                 $"[{Component}]",
                 Message
            };

            if (DurationMilliseconds.HasValue)
            {
                parts.Add($"({DurationMilliseconds}ms)");
            }

            if (Exception != null)
            {
                parts.Add($"\nException: {Exception.Message}");
            }

            return string.Join(" ", parts);
        }
    }

    public class Logger : ILogger, IDisposable
    {
        /// <summary>
        /// Lazy builds the single instance on first access. Instance exposes it as ILogger, and
        /// Core gives internal code the concrete type.
        /// </summary>
        private static readonly Lazy<Logger> _instance =
            new Lazy<Logger>(() => new Logger());

        public static ILogger Instance => _instance.Value;
        internal static Logger Core => _instance.Value;

        private const string LOG_FOLDER = "Evvilin_VelteTec_Logs";
        private const string LOG_FILE_PREFIX = "VelteTec";
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes.
        /// </summary>
        private const long MAX_LOG_SIZE_BYTES = 10 * 1024 * 1024;
        private const int MAX_LOG_FILES = 10;

        private readonly object _lockObject = new object();
        private readonly List<LogEntry> _logBuffer = new List<LogEntry>();
        /// <summary>
        /// At most this many entries stay in memory, and the oldest are dropped first.
        /// </summary>
        private readonly int _maxBufferSize = 10000;
        /// <summary>
        /// Entries whose level compares below this value are discarded before buffering.
        /// </summary>
        private LogLevel _minimumLevel = LogLevel.Debug;
        /// <summary>
        /// AsyncLocal values flow into awaited continuations and tasks started after they are set,
        /// and not into unrelated flows.
        /// </summary>
        private readonly AsyncLocal<string> _correlationId = new AsyncLocal<string>();
        private readonly AsyncLocal<string> _currentUser = new AsyncLocal<string>();

        /// <summary>
        /// Drained by the writer task, by Flush and by Dispose.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _diskQueue = new ConcurrentQueue<LogEntry>();
        private readonly Task _writerTask;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Keeps file appends and rotation from the writer task and from Flush callers from
        /// overlapping.
        /// </summary>
        private readonly object _fileLock = new object();

        private readonly string _logDirectory;
        private string _currentLogFile;
        public string LogDirectory => _logDirectory;
        private volatile bool _disposed;

        /// <summary>
        /// If any step throws, the logger is still created and _writerTask stays null, which
        /// Dispose tolerates. Queued entries then reach disk only through Flush or Dispose.
        /// </summary>
        private Logger()
        {
            try
            {
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    LOG_FOLDER);

                Directory.CreateDirectory(_logDirectory);
                _currentLogFile = GetCurrentLogFilePath();
                _writerTask = Task.Run(() => WriteLogsAsync(_cts.Token));
            }
            catch (Exception)
            {
                // Nunca hacer crashear Revit por un error de loggeo
            }
        }
        // ILogger Implementation
        public void Debug(string component, string message, Dictionary<string, object> context = null) => Log(LogLevel.Debug, component, message, null, context, null, null, 0, 0);
        /// <summary>
        /// These entry points pass no caller, file or thread, so file lines show the component
        /// instead.
        /// </summary>
        public void Information(string component, string message, Dictionary<string, object> context = null) => Log(LogLevel.Information, component, message, null, context, null, null, 0, 0);
        public void Warning(string component, string message, Dictionary<string, object> context = null) => Log(LogLevel.Warning, component, message, null, context, null, null, 0, 0);
        public void Error(string component, string message, Exception exception = null, Dictionary<string, object> context = null) => Log(LogLevel.Error, component, message, exception, context, null, null, 0, 0);
        public void Critical(string component, string message, Exception exception = null, Dictionary<string, object> context = null) => Log(LogLevel.Critical, component, message, exception, context, null, null, 0, 0);

        /// <summary>
        /// The level is checked before locking. The entry is built and buffered under _lockObject,
        /// then queued after the lock is released. If building fails, the entry is neither buffered
        /// nor queued. A line or thread value of 0 is stored as null.
        /// </summary>
        private void Log(LogLevel level, string component, string message, Exception exception, Dictionary<string, object> context, string caller, string fileName, int line, int threadId)
        {
            if (level < _minimumLevel) return;

            LogEntry entry;
            lock (_lockObject)
            {
                try
                {
                    entry = new LogEntry
                    {
                        Level = level,
                        Component = component,
                        Message = message,
                        Exception = exception,
                        Context = context ?? new Dictionary<string, object>(),
                        CorrelationId = _correlationId.Value,
                        User = _currentUser.Value,

                        CallerName = caller,
                        FileName = fileName,
                        LineNumber = line != 0 ? (int?)line : null,
                        ThreadId = threadId != 0 ? (int?)threadId : null
                    };

                    _logBuffer.Add(entry);

                    if (_logBuffer.Count > _maxBufferSize)
                    {
                        // Removes only the overflow from the front. For example, 10,001 entries
                        // lose the single oldest.
                        _logBuffer.RemoveRange(0, _logBuffer.Count - _maxBufferSize);
                    }

                    WriteToConsole(entry);
                }
                catch (Exception)
                {
                    return;
                }
            }

            _diskQueue.Enqueue(entry);
        }
        /// <summary>
        /// Sets the correlation id before logging the start entry, so that entry carries it.
        /// Disposing the scope does not reset the id, so entries logged later in the same flow keep
        /// it.
        /// </summary>
        public IDisposable BeginScope(string operationName)
        {
            var correlationId = Guid.NewGuid().ToString();
            _correlationId.Value = correlationId;
            Information("Logger", $"Operación iniciada: {operationName}", new Dictionary<string, object>
            {
                ["CorrelationId"] = correlationId,
                ["Operation"] = operationName
            });
            return new LogScope(this, operationName, correlationId);
        }

        private class LogScope : IDisposable
        {
            private readonly Logger _logger;
            private readonly string _operationName;
            private readonly string _correlationId;
            private readonly Stopwatch _stopwatch;

            public LogScope(Logger logger, string operationName, string correlationId)
            {
                _logger = logger;
                _operationName = operationName;
                _correlationId = correlationId;
                // Timing starts when the scope is created and is read in Dispose.
                _stopwatch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                // The duration goes into Context, not DurationMilliseconds, so ToString does not
                // show it.
                _logger.Information("Logger", $"Operación completada: {_operationName}", new Dictionary<string, object>
                {
                    ["CorrelationId"] = _correlationId,
                    ["DurationMs"] = _stopwatch.ElapsedMilliseconds
                });
            }
        }

        /// <summary>
        /// The filter keeps only the exact level, not that level and above. ToList runs inside the
        /// lock, so the caller gets a copy unaffected by later logging.
        /// </summary>
        public IEnumerable<LogEntry> GetLogs(LogLevel? levelFilter = null, int maxRecords = 1000)
        {
            lock (_lockObject)
            {
                IEnumerable<LogEntry> logs = _logBuffer.AsEnumerable();
                if (levelFilter.HasValue)
                {
                    logs = logs.Where(l => l.Level == levelFilter.Value);
                }
                return logs.DequeueLast(maxRecords).ToList();
            }
        }

        public void ClearLogs()
        {
            lock (_lockObject)
            {
                _logBuffer.Clear();
            }
        }

        private void WriteToConsole(LogEntry entry)
        {
            try
            {
            }
            catch { }
        }
        /// <summary>
        /// Can run while the writer task is draining. _fileLock keeps appends whole, but two
        /// drainers may write entries out of queue order.
        /// </summary>
        public void Flush()
        {
            while (_diskQueue.TryDequeue(out var entry))
            {
                WriteEntryToFile(entry);
            }
        }

        /// <summary>
        /// A cancellation during the delay ends the loop and leads to one last drain. Any other
        /// error is swallowed and the loop continues.
        /// </summary>
        private async Task WriteLogsAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(100, token);
                    while (_diskQueue.TryDequeue(out var entry))
                    {
                        WriteEntryToFile(entry);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }

            while (_diskQueue.TryDequeue(out var entry))
            {
                WriteEntryToFile(entry);
            }
        }

        /// <summary>
        /// Checks rotation before every append. Each append opens and closes the file.
        /// </summary>
        private void WriteEntryToFile(LogEntry entry)
        {
            if (string.IsNullOrEmpty(_logDirectory)) return;
            lock (_fileLock)
            {
                try
                {
                    CheckFileRotation();
                    File.AppendAllText(_currentLogFile, FormatForFile(entry) + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Pads the level to 11 characters and prints the thread as at least three digits, for
        /// example T007. A set FileName replaces the component with file, line and caller. An
        /// exception adds its type, message, stack trace and inner message.
        /// </summary>
        private static string FormatForFile(LogEntry entry)
        {
            var sb = new StringBuilder();
            sb.Append($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] ");
            sb.Append($"[{entry.Level.ToString().ToUpperInvariant(),-11}] ");
            if (entry.ThreadId.HasValue) sb.Append($"[T{entry.ThreadId.Value:D3}] ");

            if (!string.IsNullOrEmpty(entry.FileName))
                sb.Append($"[{entry.FileName}:{entry.LineNumber}] [{entry.CallerName}] ");
            else
                sb.Append($"[{entry.Component ?? "-"}] ");

            sb.Append(entry.Message);

            if (entry.Exception != null)
            {
                sb.AppendLine();
                sb.AppendLine($"  EXCEPTION: {entry.Exception.GetType().Name}: {entry.Exception.Message}");
                sb.AppendLine($"  STACKTRACE: {entry.Exception.StackTrace}");
                if (entry.Exception.InnerException != null)
                    sb.Append($"  INNER: {entry.Exception.InnerException.Message}");
            }
            return sb.ToString();
        }

        private string GetCurrentLogFilePath()
        {
            // Uses local time while entry timestamps are UTC, so the file's day follows the local
            // calendar.
            return Path.Combine(_logDirectory, $"{LOG_FILE_PREFIX}_{DateTime.Now:yyyy-MM-dd}.log");
        }

        /// <summary>
        /// Switches to the new daily name when the date changes. A file over 10 MiB is renamed with
        /// a time suffix, and the next append recreates the daily name. Size is checked before
        /// writing, so a file can pass the limit by one entry.
        /// </summary>
        private void CheckFileRotation()
        {
            var newLogFile = GetCurrentLogFilePath();
            if (_currentLogFile != newLogFile)
            {
                _currentLogFile = newLogFile;
            }

            if (File.Exists(_currentLogFile))
            {
                var fileInfo = new FileInfo(_currentLogFile);
                if (fileInfo.Length > MAX_LOG_SIZE_BYTES)
                {
                    var archivedFile = Path.Combine(_logDirectory, $"{LOG_FILE_PREFIX}_{DateTime.Now:yyyy-MM-dd_HHmmss}.log");
                    File.Move(_currentLogFile, archivedFile);
                    CleanupOldLogs();
                }
            }
        }

        /// <summary>
        /// Keeps the ten newest files matching the prefix, both daily and archived, by creation
        /// time. Any error stops the deletions silently.
        /// </summary>
        private void CleanupOldLogs()
        {
            try
            {
                var filesToDelete = Directory.GetFiles(_logDirectory, $"{LOG_FILE_PREFIX}_*.log")
                    .OrderByDescending(f => File.GetCreationTime(f))
                    .Skip(MAX_LOG_FILES)
                    .ToArray();

                foreach (var file in filesToDelete)
                {
                    File.Delete(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// The flag makes repeat calls no-ops. The writer is cancelled and given up to 5 s, then
        /// the caller's thread drains whatever remains.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                _cts.Cancel();
                _writerTask?.Wait(TimeSpan.FromSeconds(5)); // Timeout: nunca colgar Revit
            }
            catch { }
            Flush();
            try { _cts.Dispose(); } catch { }
        }
    }
}
