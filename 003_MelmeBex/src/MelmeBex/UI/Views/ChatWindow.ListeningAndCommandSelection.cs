/*
 * Partial code of the chat window that gets one spoken phrase, loads web content when a tab opens,
 * and routes chosen command chips to modelling actions. ListenOnceAsync tries up to four speech
 * engines in a fixed order and returns the first non-empty phrase, or an empty string when none
 * gives one. ProcessCommandSelection first offers a code to the shared ChatCommandProcessor
 * catalog, and only falls back to prefix-based routing when the catalog does not handle it.
 * ProcessMultiSelection takes a snapshot of the multi-selection manager's codes and group and runs
 * a batch action only for the "LEVELS" group.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using MelmeBex.Services.Chat;
using System.Net.Http;
using System.Net.Http.Json;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using System.ComponentModel; // Added for BundlesWindow_Closed
using System.Windows.Shapes; // Added for Ellipse
using MelmeBex.Services;
using Diagnostics2;

// NamespaceAlias para resolver ambigüedad con MigraDoc.DocumentObjectModel
using Color = System.Drawing.Color;
using WpfColor = System.Windows.Media.Color;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de Chat del Asistente de Bundles
    /// </summary>
    public partial class ChatWindow
    {
        /// <summary>
        /// Escucha una vez del servicio (preferencia: Vosk → Web Speech → Chat Voice → Python)
        /// </summary>
        private async Task<string> ListenOnceAsync(System.Threading.CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps code after the await below from running inline
            // on the thread that calls TrySetResult, which may be a speech event thread or the
            // cancellation callback.
            var listeningTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling the token completes the shared source with an empty string, so the
            // event-driven engine path returns "" instead of waiting forever. The registration is
            // removed when the using block ends.
            using (ct.Register(() => listeningTcs.TrySetResult(string.Empty)))
            {
                // Cambiar a tab de voz como feedback visual
                await Dispatcher.InvokeAsync(() =>
                {
                    // The UI is updated through the Dispatcher because this method can resume on a
                    // background thread after the engine awaits.
                    if (VoiceInputTab != null) VoiceInputTab.IsSelected = true;
                    if (VoiceSubStatusLabel != null) VoiceSubStatusLabel.Text = "🎤 Habla ahora...";
                    if (VoiceAmplitudeBar != null) VoiceAmplitudeBar.Value = 0;
                });

                try
                {
                    // PRIORIDAD 1: Vosk Local - Offline
                    if (_voskService != null && _voskService.IsInitialized)
                    {
                        try
                        {
                            string recognized = await _voskService.RecognizeOnceAsync(ct);

                            // A blank result from this engine does not end the search; control
                            // falls through to the next engine.
                            if (!string.IsNullOrWhiteSpace(recognized))
                            {
                                await Dispatcher.InvokeAsync(EndVoiceRecording);
                                return recognized.Trim();
                            }
                            // Si Vosk no entendió, quizá Web Speech sí (online).
                        }
                        catch (Exception ex)
                        {
                            // An engine error is only logged, and the next engine in the order is
                            // still tried.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.ListenOnceAsync", $"[Voice] Vosk error en ListenOnce: {ex.Message}", ex);
                        }
                    }

                    // PRIORIDAD 2: Web Speech API
                    if (_webSpeechService != null && _webSpeechService.IsInitialized)
                    {
                        try
                        {
                            string webRecognized = await _webSpeechService.RecognizeOnceAsync(ct);
                            // The recording UI is reset whether or not this engine returned text,
                            // before a possible fall-through to the next engine.
                            await Dispatcher.InvokeAsync(ResetVoiceRecordingUI);
                            if (!string.IsNullOrWhiteSpace(webRecognized))
                            {
                                return webRecognized;
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException("Chat", "ChatWindow.Voice.ListenOnceAsync", ex);
                        }
                    }

                    // PRIORIDAD 3: ChatVoiceService.cs (Motor C# Nativo)
                    if (_chatVoiceService != null)
                    {
                        // Initialization is attempted lazily here. If the engine still reports not
                        // initialized, this block is skipped and the _sttService fallback is used.
                        if (!_chatVoiceService.IsInitialized)
                        {
                            await _chatVoiceService.InitializeAsync();
                        }

                        // Only this engine delivers its result through an event rather than a
                        // return value, so it completes the shared listeningTcs. Because
                        // TrySetResult is used, the first of a recognized phrase or a cancellation
                        // wins and later calls are ignored.
                        if (_chatVoiceService.IsInitialized)
                        {
                            // Suscribirse a eventos
                            void OnSpeechRecognized(object sender, string text) => listeningTcs.TrySetResult(text);
                            _chatVoiceService.SpeechRecognized += OnSpeechRecognized;
                            _chatVoiceService.RecordingTick += OnPythonRecordingTick;
                            _chatVoiceService.RecordingCompleted += ShowTypingAfterRecording;

                            // Iniciar grabación sin esperar; el resultado llega por evento
                            _ = Task.Run(() => _chatVoiceService.StartListeningAsync(15));

                            // Waits until SpeechRecognized fires or the token is cancelled. The
                            // started listening task itself is not awaited here.
                            try
                            {
                                var result = await listeningTcs.Task;
                                await Dispatcher.InvokeAsync(CancelVoiceRecording);
                                return result;
                            }
                            finally
                            {
                                _chatVoiceService.SpeechRecognized -= OnSpeechRecognized;
                                _chatVoiceService.RecordingTick -= OnPythonRecordingTick;
                                _chatVoiceService.RecordingCompleted -= ShowTypingAfterRecording;
                            }
                        }
                    }

                    // Last engine in the order. It is only reached when the event-driven engine is
                    // missing or could not be initialized.
                    if (_sttService != null)
                    {
                        // Fallback a servicio Python
                        var result = await _sttService.StartListeningAsync(maxSeconds: 30, silenceSeconds: 5);
                        await Dispatcher.InvokeAsync(HandleVoiceCallStopped);
                        // A failed result and a null text both become "". For example, Success
                        // true with " abrir nivel " returns "abrir nivel".
                        return result.Success ? (result.RecognizedText?.Trim() ?? "") : "";
                    }

                    // No engine was available, or every engine gave a blank result.
                    return string.Empty;
                }
                catch (Exception)
                {
                    // Any exception not caught by an engine's own handler, including one from
                    // InitializeAsync or the fallback engine, ends the voice UI and yields "".
                    // Exceptions raised before the try block are not caught here.
                    await Dispatcher.InvokeAsync(HandleVoiceCallEnded);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Event: El usuario cambió de pestaña en el TabControl principal
        /// </summary>
        private async void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selectors nested inside the tabs
            // also raise it. Only changes from MainTabControl itself are handled.
            if (e.Source != MainTabControl)
                return;

            // This is an async void handler, so exceptions are caught and logged here rather than
            // reaching the Dispatcher.
            try
            {
                var selectedTab = MainTabControl.SelectedItem;

                // Inicializar WebViews según la pestaña seleccionada
                if (selectedTab == TabMapa)
                {
                    await InitializeMapWebViewAsync();
                }
                else if (selectedTab == TabTutoriales)
                {
                    await InitializeYouTubeWebViewAsync();
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.MainTabControl_SelectionChanged", $"Error en tab change: {ex.Message}", ex);
            }
        }


        /// <summary>
        /// Busca un chip en la estructura cargada usando criterios flexibles.
        /// </summary>
        /// <param name="codigo">Código del chip a buscar</param>
        private async Task<bool> ProcesarChipDelCatalogoAsync(string codigo)
        {
            // The result is treated as handled only when the call both succeeds and finds the
            // chip.
            var (success, found, errorMessage) = await MelmeBex.Services.Chat.ChatCommandProcessor.Instance.ProcessBlockCatalogCommandAsync(codigo);

            if (!success || !found)
            {
                // A not-found result with no message fails silently, letting the caller try its
                // own prefix routing.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    AddBotResponse($"❌ {errorMessage}");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Procesa la selección de un chip y ejecuta el comando correspondiente
        /// </summary>
        private async Task ProcessCommandSelection(string commandCode, string displayText)
        {
            // The user's choice is echoed before any processing, so it appears even when no route
            // matches the code.
            DisplayUserMessage(displayText);

            // PRIMERO: Procesar siempre el bloque en la estructura (para disciplinas/vistas)
            bool procesado = await ProcesarChipDelCatalogoAsync(commandCode);

            // Si se procesó exitosamente, no continuar con el resto
            if (procesado)
            {
                // A catalog hit takes precedence over every prefix rule below.
                return;
            }

            // Si es una sugerencia, ejecutar directamente
            if (commandCode.StartsWith("SUGGEST_"))
            {
                // Replace removes every occurrence, not only the prefix. For example,
                // "SUGGEST_CREATE_LEVELS" becomes "CREATE_LEVELS".
                var actualCommand = commandCode.Replace("SUGGEST_", "");
                await ExecuteSuggestedCommand(actualCommand);
            }
            else if (commandCode.StartsWith("BUNDLES_DISCIPLINE_"))
            {
                // "BUNDLES_…" codes never match the "BUNDLE_" test further down, because the
                // seventh character is 'S' rather than '_'. The order of these branches therefore
                // does not change their routing.
                ShowBundlesActions(commandCode);
            }
            else if (commandCode.StartsWith("BUNDLES_ACTION_"))
            {
                ShowBundlesByAction(commandCode);
            }
            else if (commandCode.StartsWith("BUNDLE_"))
            {
                await ExecuteBundleCommand(commandCode);
            }
            else if (commandCode.StartsWith("DISCIPLINE_"))
            {
                HandleDisciplineSelection(commandCode, true);
            }
            else if (commandCode.StartsWith("ACTION_"))
            {
                // Selección de acción de diseño
                HandleActionSelection(commandCode, true);
            }
            else if (commandCode == "CREATE_LEVELS")
            {
                // This is an exact match, unlike the prefix tests around it.
                HandleCreateLevels(true);
            }
            else if (commandCode.StartsWith("VIEW_"))
            {
                await HandleViewTypeSelection(commandCode, true);
            }
            else if (commandCode.StartsWith("LEVEL_"))
            {
                // For example, "LEVEL_Nivel 1" gives the level name "Nivel 1".
                var levelName = commandCode.Replace("LEVEL_", "");
                await ExecuteCreateFloorPlan(levelName);
            }
            else if (IsExecutableCommand(commandCode))
            {
                // A code that matches no rule and is not executable is dropped after being echoed,
                // with no bot reply.
                await ExecuteCommandUsingHandler(commandCode, null);
            }
        }

        /// <summary>
        /// Procesa selecciones múltiples (bundles de carpeta)
        /// </summary>
        private async Task ProcessMultiSelection()
        {
            // The codes and group are read into locals before multi-select mode is turned off, so
            // the later steps work on this snapshot.
            var selectedCodes = _multiSelectionManager.SelectedCodes.ToList();
            var commandGroup = _multiSelectionManager.CurrentCommandGroup;

            // Produces a compact echo. For example, ["LEVEL_N_1", "LEVEL_N_2"] becomes "N1,N2".
            // This string is for display only; the full codes are what get executed.
            var shortCodes = string.Join(",", selectedCodes.Select(c => c.Replace("LEVEL_", "").Replace("_", "")));
            DisplayUserMessage($"Seleccionados: {shortCodes}");
            AddBotResponse($"Procesando {selectedCodes.Count} elementos seleccionados.. .");

            _multiSelectionManager.DisableMultiSelectMode();

            // Ejecutar según el grupo
            if (commandGroup == "LEVELS")
            {
                // Only the "LEVELS" group runs a batch action. Any other group gets an
                // informational reply instead.
                await ExecuteMultipleFloorPlans(selectedCodes);
            }
            else
            {
                AddBotResponse($"Procesamiento batch para grupo '{commandGroup}' en desarrollo.");
            }
        }
    }
}
