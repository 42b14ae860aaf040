/*
 * Every chat request enters through ProcessRequestAsync. It counts the request, answers exact
 * control words directly, then branches on the shared AI-mode flag. In AI mode it tries the
 * optional chat-mode router first and then the AI service, and falls back to the offline chain if
 * the service fails. In offline mode it walks a fixed cascade: common responses and offline
 * commands (both gated by one confidence threshold), then the chat-mode router, then the
 * professional service, then a built-in fallback. Successful answers are quality-scored, timed,
 * stored in a rolling metrics window and optionally spoken. Tool calls returned by the AI service
 * become responses flagged for execution, carrying either engine code with filtered parameters or
 * a mapped command type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelmeBex.Services.Chat;
using Annotations;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Enrutador inteligente que decide el mejor método para responder:
    /// 1. Respuestas offline (comunes)
    /// 2. Comandos ejecutables offline
    /// 3. IA generativa online (cuando está disponible)
    /// </summary>
    public class IntelligentRouter
    {
        /// <summary>
        /// Created by the constructor, so it is never null; it is the first stage of the offline
        /// cascade and also supplies triggers for fallback suggestions.
        /// </summary>
        private readonly CommonResponsesLibrary _commonResponses;
        /// <summary>
        /// Created by the constructor; it is the second offline stage and also the source of
        /// similar-command suggestions in GetSuggestions.
        /// </summary>
        private readonly OfflineCommandProcessor _offlineCommands;
        /// <summary>
        /// Null when the constructor gets no service. ProcessRequestAsync takes the AI branch only
        /// when this is set, and ActivateAIModeAsync refuses to switch the flag on without it.
        /// </summary>
        private readonly AIRevitService _aiService;
        /// <summary>
        /// Optional speech output; every speaking call in this class first checks it for null.
        /// </summary>
        private readonly TextToSpeechService _tts;
        /// <summary>
        /// Fourth offline stage. It is asked synchronously inside GenerateProfessionalResponseAsync
        /// with ResponseContext.Information.
        /// </summary>
        private readonly ProfessionalResponseService _professionalService;
        /// <summary>
        /// Scores successful responses and produces both the text report for the quality command
        /// and the summary figures used by the status command.
        /// </summary>
        private readonly ResponseQualityAnalyzer _qualityAnalyzer;
        /// <summary>
        /// The shared profiler instance; one operation scope is opened per request while profiling
        /// is enabled.
        /// </summary>
        private readonly PerformanceProfiler _profiler;
        /// <summary>
        /// May be null, which is why every log call uses the null-conditional operator.
        /// </summary>
        private readonly ILogger<IntelligentRouter> _logger;
        /// <summary>
        /// May be null. When set, it is tried in both the offline cascade and the AI branch before
        /// the AI service.
        /// </summary>
        private readonly IChatModeRouter _chatModeRouter;  // Transformer for offline responses

        /// <summary>
        /// A single threshold gates both the common-response stage and the offline-command stage.
        /// With the default 0.50, a common match at 0.49 is rejected and the input moves on to the
        /// command stage.
        /// </summary>
        private double _offlineConfidenceThreshold = 0.50;
        /// <summary>
        /// Counts routing decisions keyed by the RoutingMode name; NotifyRouting increments one
        /// entry per decision.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _routingStats;
        /// <summary>
        /// Rolling window of at most 100 metrics, trimmed in RecordMetrics and averaged for the
        /// status report.
        /// </summary>
        private readonly ConcurrentQueue<RouterMetrics> _recentMetrics;
        /// <summary>
        /// Volatile so a mode switch made on one thread is seen by requests on others; it starts
        /// false, so requests are handled offline until "set" or programmatic activation.
        /// </summary>
        private volatile bool _aiModeActive = false;
        /// <summary>
        /// Gates AnalyzeResponseQuality in ProcessRequestAsync; the status report prints its state.
        /// </summary>
        private volatile bool _qualityAnalysisEnabled = true;
        /// <summary>
        /// Gates opening a profiler scope at the start of ProcessRequestAsync; the status report
        /// prints its state.
        /// </summary>
        private volatile bool _profilingEnabled = true;

        // Contadores atómicos para thread-safety
        private long _totalRequests = 0;
        /// <summary>
        /// Incremented with Interlocked only after a normally processed response has Success true.
        /// The total also counts blank input and control words, so 8 successes out of 10 calls
        /// shows as 80.0% even if two of those calls were "status".
        /// </summary>
        private long _successfulRequests = 0;
        /// <summary>
        /// Incremented each time the offline branch of ProcessRequestAsync is taken; control words
        /// never reach it.
        /// </summary>
        private long _offlineRequests = 0;
        /// <summary>
        /// Incremented when the AI branch is entered, even if that request later ends up answered
        /// by the offline fallback.
        /// </summary>
        private long _aiRequests = 0;

        /// <summary>
        /// Raised synchronously by NotifyRouting on the request's thread, once per routing
        /// decision, so a slow or throwing handler affects the request itself.
        /// </summary>
        public event EventHandler<RoutingEventArgs>? RoutingDecisionMade;
        /// <summary>
        /// Raised only by the async activate and deactivate paths triggered by "set" and "not"; the
        /// programmatic toggles change the flag silently.
        /// </summary>
        public event EventHandler<AIModeChangedEventArgs>? AIModeChanged;
        /// <summary>
        /// Raised from AnalyzeResponseQuality when a response scores below 0.5.
        /// </summary>
        public event EventHandler<QualityAlertEventArgs>? QualityAlertRaised;

        /// <summary>
        /// Every dependency is optional. Passed values are stored as given, including nulls, while
        /// the response library, command processor, professional service and analyzer are always
        /// built here.
        /// </summary>
        public IntelligentRouter(
            AIRevitService? aiService = null,
            TextToSpeechService? tts = null,
            ILogger<IntelligentRouter>? logger = null,
            IChatModeRouter? chatModeRouter = null)  // Optional Transformer for offline
        {
            _commonResponses = new CommonResponsesLibrary();
            _offlineCommands = new OfflineCommandProcessor();
            // Stored even when null; callers can check IsAIServiceConfigured or
            // CanStreamConversational before relying on it.
            _aiService = aiService!;
            _tts = tts!;
            _logger = logger!;
            _chatModeRouter = chatModeRouter!;

            // Servicios de alta calidad
            _professionalService = new ProfessionalResponseService(null);
            // Built with a null argument, the same way as the professional service above.
            _qualityAnalyzer = new ResponseQualityAnalyzer(null);
            _profiler = PerformanceProfiler.Instance;

            _routingStats = new ConcurrentDictionary<string, long>();
            _recentMetrics = new ConcurrentQueue<RouterMetrics>();

            // Log initialization for debugging
            _logger?.LogInformation(
                "IntelligentRouter v2.0 initialized with enterprise services. Transformer={TransformerAvailable}",
                _chatModeRouter != null);
        }

        /// <summary>
        /// Configura si debe preferir respuestas offline cuando son suficientemente relevantes
        /// </summary>
        public void SetPreferOffline(bool prefer)
        {
            _logger?.LogInformation("Prefer offline mode set to: {Prefer}", prefer);
        }

        /// <summary>
        /// Configura el umbral de confianza para respuestas offline
        /// </summary>
        public void SetOfflineThreshold(double threshold)
        {
            // Clamps to the range 0 to 1, so 1.4 is stored as 1 and -0.2 as 0. The log line below
            // records the argument as passed, not the clamped value.
            _offlineConfidenceThreshold = Math.Max(0, Math.Min(1, threshold));
            _logger?.LogInformation("Offline threshold set to: {Threshold}", threshold);
        }

        /// <summary>
        /// Registra el resultado real de una ejecución para la memoria conversacional.
        /// </summary>
        public void RecordActionOutcome(string summary) => _aiService?.RecordActionOutcome(summary);

        /// <summary>
        /// Reinicia la conversación (decisión #2).
        /// </summary>
        public void ResetConversation() => _aiService?.ResetConversation();

        /// <summary>
        /// Precarga información interpretada del usuario (decisión #4).
        /// </summary>
        public void SeedConversation(IEnumerable<(string Role, string Content)> turns)
            => _aiService?.SeedHistory(turns);

        /// <summary>
        /// True cuando el chat de texto en streaming está disponible (modo IA listo).
        /// </summary>
        public bool CanStreamConversational => _aiModeActive && _aiService != null;

        /// <summary>
        /// Stream conversational text deltas.
        /// </summary>
        public Task<string> StreamConversationalAsync(string userInput, RevitContext? context,
            Action<string> onDelta, System.Threading.CancellationToken cancellationToken)
            => _aiService!.StreamConversationalAsync(userInput, context, onDelta, cancellationToken);

        /// <summary>
        /// Procesa respuesta en modo offline usando CommonResponsesLibrary y OfflineCommandProcessor
        /// </summary>
        private async Task<RouterResponse> ProcessOfflineAsync(string userInput, RevitContext? context)
        {
            // 1. Buscar en respuestas comunes
            var commonMatch = _commonResponses.FindResponse(userInput);
            // Logs the matched trigger with two-decimal confidence, or "NINGUNO" when the library
            // found nothing.
            _logger?.LogDebug("CommonMatch: {Match}", commonMatch != null ? $"'{commonMatch.MatchedTrigger}' (Conf: {commonMatch.Confidence:F2})" : "NINGUNO");
            
            // The comparison is inclusive: at the default threshold, a match at exactly 0.50 is
            // answered from the library.
            if (commonMatch != null && commonMatch.Confidence >= _offlineConfidenceThreshold)
            {
                // Wraps the library text as a successful, non-executing response that keeps the
                // match's own confidence.
                var response = CreateOfflineResponse(commonMatch.Response, RoutingMode.CommonResponse,
                    commonMatch.Confidence);

                // Each stage that answers raises exactly one routing notification before
                // returning.
                NotifyRouting(RoutingMode.CommonResponse, commonMatch.Confidence);
                return response;
            }

            // 2. Buscar comando ejecutables
            var commandMatch = _offlineCommands.ProcessCommand(userInput);

            // A non-null result must also report Matched; a result with high confidence but
            // Matched false still falls through to the chat-mode router.
            if (commandMatch != null && commandMatch.Matched && commandMatch.Confidence >= _offlineConfidenceThreshold)
            {
                // Turns the match into a confirmation prompt marked RequiresExecution, carrying
                // the command type and parameters.
                var commandResponse = CreateCommandResponse(commandMatch);

                NotifyRouting(RoutingMode.OfflineCommand, commandMatch.Confidence);
                return commandResponse;
            }

            // 3. Intentar inferencia con Transformer
            var transformerResponse = await TryTransformerOfflineAsync(userInput, context);
            // A result with empty text counts as no answer, so the cascade continues to the
            // professional service.
            if (transformerResponse != null && !string.IsNullOrEmpty(transformerResponse.ResponseText))
            {
                // The notification always reports ProfessionalOffline here, while the returned
                // response keeps the mode chosen in TryTransformerOfflineAsync, which can be
                // OnlineAI.
                NotifyRouting(RoutingMode.ProfessionalOffline, transformerResponse.Confidence);
                return transformerResponse;
            }

            // 4. Generar respuesta profesional contextual (fallback existente)
            var professionalResponse = await GenerateProfessionalResponseAsync(userInput);
            
            // The professional stage counts only when it returns non-empty text; otherwise the
            // built-in fallback is used.
            if (professionalResponse != null && !string.IsNullOrEmpty(professionalResponse.ResponseText))
            {
                // The notification uses a fixed 0.75; the response itself keeps the confidence
                // reported by the professional service.
                NotifyRouting(RoutingMode.ProfessionalOffline, 0.75);
                return professionalResponse;
            }

            // 5. Respuesta por defecto mejorada
            var fallbackResponse = CreateEnhancedFallbackResponse(userInput, commonMatch, commandMatch);
            // The last resort reports 0.30 and produces a response with Success false.
            NotifyRouting(RoutingMode.Fallback, 0.30);
            return fallbackResponse;
        }

        /// <summary>
        /// Genera una respuesta profesional usando el servicio de respuestas profesionales
        /// </summary>
        private async Task<RouterResponse?> GenerateProfessionalResponseAsync(string userInput)
        {
            try
            {
                // Any exception here is caught below, so a failing professional service degrades
                // to the fallback stage instead of failing the request.
                var professionalResult = _professionalService.GenerateResponse(userInput, ResponseContext.Information);
                // All three conditions must hold; a successful result with empty text is treated
                // as no answer.
                if (professionalResult != null && professionalResult.Success && !string.IsNullOrEmpty(professionalResult.Text))
                {
                    return new RouterResponse
                    {
                        Success = true,
                        ResponseText = professionalResult.Text,
                        Mode = RoutingMode.ProfessionalOffline,
                        Confidence = professionalResult.Confidence,
                        RequiresExecution = false,
                        Source = "ProfessionalResponseService"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error generating professional response");
            }

            // Awaits an already completed task, so the method finishes synchronously with null
            // whenever no usable text was produced.
            return await Task.FromResult<RouterResponse?>(null);
        }

        /// <summary>
        /// Intenta generar respuesta usando el Transformer (ChatModeRouter)
        /// </summary>
        private async Task<RouterResponse?> TryTransformerOfflineAsync(string userInput, RevitContext? context)
        {
            // Without a chat-mode router this returns null at once, and both callers move on to
            // their next option.
            if (_chatModeRouter == null) return null;

            try
            {
                // The inference context stays null when no Revit context is given; the router is
                // still queried without it.
                BimInferenceContext? bimContext = null;
                if (context != null)
                {
                    // Discipline is read only when AdditionalInfo exists and contains the exact
                    // key "Discipline"; otherwise it is null.
                    bimContext = new BimInferenceContext
                    {
                        ActiveView = context.ActiveViewName,
                        ActiveDocument = context.DocumentName,
                        Discipline = context.AdditionalInfo?.ContainsKey("Discipline") == true
                            ? context.AdditionalInfo["Discipline"]
                            : null
                    };
                }

                // The result exposes IsSuccess, Value and Error; exceptions thrown here are caught
                // below.
                var result = await _chatModeRouter.ProcessQueryAsync(userInput, bimContext);

                // Both a failed result and a successful result without a value lead to a null
                // return.
                if (result.IsSuccess && result.Value != null)
                {
                    var chat = result.Value;
                    _logger?.LogInformation(
                        "Transformer response: mode={Mode}, confidence={Confidence:F2}, tokens={Tokens}, provider={Provider}",
                        chat.Mode, chat.Confidence, chat.TokensGenerated, chat.Provider);

                    // Only the mode string "online" maps to OnlineAI; anything else is
                    // ProfessionalOffline. QualityScore starts as the router's confidence and may
                    // be replaced later by AnalyzeResponseQuality.
                    return new RouterResponse
                    {
                        Success = true,
                        ResponseText = chat.ResponseText,
                        Mode = chat.Mode == "online" ? RoutingMode.OnlineAI : RoutingMode.ProfessionalOffline,
                        Confidence = chat.Confidence,
                        RequiresExecution = false,
                        Source = $"ChatModeRouter/{chat.Provider}",
                        QualityScore = chat.Confidence
                    };
                }
                else
                {
                    // Failure details are logged at debug level only; the caller just sees null.
                    _logger?.LogDebug("Transformer failed: {Error}", result.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and swallowed, so the caller continues with
                // its next stage.
                _logger?.LogWarning(ex, "Error in Transformer offline inference");
            }

            return await Task.FromResult<RouterResponse?>(null);
        }

        /// <summary>
        /// Analiza la calidad de la respuesta y emite alertas si es necesario
        /// </summary>
        private void AnalyzeResponseQuality(string userInput, RouterResponse response)
        {
            try
            {
                // Picks the analyzer context from the routing mode; ProfessionalOffline and
                // Fallback fall to the default Information context.
                var context = response.Mode switch
                {
                    RoutingMode.CommonResponse => ResponseContext.Information,
                    RoutingMode.OfflineCommand => ResponseContext.Success,
                    RoutingMode.OnlineAI => ResponseContext.Explanation,
                    RoutingMode.Error => ResponseContext.Error,
                    _ => ResponseContext.Information
                };

                // The analyzer sees the original user input together with the final response text,
                // not the normalized input.
                var qualityResult = _qualityAnalyzer.AnalyzeResponse(userInput, response.ResponseText, context);
                // Score and grade are written onto the same response object that the caller
                // returns, replacing any QualityScore set earlier.
                response.QualityScore = qualityResult.OverallScore;
                response.QualityGrade = qualityResult.Grade.ToString();

                // Emitir alerta de calidad baja (<0.5)
                if (qualityResult.OverallScore < 0.5)
                {
                    // Alert threshold is strict: a score of 0.42 raises the event, while exactly
                    // 0.5 does not.
                    QualityAlertRaised?.Invoke(this, new QualityAlertEventArgs
                    {
                        Score = qualityResult.OverallScore,
                        Suggestions = qualityResult.ImprovementSuggestions,
                        Response = response.ResponseText
                    });
                }
            }
            catch (Exception ex)
            {
                // A failing analysis only logs a warning; the response keeps whatever QualityScore
                // it already had.
                _logger?.LogWarning(ex, "Error analyzing response quality");
            }
        }

        /// <summary>
        /// Registra métricas de uso para estadísticas
        /// </summary>
        private void RecordMetrics(string userInput, RouterResponse response, long processingTimeMs)
        {
            // Snapshot of one processed request using local time; a null ResponseText is recorded
            // as length 0.
            var metrics = new RouterMetrics
            {
                Timestamp = DateTime.Now,
                Mode = response.Mode,
                Confidence = response.Confidence,
                ProcessingTimeMs = processingTimeMs,
                Success = response.Success,
                InputLength = userInput.Length,
                ResponseLength = response.ResponseText?.Length ?? 0
            };

            // Enqueues first and trims afterwards, so the window briefly holds 101 entries before
            // the oldest is dropped.
            _recentMetrics.Enqueue(metrics);

            // Mantener últimas 100 métricas
            while (_recentMetrics.Count > 100)
            {
                // Removes from the head, so the oldest metrics are discarded first; adding the
                // 101st entry drops the first one.
                _recentMetrics.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Obtiene el reporte de calidad como respuesta legible
        /// </summary>
        private RouterResponse GetQualityReportResponse()
        {
            // The analyzer produces the whole report text; the router only wraps it.
            var reportText = _qualityAnalyzer.GetReportAsText();

            // Returned directly from the control-word check, so it skips quality analysis, metrics
            // and the success counter.
            return new RouterResponse
            {
                Success = true,
                ResponseText = reportText,
                Mode = RoutingMode.CommonResponse,
                Confidence = 1.0,
                Source = "QualityAnalyzer"
            };
        }

        /// <summary>
        /// Verifica si el modo IA está activo
        /// </summary>
        public bool IsAIModeActive() => _aiModeActive;

        /// <summary>
        /// Verifica si el servicio de IA está configurado y listo
        /// </summary>
        public bool IsAIServiceConfigured() => _aiService != null && _aiService.IsConfigured;

        /// <summary>
        /// Activa el modo IA programáticamente
        /// </summary>
        public void ActivateAIModeProgrammatically()
        {
            // Sets the flag without checking the AI service, raising AIModeChanged or speaking.
            // With no service present, ProcessRequestAsync still routes offline because its AI
            // branch also requires the service.
            _aiModeActive = true;
            _logger?.LogInformation("?? IA ACTIVADA PROGRAMÁTICAMENTE");
        }

        /// <summary>
        /// Desactiva el modo IA programáticamente
        /// </summary>
        public void DeactivateAIModeProgrammatically()
        {
            // Clears the flag silently; no AIModeChanged event is raised here.
            _aiModeActive = false;
            _logger?.LogInformation("IA DESACTIVADA PROGRAMATICAMENTE");
        }

        /// <summary>
        /// Activa el modo IA - Respuestas inteligentes con contexto
        /// TTS OPCIONAL - por defecto no habla para no saturar
        /// </summary>
        private async Task<RouterResponse> ActivateAIModeAsync(bool speak)
        {
            // Without a service, the flag is left unchanged and only an explanatory message is
            // returned.
            if (_aiService == null)
            {
                var message = "No puedo activar el modo IA porque no hay una API key configurada.\n\n" +
                             "Para usar IA necesitas:\n" +
                             "1. Configurar la variable de entorno GEMINI_API_KEY\n" +
                             "2. Reiniciar Revit\n" +
                             "3. Escribir set de nuevo\n\n" +
                             "Por ahora seguire usando el modo API (respuestas profesionales offline).";

                // Speech is used only when the caller asked for it and a speech service exists.
                if (speak && _tts != null)
                    await _tts.SpeakAsync("No puedo activar el modo IA porque no hay una API key configurada. Seguirá usando el modo API.");

                // Even a refused activation comes back as a successful CommonResponse with
                // confidence 1.0.
                return CreateOfflineResponse(message, RoutingMode.CommonResponse, 1.0);
            }

            // The flag is set before the event fires, so handlers calling IsAIModeActive already
            // see true.
            _aiModeActive = true;
            var responseText = "Modo IA ACTIVADO\n\n" +
                              "Ahora usare inteligencia artificial avanzada (Gemini) para:\n" +
                              "- Generar codigo C# personalizado\n" +
                              "- Resolver problemas complejos\n" +
                              "- Crear soluciones a medida\n\n" +
                              "Escribe not para volver al modo API (respuestas rapidas offline)";

            _logger?.LogInformation("IA ACTIVADA - Respuestas generadas por Gemini");
            // Handlers run synchronously before any speech starts.
            AIModeChanged?.Invoke(this, new AIModeChangedEventArgs { IsActive = true, Message = "Modo IA activado" });
            if (speak && _tts != null)
                await _tts.SpeakAsync("Modo IA activado. Ahora usará inteligencia artificial avanzada para responder.");

            // The confirmation text goes out as a CommonResponse with confidence 1.0, and its
            // Source reads as the library.
            return CreateOfflineResponse(responseText, RoutingMode.CommonResponse, 1.0);
        }

        /// <summary>
        /// Desactiva el modo IA
        /// TTS OPCIONAL - por defecto no habla
        /// </summary>
        private async Task<RouterResponse> DeactivateAIModeAsync(bool speak)
        {
            // Deactivation needs no service and always succeeds.
            _aiModeActive = false;
            var responseText = "Modo API ACTIVADO\n\n" +
                              "Ahora usare respuestas rapidas offline de mi biblioteca:\n" +
                              "- Saludos y conversacion casual\n" +
                              "- Preguntas frecuentes de Revit API\n" +
                              "- Comandos predefinidos instantaneos\n" +
                              "- Respuestas profesionales contextuales\n\n" +
                              "Escribe set para activar el modo IA (generacion con Gemini)";

            _logger?.LogInformation("API ACTIVADA - Respuestas desde CommonResponsesLibrary");
            // Raised synchronously after the flag is cleared and before optional speech.
            AIModeChanged?.Invoke(this, new AIModeChangedEventArgs { IsActive = false, Message = "Modo API activado" });
            if (speak && _tts != null)
                await _tts.SpeakAsync("Modo API activado. Ahora usará respuestas rápidas offline.");

            return CreateOfflineResponse(responseText, RoutingMode.CommonResponse, 1.0);
        }

        /// <summary>
        /// Muestra el estado del sistema con estadísticas de calidad
        /// TTS OPCIONAL - por defecto no habla
        /// </summary>
        private async Task<RouterResponse> GetSystemStatusAsync(bool speak)
        {
            // Guards against division by zero: with no requests the rate is 0, and 3 successes out
            // of 4 calls gives 75.0.
            var successRate = _totalRequests > 0 ? (double)_successfulRequests / _totalRequests * 100 : 0;
            // Averages only the up to 100 normally processed requests held in the window; it is 0
            // when the window is empty.
            var avgProcessingTime = _recentMetrics.Any() ? _recentMetrics.Average(m => m.ProcessingTimeMs) : 0;
            // Summary figures come from the analyzer, which has scored only successful responses
            // while quality analysis was enabled.
            var qualityReport = _qualityAnalyzer.GetQualityReport();

            // The threshold and average score use the percent format, so a 0.50 threshold prints
            // as about 50 percent in the current culture.
            var statusText = $"ESTADO DEL SISTEMA\n\n" +
                            $"Modo Actual: {(_aiModeActive ? "IA (Gemini)" : "API (Offline)")}\n" +
                            $"Transformer: {(_chatModeRouter != null ? "Disponible" : "No configurado")}\n" +
                            $"Router Mode: {_chatModeRouter?.CurrentMode.ToString() ?? "N/A"}\n\n" +
                            $"Estadísticas:\n" +
                            $"• Total de solicitudes: {_totalRequests:N0}\n" +
                            $"• Tasa de éxito: {successRate:F1}%\n" +
                            $"• Tiempo promedio: {avgProcessingTime:F0}ms\n" +
                            $"• Solicitudes offline: {_offlineRequests:N0}\n" +
                            $"• Solicitudes IA: {_aiRequests:N0}\n\n" +
                            $"Calidad de Respuestas:\n" +
                            $"• Score promedio: {qualityReport.AverageQualityScore:P0}\n" +
                            $"• Calificación: {qualityReport.OverallGrade}\n" +
                            $"• Tendencia: {qualityReport.QualityTrend}\n\n" +
                            $"Configuración:\n" +
                            $"• Umbral offline: {_offlineConfidenceThreshold:P0}\n" +
                            $"• Análisis de calidad: {(_qualityAnalysisEnabled ? "Activo" : "Inactivo")}\n" +
                            $"• Profiling: {(_profilingEnabled ? "Activo" : "Inactivo")}\n\n" +
                            $"Sistema operativo y listo";

            // The spoken version is a short summary of mode and success rate, not the full status
            // text.
            if (speak && _tts != null)
                await _tts.SpeakAsync($"Sistema operativo. Modo {(_aiModeActive ? "IA" : "API")} activo." +
                             $"Tasa de éxito: {successRate:F0} por ciento.");

            // Like the other control replies, it bypasses metrics, quality analysis and the
            // success counter.
            return new RouterResponse
            {
                Success = true,
                ResponseText = statusText,
                Mode = RoutingMode.CommonResponse,
                Confidence = 1.0,
                Source = "SystemStatus"
            };
        }

        /// <summary>
        /// Procesa una solicitud del usuario con profiling de rendimiento
        /// TTS OPCIONAL - Para no saturar la interfaz de voz cuando no se usa
        /// </summary>
        public async Task<RouterResponse> ProcessRequestAsync(string userInput, RevitContext? context = null, bool speakResponse = true)
        {
            // The stopwatch starts before control-word handling, but only normally processed
            // requests record its elapsed time.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Iniciar profiling si está habilitado
            OperationScope? profileScope = null;
            // The scope opened here is disposed before each early return, or in the finally block
            // of the main processing try.
            if (_profilingEnabled)
            {
                // The operation is recorded under the name "ProcessRequest" with the method name
                // "ProcessRequestAsync".
                profileScope = _profiler.StartOperation("ProcessRequest", "ProcessRequestAsync");
            }

            // Every call is counted, including blank input and control words, and this total is
            // the divisor for the success rate.
            Interlocked.Increment(ref _totalRequests);

            // Null, empty and whitespace-only input return an error response before any routing.
            if (string.IsNullOrWhiteSpace(userInput))
            {
                profileScope?.Dispose();
                return CreateErrorResponse("No se recibió ningún mensaje");
            }

            // Trimming and invariant lowercasing let "  SET " match "set"; control words match
            // only when they are the whole input.
            var normalizedInput = userInput.Trim().ToLowerInvariant();

            // ========== COMANDOS ESPECIALES DE CONTROL ==========

            // Comando: activar IA
            if (normalizedInput == "set")
            {
                // Control-word replies return immediately, so none of them are quality-scored,
                // timed into metrics or counted as successes.
                var response = await ActivateAIModeAsync(speakResponse);
                profileScope?.Dispose();
                return response;
            }

            // Comando: desactivar IA (volver a API)
            if (normalizedInput == "not")
            {
                // "not" switches back to offline handling and always succeeds.
                var response = await DeactivateAIModeAsync(speakResponse);
                profileScope?.Dispose();
                return response;
            }

            // Comando: ver estado del sistema
            if (normalizedInput == "status" || normalizedInput == "estado")
            {
                // Both the English and Spanish words show the status report.
                var response = await GetSystemStatusAsync(speakResponse);
                profileScope?.Dispose();
                return response;
            }

            // Comando: ver reporte de calidad
            if (normalizedInput == "calidad" || normalizedInput == "quality")
            {
                // Returns the analyzer's report without speaking it, unlike the other control
                // words.
                profileScope?.Dispose();
                return GetQualityReportResponse();
            }

            // ========== PROCESAMIENTO NORMAL ==========

            try
            {
                // Every branch below assigns this before the shared post-processing steps.
                RouterResponse response;

                // Si el modo IA está activo, usar solo IA
                if (_aiModeActive && _aiService != null)
                {
                    // The AI branch needs both the flag and a configured service; otherwise the
                    // request goes offline.
                    _logger?.LogDebug("Modo IA ACTIVO - Procesando con AI");
                    // Counted on entry, before knowing whether the chat-mode router, the AI
                    // service or the offline fallback answers.
                    Interlocked.Increment(ref _aiRequests);

                    // Try Transformer first
                    if (_chatModeRouter != null)
                    {
                        // Any non-null result from the chat-mode router is used as is, even when
                        // it reports offline mode.
                        var cmfResponse = await TryTransformerOfflineAsync(userInput, context);
                        if (cmfResponse != null)
                        {
                            response = cmfResponse;
                            // Here the notification mirrors the mode the chat-mode router
                            // reported.
                            NotifyRouting(cmfResponse.Mode == RoutingMode.OnlineAI ? RoutingMode.OnlineAI : RoutingMode.ProfessionalOffline, cmfResponse.Confidence);
                        }
                        else
                        {
                            // ProcessWithAIAsync may itself fall back to the offline cascade, yet
                            // the notification still reports OnlineAI at 0.90.
                            response = await ProcessWithAIAsync(userInput, context);
                            NotifyRouting(RoutingMode.OnlineAI, 0.90);
                        }
                    }
                    else
                    {
                        // Without a chat-mode router, the AI service is the only AI option.
                        response = await ProcessWithAIAsync(userInput, context);
                        NotifyRouting(RoutingMode.OnlineAI, 0.90);
                    }
                }
                else
                {
                    _logger?.LogDebug("Modo OFFLINE ACTIVO - Procesamiento local");
                    // Offline requests are counted before the cascade runs.
                    Interlocked.Increment(ref _offlineRequests);

                    // The cascade always returns a response, with Success false only from its last
                    // fallback stage.
                    response = await ProcessOfflineAsync(userInput, context);
                }

                // Análisis de calidad si está habilitado
                if (_qualityAnalysisEnabled && response.Success)
                {
                    // Failed responses, including the built-in fallback and AI errors, are never
                    // scored.
                    AnalyzeResponseQuality(userInput, response);
                }

                // Registrar métricas
                sw.Stop();
                // The recorded time includes quality analysis but not speech, which runs
                // afterwards.
                response.ProcessingTimeMs = sw.ElapsedMilliseconds;
                // Every normally processed response reaches the metrics window, whether it
                // succeeded or not.
                RecordMetrics(userInput, response, sw.ElapsedMilliseconds);

                // The success counter moves only after metrics are recorded, so failures add to
                // the total alone.
                if (response.Success) Interlocked.Increment(ref _successfulRequests);

                // TTS OPCIONAL - solo si está habilitado
                if (speakResponse && _tts != null)
                    await _tts.SpeakAsync(response.ResponseText);

                // Speech, when requested, has already finished before the response is returned.
                return response;
            }
            catch (Exception ex)
            {
                // Any exception thrown during routing, analysis or speech ends up here.
                _logger?.LogError(ex, "Error en ProcessRequestAsync");
                // The exception message is shown to the user inside an error response, and no
                // metrics are recorded for this request.
                return CreateErrorResponse($"Error procesando solicitud: {ex.Message}");
            }
            finally
            {
                // Runs for every request that reached the main try, whether it returned normally
                // or failed.
                profileScope?.Dispose();
            }
        }

        /// <summary>
        /// Procesa con IA generativa (Gemini y otros proveedores)
        /// </summary>
        private async Task<RouterResponse> ProcessWithAIAsync(string userInput, RevitContext? context)
        {
            // Only called when the AI service is set, so it is dereferenced here without a check.
            try
            {
                // The result carries success, response text, an optional tool call name and
                // parameters, and an error message.
                var aiResult = await _aiService.ChatAsync(userInput, context);

                // A successful result leads to one of three shapes: engine code, a mapped tool
                // call, or plain conversation.
                if (aiResult.Success)
                {
                    // Tool call del motor de comandos con código explícito
                    if (aiResult.ToolCallName == "ejecutar_comando" &&
                        aiResult.ToolCallParameters != null &&
                        aiResult.ToolCallParameters.TryGetValue("codigo", out var consolaCode) &&
                        !string.IsNullOrWhiteSpace(consolaCode))
                    {
                        // Chosen for the "ejecutar_comando" tool with a non-blank "codigo"
                        // parameter. EngineCode gets the trimmed code, while Source embeds the
                        // untrimmed value.
                        return new RouterResponse
                        {
                            Success = true,
                            ResponseText = aiResult.ResponseText,
                            Mode = RoutingMode.OnlineAI,
                            Confidence = 0.97,
                            RequiresExecution = true,
                            EngineCode = consolaCode.Trim(),
                            CommandParameters = ParametrosDelMotor(aiResult.ToolCallParameters),
                            Source = $"AI Function Calling: {consolaCode}"
                        };
                    }

                    // Legacy: try direct tool call mapping for non-CONSOLA tool calls
                    if (!string.IsNullOrEmpty(aiResult.ToolCallName))
                    {
                        // Any other tool name is mapped by the switch below; names it does not
                        // list become RevitCommandType.Unknown.
                        var cmdType = MapToolCallToCommandType(aiResult.ToolCallName);
                        // Each string value is boxed to object under the same key; null parameters
                        // give an empty dictionary.
                        var mappedParams = aiResult.ToolCallParameters?.ToDictionary(k => k.Key, k => (object)k.Value) ?? new Dictionary<string, object>();
                        // The command code derived from the tool name and category goes only into
                        // the log line below; the response carries the command type and raw
                        // parameters.
                        var mappedCode = MapToolCallToCommandCode(aiResult.ToolCallName, aiResult.ToolCallParameters);

                        // Logs the tool name, the mapped type and the derived code together, so a
                        // mapping to Unknown can be spotted in the logs.
                        _logger?.LogInformation("Function calling: {Tool} ? {CommandType} ({Code})",
                            aiResult.ToolCallName, cmdType, mappedCode);

                        // Tool calls other than engine code get confidence 0.95 and are marked for
                        // execution.
                        return new RouterResponse
                        {
                            Success = true,
                            ResponseText = aiResult.ResponseText,
                            GeneratedCode = null,
                            Mode = RoutingMode.OnlineAI,
                            Confidence = 0.95,
                            RequiresExecution = true,
                            CommandType = cmdType,
                            CommandParameters = mappedParams,
                            Source = $"AI Function Calling: {aiResult.ToolCallName}"
                        };
                    }

                    // Respuesta conversacional pura (sin tool call)
                    return new RouterResponse
                    {
                        Success = true,
                        ResponseText = aiResult.ResponseText,
                        GeneratedCode = null,
                        Mode = RoutingMode.OnlineAI,
                        Confidence = 0.90,
                        RequiresExecution = aiResult.RequiresRevitAction,
                        Source = "AI Assistant"
                    };
                }
                else
                {
                    // A reported failure is not an exception, so it is handled here rather than in
                    // the catch below.
                    _logger?.LogWarning("AI failed: {Error}", aiResult.ErrorMessage);

                    // Fallback: try offline if API fails
                    var offlineFallback = await ProcessOfflineAsync(userInput, context);
                    // Only a successful offline answer is used. The built-in fallback has Success
                    // false, so it is never chosen here and the connection error below is returned
                    // instead.
                    if (offlineFallback != null && offlineFallback.Success && !string.IsNullOrWhiteSpace(offlineFallback.ResponseText))
                    {
                        // Marks where the answer came from; a library hit reads
                        // "CommonResponsesLibrary (fallback IA)".
                        offlineFallback.Source = (offlineFallback.Source ?? "Offline") + " (fallback IA)";
                        return offlineFallback;
                    }

                    // Uses a generic hint about the key and connection when the service gave no
                    // message.
                    var errDetail = string.IsNullOrWhiteSpace(aiResult.ErrorMessage)
                        ? "verifica tu clave de API y conexión a internet"
                        : aiResult.ErrorMessage;

                    // A failed AI call with no usable offline answer is returned as an Error with
                    // confidence 0.
                    return new RouterResponse
                    {
                        Success = false,
                        ResponseText =
                            $"No pude conectarme a la IA ({errDetail}). " +
                            $"Sigo disponible offline: pídeme acotar, etiquetar, crear vistas, etc.",
                        Mode = RoutingMode.Error,
                        Confidence = 0,
                        RequiresExecution = false,
                        Source = "AI Error"
                    };
                }
            }
            catch (Exception ex)
            {
                // Reached when the AI service throws rather than reporting a failure.
                _logger?.LogError(ex, "Error in AI processing");

                // Last resort fallback to offline
                try
                {
                    // Same acceptance rule as the reported-failure path: only a successful,
                    // non-blank offline answer replaces the error.
                    var offlineFallback = await ProcessOfflineAsync(userInput, context);
                    if (offlineFallback != null && offlineFallback.Success && !string.IsNullOrWhiteSpace(offlineFallback.ResponseText))
                    {
                        offlineFallback.Source = (offlineFallback.Source ?? "Offline") + " (fallback IA)";
                        return offlineFallback;
                    }
                }
                catch (Exception fallbackEx)
                {
                    // A failure of the fallback itself goes to a separate error logger, then the
                    // combined error below is returned.
                    Diagnostics2.ErrorLogger.LogException("Chat", "IntelligentRouter.ProcessWithAIAsync", fallbackEx);
                }

                // The message names both failures, but includes only the first exception's text.
                return CreateErrorResponse($"Error en IA: {ex.Message}. Modo offline también falló.");
            }
        }

        /// <summary>
        /// Mapea un function call de Gemini al tipo de comando Revit correspondiente
        /// </summary>
        private static RevitCommandType MapToolCallToCommandType(string toolCallName) => toolCallName switch
        {
            // Creation commands
            "create_walls" => RevitCommandType.CreateWall,
            "create_doors" => RevitCommandType.CreateDoor,
            "create_windows" => RevitCommandType.CreateWindow,
            "create_floors" => RevitCommandType.CreateFloor,
            "create_ceilings" => RevitCommandType.CreateCeiling,
            "create_roofs" => RevitCommandType.CreateRoof,
            "create_stairs" => RevitCommandType.CreateStairs,
            "create_railings" => RevitCommandType.CreateRailing,
            "create_ramps" => RevitCommandType.CreateRamp,
            "create_curtain_walls" => RevitCommandType.CreateCurtainWall,
            "create_rooms" => RevitCommandType.CreateRoom,
            "create_areas" => RevitCommandType.CreateArea,
            "create_levels" => RevitCommandType.CreateLevel,
            "create_grids" => RevitCommandType.CreateGrid,
            "create_columns" => RevitCommandType.CreateColumn,
            "create_beams" => RevitCommandType.CreateBeam,
            "create_foundations" => RevitCommandType.CreateFoundation,
            "create_structural_slabs" => RevitCommandType.CreateStructuralSlab,
            "create_bracing" => RevitCommandType.CreateBracing,
            "create_rebar" => RevitCommandType.CreateRebar,
            "create_pipes" => RevitCommandType.CreatePipe,
            "create_ducts" => RevitCommandType.CreateDuct,
            "create_conduits" => RevitCommandType.CreateConduit,
            "create_cable_trays" => RevitCommandType.CreateCableTray,
            "place_electrical_fixtures" => RevitCommandType.PlaceElectricalFixture,
            "place_lighting_fixtures" => RevitCommandType.PlaceLightingFixture,
            "place_plumbing_fixtures" => RevitCommandType.PlacePlumbingFixture,
            "place_mechanical_equipment" => RevitCommandType.PlaceMechanicalEquipment,
            "place_fire_protection" => RevitCommandType.PlaceFireProtection,
            "create_electrical_panels" => RevitCommandType.CreateElectricalPanel,
            "create_electrical_circuits" => RevitCommandType.CreateElectricalCircuit,
            "create_views_by_level" => RevitCommandType.ExportViews,
            "create_sheets_by_level" => RevitCommandType.CreateSheets,
            "create_structural_plans" => RevitCommandType.GenerateSchedule,
            "create_electrical_plans" => RevitCommandType.GenerateSchedule,
            "create_plumbing_plans" => RevitCommandType.GenerateSchedule,
            "create_mechanical_plans" => RevitCommandType.GenerateSchedule,
            "create_section_view" => RevitCommandType.CreateSectionView,
            "create_elevation_view" => RevitCommandType.CreateElevationView,
            "create_3d_view" => RevitCommandType.Create3DView,
            "create_callout" => RevitCommandType.CreateCallout,
            "create_drafting_view" => RevitCommandType.CreateDraftingView,
            "create_legend" => RevitCommandType.CreateLegend,
            "create_title_block" => RevitCommandType.CreateTitleBlock,
            "place_views_on_sheets" => RevitCommandType.CreateSheets,
            "tag_elements" => RevitCommandType.TagAllElements,
            "tag_all_in_view" => RevitCommandType.TagAllInView,
            "tag_rooms_with_area" => RevitCommandType.TagRoomsWithArea,
            "tag_structural_elements" => RevitCommandType.TagStructuralElements,
            "tag_mep_elements" => RevitCommandType.TagMepElements,
            "dimension_elements" => RevitCommandType.DimensionWalls,
            "dimension_all_walls_and_grids" => RevitCommandType.DimensionAllWallsAndGrids,
            "create_spot_elevations" => RevitCommandType.CreateSpotElevations,
            "create_spot_coordinates" => RevitCommandType.CreateSpotCoordinates,
            "count_elements" => RevitCommandType.CountElements,
            "list_families" => RevitCommandType.FindElements,
            "list_types" => RevitCommandType.ListTypes,
            "calculate_areas" => RevitCommandType.CalculateAreas,
            "calculate_volumes" => RevitCommandType.CalculateVolumes,
            "quantity_takeoff" => RevitCommandType.QuantityTakeoff,
            "material_takeoff" => RevitCommandType.MaterialTakeoff,
            "room_area_report" => RevitCommandType.RoomAreaReport,
            "wall_area_calculate" => RevitCommandType.WallAreaCalculate,
            "floor_area_report" => RevitCommandType.FloorAreaReport,
            "structural_quantity_report" => RevitCommandType.StructuralQuantityReport,
            "mep_quantity_report" => RevitCommandType.MepQuantityReport,
            "detect_clashes" => RevitCommandType.ClashDetection,
            "model_health_check" => RevitCommandType.ModelHealthCheck,
            "find_warnings" => RevitCommandType.FindWarnings,
            "audit_model" => RevitCommandType.AuditModel,
            "energy_analysis" => RevitCommandType.EnergyAnalysis,
            "structural_analysis_check" => RevitCommandType.StructuralAnalysisCheck,
            "create_schedule" => RevitCommandType.SmartScheduler,
            "create_door_schedule" => RevitCommandType.CreateDoorSchedule,
            "create_window_schedule" => RevitCommandType.CreateWindowSchedule,
            "create_room_schedule" => RevitCommandType.CreateRoomSchedule,
            "create_wall_schedule" => RevitCommandType.CreateWallSchedule,
            "create_column_schedule" => RevitCommandType.CreateColumnSchedule,
            "create_fixture_schedule" => RevitCommandType.CreateFixtureSchedule,
            "create_electrical_panel_schedule" => RevitCommandType.CreateElectricalPanelSchedule,
            "create_key_schedule" => RevitCommandType.CreateKeySchedule,
            "export_to_excel" => RevitCommandType.ExportToExcel,
            "export_dwg" => RevitCommandType.ExportDwgBatch,
            "export_pdf" => RevitCommandType.ExportPdfBatch,
            "export_ifc" => RevitCommandType.ExportIfc,
            "export_navisworks" => RevitCommandType.ExportNavisworks,
            "export_fbx" => RevitCommandType.ExportFbx,
            "export_images" => RevitCommandType.ExportImages,
            "import_cad" => RevitCommandType.ImportCad,
            "import_ifc" => RevitCommandType.ImportIfc,
            "batch_print" => RevitCommandType.BatchPrint,
            "move_elements" => RevitCommandType.MoveElements,
            "copy_elements" => RevitCommandType.CopyElements,
            "rotate_elements" => RevitCommandType.RotateElements,
            "mirror_elements" => RevitCommandType.MirrorElements,
            "align_elements" => RevitCommandType.AlignElements,
            "delete_selection" => RevitCommandType.DeleteSelection,
            "change_type" => RevitCommandType.ChangeType,
            "update_parameter" => RevitCommandType.UpdateParameters,
            "batch_update_parameters" => RevitCommandType.BatchUpdateParameters,
            "split_walls" => RevitCommandType.SplitWalls,
            "join_elements" => RevitCommandType.JoinElements,
            "unjoin_elements" => RevitCommandType.UnjoinElements,
            "change_wall_height" => RevitCommandType.ChangeWallHeight,
            "flip_elements" => RevitCommandType.FlipElements,
            "select_elements" => RevitCommandType.SelectByType,
            "select_all_on_level" => RevitCommandType.SelectAllOnLevel,
            "select_similar" => RevitCommandType.SelectSimilar,
            "select_by_workset" => RevitCommandType.SelectByWorkset,
            "filter_selection" => RevitCommandType.FilterSelection,
            "invert_selection" => RevitCommandType.InvertSelection,
            "renumber_elements" => RevitCommandType.RenumberDoors,
            "rename_views" => RevitCommandType.RenameViews,
            "rename_sheets" => RevitCommandType.RenameSheets,
            "hide_category" => RevitCommandType.HideCategory,
            "isolate_category" => RevitCommandType.IsolateCategory,
            "unhide_all" => RevitCommandType.UnhideAll,
            "apply_view_template" => RevitCommandType.ViewTemplates,
            "create_view_filter" => RevitCommandType.CreateViewFilter,
            "override_graphics" => RevitCommandType.OverrideGraphics,
            "set_detail_level" => RevitCommandType.SetDetailLevel,
            "set_visual_style" => RevitCommandType.SetVisualStyle,
            "set_view_scale" => RevitCommandType.SetViewScale,
            "adjust_crop_region" => RevitCommandType.AdjustCropRegion,
            "check_levels" => RevitCommandType.CheckLevels,
            "purge_unused" => RevitCommandType.PurgeUnused,
            "copy_to_levels" => RevitCommandType.CopyToLevels,
            "workset_assign" => RevitCommandType.WorksetAssign,
            "create_workset" => RevitCommandType.CreateWorkset,
            "create_phases" => RevitCommandType.CreatePhase,
            "set_phase" => RevitCommandType.SetPhase,
            "create_design_options" => RevitCommandType.CreateDesignOption,
            "create_scope_box" => RevitCommandType.CreateScopeBox,
            "sync_central_model" => RevitCommandType.SyncCentralModel,
            "compact_model" => RevitCommandType.CompactModel,
            "transfer_project_standards" => RevitCommandType.TransferProjectStandards,
            "place_text_note" => RevitCommandType.PlaceTextNote,
            "create_keynote" => RevitCommandType.CreateKeynote,
            "create_revision_cloud" => RevitCommandType.CreateRevisionCloud,
            "create_filled_region" => RevitCommandType.CreateFilledRegion,
            "create_detail_lines" => RevitCommandType.CreateDetailLines,
            "get_project_info" => RevitCommandType.GetProjectInfo,
            "set_project_info" => RevitCommandType.SetProjectInfo,
            "list_all_views" => RevitCommandType.ListAllViews,
            "list_all_sheets" => RevitCommandType.ListAllSheets,
            "list_linked_files" => RevitCommandType.ListLinkedFiles,
            "model_summary" => RevitCommandType.ModelSummary,
            "compare_versions" => RevitCommandType.CompareVersions,
            _ => RevitCommandType.Unknown
        };

        /// <summary>
        /// Extrae los parámetros que la ConsolaRevit lee del CommandPlan.Data
        /// </summary>
        private static Dictionary<string, object> ParametrosDelMotor(Dictionary<string, string> dados)
        {
            // Case-insensitive output, so writing both "category" and "Category" leaves one entry.
            // Input {"nivel": " N2 "} yields "level" and "nivel" both set to "N2".
            var salida = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Each Spanish source key is copied under its English and Spanish names. Keys outside
            // this list, including "codigo", are not passed on.
            PasarSiExiste("nivel", new[] { "level", "nivel" }, dados, salida);
            PasarSiExiste("cantidad", new[] { "count", "cantidad" }, dados, salida);
            PasarSiExiste("categoria", new[] { "category", "Category", "categoria" }, dados, salida);
            PasarSiExiste("detalle", new[] { "detail", "detalle" }, dados, salida);

            // The user request is copied only when it is non-blank, and without trimming.
            if (dados.TryGetValue("user_request", out var usr) && !string.IsNullOrWhiteSpace(usr))
                salida["user_request"] = usr;

            return salida;
        }

        /// <summary>
        /// Genera el código de comando específico para mapear a CommandLevel en RevitCommandExecutor
        /// </summary>
        private static string MapToolCallToCommandCode(string toolCallName, Dictionary<string, string>? parameters)
        {
            // Empty when the parameters are null or hold no "category" value, which selects the
            // "ALL" or "GENERAL" forms below.
            var category = parameters != null && parameters.TryGetValue("category", out var cat) ? cat ?? "" : "";
            // With category "walls", count_elements becomes "COUNT_WALLS"; with no category it
            // becomes "COUNT_ALL"; an unlisted tool such as "foo_bar" becomes "FOO_BAR".
            return toolCallName switch
            {
                // Commands with category parameter
                "tag_elements" => MapTagCategory(category),
                "dimension_elements" => MapDimensionCategory(category),
                "renumber_elements" => MapRenumberCategory(category),
                "count_elements" => $"COUNT_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "select_elements" => $"SELECT_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "hide_category" => $"HIDE_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "isolate_category" => $"ISOLATE_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "calculate_areas" => $"CALC_AREAS_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "calculate_volumes" => $"CALC_VOLUMES_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "override_graphics" => $"OVERRIDE_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "create_schedule" => $"SCHEDULE_{(string.IsNullOrEmpty(category) ? "GENERAL" : category.ToUpperInvariant())}",
                "list_types" => $"LIST_TYPES_{(string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())}",
                "select_all_on_level" => "SELECT_ALL_ON_LEVEL",
                "filter_selection" => "FILTER_SELECTION",
                _ => toolCallName.ToUpperInvariant()
            };
        }

        /// <summary>
        /// Recognizes only Spanish names, case-insensitively, so "Puertas" gives "RENUMBER_DOORS".
        /// Others are uppercased, "doors" giving "RENUMBER_DOORS" and an empty category giving
        /// "RENUMBER_".
        /// </summary>
        private static string MapRenumberCategory(string category) => category.ToLowerInvariant() switch
        {
            "puertas" => "RENUMBER_DOORS",
            "ventanas" => "RENUMBER_WINDOWS",
            "habitaciones" => "RENUMBER_ROOMS",
            "columnas" => "RENUMBER_COLUMNS",
            _ => $"RENUMBER_{category.ToUpperInvariant()}"
        };

        /// <summary>
        /// Accepts Spanish and English synonyms case-insensitively. An unlisted value is
        /// uppercased, so "muebles" gives "TAG_MUEBLES" and an empty category gives "TAG_".
        /// </summary>
        private static string MapTagCategory(string category) => category.ToLowerInvariant() switch
        {
            "muros" or "walls" or "paredes" => "TAG_WALLS",
            "puertas" or "doors" => "TAG_DOORS",
            "ventanas" or "windows" => "TAG_WINDOWS",
            "habitaciones" or "rooms" or "cuartos" => "TAG_ROOMS",
            "columnas" or "columns" or "pilares" => "TAG_COLUMNS",
            "vigas" or "beams" => "TAG_BEAMS",
            "fundaciones" or "foundations" or "cimentaciones" => "TAG_FOUNDATIONS",
            "luminarias" or "luces" or "lámparas" => "TAG_LIGHTING_FIXTURES",
            "tomacorrientes" or "enchufes" or "outlets" => "TAG_ELECTRICAL_FIXTURES",
            "tableros" or "paneles" => "TAG_PANELS",
            "interruptores" or "switches" => "TAG_SWITCHES",
            "sanitarios" or "plumbing" => "TAG_PLUMBING_FIXTURES",
            "difusores" or "diffusers" => "TAG_DIFFUSERS",
            "pisos" or "floors" or "losas" => "TAG_FLOORS",
            "techos" or "ceilings" => "TAG_CEILINGS",
            "escaleras" or "stairs" => "TAG_STAIRS",
            "tuberias" or "pipes" => "TAG_PIPES",
            "ductos" or "ducts" => "TAG_DUCTS",
            "equipos" or "equipment" => "TAG_EQUIPMENT",
            "barandillas" or "railings" => "TAG_RAILINGS",
            _ => $"TAG_{category.ToUpperInvariant()}"
        };

        /// <summary>
        /// Same pattern as the tag mapping, with its own synonym list; for example, "Ejes" gives
        /// "DIM_GRIDS" and "Muros_Exteriores" gives "DIM_EXTERIOR_WALLS".
        /// </summary>
        private static string MapDimensionCategory(string category) => category.ToLowerInvariant() switch
        {
            "muros" or "walls" or "paredes" => "DIM_WALLS",
            "habitaciones" or "rooms" => "DIM_ROOMS",
            "columnas" or "columns" => "DIM_COLUMNS",
            "ejes" or "grids" => "DIM_GRIDS",
            "muros_exteriores" or "exterior_walls" => "DIM_EXTERIOR_WALLS",
            "muros_interiores" or "interior_walls" => "DIM_INTERIOR_WALLS",
            "luminarias" or "luces" => "DIM_LIGHTING",
            "sanitarios" or "plumbing" => "DIM_PLUMBING",
            "puertas" or "doors" => "DIM_DOORS",
            "ventanas" or "windows" => "DIM_WINDOWS",
            "fundaciones" or "foundations" => "DIM_FOUNDATIONS",
            "vigas" or "beams" => "DIM_BEAMS",
            _ => $"DIM_{category.ToUpperInvariant()}"
        };

        #region Response Helper Methods

        /// <summary>
        /// Shared by library answers and control-word replies, so all of them report
        /// "CommonResponsesLibrary" as Source and 0 processing time.
        /// </summary>
        private RouterResponse CreateOfflineResponse(string text, RoutingMode mode, double confidence)
        {
            return new RouterResponse
            {
                Success = true,
                ResponseText = text,
                Mode = mode,
                Confidence = confidence,
                RequiresExecution = false,
                ProcessingTimeMs = 0,
                Source = "CommonResponsesLibrary"
            };
        }

        private RouterResponse CreateCommandResponse(CommandMatch command)
        {
            // The description heads a confirmation prompt that the user is asked to approve.
            var responseText = $"Comando reconocido: {command.Description}\n\n";

            // The parameter section is left out entirely when the command detected no parameters.
            if (command.Parameters.Count > 0)
            {
                responseText += "Parámetros detectados:\n";
                foreach (var param in command.Parameters)
                {
                    responseText += $"• {param.Key}: {param.Value}\n";
                }
                responseText += "\n";
            }

            responseText += "¿Deseas que ejecute este comando?";

            // The command's own parameter dictionary and type are attached so the response can be
            // executed after confirmation.
            return new RouterResponse
            {
                Success = true,
                ResponseText = responseText,
                Mode = RoutingMode.OfflineCommand,
                Confidence = command.Confidence,
                RequiresExecution = true,
                CommandType = command.CommandType,
                CommandParameters = command.Parameters,
                Source = "OfflineCommandProcessor"
            };
        }


        /// <summary>
        /// Builds a hint text from the first matching intent; the earlier matches are used only to
        /// name a likely category or command.
        /// </summary>
        private RouterResponse CreateEnhancedFallbackResponse(
            string userInput,
            CommonResponsesLibrary.ResponseMatch? commonMatch,
            CommandMatch? commandMatch)
        {
            // Every branch except help starts with this sentence.
            var responseText = "No pude entender completamente tu solicitud.\n\n";

            // The checks are plain substring tests run in order, so "ayuda para crear" takes the
            // create branch rather than the help branch.
            var input = userInput.ToLowerInvariant();
            
            // Detectar intenciones comunes y sugerir
            if (input.Contains("crear") || input.Contains("make") || input.Contains("generar"))
            {
                // Example phrasings for creation requests follow.
                responseText += "Parece que quieres crear algo. Prueba con:\n";
                responseText += "• \"Crea un muro de 3 metros\"\n";
                responseText += "• \"Crea una puerta\"\n";
                responseText += "• \"Genera piso en la vista actual\"\n\n";
            }
            else if (input.Contains("listar") || input.Contains("mostrar") || input.Contains("ver"))
            {
                // Example phrasings for listing or viewing requests follow.
                responseText += "Parece que quieres ver información. Prueba con:\n";
                responseText += "• \"Lista todos los muros\"\n";
                responseText += "• \"Muestra las familias\"\n";
                responseText += "• \"Ver elementos seleccionados\"\n\n";
            }
            else if (input.Contains("ayuda") || input.Contains("help"))
            {
                // Replaces the whole text, including the opening sentence, with the help message.
                responseText = GetHelpMessage();
            }
            else
            {
                // Sugerir basado en similitud
                if (commonMatch != null && commonMatch.Confidence > 0.30)
                {
                    // Strictly above 0.30. Within the offline cascade, a common match at or above
                    // the threshold has already been answered, so only weaker matches reach this
                    // hint.
                    responseText += $"Quisiste decir algo relacionado con: {commonMatch.Category}?\n\n";
                }
                else if (commandMatch != null && commandMatch.Confidence > 0.30)
                {
                    // Used only when no common-match hint was given.
                    responseText += $"Intentabas: {commandMatch.Description}?\n\n";
                }

                // The suggestions point to the help, AI activation and status commands.
                responseText += "Sugerencias:\n";
                responseText += "- Escribe \"ayuda\"para ver comandos disponibles\n";
                responseText += "- Escribe \"set\"para activar modo IA\n";
                responseText += "- Escribe \"status\"para ver el estado del sistema\n";
            }

            // Success false keeps this response out of quality analysis and the success counter,
            // and makes the AI-failure paths reject it.
            return new RouterResponse
            {
                Success = false,
                ResponseText = responseText,
                Mode = RoutingMode.Fallback,
                Confidence = 0.30,
                RequiresExecution = false,
                SuggestedAlternatives = GetSuggestions(userInput),
                Source = "FallbackHandler"
            };
        }

        /// <summary>
        /// Constant help text, returned only from the help branch of the fallback builder.
        /// </summary>
        private string GetHelpMessage()
        {
            return @"AYUDA - EVVILIN Copilot

Comandos del Sistema:
- set - Activar modo IA (requiere API key)
- not - Desactivar modo IA (usar respuestas offline)
- status - Ver estado del sistema
- calidad - Ver reporte de calidad de respuestas

Comandos de Revit:
- crea un muro de [X] metros
- crea una puerta / ventana
- lista los muros
- renumera las puertas
- selecciona todos los muros

Comandos BIM Profesionales:
- deteccion de interferencias - Detecta colisiones entre elementos
- cubicacion - Extrae cantidades y volumenes del modelo
- tablas inteligentes - Crea schedules automaticos por categoria
- validar por reglas - Verifica cumplimiento de normas
- actualizador masivo - Modifica parametros en lote
- plantillas - Aplica plantillas de vista por disciplina

Modo IA (set):
Cuando activas el modo IA, puedo generar codigo C# personalizado
para tareas complejas usando Gemini.

En que puedo ayudarte?";
        }

        /// <summary>
        /// A null message becomes an empty string; error responses have confidence 0 and never
        /// require execution.
        /// </summary>
        private RouterResponse CreateErrorResponse(string errorMessage)
        {
            return new RouterResponse
            {
                Success = false,
                ResponseText = errorMessage ?? "",
                Mode = RoutingMode.Error,
                Confidence = 0,
                RequiresExecution = false,
                Source = "ErrorHandler"
            };
        }

        /// <summary>
        /// Collects up to three similar command descriptions, then up to two library triggers,
        /// giving at most five suggestions.
        /// </summary>
        private string[] GetSuggestions(string userInput)
        {
            var suggestions = new List<string>();

            // Similar commands are added first, so they appear before library triggers.
            var similarCommands = _offlineCommands.FindSimilarCommands(userInput, 3);
            foreach (var cmd in similarCommands)
            {
                suggestions.Add(cmd.Description);
            }

            // Library triggers are appended after the command descriptions.
            var commonMatches = _commonResponses.FindMultipleMatches(userInput, 2);
            foreach (var match in commonMatches)
            {
                // The duplicate check is exact and case-sensitive, comparing each trigger with the
                // descriptions and triggers already added.
                if (!suggestions.Contains(match.MatchedTrigger))
                    suggestions.Add(match.MatchedTrigger);
            }

            return suggestions.ToArray();
        }

        /// <summary>
        /// A missing or blank source value leaves the output untouched; otherwise the trimmed value
        /// is written under every destination key.
        /// </summary>
        private static void PasarSiExiste(string origen, string[] destinos, Dictionary<string, string> dados, Dictionary<string, object> salida)
        {
            if (!dados.TryGetValue(origen, out var val) || string.IsNullOrWhiteSpace(val)) return;
            foreach (var d in destinos) salida[d] = val.Trim();
        }

        #endregion

        #region Event Handling

        private void NotifyRouting(RoutingMode mode, double confidence)
        {
            // Subscribers run before the log and counter updates, so a throwing handler skips both
            // and propagates to the routing caller.
            RoutingDecisionMade?.Invoke(this, new RoutingEventArgs
            {
                Mode = mode,
                Confidence = confidence,
                Timestamp = DateTime.Now
            });

            // After logging, the per-mode counter is created at 1 or incremented atomically.
            _logger?.LogDebug("?? Enrutamiento: {Mode} (Confianza: {Confidence:P})", mode, confidence);

            // Actualizar estadísticas
            _routingStats.AddOrUpdate(mode.ToString(), 1, (key, count) => count + 1);
        }

        #endregion
    }

    #region Supporting Classes and Enums

    /// <summary>
    /// Routing outcomes shared by responses, events and metrics.
    /// </summary>
    public enum RoutingMode
    {
        /// <summary>
        /// Used for library answers and also for control-word, status and quality-report replies.
        /// </summary>
        CommonResponse,
        /// <summary>
        /// A locally recognized command awaiting confirmation.
        /// </summary>
        OfflineCommand,
        /// <summary>
        /// Answers from the professional service, and from the chat-mode router when it did not
        /// report online mode.
        /// </summary>
        ProfessionalOffline,
        /// <summary>
        /// AI service answers, and chat-mode router answers reported as online.
        /// </summary>
        OnlineAI,
        /// <summary>
        /// The last offline stage, which always has Success false.
        /// </summary>
        Fallback,
        /// <summary>
        /// Blank input, AI failures and caught exceptions.
        /// </summary>
        Error
    }

    /// <summary>
    /// One routed answer, plus the data needed to execute it and the quality and timing filled in
    /// afterwards.
    /// </summary>
    public class RouterResponse
    {
        public bool Success { get; set; }
        public string ResponseText { get; set; } = "";
        /// <summary>
        /// Every response built in this class leaves it null.
        /// </summary>
        public string? GeneratedCode { get; set; }
        /// <summary>Checks the reply failed, one a line in the chat; no path here fills it.</summary>
        public List<string>? ValidationErrors { get; set; }
        public RoutingMode Mode { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// True for offline commands and AI tool calls, and for conversational AI answers when the
        /// service flags a Revit action.
        /// </summary>
        public bool RequiresExecution { get; set; }
        /// <summary>
        /// Set for offline commands and mapped tool calls; the engine-code path leaves it null.
        /// </summary>
        public RevitCommandType? CommandType { get; set; }
        /// <summary>
        /// For engine code, only the filtered keys from ParametrosDelMotor; for mapped tool calls,
        /// every returned parameter.
        /// </summary>
        public Dictionary<string, object>? CommandParameters { get; set; }
        /// <summary>
        /// The trimmed "codigo" value from an "ejecutar_comando" tool call.
        /// </summary>
        public string? EngineCode { get; set; }
        /// <summary>
        /// Filled in by ProcessRequestAsync after normal processing; control-word replies keep 0.
        /// </summary>
        public long ProcessingTimeMs { get; set; }
        /// <summary>
        /// Names the producer; offline answers used as an AI fallback get " (fallback IA)"
        /// appended.
        /// </summary>
        public string Source { get; set; } = "";
        /// <summary>
        /// Only the fallback response fills this, with up to five entries.
        /// </summary>
        public string[]? SuggestedAlternatives { get; set; }

        // Quality analysis properties
        public double QualityScore { get; set; }
        /// <summary>
        /// Set from the analyzer's grade as text; it stays null for responses that were not
        /// analyzed.
        /// </summary>
        public string? QualityGrade { get; set; }
    }

    /// <summary>
    /// Payload of RoutingDecisionMade, with local time taken when the notification was raised.
    /// </summary>
    public class RoutingEventArgs : EventArgs
    {
        public RoutingMode Mode { get; set; }
        public double Confidence { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Payload of AIModeChanged, raised only by the "set" and "not" paths.
    /// </summary>
    public class AIModeChangedEventArgs : EventArgs
    {
        public bool IsActive { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Payload of QualityAlertRaised, carrying the analyzer's improvement suggestions and the
    /// response text that scored low.
    /// </summary>
    public class QualityAlertEventArgs : EventArgs
    {
        public double Score { get; set; }
        public List<string> Suggestions { get; set; } = new();
        public string Response { get; set; } = "";
    }

    /// <summary>
    /// One entry in the rolling window. Both lengths count UTF-16 characters of the original input
    /// and the final response text.
    /// </summary>
    public class RouterMetrics
    {
        public DateTime Timestamp { get; set; }
        public RoutingMode Mode { get; set; }
        public double Confidence { get; set; }
        public long ProcessingTimeMs { get; set; }
        public bool Success { get; set; }
        public int InputLength { get; set; }
        public int ResponseLength { get; set; }
    }

    #endregion
}
