/*
 * Routes each chat query to either a cloud chat service or a local inference service, and converts
 * either reply into one ChatResponse. ProcessQueryAsync rejects blank queries and dispatches on
 * the current mode to the online, offline or auto path. After that it stamps the elapsed time and
 * updates counters only when the result succeeded. The auto path asks the connectivity checker on
 * every call and tries online first when the system is online and a cloud service exists; settings
 * decide whether a failure then falls back to offline. Route labels are remembered so that
 * ModeChanged fires only when the label differs from the previous one, and query failures come
 * back as Result values rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelmeBex.Helpers.Chat;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat;

/// <summary>
/// Implementación concreta de <see cref="IChatModeRouter"/>.
///
/// Orquesta el routing dinámico entre los dos servicios de IA:
/// <list type="bullet">
///   <item><description>
///     <b>Servicio de IA en la nube</b> (online) vía <c>AIRevitService.ChatAsync()</c>
///   </description></item>
///   <item><description>
///     <b>Red neuronal local</b> (offline) vía <c>IOfflineModeService.InferAsync()</c>
///   </description></item>
/// </list>
///
/// Patrones utilizados:
///   - Strategy: selección de backend según modo
///   - Chain of Responsibility: mejor esfuerzo con fallback graceful
///   - Event Publisher: notificaciones de cambio de modo
/// </summary>
public class ChatModeRouter : IChatModeRouter
{
    // ─── Dependencies ───
    private readonly IConnectivityChecker _connectivity;
    /// <summary>
    /// Required local backend; the constructor rejects null, so the offline paths never need a null
    /// check.
    /// </summary>
    private readonly IOfflineModeService _offlineService;
    /// <summary>
    /// May be null; Auto then always goes offline and ForceOnline returns NO_ONLINE_SERVICE.
    /// </summary>
    private readonly AIRevitService? _onlineService;
    private readonly ILogger<ChatModeRouter>? _logger;
    /// <summary>
    /// Never null after construction, because missing settings are replaced by defaults.
    /// </summary>
    private readonly ChatModeRouterSettings _settings;

    // ─── Metrics ───
    private long _totalQueries;
    /// <summary>
    /// Incremented only when a query's final result is successful, so the difference from
    /// _totalQueries gives the failed queries.
    /// </summary>
    private long _successfulQueries;
    /// <summary>
    /// Counts successful cloud replies only; failed or timed-out online attempts are not included.
    /// </summary>
    private long _onlineQueries;
    /// <summary>
    /// Counts every successful local inference, including fallback replies and replies below the
    /// confidence threshold.
    /// </summary>
    private long _offlineQueries;
    /// <summary>
    /// Incremented before the fallback inference runs, so it counts fallback attempts whether or
    /// not the local model then succeeds.
    /// </summary>
    private long _fallbackCount;
    /// <summary>
    /// Running sum in milliseconds of the elapsed time of successful queries only.
    /// </summary>
    private double _totalProcessingTime;

    // ─── State ───
    private volatile ChatRouterMode _currentMode = ChatRouterMode.Auto;
    /// <summary>
    /// Starts as "none", so the first auto-routed query always raises ModeChanged, for example none
    /// → online.
    /// </summary>
    private string _lastActiveMode = "none";

    /// <summary>
    /// Modo actual del router.
    /// </summary>
    public ChatRouterMode CurrentMode => _currentMode;

    /// <summary>
    /// Se dispara cuando cambia el servicio usado para responder.
    /// </summary>
    public event EventHandler<ModeChangedEventArgs>? ModeChanged;

    /// <summary>
    /// Inicializa una nueva instancia del chat mode router.
    /// </summary>
    /// <param name="connectivity">
    /// Servicio que verifica si el sistema tiene conexión a internet.
    /// Implementa <see cref="IConnectivityChecker"/>.
    /// </param>
    /// <param name="offlineService">
    /// Servicio de inferencia offline.
    /// </param>
    /// <param name="onlineService">
    /// Servicio de IA en la nube opcional. Si es <c>null</c>, el modo Auto usa siempre
    /// la red local y <c>ForceOnline</c> retorna error.
    /// </param>
    /// <param name="settings">Configuración del router. Si es <c>null</c>, usa valores predeterminados.</param>
    /// <param name="logger">Logger opcional para diagnóstico.</param>
    public ChatModeRouter(
        IConnectivityChecker connectivity,
        IOfflineModeService offlineService,
        AIRevitService? onlineService = null,
        ChatModeRouterSettings? settings = null,
        ILogger<ChatModeRouter>? logger = null)
    {
        // Both required dependencies are checked here, so a missing one throws at construction
        // rather than on the first query.
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        _offlineService = offlineService ?? throw new ArgumentNullException(nameof(offlineService));
        _onlineService = onlineService;
        // With null settings the defaults apply: auto-fallback on, a 30000 ms online timeout and a
        // 0.70 confidence threshold.
        _settings = settings ?? new ChatModeRouterSettings();
        _logger = logger;

        // Suscribe al cambio de conectividad para registrarlo
        _connectivity.ConnectivityChanged += OnConnectivityChanged;

        // Logs the starting mode, which is always Auto because nothing in this class assigns
        // _currentMode.
        _logger?.LogInformation(
            "ChatModeRouter initialized — mode={Mode}, autoFallback={AutoFallback}",
            _currentMode, _settings.EnableAutoFallback);
    }

    // ─── Public Method ───

    /// <summary>
    /// Procesa una consulta del usuario decidiendo dinámicamente el servicio de IA a usar.
    ///
    /// Algoritmo de routing:
    /// <code>
    /// if (_currentMode == ForceOnline)
    ///     → usa AIRevitService incondicionalmente
    ///     → si falla → retorna error
    ///
    /// if (_currentMode == ForceOffline)
    ///     → usa NeuralNetwork incondicionalmente
    ///     → si falla → retorna error
    ///
    /// if (_currentMode == Auto)
    ///     → evalúa _connectivity.IsOnlineAsync()
    ///     → if (online && _onlineService != null)
    ///         → usa AIRevitService
    ///         → si falla → fallback
    ///     → if (offline || _onlineService == null)
    ///         → usa NeuralNetwork directamente
    /// </code>
    ///
    /// Una consulta vacía retorna error sin consultar ningún servicio.
    /// El fallback automático solo se aplica si <c>EnableAutoFallback = true</c> en settings.
    ///
    /// La respuesta incluye meta-información útil para logging, analytics, y UI:
    /// modo usado, confianza de la respuesta, tiempo de procesamiento, modelo utilizado, etc.
    /// </summary>
    public async Task<Result<ChatResponse>> ProcessQueryAsync(
        string query,
        BimInferenceContext? bimContext = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only query returns before the counters and the stopwatch, so it is
        // never counted in _totalQueries.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Result<ChatResponse>.Failure(
                "La consulta no puede estar vacía.",
                "EMPTY_QUERY");
        }

        // Counted for every non-blank query, whether or not it later succeeds.
        System.Threading.Interlocked.Increment(ref _totalQueries);
        var sw = Stopwatch.StartNew();

        try
        {
            Result<ChatResponse> result;

            // Reads the volatile mode once per query; any value outside the three named ones falls
            // to the default branch and is routed like Auto.
            switch (_currentMode)
            {
                case ChatRouterMode.ForceOnline:
                    result = await ProcessOnlineAsync(query, bimContext, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case ChatRouterMode.ForceOffline:
                    result = await ProcessOfflineAsync(query, bimContext, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case ChatRouterMode.Auto:
                default:
                    result = await ProcessAutoAsync(query, bimContext, cancellationToken)
                        .ConfigureAwait(false);
                    break;
            }

            sw.Stop();

            // The time covers the whole route, including the connectivity check and any fallback;
            // for example, a 30000 ms online timeout followed by a 2000 ms local answer reports
            // about 32000 ms.
            if (result.IsSuccess && result.Value != null)
            {
                result.Value.ProcessingTimeMs = sw.Elapsed.TotalMilliseconds;
                System.Threading.Interlocked.Increment(ref _successfulQueries);
                double initialTime, updatedTime;
                do
                {
                    initialTime = System.Threading.Volatile.Read(ref _totalProcessingTime);
                    updatedTime = initialTime + sw.Elapsed.TotalMilliseconds;
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _totalProcessingTime, updatedTime, initialTime) != initialTime);
            }

            // The query is logged truncated: a 100-character query shows its first 60 characters
            // followed by "...".
            if (_settings.DetailedMetrics)
            {
                _logger?.LogInformation(
                    "Query processed — mode={Mode}, success={Success}, time={Time:F0}ms, query=\"{Query}\"",
                    result.Value?.Mode ?? "error",
                    result.IsSuccess,
                    sw.Elapsed.TotalMilliseconds,
                    query.Length > 60 ? query.Substring(0, 60) + "..." : query);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Reached only by exceptions the private helpers do not catch themselves, such as one
            // thrown by IsOnlineAsync in the auto path.
            sw.Stop();
            _logger?.LogError(ex, "Unexpected error processing query");
            return Result<ChatResponse>.Failure(ex);
        }
    }

    // ─── Private Methods ───

    /// <summary>
    /// Routing automático: online si hay conectividad, offline si no.
    /// Con fallback: si el servicio online falla, intenta offline.
    /// </summary>
    private async Task<Result<ChatResponse>> ProcessAutoAsync(
        string query,
        BimInferenceContext? bimContext,
        CancellationToken cancellationToken)
    {
        // Verificar conectividad
        var isOnline = await _connectivity.IsOnlineAsync(cancellationToken)
            .ConfigureAwait(false);

        // Both conditions must hold; an online system without a configured cloud service drops to
        // the offline branch and is labelled "offline".
        if (isOnline && _onlineService != null)
        {
            // Intentar online primero
            var onlineResult = await ProcessOnlineAsync(query, bimContext, cancellationToken)
                .ConfigureAwait(false);

            // The "online" label is recorded only after a successful reply, so a failed cloud
            // attempt never announces an online switch.
            if (onlineResult.IsSuccess)
            {
                TrackModeSwitch("online");
                return onlineResult;
            }

            // Fallback a offline si el servicio cloud falla
            if (_settings.EnableAutoFallback)
            {
                // Any online failure reaches this point, including a timeout, an HTTP error, an
                // unsuccessful reply or the caller's cancellation.
                _logger?.LogWarning(
                    "Online inference failed ({Error}), falling back to offline",
                    onlineResult.Error);

                // Incremented before the local attempt, so the count includes fallbacks that also
                // fail.
                System.Threading.Interlocked.Increment(ref _fallbackCount);
                var offlineResult = await ProcessOfflineAsync(query, bimContext, cancellationToken)
                    .ConfigureAwait(false);

                // WasFallback is set only on a successful local reply; a failed fallback returns
                // the offline error and the online error is dropped.
                if (offlineResult.IsSuccess && offlineResult.Value != null)
                {
                    offlineResult.Value.WasFallback = true;
                }

                // The "offline-fallback" label is recorded even when the local inference failed.
                TrackModeSwitch("offline-fallback");
                return offlineResult;
            }

            // Sin fallback habilitado → retornar el error del online
            return onlineResult;
        }

        // Sin conectividad o sin servicio → offline
        TrackModeSwitch("offline");
        // The "offline" label was recorded before this inference runs, so listeners are told of
        // the switch whatever its outcome.
        return await ProcessOfflineAsync(query, bimContext, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Procesa usando el servicio de IA en la nube (AIRevitService).
    ///
    /// Maneja:
    ///   - Timeouts
    ///   - Errores HTTP
    ///   - Errores inesperados
    /// </summary>
    private async Task<Result<ChatResponse>> ProcessOnlineAsync(
        string query,
        BimInferenceContext? bimContext,
        CancellationToken cancellationToken)
    {
        // Reached with a null service only from ForceOnline, because the auto path checks the
        // service before calling here.
        if (_onlineService == null)
        {
            return Result<ChatResponse>.Failure(
                "Servicio de IA online no configurado.",
                "NO_ONLINE_SERVICE");
        }

        try
        {
            // Aplicar timeout del settings
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels after OnlineTimeoutMs or as soon as the caller's token
            // cancels.
            cts.CancelAfter(_settings.OnlineTimeoutMs);

            // Convertir BimInferenceContext a RevitContext si hay contexto BIM
            RevitContext? context = bimContext != null
                ? new RevitContext
                {
                    ActiveViewName = bimContext.ActiveView
                }
                : null;

            // Delegar al servicio cloud
            var chatTask = _onlineService.ChatAsync(query, context);
            if (await Task.WhenAny(chatTask, Task.Delay(Timeout.Infinite, cts.Token))
                .ConfigureAwait(false) != chatTask)
            {
                throw new TaskCanceledException();
            }
            var aiResult = await chatTask.ConfigureAwait(false);

            // A null or unsuccessful reply becomes ONLINE_FAILED, and the service's own response
            // text is used as the error message when there is one.
            if (aiResult == null || !aiResult.Success)
            {
                return Result<ChatResponse>.Failure(
                    aiResult?.ResponseText ?? "Sin respuesta del servicio online.",
                    "ONLINE_FAILED");
            }

            // Incremented only after the reply has been checked as successful.
            System.Threading.Interlocked.Increment(ref _onlineQueries);

            // Convertir AIChatResult a ChatResponse unificado
            var response = new ChatResponse
            {
                ResponseText = aiResult.ResponseText,
                Mode = "online",
                Confidence = 0.95, // Servicio cloud es muy confiable
                Success = true,
                Provider = "ai-service",
                Model = "cloud",
                BimContextUsed = bimContext != null
            };

            // BimContextUsed reflects only whether a context was passed; the conversion keeps just
            // the active view name.
            return Result<ChatResponse>.Success(response);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the two cancellation sources: when the caller's token is not
            // cancelled, the cancellation is reported as ONLINE_TIMEOUT; when the caller
            // cancelled, the exception falls through to the general catch below.
            _logger?.LogWarning("Online inference timed out after {Timeout}ms", _settings.OnlineTimeoutMs);
            return Result<ChatResponse>.Failure(
                $"Timeout en servicio online.",
                "ONLINE_TIMEOUT");
        }
        catch (HttpRequestException ex)
        {
            // Turned into a Result failure rather than rethrown, so the auto path can still try
            // the local fallback.
            _logger?.LogWarning(ex, "HTTP error during online inference");
            return Result<ChatResponse>.Failure(
                $"Error HTTP: {ex.Message}",
                "HTTP_ERROR");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected online inference error");
            // Also receives the caller's own cancellation and returns it as a failure built from
            // the exception.
            return Result<ChatResponse>.Failure(ex);
        }
    }

    /// <summary>
    /// Procesa usando la red neuronal local (inferencia offline).
    ///
    /// Características:
    ///   - No requiere conectividad (totalmente local)
    ///   - Advierte en el log si la confianza queda bajo el mínimo configurado
    /// </summary>
    private async Task<Result<ChatResponse>> ProcessOfflineAsync(
        string query,
        BimInferenceContext? bimContext,
        CancellationToken cancellationToken)
    {
        try
        {
            // InferAsync() ejecuta la inferencia local y devuelve Result<TransformerResponse>.
            var offlineResult = await _offlineService.InferAsync(query, bimContext, cancellationToken)
                .ConfigureAwait(false);

            // A failed inference, or a successful one with a null value, becomes OFFLINE_FAILED,
            // with a stock message when the error text is null.
            if (offlineResult.IsFailure || offlineResult.Value == null)
            {
                return Result<ChatResponse>.Failure(
                    offlineResult.Error ?? "Inferencia offline falló sin mensaje.",
                    "OFFLINE_FAILED");
            }

            var transformer = offlineResult.Value;
            // Counted as soon as the model returns a value, before the confidence check.
            System.Threading.Interlocked.Increment(ref _offlineQueries);

            // Advertir si la confianza del offline es baja
            if (transformer.Confidence < _settings.MinOfflineConfidence)
            {
                // A low score only produces a warning; for example, 0.65 against the 0.70 default
                // is logged and the answer is still returned.
                _logger?.LogWarning(
                    "Offline response below confidence threshold: {Confidence:F2} < {Min:F2}",
                    transformer.Confidence, _settings.MinOfflineConfidence);
            }

            // Convertir TransformerResponse a ChatResponse unificado
            var response = new ChatResponse
            {
                ResponseText = transformer.Response,
                Mode = transformer.Mode,
                Confidence = transformer.Confidence,
                Success = true,
                // TransformerResponse usa ModelName y ModelVersion por separado
                Provider = "dola-transformer",
                Model = $"{transformer.ModelName} v{transformer.ModelVersion}",
                TokensGenerated = transformer.TokensGenerated,
                BimContextUsed = transformer.BimContextUsed
            };

            // Mode is copied from the local response rather than fixed, and Model joins ModelName
            // and ModelVersion with " v".
            return Result<ChatResponse>.Success(response);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Offline inference error");
            return Result<ChatResponse>.Failure(ex);
        }
    }

    /// <summary>
    /// Registra un cambio de modo interno (auto-switch) y notifica a los suscriptores.
    /// </summary>
    private void TrackModeSwitch(string newMode)
    {
        // Repeating the same label raises nothing; only a change such as online → offline-fallback
        // notifies subscribers.
        if (_lastActiveMode != newMode)
        {
            var previousMode = _lastActiveMode;
            _lastActiveMode = newMode;
            NotifyModeChanged(previousMode, newMode, "auto-switch");
        }
    }

    /// <summary>
    /// Dispara el evento <see cref="ModeChanged"/> para que el ViewModel o UI
    /// pueda actualizar el indicador de modo.
    /// </summary>
    private void NotifyModeChanged(string previous, string newMode, string reason)
    {
        try
        {
            // Handlers run synchronously on the querying thread, and a throwing handler is logged
            // here so it cannot turn an answer into a failure.
            ModeChanged?.Invoke(this, new ModeChangedEventArgs(previous, newMode, reason));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error in ModeChanged event handler");
        }
    }

    /// <summary>
    /// Reacciona al cambio de conectividad notificado por <see cref="IConnectivityChecker"/>.
    /// Solo loguea el cambio — el próximo query re-evalúa la conectividad.
    /// </summary>
    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Only logs and changes no state; the next auto query calls IsOnlineAsync again and routes
        // itself.
        if (_currentMode == ChatRouterMode.Auto)
        {
            _logger?.LogInformation(
                "Connectivity changed to {State} — router will adapt on next query",
                e.IsOnline ? "ONLINE" : "OFFLINE");
        }
    }
}
