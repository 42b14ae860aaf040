/*
 * Collects log entries from any thread into a lock-free queue and writes them to its sinks from
 * one background loop, so callers of Log never wait on disk. Each entry carries the calling
 * thread's current LogScope text, captured when it is logged. The loop wakes every second and
 * hands each sink a batch of at most 100 entries. Dispose stops the loop, drains the queue
 * synchronously in repeated batches, then disposes the sinks. One shared instance is built lazily
 * on first use of Instance.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Logger estructurado con buffer en memoria, escritura asíncrona y múltiples sinks.
    /// Implementa ILogger de Microsoft.
    /// </summary>
    public sealed class StructuredLogger : IDisposable, ILogger
    {
        // Singleton
        private static readonly Lazy<StructuredLogger> _instance =
            new Lazy<StructuredLogger>(() => new StructuredLogger());

        /// <summary>
        /// Lazy&lt;T&gt; is thread-safe by default, so concurrent first calls still build one
        /// logger and start one flush loop.
        /// </summary>
        public static StructuredLogger Instance => _instance.Value;

        // Buffer y sinks
        private readonly ConcurrentQueue<LogEntry> _buffer = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Both sinks are added in the constructor before the loop starts, and the loop reads this
        /// list only under _lockObj.
        /// </summary>
        private readonly List<ILogSink> _sinks = new List<ILogSink>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _flushTask;
        private bool _isDisposed;
        private readonly object _lockObj = new object();
        /// <summary>
        /// Volatile, so a level set on one thread is seen by threads calling IsEnabled without a
        /// lock.
        /// </summary>
        private volatile LogLevel _minimumLevel = LogLevel.Information;

        // Propiedad para configurar nivel
        public LogLevel MinimumLevel
        {
            get => _minimumLevel;
            set => _minimumLevel = value;
        }

        // Cantidad de logs en buffer
        public int BufferCount => _buffer.Count;

        /// <summary>
        /// The log path is computed once here, so the dated file name keeps the creation day for
        /// the logger's whole lifetime.
        /// </summary>
        private StructuredLogger()
        {
            // Sink por defecto: archivo
            _sinks.Add(new FileSink(GetDefaultLogPath()));
            _sinks.Add(new DebugSink());

            // Task que flush cada 1 segundo
            _flushTask = Task.Run(FlushLoopAsync, _cts.Token);
        }

        // ILogger implementation
        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // The level is checked before the formatter runs, so disabled levels cost no
            // formatting.
            if (!IsEnabled(logLevel)) return;

            // Scope is read now on the calling thread, not later on the flush thread, so the entry
            // keeps the caller's scope chain.
            var entry = new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Scope = LogScope.Actual,
                Level = logLevel,
                EventId = eventId,
                Message = formatter(state, exception),
                Exception = exception,
                ThreadId = Thread.CurrentThread.ManagedThreadId,
                Properties = ExtractProperties(state)
            };

            // Only queued here; nothing is written until the next flush tick or Dispose.
            _buffer.Enqueue(entry);
        }

        /// <summary>
        /// Ordering follows the LogLevel enum values: with the default Information, Trace and Debug
        /// are dropped and Warning, Error and Critical pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _minimumLevel;

        public IDisposable BeginScope<TState>(TState state)
        {
            // Dispose the returned scope on the same thread, in reverse order of creation, to
            // restore the previous scope text.
            return new LogScope(state?.ToString());
        }

        // Helper methods
        public void Info(string message, params object[] args)
        {
            LogFormatted(LogLevel.Information, message, args);
        }

        public void Error(string message, Exception ex = null, params object[] args)
        {
            LogFormatted(LogLevel.Error, message, args, ex);
        }

        public void Debug(string message, params object[] args)
        {
            LogFormatted(LogLevel.Debug, message, args);
        }

        private void LogFormatted(LogLevel level, string message, object[] args, Exception ex = null)
        {
            string formatted;
            try
            {
                // Example: "Loaded {0} walls" with the argument 12 gives "Loaded 12 walls"; with
                // no arguments the text is used as is and its braces are never parsed.
                formatted = args.Length > 0 ? string.Format(message, args) : message;
            }
            catch
            {
                // A malformed placeholder makes string.Format throw, so the raw template is logged
                // and the entry is kept.
                formatted = message;
            }

            // The formatted text is the state and the formatter returns it unchanged; a string
            // yields no extracted properties.
            Log(level, default, formatted, ex, (s, _) => s);
        }

        private Dictionary<string, object> ExtractProperties<TState>(TState state)
        {
            var props = new Dictionary<string, object>();
            // Only states that enumerate key/value pairs add properties; a duplicate key keeps its
            // last value.
            if (state is IEnumerable<KeyValuePair<string, object>> kvps)
            {
                foreach (var kvp in kvps)
                {
                    props[kvp.Key] = kvp.Value;
                }
            }
            return props;
        }

        private string GetDefaultLogPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logDir = Path.Combine(appData, "Evvilin", "Chat", "Logs");
            // Creates any missing folders in the chain and does nothing if they already exist.
            Directory.CreateDirectory(logDir);
            return Path.Combine(logDir, $"chat_{DateTime.Now:yyyyMMdd}.log");
        }

        /// <summary>
        /// Loop de flush en background thread (no UI, no CPU intensive).
        /// </summary>
        private async Task FlushLoopAsync()
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token ends this delay with OperationCanceledException, which
                    // leaves the loop.
                    await Task.Delay(1000, _cts.Token);  // Flush cada 1 segundo
                    await ProcessBufferAsync();
                }
                catch (OperationCanceledException)
                {
                    break;  // cancellation esperada al Dispose
                }
                catch (Exception ex)
                {
                    // Fallback silencioso si logger falla (no cascadear)
                    Diagnostics2.ErrorLogger.LogException("Chat", "StructuredLogger.FlushLoopAsync", ex);
                }
            }
        }

        /// <summary>
        /// Procesa y escribe logs acumulados a sinks.
        /// </summary>
        private async Task ProcessBufferAsync()
        {
            var batch = new List<LogEntry>();

            // Dequeue hasta 100 entries
            while (_buffer.TryDequeue(out var entry))
            {
                batch.Add(entry);
                // Caps a tick at 100 entries, so a backlog drains at up to 100 entries a second;
                // Dispose loops to take the rest.
                if (batch.Count >= 100) break;
            }

            if (batch.Count == 0) return;

            // Escribir a cada sink (tolerancia a fallos)
            List<ILogSink> sinksSnapshot;
            lock (_lockObj)
            {
                // Copying under the lock lets the awaits below run without holding it, because a
                // lock body cannot contain an await.
                sinksSnapshot = new List<ILogSink>(_sinks);
            }

            foreach (var sink in sinksSnapshot)
            {
                try
                {
                    // Every sink gets the same batch; a failing sink is recorded and the others
                    // still run, but its batch is not retried.
                    await sink.WriteAsync(batch);
                }
                catch (Exception ex)
                {
                    // Fallback: registra el fallo sin cascadear
                    Diagnostics2.ErrorLogger.LogException("Chat", "StructuredLogger.ProcessBufferAsync", ex);
                }
            }
        }

        /// <summary>
        /// Dispose cleanup.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;

            _cts.Cancel();
            try
            {
                // Gives the loop up to five seconds to stop; anything still queued is drained
                // below.
                _flushTask.Wait(TimeSpan.FromSeconds(5));  // Esperar hasta 5s para flush final
            }
            catch (Exception ex)
            {
                // Silencioso en dispose (no lanzar)
                Diagnostics2.ErrorLogger.LogException("Chat", "StructuredLogger.Dispose", ex);
            }

            do
            {
                // Repeating until the queue is empty covers backlogs larger than one 100-entry
                // batch.
                ProcessBufferAsync().GetAwaiter().GetResult();  // Flush final
            }
            while (!_buffer.IsEmpty);

            // Sinks are disposed only after the final drain, so the file sink's semaphore is still
            // usable during it.
            foreach (var sink in _sinks)
            {
                (sink as IDisposable)?.Dispose();
            }

            _cts.Dispose();
            _isDisposed = true;
        }
    }
}
