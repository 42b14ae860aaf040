/*
 * Sends queries to a local HTTP inference server and wraps each outcome in a Result, retrying
 * timeouts, connection failures and 503 replies with a delay that grows with the attempt number.
 * One HttpClient, built in the constructor with its base address and timeout taken from the
 * settings, serves both the POST to /infer and the GET to /health. The health check is also what
 * the start routine polls after it launches the server script as a child process. The handle to
 * that process is the only state that changes between calls. StopServer kills it, and Dispose
 * stops it and then releases the process and the HTTP client.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelmeBex.Helpers.Chat;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// HTTP client for the offline inference server.
    /// Implements <see cref="IOfflineModeService"/>.
    /// </summary>
    public class OfflineModeService : IOfflineModeService, IDisposable
    {
        /// <summary>
        /// Its Timeout applies to each request. When it expires, the call throws a
        /// TaskCanceledException even though the caller did not cancel, and InferAsync treats that
        /// as a retryable timeout.
        /// </summary>
        private readonly HttpClient      _httpClient;
        private readonly OfflineModeSettings _settings;
        private readonly ILogger<OfflineModeService>? _logger;
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// Stays null until StartServerAsync runs, and is kept across calls so that a second start
        /// finds a running server and reuses it.
        /// </summary>
        private Process? _serverProcess;
        private bool    _disposed;

        public OfflineModeService(
            OfflineModeSettings?            settings = null,
            ILogger<OfflineModeService>?    logger   = null)
        {
            // Null settings fall back to defaults. The Uri constructor throws here if
            // InferenceServerUrl is malformed.
            _settings = settings ?? new OfflineModeSettings();
            _logger   = logger;

            _httpClient = new HttpClient
            {
                BaseAddress = new System.Uri(_settings.InferenceServerUrl),
                Timeout     = TimeSpan.FromMilliseconds(_settings.InferenceTimeoutMs),
            };
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // Camel case maps C# property names to camelCase JSON keys in both directions. Null
            // properties, such as an absent BimContext, are left out of the request body.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition      = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                WriteIndented               = false,
            };

            _logger?.LogInformation("OfflineModeService initialized — server: {Url}",
                _settings.InferenceServerUrl);
        }

        // ═══════════════════════════════════════════════════════════════════════
        // IOfflineModeService
        // ═══════════════════════════════════════════════════════════════════════

        public async Task<Result<TransformerResponse>> InferAsync(
            string               query,
            BimInferenceContext? bimContext   = null,
            CancellationToken    cancellationToken = default)
        {
            // An empty or whitespace query fails before any network call is made.
            if (string.IsNullOrWhiteSpace(query))
                return Result<TransformerResponse>.Failure("La consulta no puede estar vacía.", "EMPTY_QUERY");

            // Build request body
            var request = new InferRequestBody
            {
                Query      = query,
                BimContext = bimContext,
                MaxTokens  = _settings.DefaultMaxTokens,
                Temperature = _settings.DefaultTemperature
            };

            // The loop runs while attempts <= MaxRetries, so there are MaxRetries + 1 tries in
            // total. For example, with MaxRetries 2 the attempts are numbered 1, 2 and 3.
            int attempts = 0;
            Exception? lastException = null;

            while (attempts <= _settings.MaxRetries)
            {
                try
                {
                    // Incremented before the request, so the log lines, the delays and the catch
                    // blocks all see the number of the current attempt.
                    attempts++;
                    _logger?.LogDebug("Inference attempt {Attempt}/{Max} for query: {Query}",
                        attempts, _settings.MaxRetries + 1,
                        query.Length > 80 ? query.Substring(0, 80) + "..." : query);

                    var json = JsonSerializer.Serialize(request, _jsonOptions);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // The leading slash makes "/infer" root-relative, so it replaces any path part
                    // of the BaseAddress.
                    using var response = await _httpClient.PostAsync("/infer", content, cancellationToken)
                                                           .ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        _logger?.LogWarning("Inference server returned {StatusCode}: {Body}",
                            (int)response.StatusCode, errorBody);

                        // 503 = model still loading — retry
                        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                            && attempts <= _settings.MaxRetries)
                        {
                            // The backoff is linear: with RetryDelayMs 1000, the waits are 1000 ms
                            // and then 2000 ms. The attempts check makes a 503 on the last attempt
                            // fall through to SERVER_ERROR. Any other non-success status fails at
                            // once without a retry. Caller cancellation during this delay is
                            // caught below and gives CANCELLED.
                            await Task.Delay(_settings.RetryDelayMs * attempts, cancellationToken)
                                      .ConfigureAwait(false);
                            continue;
                        }

                        return Result<TransformerResponse>.Failure(
                            $"Servidor de inferencia respondió con {(int)response.StatusCode}: {errorBody}",
                            "SERVER_ERROR");
                    }

                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Returns null only for a JSON null literal. Malformed JSON throws a
                    // JsonException, which the general catch logs before the request is retried.
                    var serverResponse = JsonSerializer.Deserialize<TransformerResponse>(responseJson, _jsonOptions);

                    if (serverResponse == null)
                        return Result<TransformerResponse>.Failure(
                            "Respuesta del servidor no se pudo deserializar.", "DESERIALIZE_ERROR");

                    _logger?.LogInformation(
                        "Inference OK — tokens={Tokens}, confidence={Confidence:F2}, time={Time:F0}ms, device={Device}",
                        serverResponse.TokensGenerated,
                        serverResponse.Confidence,
                        serverResponse.InferenceTimeMs,
                        serverResponse.Device);

                    return Result<TransformerResponse>.Success(serverResponse);
                }
                catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The filter separates caller cancellation, which ends the loop with no retry,
                    // from an HttpClient timeout, which throws the same exception type.
                    _logger?.LogInformation("Inference cancelled by caller");
                    return Result<TransformerResponse>.Failure("Inferencia cancelada.", "CANCELLED");
                }
                catch (TaskCanceledException ex)
                {
                    lastException = ex;
                    _logger?.LogWarning("Inference timed out (attempt {Attempt})", attempts);
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;
                    _logger?.LogWarning(ex, "Inference server unreachable (attempt {Attempt}): {Message}",
                        attempts, ex.Message);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    _logger?.LogError(ex, "Unexpected inference error (attempt {Attempt})", attempts);
                }

                // The same linear delay follows every caught exception and is skipped after the
                // final attempt. This delay sits outside the try, so caller cancellation here
                // propagates as a TaskCanceledException instead of returning CANCELLED.
                if (attempts <= _settings.MaxRetries)
                    await Task.Delay(_settings.RetryDelayMs * attempts, cancellationToken)
                              .ConfigureAwait(false);
            }

            // Reached only when every attempt ended in an exception, so lastException is set. The
            // fallback exception is used only when a negative MaxRetries keeps the loop from
            // running at all.
            var errorMsg = $"Inferencia offline falló después de {_settings.MaxRetries + 1} intentos.";
            _logger?.LogError(lastException, errorMsg);
            return Result<TransformerResponse>.Failure(lastException ?? new Exception(errorMsg));
        }

        public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The linked source ends the check on caller cancellation or after
                // HealthCheckTimeoutMs, whichever comes first. The HttpClient timeout still
                // applies as an outer limit.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(_settings.HealthCheckTimeoutMs);

                using var response = await _httpClient.GetAsync("/health", cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return false;

                var json   = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var health = JsonSerializer.Deserialize<HealthCheckResponse>(json, _jsonOptions);
                // The server counts as available only if it answers with success and reports that
                // the model is loaded. A server that is up but still loading the model gives
                // false.
                return health?.ModelLoaded ?? false;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Inference server health check failed");
                // Every failure, including a timeout, cancellation or bad JSON, maps to false.
                // Callers therefore cannot tell a server that is down from one that failed to
                // answer in time.
                return false;
            }
        }

        public async Task<bool> StartServerAsync(CancellationToken cancellationToken = default)
        {
            if (!_settings.AutoStartServer || string.IsNullOrEmpty(_settings.ServerScriptPath))
            {
                _logger?.LogWarning("Auto-start disabled or no script path configured");
                return false;
            }

            try
            {
                // A process that has already exited is replaced by a new launch rather than
                // reported as running.
                if (_serverProcess != null && !_serverProcess.HasExited)
                {
                    _logger?.LogInformation("Inference server already running (PID {Pid})", _serverProcess.Id);
                    return true;
                }

                _logger?.LogInformation("Starting inference server: {Script}", _settings.ServerScriptPath);
                // Runs "python" as found on the PATH, with the script path wrapped in quotes and
                // any quotes inside it backslash-escaped. UseShellExecute must be false for the
                // output streams to be redirected.
                _serverProcess?.Dispose();
                _serverProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName               = "python",
                        Arguments              = $"\"{_settings.ServerScriptPath.Replace("\"", "\\\"")}\"",
                        UseShellExecute        = false,
                        CreateNoWindow         = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError  = true,
                    },
                    EnableRaisingEvents = true
                };

                try
                {
                    _serverProcess.Start();
                }
                catch
                {
                    _serverProcess.Dispose();
                    _serverProcess = null;
                    throw;
                }
                _serverProcess.BeginOutputReadLine();
                _serverProcess.BeginErrorReadLine();
                _logger?.LogInformation("Inference server started (PID {Pid})", _serverProcess.Id);

                // Poll for readiness (up to 30 s)
                for (int i = 0; i < 30; i++)
                {
                    // Each check comes after a one-second wait, so readiness is detected after at
                    // least one second and within about 30 checks. Cancellation throws here and is
                    // caught below, which returns false.
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                    if (await IsAvailableAsync(cancellationToken).ConfigureAwait(false))
                    {
                        _logger?.LogInformation("Inference server is ready");
                        return true;
                    }
                }

                _logger?.LogWarning("Inference server started but not responding after 30s");
                // The process is left running after this timeout. StopServer or Dispose ends it
                // later.
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to start inference server");
                return false;
            }
        }

        public void StopServer()
        {
            // Acts only on a process this instance started itself, and does nothing if that
            // process has already exited.
            if (_serverProcess != null && !_serverProcess.HasExited)
            {
                try
                {
                    _serverProcess.Kill();
                    // Waits at most five seconds and then returns whether or not the process has
                    // exited.
                    _serverProcess.WaitForExit(5000);
                    _logger?.LogInformation("Inference server stopped");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Error stopping inference server");
                }
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // Dispose
        // ═══════════════════════════════════════════════════════════════════════

        public void Dispose()
        {
            // The flag makes a second Dispose call a no-op.
            if (_disposed) return;
            _disposed = true;

            // The server is stopped before its Process object is disposed, because StopServer
            // reads HasExited and calls Kill on that object.
            StopServer();
            _serverProcess?.Dispose();
            _httpClient.Dispose();

            GC.SuppressFinalize(this);
        }
    }
}
