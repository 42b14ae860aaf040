/*
 * Handles the chat window's commands and the setup of its optional services. A suggested text is
 * resolved in order: exact lookup, then substring match, then bundle code, and otherwise a
 * not-implemented reply; any error becomes a chat reply. The other methods read project level
 * names from a cached context, turn on spoken replies, start a local voice server and poll it
 * until it is ready, load a map view once, and build the AI router. The router wraps an
 * offline-capable mode router when that router's services can be built. These methods share window
 * fields such as _voiceEnabled, _chatVoiceService, _mapInitialized and _router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Services.Chat;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MelmeBex.Helpers.Chat;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana independiente para el Chat Bot
    /// </summary>
    public partial class ChatWindow
    {
        #region Execute Suggested Command

        /// <summary>
        /// Ejecuta un comando sugerido o tecla rapida
        /// </summary>
        private async Task ExecuteSuggestedCommand(string suggestedText)
        {
            try
            {
                // On an exact text match, the discipline is updated from the command code before
                // the handler runs.
                if (CommandTextToCode.TryGetValue(suggestedText, out string commandCode))
                {
                    // Actualizar disciplina basada en el comando
                    SetDisciplineFromCommand(commandCode);
                    await ExecuteCommandUsingHandler(commandCode);
                }
                else
                {
                    // Buscar por coincidencia parcial
                    var matchingKey = CommandTextToCode.Keys.FirstOrDefault(k =>
                        suggestedText.Contains(k) || k.Contains(suggestedText));

                    // The match above accepts either text containing the other and takes the first
                    // key in enumeration order; an empty suggestion matches the first key, since
                    // every string contains the empty string.
                    if (matchingKey != null)
                    {
                        // The recursion ends after one level: matchingKey is itself a key of
                        // CommandTextToCode, so the exact lookup succeeds on the second call.
                        await ExecuteSuggestedCommand(matchingKey);
                    }
                    else
                    {
                        // Intentar ejecutar como comando de bundle
                        var bundleCommand = ConvertToBundleCode(suggestedText);
                        // Bundle conversion is tried only when no key matches in either direction;
                        // a null or empty result means the text is unknown.
                        if (!string.IsNullOrEmpty(bundleCommand))
                        {
                            await ExecuteBundleCommand(bundleCommand);
                        }
                        else
                        {
                            AddBotResponse($"Comando '{suggestedText}' reconocido pero aun no implementado.\n\nPuedes usar el menu de disciplinas para acceder a comandos disponibles.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup, the handler or the bundle path are logged with the
                // text and shown to the user instead of being rethrown.
                LogError(ex, $"ExecuteSuggestedCommand: {suggestedText}");
                AddBotResponse($"Error ejecutando comando: {ex.Message}");
            }
        }

        #endregion

        #region Get Existing Levels

        /// <summary>
        /// Obtiene los niveles existentes en el proyecto
        /// </summary>
        private async Task<List<string>> GetExistingLevelsAsync()
        {
            var levels = new List<string>();

            // The cache read runs on a thread-pool thread; levels is reassigned inside the lambda
            // and returned only after the await, so the caller gets the final list.
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Prefer cached levels from Interop service
                    var interopService = MelmeBex.Agent.Interop.ChatBotContextOptimizer.Instance;
                    var contextData = interopService.GetCachedContextData();

                    // A cache whose Levels list exists but is empty yields an empty result; the
                    // placeholder names are used only when the context or its Levels is null, or
                    // when the read throws.
                    if (contextData != null && contextData.Levels != null)
                    {
                        levels = contextData.Levels.Select(l => l.Name).ToList();
                    }
                    else
                    {
                        levels = new List<string> { "Nivel 1", "Nivel 2", "Nivel 3" };
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, "GetExistingLevels");
                    levels = new List<string> { "Nivel 1", "Nivel 2", "Nivel 3" };
                }
            });

            return levels;
        }

        #endregion

        #region Activate Voice

        /// <summary>
        /// Activa el microfono
        /// </summary>
        private async Task<bool> HandleActivateVoiceCommand()
        {
            try
            {
                // Unified voice mode - enable normal AI response voice
                _voiceEnabled = true;
                // The voice flag is set before the greeting is spoken; the unmute step is skipped
                // when no neural voice service exists.
                if (_neuralVoiceService != null)
                    _neuralVoiceService.IsMuted = false;
                AddBotResponse("Voz activada.");
            SpeakSafely("¡Hola! Soy tu asistente de voz. ¿En qué puedo ayudarte?");
                // Awaiting a completed task only keeps the method asynchronous and adds no
                // waiting.
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.HandleActivateVoiceCommand", $"Error activando voz: {ex.Message}", ex);
            }

            // Returns true even when enabling voice threw, so this value does not show whether it
            // succeeded.
            return true;
        }

        #endregion

        #region Initialize Azure Speech Service

        /// <summary>
        /// Inicializa Azure Speech Service for professional TTS
        /// </summary>
        private async Task InitializeAzureSpeechServiceAsync()
        {
            try
            {
                // ??= reuses an existing service, so repeated calls only repeat the readiness
                // checks.
                _chatVoiceService ??= new ChatPythonVoiceService("http://localhost:8001");

                var isReady = await _chatVoiceService.InitializeAsync();

                if (!isReady)
                {
                    // When the first check fails, the server is launched and polled up to 12
                    // times, 2500 ms apart, which is about 30 seconds at most, stopping at the
                    // first ready answer. If the launch or every attempt fails, the service object
                    // is kept and not retried here.
                    var launched = await LaunchPythonVoiceServerAsync();
                    if (launched)
                    {
                        for (var attempt = 0; attempt < 12; attempt++)
                        {
                            await System.Threading.Tasks.Task.Delay(2500);
                            isReady = await _chatVoiceService.InitializeAsync();
                            if (isReady) break;
                        }
                    }
                }

                // Silent at startup - don't greet until user activates voice
            }
            catch (Exception ex)
            {
                // Clearing the field on error makes the next call build a fresh instance through
                // ??=.
                _chatVoiceService = null;
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeAzureSpeechServiceAsync", $"[VoicePython] Exception: {ex.Message}", ex);
            }
        }

        #endregion

        #region Initialize Map WebView

        /// <summary>
        /// Inicializa el mapa
        /// </summary>
        private async Task InitializeMapWebViewAsync()
        {
            // The flag is set only after the WebView2 core is ready, so a failed start leaves it
            // false and a later call tries again; once it is set, later calls return at once.
            if (_mapInitialized) return;

            try
            {
                var environment = await GetWebViewEnvironmentAsync();
                await MapaWebView.EnsureCoreWebView2Async(environment);
                _mapInitialized = true;
                const string mapUrl = "https://www.google.com/maps/@-12.0464,-77.0428,12z";
                MapaWebView.Source = new Uri(mapUrl);
                // The loading overlay is hidden only on success; on error it is passed to
                // ShowWebViewError instead.
                MapLoadingOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.InitializeMapWebViewAsync", $"Error inicializando mapa: {ex.Message}", ex);
                ShowWebViewError(MapLoadingOverlay, "Mapa", ex.Message);
            }
        }

        #endregion

        #region Router Initialization

        /// <summary>
        /// Inicializa el Router de IA (Offline/Gemini)
        /// </summary>
        private async Task InitializeRouterAsync()
        {
            try
            {
                UpdateTitleInternal("Inicializando Router...");

                // 1. Inicializar servicios centrales
                _aiRevitService = new AIRevitService();

                // 2. Inicializar servicios de offline correctamente
                IChatModeRouter? candidateRouter = null;
                // The offline services are built in their own try, so a failure there still yields
                // a router: candidateRouter stays null and the IntelligentRouter is created
                // without an offline candidate. Fields assigned before the failing step keep their
                // values.
                try
                {
                    _connectivityChecker = new ConnectivityChecker();
                    _offlineModeService = new OfflineModeService();
                    var routerSettings = new ChatModeRouterSettings();
                    _chatModeRouter = new ChatModeRouter(_connectivityChecker, _offlineModeService, _aiRevitService, routerSettings);
                    candidateRouter = _chatModeRouter;
                    if (_offlineModeService is OfflineModeService offlineService)
                    {
                        // The offline server is started without being awaited; the continuation
                        // runs only when the start completes successfully and discards its result,
                        // so a faulted or cancelled start is not handled here.
                        _ = offlineService.StartServerAsync().ContinueWith(t =>
                        {
                            _ = t.Result;
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeRouterAsync", $"[Router] Servicios offline no disponibles: {ex.Message}", ex);
                }

                _router = new IntelligentRouter(_aiRevitService, chatModeRouter: candidateRouter);
                
                // 3. Sincronizar estados del router con el UI
                if (_router != null)
                {
                    // Preferir Gemini, no offline
                    _router.SetPreferOffline(false);

                    // Sync AI mode with AIStateManager
                    var aiStateManager = AIStateManager.Instance;
                    // AI mode is switched on only when AIStateManager reports AI as enabled; the
                    // title is set to "Router: Gemini" in both cases.
                    if (aiStateManager.IsAIEnabled)
                    {
                        _router.ActivateAIModeProgrammatically();
                    }
                    
                    UpdateTitleInternal("Router: Gemini");
                }

                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeRouterAsync", $"Error inicializando Router: {ex.Message}", ex);
                // Unlike the other initializers, this method logs the error and then rethrows it,
                // so the caller's await fails.
                throw;
            }
        }

        #endregion
    }
}
