/*
 * Lets code off Revit's main thread run an action on that thread through an ExternalEvent and wait
 * for it in one of two ways. In the async path, WaitForRevitActionResultAsync installs a
 * completion source that the action completes through SetRevitActionResult or SetRevitActionError,
 * or that Execute rejects if an exception escapes; a linked token cancels it on timeout or when
 * the caller cancels. In the blocking path, EjecutarYEsperar stores a separate finish signal that
 * Execute's finally block always completes. Both paths share single fields for the pending source,
 * the finish signal and the current context, so only one request of each kind can be in flight.
 * Each run is counted, added to a history capped at 1000 records, and reported through the three
 * events.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// External Event Handler for Revit API operations requested from the UI.
    /// 
    /// <para><b>Architecture:</b></para>
    /// <list type="number">
    /// <item><description><b>Producer:</b> Calls WaitForRevitActionResult(), registers RevitAction delegate</description></item>
    /// <item><description><b>Trigger (ExternalEvent):</b> Raise() schedules Execute() on the Revit main thread</description></item>
    /// <item><description><b>Consumer (Revit Thread):</b> Execute() runs RevitAction with UIApplication, which calls SetRevitActionResult()</description></item>
    /// <item><description><b>Consumer->Producer:</b> TaskCompletionSource signals completion, async/await resumes with result</description></item>
    /// </list>
    /// 
    /// <para><b>Key Responsibilities:</b></para>
    /// <list type="bullet">
    /// <item><description>Execution of Revit API operations on the Revit main thread</description></item>
    /// <item><description>Timeout protection for waiting callers (default: 30s)</description></item>
    /// <item><description>Cancellation via CancellationToken</description></item>
    /// <item><description>Execution history and counters for telemetry</description></item>
    /// </list>
    /// </summary>
    public sealed class RevitExternalEventHandler : IExternalEventHandler, IDisposable
    {
        #region Fields

        /// <summary>
        /// Created by WaitForRevitActionResultAsync and cleared by SetRevitActionResult and
        /// SetRevitActionError after they complete it; a new wait replaces whatever it held.
        /// </summary>
        private TaskCompletionSource<object> _taskCompletionSource;
        
        /// <summary>
        /// Finish signal used by EjecutarYEsperar(), distinct from _taskCompletionSource.
        /// </summary>
        private TaskCompletionSource<bool> _finDeAccion;
        private readonly SemaphoreSlim _semaphore;
        /// <summary>
        /// Bounded to the newest 1000 records by RecordExecution.
        /// </summary>
        private readonly ConcurrentQueue<ExecutionRecord> _executionHistory;
        private readonly IRevitEventLogger _logger;
        
        private bool _disposed;
        /// <summary>
        /// Set only while WaitForRevitActionResultAsync is waiting, so that Execute tags its record
        /// with the same id as a possible timeout record.
        /// </summary>
        private ExecutionContext _currentContext;
        /// <summary>
        /// The three counters are updated with Interlocked because Execute runs on the main thread
        /// while timeouts are counted on the waiting thread.
        /// </summary>
        private long _totalExecutions;
        private long _totalErrors;
        /// <summary>
        /// Counts timer expiries only; a cancellation by the caller's token is not counted.
        /// </summary>
        private long _totalTimeouts;
        /// <summary>
        /// Used when a caller passes no timeout to WaitForRevitActionResultAsync.
        /// </summary>
        private TimeSpan _defaultTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// When false, RecordExecution drops every record; the counters and events are not
        /// affected.
        /// </summary>
        private bool _enableTelemetry = true;
        /// <summary>
        /// Controls only the debug messages at the start and end of Execute.
        /// </summary>
        private bool _enableDetailedLogging = false;

        #endregion

        #region Events

        /// <summary>
        /// Fired after successful Revit operation execution.
        /// Handlers receive elapsed execution time and context id.
        /// </summary>
        public event EventHandler<ExecutionCompletedEventArgs> ExecutionCompleted = delegate { };

        /// <summary>
        /// Fired when Revit operation throws an exception.
        /// Provides full exception context for diagnostics.
        /// </summary>
        public event EventHandler<ExecutionFailedEventArgs> ExecutionFailed = delegate { };

        /// <summary>
        /// Fired when waiting for a Revit operation exceeds the configured timeout.
        /// </summary>
        public event EventHandler<ExecutionTimeoutEventArgs> ExecutionTimeout = delegate { };

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new RevitExternalEventHandler with optional custom logger.
        /// </summary>
        /// <param name="logger">Optional logger for telemetry and diagnostics. Defaults to DefaultRevitEventLogger.</param>
        public RevitExternalEventHandler(IRevitEventLogger logger = null)
        {
            // Falls back to a logger that discards everything, so _logger is never null.
            _logger = logger ?? new DefaultRevitEventLogger();
            // A single-slot semaphore; it is released only by Dispose.
            _semaphore = new SemaphoreSlim(1, 1);
            _executionHistory = new ConcurrentQueue<ExecutionRecord>();
            _totalExecutions = 0;
            _totalErrors = 0;
            _totalTimeouts = 0;

            _logger.LogInfo("RevitExternalEventHandler initialized (Premium Edition)");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Delegate that will be executed on Revit main thread within Execute().
        /// 
        /// IMPORTANT: This delegate receives UIApplication and must NOT use async/await.
        /// Should call SetRevitActionResult() or SetRevitActionError() when done.
        /// 
        /// Example:
        /// eventHandler.RevitAction = (app) =>
        /// {
        ///     var doc = app.ActiveUIDocument.Document;
        ///     using (var t = new Transaction(doc, "MyOp"))
        ///     {
        ///         t.Start();
        ///         // operations...
        ///         t.Commit();
        ///     }
        ///     eventHandler.SetRevitActionResult(null);
        /// };
        /// </summary>
        public Action<UIApplication> RevitAction { get; set; }

        /// <summary>
        /// The UIApplication of the last Execute call; null until Revit has run the handler once.
        /// </summary>
        public UIApplication UIApp { get; private set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Entry point on the Revit main thread: runs RevitAction, records telemetry
        /// and signals the finish of EjecutarYEsperar().
        /// </summary>
        public void Execute(UIApplication app)
        {
            // Times only the work done on the main thread, not the time the request waited in
            // Revit's queue.
            var stopwatch = Stopwatch.StartNew();
            // Reuses the id of the pending async wait when there is one; otherwise it makes a new
            // 32-character hex id.
            var contextId = _currentContext?.Id ?? Guid.NewGuid().ToString("N");
            UIApp = app;

            try
            {
                // Validation failures go to the same catch block, so a missing active document is
                // counted as an error and rejects any pending waiter.
                ValidateUIApplication(app);

                if (RevitAction == null)
                    throw new InvalidOperationException("RevitAction no asignada");

                if (_enableDetailedLogging)
                    _logger.LogDebug($"[{contextId}] Iniciando ejecución");

                // Runs synchronously. If the action completes the waiter here, the waiter's
                // continuation may run inline on this thread before the bookkeeping below, because
                // the source is created without asynchronous continuations.
                RevitAction(app);

                stopwatch.Stop();
                // Counts every run whose action did not throw, including actions that caught their
                // own exception and passed it to SetRevitActionError.
                Interlocked.Increment(ref _totalExecutions);
                RecordExecution(new ExecutionRecord
                {
                    Id = contextId,
                    Status = ExecutionStatus.Success,
                    Duration = stopwatch.Elapsed,
                    Timestamp = DateTime.Now
                });

                ExecutionCompleted?.Invoke(this, new ExecutionCompletedEventArgs
                {
                    ContextId = contextId,
                    Duration = stopwatch.Elapsed
                });

                if (_enableDetailedLogging)
                    _logger.LogDebug($"[{contextId}] Ejecución completada en {stopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Interlocked.Increment(ref _totalErrors);
                _logger.LogError($"[{contextId}] Error en ejecución: {ex.Message}", ex);

                RecordExecution(new ExecutionRecord
                {
                    Id = contextId,
                    Status = ExecutionStatus.Error,
                    Duration = stopwatch.Elapsed,
                    ErrorMessage = ex.Message,
                    Timestamp = DateTime.Now
                });

                ExecutionFailed?.Invoke(this, new ExecutionFailedEventArgs
                {
                    ContextId = contextId,
                    Exception = ex,
                    Duration = stopwatch.Elapsed
                });

                // Rejects the async waiter only when the exception escaped the action. The null
                // check covers the blocking path and an action that has already completed or
                // cleared the source.
                _taskCompletionSource?.TrySetException(ex);
            }
            finally
            {
                // Runs after both success and failure, so EjecutarYEsperar returns true even when
                // the action threw. Exchange takes the signal and clears it in one step, so each
                // signal is completed once and a later Execute cannot complete a signal that has
                // already been used.
                Interlocked.Exchange(ref _finDeAccion, null)?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Raises a Revit ExternalEvent and BLOCKS until the Revit main thread
        /// has actually finished Execute() — not just until Raise() places the request in
        /// Revit's pending queue.
        /// </summary>
        /// <param name="evento">Pre-registered ExternalEvent bound to this handler instance.</param>
        /// <param name="limite">Maximum wait before declaring timeout. Default 10 minutes.</param>
        /// <returns>True if Execute() completed within the limit, false otherwise or if the event could not be raised.</returns>
        public bool EjecutarYEsperar(ExternalEvent evento, TimeSpan? limite = null)
        {
            // Fresh finish signal per invocation.
            var fin = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before Raise so that an Execute starting right after the request already
            // finds this signal.
            _finDeAccion = fin;

            // Raise only queues the request; Execute runs later on Revit's main thread once Revit
            // processes it.
            var estado = evento.Raise();

            // Possible outcomes:
            //   Accepted        → queued, wait for Execute() to complete
            //   Pending         → already pending; still OK
            //   Denied          → Revit refused the request — caller should skip cycle
            //   TimedOut        → Revit did not accept the request in time — caller should skip cycle
            if (estado != ExternalEventRequest.Accepted && estado != ExternalEventRequest.Pending)
            {
                // Nothing will run; clear the finish signal so it is not left behind.
                Interlocked.CompareExchange(ref _finDeAccion, null, fin);
                // Clears the signal only if it is still this call's signal, so a newer call's
                // signal is not removed.
                return false;
            }

            // Block until Execute() signals completion or the limit expires.
            return fin.Task.Wait(limite ?? TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// Called from within RevitAction to signal successful completion
        /// and return result to awaiting caller.
        /// </summary>
        public void SetRevitActionResult(object result)
        {
            // This happens when no wait is pending, for example when the source was already
            // completed and cleared by an earlier call.
            if (_taskCompletionSource == null)
            {
                _logger.LogWarning("Intento de SetRevitActionResult sin TaskCompletionSource");
                return;
            }

            _taskCompletionSource.TrySetResult(result);
            // Cleared after completion so one request is completed only once; a second call takes
            // the warning branch above.
            _taskCompletionSource = null;
        }

        /// <summary>
        /// Called from within RevitAction to signal error and reject awaiting task.
        /// </summary>
        public void SetRevitActionError(Exception exception)
        {
            // Unlike the success path, a missing source is ignored without logging.
            _taskCompletionSource?.TrySetException(exception);
            _taskCompletionSource = null;
        }

        /// <summary>
        /// Async operation: waits for RevitAction delegate completion.
        /// Must be called BEFORE ExternalEvent.Raise() so completion is tracked.
        /// 
        /// Typical usage pattern:
        /// var task = eventHandler.WaitForRevitActionResult();
        /// externalEvent.Raise();
        /// var result = await task;
        /// 
        /// Auto-cancels via timeout after 30s (default).
        /// </summary>
        public Task<object> WaitForRevitActionResult() =>
            WaitForRevitActionResultAsync<object>();

        /// <summary>
        /// Typed async operation with configurable timeout and cancellation.
        /// Provides full control over execution wait behavior.
        /// 
        /// <example>
        /// using var cts = new CancellationTokenSource();
        /// var result = await eventHandler.WaitForRevitActionResultAsync&lt;string&gt;(
        ///     timeout: TimeSpan.FromSeconds(60),
        ///     cancellationToken: cts.Token);
        /// </example>
        /// </summary>
        /// <typeparam name="T">Expected result type</typeparam>
        /// <param name="timeout">Maximum wait time (default: 30 seconds)</param>
        /// <param name="cancellationToken">Optional cancellation token for graceful shutdown</param>
        /// <returns>Awaitable task with cast result</returns>
        /// <exception cref="TimeoutException">If operation exceeds timeout</exception>
        /// <exception cref="OperationCanceledException">If cancellation requested</exception>
        public async Task<T> WaitForRevitActionResultAsync<T>(
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default)
        {
            // A null timeout becomes the 30-second default.
            timeout ??= _defaultTimeout;
            var contextId = Guid.NewGuid().ToString("N");

            // Create execution context for this request
            _currentContext = new ExecutionContext { Id = contextId };

            try
            {
                // Each call installs a new source, so only the most recent wait is completed by
                // SetRevitActionResult, SetRevitActionError or Execute.
                _taskCompletionSource = new TaskCompletionSource<object>();
                // The local copy keeps the cancellation callback tied to this request's source
                // even after the field is cleared or replaced.
                var completionSource = _taskCompletionSource;

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The linked token fires either when the caller's token is cancelled or when
                    // the timeout expires, whichever comes first.
                    cts.CancelAfter(timeout.Value);
                    // Cancelling the source makes the await below throw TaskCanceledException,
                    // which the catch handles as an OperationCanceledException.
                    cts.Token.Register(() => completionSource.TrySetCanceled());

                    try
                    {
                        var result = await _taskCompletionSource.Task.ConfigureAwait(false);
                        // An exact type match is returned as is. A non-null result with a
                        // primitive T goes through Convert.ChangeType, so a boxed int 5 with T =
                        // double gives 5.0. Any other mismatch gives default(T), so an int result
                        // with T = string gives null.
                        return result is T typed ? typed 
                               : (result != null && typeof(T).IsPrimitive)
                                   ? (T)Convert.ChangeType(result, typeof(T))
                                   : default;
                    }
                    catch (OperationCanceledException)
                    {
                        // If the caller's token is not cancelled, the cancellation came from the
                        // timer, so it is treated as a timeout.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // Timeout occurred
                            Interlocked.Increment(ref _totalTimeouts);
                            // The recorded duration is the configured timeout, not a measured
                            // time.
                            RecordExecution(new ExecutionRecord
                            {
                                Id = contextId,
                                Status = ExecutionStatus.Timeout,
                                Duration = timeout.Value,
                                Timestamp = DateTime.Now
                            });

                            var timeoutEx = new TimeoutException(
                                $"Ejecución de Revit excedió timeout: {timeout.Value.TotalSeconds}s");
                            // Event handlers run before the exception is thrown, on the waiting
                            // thread.
                            ExecutionTimeout?.Invoke(this, new ExecutionTimeoutEventArgs
                            {
                                ContextId = contextId,
                                Timeout = timeout.Value
                            });

                            throw timeoutEx;
                        }

                        // A cancellation requested by the caller is rethrown unchanged, with no
                        // record and no counter update.
                        throw;
                    }
                }
            }
            finally
            {
                // Cleared on every exit, so an Execute that arrives after a timeout uses a new id
                // instead of the expired one.
                _currentContext = null;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Records execution for telemetry and diagnostics.
        /// Maintains rolling history of last 1000 executions.
        /// </summary>
        private void RecordExecution(ExecutionRecord record)
        {
            if (!_enableTelemetry)
                return;

            // Enqueue first and trim afterwards: the 1001st record pushes out the oldest one.
            _executionHistory.Enqueue(record);

            // Keep only last 1000 records (prevent memory leak)
            while (_executionHistory.Count > 1000)
            {
                _executionHistory.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Validates UIApplication is active and has valid context.
        /// </summary>
        private void ValidateUIApplication(UIApplication app)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            // Execute relies on this to fail early when Revit has no open document, rather than
            // failing inside the action.
            if (app.ActiveUIDocument == null)
                throw new InvalidOperationException("No hay documento activo en Revit");
        }

        #endregion

        #region IExternalEventHandler Implementation

        /// <inheritdoc />
        public string GetName() => "Chat External Event Handler (Premium)";

        /// <summary>
        /// Cleanup resources.
        /// Safe to call multiple times (idempotent).
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _semaphore?.Dispose();
            // Drops the reference without completing the source, so a pending waiter ends only
            // through its timeout or its token.
            _taskCompletionSource = null;

            _disposed = true;
            // The flag is set before logging, so a second call returns immediately without logging
            // again.
            _logger?.LogInfo("RevitExternalEventHandler disposed");
        }

        #endregion
    }

    #region Supporting Classes

    /// <summary>
    /// Execution context tracking individual operation.
    /// </summary>
    internal class ExecutionContext
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Set when the context is created, at the start of a wait.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Record of executed operation for telemetry.
    /// </summary>
    public class ExecutionRecord
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Success and Error come from Execute; Timeout comes from the async wait.
        /// </summary>
        public ExecutionStatus Status { get; set; }
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Stays empty except on error records.
        /// </summary>
        public string ErrorMessage { get; set; } = "";
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Event args for successful execution.
    /// </summary>
    public class ExecutionCompletedEventArgs : EventArgs
    {
        public string ContextId { get; set; } = "";
        public TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// Event args for execution failure.
    /// </summary>
    public class ExecutionFailedEventArgs : EventArgs
    {
        public string ContextId { get; set; } = "";
        public Exception Exception { get; set; }
        public TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// Event args for execution timeout.
    /// </summary>
    public class ExecutionTimeoutEventArgs : EventArgs
    {
        public string ContextId { get; set; } = "";
        public TimeSpan Timeout { get; set; }
    }

    /// <summary>
    /// Default no-op implementation of IRevitEventLogger.
    /// </summary>
    public class DefaultRevitEventLogger : IRevitEventLogger
    {
        /// <summary>
        /// Every method does nothing, so a handler built without a logger produces no log output.
        /// </summary>
        public void LogInfo(string message) { }
        public void LogDebug(string message) { }
        public void LogWarning(string message, Exception ex = null) { }
        public void LogError(string message, Exception ex) { }
    }
    #endregion
}
