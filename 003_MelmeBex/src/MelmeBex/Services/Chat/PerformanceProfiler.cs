/*
 * Times chat operations through disposable scopes and gathers the results in one shared profiler.
 * A caller wraps work in the OperationScope from StartOperation. Disposing that scope stops its
 * stopwatch and passes the elapsed milliseconds to RecordOperation. RecordOperation updates the
 * global totals, the per-name OperationMetrics and a bounded per-name history, and it raises an
 * alert for slow runs. On its own thread, a timer samples the process working set and adds memory
 * alerts to the same capped alert queue, until Dispose stops the sampling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Profiler de rendimiento para medir y optimizar el sistema de chat
    /// </summary>
    public class PerformanceProfiler : IDisposable
    {
        /// <summary>
        /// Lazy builds the shared profiler on first access to Instance, using the parameterless
        /// call, so that instance always has a null logger.
        /// </summary>
        private static readonly Lazy<PerformanceProfiler> _instance =
            new Lazy<PerformanceProfiler>(() => new PerformanceProfiler());

        public static PerformanceProfiler Instance => _instance.Value;

        private readonly ILogger<PerformanceProfiler> _logger;
        /// <summary>
        /// Keyed by operation name, so every scope started with the same name adds to one
        /// OperationMetrics entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, OperationMetrics> _operationMetrics;
        /// <summary>
        /// Holds up to MAX_HISTORY_PER_OPERATION of the most recent elapsed times per operation
        /// name, oldest first; each list is locked while it is changed.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<long>> _executionHistory;
        /// <summary>
        /// Shared by the operation and memory alerts, and capped in AddAlert.
        /// </summary>
        private readonly ConcurrentQueue<PerformanceAlert> _alerts;
        private readonly Process _currentProcess;
        private readonly Timer _monitoringTimer;

        /// <summary>
        /// Changed only through Interlocked in RecordOperation, so concurrent scopes do not lose
        /// counts.
        /// </summary>
        private long _totalOperations;
        private long _totalExecutionTimeMs;
        private DateTime _startTime;
        private bool _isMonitoring;
        private bool _disposed;

        // Thresholds para alertas
        private const int SLOW_OPERATION_THRESHOLD_MS = 1000;    // 1 segundo
        private const int CRITICAL_OPERATION_THRESHOLD_MS = 5000; // 5 segundos
        private const int MAX_HISTORY_PER_OPERATION = 100;
        private const int MEMORY_WARNING_THRESHOLD_MB = 500;
        private const int MEMORY_CRITICAL_THRESHOLD_MB = 1000;

        /// <summary>
        /// Private, so the only instance comes from Instance; the optional logger is never supplied
        /// there.
        /// </summary>
        private PerformanceProfiler(ILogger<PerformanceProfiler> logger = null)
        {
            _logger = logger;
            _operationMetrics = new ConcurrentDictionary<string, OperationMetrics>();
            _executionHistory = new ConcurrentDictionary<string, List<long>>();
            _alerts = new ConcurrentQueue<PerformanceAlert>();
            _currentProcess = Process.GetCurrentProcess();
            _startTime = DateTime.Now;

            // Monitor de memoria cada 30 segundos
            _monitoringTimer = new Timer(MonitoringCallback, null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            // The timer's first callback comes thirty seconds after construction; this flag lets
            // Dispose turn off any callback that is already queued.
            _isMonitoring = true;

            _logger?.LogInformation("PerformanceProfiler initialized");
        }

        /// <summary>
        /// Iniciar medición de una operación
        /// </summary>
        public OperationScope StartOperation(string operationName,
            [CallerMemberName] string callerName = "",
            [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            // A null name becomes an empty string, because the name is later used as a
            // ConcurrentDictionary key, which cannot be null.
            return new OperationScope(operationName ?? "", this,
                new CallerInfo(callerName, callerFile, callerLine));
        }

        /// <summary>
        /// Registrar métricas de una operación completada
        /// </summary>
        internal void RecordOperation(string operationName, long elapsedMs, bool success,
            CallerInfo callerInfo = null)
        {
            // These totals count every recorded operation, whatever its name and whether or not it
            // succeeded.
            Interlocked.Increment(ref _totalOperations);
            Interlocked.Add(ref _totalExecutionTimeMs, elapsedMs);

            // Actualizar métricas por operación
            _operationMetrics.AddOrUpdate(operationName,
                new OperationMetrics
                {
                    OperationName = operationName,
                    TotalCalls = 1,
                    TotalTimeMs = elapsedMs,
                    MinTimeMs = elapsedMs,
                    MaxTimeMs = elapsedMs,
                    LastExecutionTime = DateTime.Now,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1
                },
                (key, existing) =>
                {
                    // The same entry can receive concurrent updates, because AddOrUpdate runs this
                    // delegate outside any lock. For example, entries of 100, 200 and 0 ms give
                    // TotalCalls 3, TotalTimeMs 300, MinTimeMs 0 and MaxTimeMs 200.
                    lock (existing)
                    {
                        existing.TotalCalls++;
                        existing.TotalTimeMs += elapsedMs;
                        existing.MinTimeMs = Math.Min(existing.MinTimeMs, elapsedMs);
                        existing.MaxTimeMs = Math.Max(existing.MaxTimeMs, elapsedMs);
                        existing.LastExecutionTime = DateTime.Now;
                        if (success) existing.SuccessCount++;
                        else existing.FailureCount++;
                    }
                    return existing;
                });

            // Guardar historial limitado
            _executionHistory.AddOrUpdate(operationName,
                new List<long> { elapsedMs },
                (key, list) =>
                {
                    // The list object is the lock, so two scopes finishing together do not corrupt
                    // the same history.
                    lock (list)
                    {
                        list.Add(elapsedMs);
                        // The 101st entry pushes out the oldest value, so the list keeps the last
                        // 100 times in order.
                        if (list.Count > MAX_HISTORY_PER_OPERATION)
                            list.RemoveAt(0);
                    }
                    return list;
                });

            // Generar alertas si es necesario
            if (elapsedMs >= CRITICAL_OPERATION_THRESHOLD_MS)
            {
                // The critical and slow checks are chained with else, so one run raises at most
                // one alert. A 5000 ms run is Critical only, 1500 ms is a Warning, and 999 ms
                // raises nothing.
                AddAlert(new PerformanceAlert
                {
                    Severity = AlertSeverity.Critical,
                    OperationName = operationName,
                    Message = $"Operacion CRITICA: {operationName} tomo {elapsedMs}ms",
                    ExecutionTimeMs = elapsedMs,
                    Timestamp = DateTime.Now,
                    CallerInfo = callerInfo
                });
            }
            else if (elapsedMs >= SLOW_OPERATION_THRESHOLD_MS)
            {
                AddAlert(new PerformanceAlert
                {
                    Severity = AlertSeverity.Warning,
                    OperationName = operationName,
                    Message = $"Operacion LENTA: {operationName} tomo {elapsedMs}ms",
                    ExecutionTimeMs = elapsedMs,
                    Timestamp = DateTime.Now,
                    CallerInfo = callerInfo
                });
            }

            _logger?.LogDebug("{Operation}: {Time}ms (Success: {Success})",
                operationName, elapsedMs, success);
        }

        private void MonitoringCallback(object state)
        {
            // Set to false by Dispose, this check makes a callback that fires late return without
            // sampling.
            if (!_isMonitoring) return;

            try
            {
                // Refresh is needed because Process caches its values; without it, WorkingSet64
                // would keep the first reading.
                _currentProcess.Refresh();
                // Whole megabytes, rounded down: 734,003,200 bytes divided by 1,048,576 gives 700,
                // which is a Warning.
                var memoryMB = _currentProcess.WorkingSet64 / (1024 * 1024);
                var cpuPercent = _currentProcess.TotalProcessorTime;

                // Alerta por uso alto de memoria
                if (memoryMB >= MEMORY_CRITICAL_THRESHOLD_MB)
                {
                    // Memory alerts have no ExecutionTimeMs or CallerInfo, so that value stays 0
                    // and the caller stays null.
                    AddAlert(new PerformanceAlert
                    {
                        Severity = AlertSeverity.Critical,
                        OperationName = "MemoryMonitor",
                        Message = $"Uso de memoria CRITICO: {memoryMB}MB",
                        Timestamp = DateTime.Now
                    });
                }
                else if (memoryMB >= MEMORY_WARNING_THRESHOLD_MB)
                {
                    AddAlert(new PerformanceAlert
                    {
                        Severity = AlertSeverity.Warning,
                        OperationName = "MemoryMonitor",
                        Message = $"Uso de memoria ALTO: {memoryMB}MB",
                        Timestamp = DateTime.Now
                    });
                }

                _logger?.LogDebug("Memory: {Memory}MB, CPU Time: {CPU}",
                    memoryMB, cpuPercent);
            }
            catch (Exception ex)
            {
                // Any exception is caught and logged so that it cannot escape the timer thread,
                // and the next tick still runs.
                _logger?.LogError(ex, "Error in monitoring callback");
            }
        }

        private void AddAlert(PerformanceAlert alert)
        {
            // Enqueue comes first, then the trim, so the newest alert always stays while the
            // oldest ones are removed.
            _alerts.Enqueue(alert);

            // Limitar número de alertas almacenadas
            while (_alerts.Count > MAX_HISTORY_PER_OPERATION)
            {
                // Alerts from operations and from memory share this limit of 100, so a run of
                // memory alerts can push out operation alerts.
                _alerts.TryDequeue(out _);
            }

            // Log according to severity
            switch (alert.Severity)
            {
                case AlertSeverity.Critical:
                    _logger?.LogError("CRITICAL: {Message}", alert.Message);
                    break;
                case AlertSeverity.Warning:
                    _logger?.LogWarning("WARNING: {Message}", alert.Message);
                    break;
                case AlertSeverity.Info:
                    _logger?.LogInformation("INFO: {Message}", alert.Message);
                    break;
            }
        }

        public void Dispose()
        {
            // A second call returns at once, so the timer is disposed only once.
            if (_disposed) return;
            _disposed = true;

            // This flag is cleared before the timer is disposed, so a callback already running or
            // queued sees it and returns.
            _isMonitoring = false;
            _monitoringTimer?.Dispose();
            _currentProcess?.Dispose();

            _logger?.LogInformation("PerformanceProfiler disposed");
        }
    }

    /// <summary>
    /// Scope para medir la duración de una operación usando using
    /// </summary>
    public class OperationScope : IDisposable
    {
        private readonly string _operationName;
        private readonly PerformanceProfiler _profiler;
        private readonly Stopwatch _stopwatch;
        private readonly CallerInfo _callerInfo;
        /// <summary>
        /// Starts as true, and every recorded operation reports this value as its success flag.
        /// </summary>
        private bool _success = true;

        internal OperationScope(string operationName, PerformanceProfiler profiler, CallerInfo callerInfo = null)
        {
            _operationName = operationName;
            _profiler = profiler;
            _callerInfo = callerInfo;
            // Timing starts when the scope is built, inside StartOperation, so the measured time
            // is from that call to Dispose.
            _stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            // Each Dispose call records the operation again, so a scope disposed twice adds a
            // second entry.
            _stopwatch.Stop();
            _profiler.RecordOperation(_operationName, _stopwatch.ElapsedMilliseconds, _success, _callerInfo);
        }
    }

    /// <summary>
    /// Información del método que llamó a la operación
    /// </summary>
    public class CallerInfo
    {
        public string MethodName { get; }
        public string FilePath { get; }
        public int LineNumber { get; }

        public CallerInfo(string methodName, string filePath, int lineNumber)
        {
            MethodName = methodName;
            FilePath = filePath;
            LineNumber = lineNumber;
        }

        public override string ToString()
        {
            // Produces, for example, "Send at Chat.cs:42" from the values the compiler filled in
            // for StartOperation.
            return $"{MethodName} at {FilePath}:{LineNumber}";
        }
    }

    /// <summary>
    /// Métricas de una operación específica
    /// </summary>
    public class OperationMetrics
    {
        public string OperationName { get; set; } = "";
        public long TotalCalls { get; set; }
        public long TotalTimeMs { get; set; }
        /// <summary>
        /// Starts at long.MaxValue so the first Math.Min takes the real time. RecordOperation's
        /// first entry also sets the time directly.
        /// </summary>
        public long MinTimeMs { get; set; } = long.MaxValue;
        public long MaxTimeMs { get; set; }
        public long SuccessCount { get; set; }
        public long FailureCount { get; set; }
        public DateTime LastExecutionTime { get; set; }

        /// <summary>
        /// All three rates return 0 when TotalCalls is zero, so there is no division by zero. For
        /// example, 300 ms over 4 calls gives 75.
        /// </summary>
        public double AverageTimeMs => TotalCalls > 0 ? (double)TotalTimeMs / TotalCalls : 0;
        public double SuccessRate => TotalCalls > 0 ? (double)SuccessCount / TotalCalls : 0;
        public double FailureRate => TotalCalls > 0 ? (double)FailureCount / TotalCalls : 0;
    }

    /// <summary>
    /// Alerta de rendimiento
    /// </summary>
    public class PerformanceAlert
    {
        /// <summary>
        /// The Info case in AddAlert is never produced by the code shown, which raises only
        /// Critical and Warning alerts.
        /// </summary>
        public AlertSeverity Severity { get; set; }
        public string OperationName { get; set; } = "";
        public string Message { get; set; } = "";
        public long ExecutionTimeMs { get; set; }
        public DateTime Timestamp { get; set; }
        public CallerInfo CallerInfo { get; set; }
    }
}
