/*
 * Decides whether the internet is reachable and caches the answer for a few seconds. IsOnlineAsync
 * serves a fresh cached value without locking; otherwise CheckAndCacheAsync runs one check at a
 * time under a semaphore. That check pings each configured host, falls back to HTTP HEAD requests
 * when no ping succeeds, stores the result with a new expiry, and raises ConnectivityChanged only
 * when the result differs from the last one. ConnectivitySettings supplies hosts, URLs and
 * timeouts, and ConnectivityChangedEventArgs carries the result, the latency and the detection
 * method to subscribers.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Checks internet connectivity to decide between Gemini (Cloud) and Vosk + CommonResponses (Offline).
    /// Pings first, then falls back to a lightweight HTTP HEAD to verify actual internet access, not just adapter status.
    /// </summary>
    public class ConnectivityChecker : IConnectivityChecker, IDisposable
    {
        private readonly ConnectivitySettings _settings;
        private readonly ILogger<ConnectivityChecker> _logger;
        /// <summary>
        /// One client is shared by every HTTP check; its timeout is fixed from the settings here
        /// and it is released in Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;

        // Cache state
        private volatile bool _cachedResult;
        /// <summary>
        /// MinValue makes the first call always run a real check.
        /// </summary>
        private DateTime _cacheExpiry = DateTime.MinValue;
        /// <summary>
        /// Allows only one check at a time; the cache fields are written only while it is held.
        /// </summary>
        private readonly SemaphoreSlim _checkLock = new(1, 1);

        // Track state transitions for logging and event
        private bool _previousState;

        /// <summary>
        /// Reads the cache without checking expiry or starting a check, so it stays false until a
        /// check has found the network online.
        /// </summary>
        public bool LastKnownState => _cachedResult;

        /// <summary>
        /// Raised on the thread that ran the check, while the semaphore is still held.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

        public ConnectivityChecker(ConnectivitySettings? settings = null, ILogger<ConnectivityChecker>? logger = null)
        {
            _settings = settings ?? new ConnectivitySettings();
            _logger = logger!;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(_settings.HttpCheckTimeoutMs)
            };

            _logger?.LogInformation(
                "ConnectivityChecker initialized — cache={CacheSec}s, timeout={TimeoutMs}ms",
                _settings.CacheDurationSeconds,
                _settings.PingTimeoutMs);
        }

        /// <summary>
        /// Returns true if internet is available, false if offline.
        /// Ping-first, with HTTP HEAD as fallback.
        /// Caches result for performance. Thread-safe — uses SemaphoreSlim to prevent race conditions.
        /// </summary>
        public async Task<bool> IsOnlineAsync(CancellationToken cancellationToken = default)
        {
            // Lock-free fast path. With the default 30-second cache, calls within 30 s of the last
            // check never touch the network.
            if (DateTime.UtcNow < _cacheExpiry)
            {
                _logger?.LogDebug("Connectivity (cached): {State}", _cachedResult);
                return _cachedResult;
            }

            // Any trigger other than "forced-refresh" lets the re-check under the lock return a
            // cache that another caller has just refreshed.
            return await CheckAndCacheAsync("cached-check", cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Thread-safe check with cache update and state-transition event.
        /// Fail-fast: if lock is contended, return cachedResult after a short wait instead of blocking.
        /// </summary>
        private async Task<bool> CheckAndCacheAsync(string trigger, CancellationToken cancellationToken)
        {
            // Fail-fast: if lock is already held by first-boot or another check,
            // don't block — return whatever we have.
            bool acquired = await _checkLock.WaitAsync(100, cancellationToken).ConfigureAwait(false);
            // After 100 ms of contention the caller gets the current cached value, which is false
            // if no check has finished yet. A cancelled token makes WaitAsync throw instead.
            if (!acquired)
            {
                return _cachedResult;
            }

            try
            {
                // Double-check: a check that finished while this caller waited has already
                // refreshed the cache.
                if (trigger != "forced-refresh" && DateTime.UtcNow < _cacheExpiry)
                {
                    return _cachedResult;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                bool isOnline;
                string method;

                if (_settings.UsePing)
                {
                    isOnline = await TryPingAsync(cancellationToken).ConfigureAwait(false);
                    method = "icmp-ping";
                }
                else
                {
                    isOnline = false;
                    // This label is always overwritten below, because isOnline is false here.
                    method = "skipped-ping";
                }

                // HTTP runs only when ping failed or was skipped, so the method ends as
                // "icmp-ping", "http-head" or "all-failed". With the defaults, the worst case is
                // about 500 ms of ping plus 2 × 2000 ms of HTTP, roughly 4.5 s.
                if (!isOnline)
                {
                    isOnline = await TryHttpCheckAsync(cancellationToken).ConfigureAwait(false);
                    method = isOnline ? "http-head" : "all-failed";
                }

                sw.Stop();

                _cachedResult = isOnline;
                // Offline results are cached for the same duration as online ones.
                _cacheExpiry = DateTime.UtcNow.AddSeconds(_settings.CacheDurationSeconds);

                // _previousState starts false, so the first check that finds the network online
                // raises the event and a first offline result raises nothing.
                if (_cachedResult != _previousState)
                {
                    _logger?.LogInformation(
                        "Connectivity changed: {PrevState} → {NewState} (method={Method}, latency={Latency}ms)",
                        _previousState ? "ONLINE" : "OFFLINE",
                        _cachedResult ? "ONLINE" : "OFFLINE",
                        method, sw.ElapsedMilliseconds);

                    var args = new ConnectivityChangedEventArgs(isOnline, sw.ElapsedMilliseconds, method);
                    // The state is updated before handlers run, so a throwing handler cannot make
                    // the same transition fire again. The cache is already fresh, so a handler
                    // calling IsOnlineAsync gets the cached value instead of waiting on the lock.
                    _previousState = _cachedResult;
                    try { ConnectivityChanged?.Invoke(this, args); }
                    catch (Exception ex) { _logger?.LogWarning(ex, "Error in ConnectivityChanged event handler"); }
                }
                else
                {
                    _logger?.LogDebug(
                        "Connectivity: {State} (method={Method}, latency={Latency}ms)",
                        _cachedResult ? "ONLINE" : "OFFLINE",
                        method, sw.ElapsedMilliseconds);
                }

                return _cachedResult;
            }
            finally
            {
                // Reached only after a successful acquire, because the early return above sits
                // outside the try.
                _checkLock.Release();
            }
        }

        /// <summary>
        /// Tries the hosts in order, and the first Success reply wins. Other statuses and
        /// exceptions move on to the next host, and an empty host list returns false. The token is
        /// checked only between hosts, so a ping in flight can run up to PingTimeoutMs.
        /// </summary>
        private async Task<bool> TryPingAsync(CancellationToken cancellationToken)
        {
            foreach (string host in _settings.PingHosts)
            {
                if (cancellationToken.IsCancellationRequested) return false;

                try
                {
                    using var ping = new System.Net.NetworkInformation.Ping();
                    var reply = await ping.SendPingAsync(host, _settings.PingTimeoutMs)
                        .ConfigureAwait(false);

                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        _logger?.LogDebug("Ping OK to {Host}: {RoundTrip}ms", host, reply.RoundtripTime);
                        return true;
                    }
                }
                catch (System.Net.NetworkInformation.PingException ex)
                {
                    _logger?.LogDebug(ex, "Ping failed to {Host}", host);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Ping error to {Host}", host);
                }
            }

            return false;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (_disposed) return;
            _disposed = true;

            _checkLock.Dispose();
            _httpClient.Dispose();
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        /// <summary>
        /// Lightweight HTTP HEAD check — tries multiple endpoints to verify real internet access.
        /// </summary>
        private async Task<bool> TryHttpCheckAsync(CancellationToken cancellationToken)
        {
            // Same shape as the ping loop: the first URL that answers wins, a failure moves on,
            // and an empty list returns false.
            foreach (string url in _settings.HttpCheckUrls)
            {
                if (cancellationToken.IsCancellationRequested) return false;

                try
                {
                    // Combines the caller's token with a per-URL deadline, so one slow endpoint
                    // cannot use up the whole wait.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(_settings.HttpCheckTimeoutMs);

                    using var req = new HttpRequestMessage(HttpMethod.Head, url);
                    // ResponseHeadersRead completes once headers arrive, so no body is downloaded.
                    using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                        .ConfigureAwait(false);

                    _logger?.LogDebug(
                        "HTTP HEAD {Url}: {StatusCode}",
                        url, (int)resp.StatusCode);

                    // Any response counts as online, whatever its status code, because only
                    // reaching a server is being tested.
                    return true;
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "HTTP check failed for {Url}", url);
                }
            }

            return false;
        }
    }

    // ───────────────────────────────────────────────
    // Supporting types
    // ───────────────────────────────────────────────

    public class ConnectivitySettings
    {
        /// <summary>
        /// Applies to each host separately.
        /// </summary>
        public int PingTimeoutMs { get; set; } = 500;
        /// <summary>
        /// Also sets how long a stale value is served to callers that lose the lock race.
        /// </summary>
        public int CacheDurationSeconds { get; set; } = 30;
        public string[] PingHosts { get; set; } = { "8.8.8.8" }; // Google DNS
        public string[] HttpCheckUrls { get; set; } = {
            "https://www.google.com",
            "https://generativelanguage.googleapis.com"
        };
        /// <summary>
        /// Used both as HttpClient.Timeout at construction and as the per-request deadline, so a
        /// change after construction affects only the latter.
        /// </summary>
        public int HttpCheckTimeoutMs { get; set; } = 2000;
        /// <summary>
        /// When false, every check goes straight to HTTP.
        /// </summary>
        public bool UsePing { get; set; } = true;
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        /// <summary>True = ONLINE (Gemini available), False = OFFLINE (Vosk mode).</summary>
        public bool IsOnline { get; }

        /// <summary>Timestamp of the state transition.</summary>
        public DateTime Timestamp { get; }

        /// <summary>How long the check took (ms) — useful for diagnostics.</summary>
        public long LatencyMs { get; }

        /// <summary>Which method decided the state: "icmp-ping", "http-head", or "all-failed".</summary>
        public string DetectionMethod { get; }

        public ConnectivityChangedEventArgs(bool isOnline, long latencyMs, string detectionMethod)
        {
            IsOnline = isOnline;
            // UTC, taken when the args are built, that is, after the check has finished.
            Timestamp = DateTime.UtcNow;
            LatencyMs = latencyMs;
            DetectionMethod = detectionMethod;
        }
    }
}
