/*
 * Handles voice input for the chat window. One-shot dictation tries the recognition engines in a
 * fixed order and sends the first non-blank text, trimmed, to ProcessUserInput. If an engine
 * returns nothing and the user did not stop it, the next engine is tried. The call mode resets the
 * per-call state, switches the router to AI where it can, speaks a greeting and then starts the
 * conversation loop in the background. StopVoiceRecording cancels _voiceCts and clears
 * _isRecordingVoice; the dictation branches read both to tell a manual stop apart from silence.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelmeBex.Services.Chat;
using WpfClipboard = System.Windows.Clipboard;
using WpfBrushConverter = System.Windows.Media.BrushConverter;
using WpfColor = System.Windows.Media.Color;
using WpfPath = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // ============================================================
        // PYTHON VOICE
        // ============================================================

        private async Task StartPythonVoiceRecording()
        {
            // If the Python service is missing or not ready, this undoes the recording state the
            // caller already set (flag, timer, indicator), so the microphone button returns to
            // idle.
            if (_chatVoiceService == null || !_chatVoiceService.IsInitialized)
            {
                RemoveListeningIndicator();
                _isRecordingVoice = false;
                StopRecordingTimer();
                UpdateMicrophoneRecordingUI(false);
                return;
            }

            try
            {
                // Each handler is removed before it is added, so repeated starts never attach it
                // twice. Removing a handler that is not attached does nothing.
                _chatVoiceService.SpeechRecognized -= OnPythonSpeechRecognized;
                _chatVoiceService.SpeechRecognized += OnPythonSpeechRecognized;

                _chatVoiceService.RecordingTick -= OnPythonRecordingTick;
                _chatVoiceService.RecordingTick += OnPythonRecordingTick;

                _chatVoiceService.RecordingCompleted -= OnPythonRecordingCompleted;
                _chatVoiceService.RecordingCompleted += OnPythonRecordingCompleted;

                // Recording runs on the thread pool without being awaited, so this method returns
                // before anything is recognized. Results arrive later through the three events
                // above. Exceptions thrown inside that task never reach the catch below.
                _ = Task.Run(() => StartPythonVoiceRecording2());
            }
            catch (Exception ex)
            {
                // This catch only covers failures while subscribing to the events or scheduling
                // the task.
                var endEx = ex;
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartPythonVoiceRecording", "[Voice] Error iniciando grabación Python: " + endEx.Message, endEx);
                RemoveListeningIndicator();
                _isRecordingVoice = false;
                StopRecordingTimer();
                UpdateMicrophoneRecordingUI(false);
                AddBotResponse("No se pudo iniciar la grabación: " + ex.Message);
            }
        }
        /// <summary>
        /// Dictates one utterance. Each engine either produces text, which ends the method, or
        /// falls through to the next engine, unless the user stopped it.
        /// </summary>
        private async Task StartSingleShotRecording()
        {
            // Garantizar que los motores estén inicializados
            await AsegurarMotoresDeVozAsync();

            // The flag is set before any engine runs. StopVoiceRecording clears it, and that is
            // how each branch below detects a manual stop.
            _isRecordingVoice = true;
            _recordingSeconds = 0;
            UpdateMicrophoneRecordingUI(true);
            AddListeningIndicator();

            // ── ESTRATEGIA 1: Vosk ─────────
            if (_voskService != null && _voskService.IsInitialized)
            {
                StartRecordingTimer();
                // Any earlier token is cancelled before it is replaced, so a recognition that is
                // still pending is stopped. StopVoiceRecording cancels whatever token this field
                // holds.
                _voiceCts?.Cancel();
                _voiceCts = new CancellationTokenSource();
                string recognized = null;
                try
                {
                    // Exceptions from the engine are only logged. recognized stays null, so
                    // control falls through to the next engine.
                    recognized = await _voskService.RecognizeOnceAsync(_voiceCts.Token);
                }
                catch (Exception ex)
                {
                    var voskEx = ex;
                    Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartSingleShotRecording", "[Voice] Vosk error: " + voskEx.Message, voskEx);
                }
                // This is read as soon as recognition returns. A false flag means
                // StopVoiceRecording ran during the await, so an empty result counts as the user
                // stopping, not as silence.
                bool wasManuallyStopped = !_isRecordingVoice;
                CleanupVoiceUI();
                if (!string.IsNullOrWhiteSpace(recognized))
                {
                    await ProcessUserInput(recognized.Trim());
                    return;
                }
                // A manual stop with no text ends the whole method instead of opening the
                // microphone again with the next engine.
                if (wasManuallyStopped)
                    return;
                // fall through to next engine
            }

            // ── ESTRATEGIA 2: WebSpeech ─────────
            if (_webSpeechService != null && _webSpeechService.IsInitialized)
            {
                // Same pattern as the Vosk branch, with its own fresh cancellation token.
                StartRecordingTimer();
                _voiceCts?.Cancel();
                _voiceCts = new CancellationTokenSource();
                string wsRecognized = null;
                try
                {
                    wsRecognized = await _webSpeechService.RecognizeOnceAsync(_voiceCts.Token);
                }
                catch (Exception ex)
                {
                    var wsEx = ex;
                    Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartSingleShotRecording", "[Voice] WebSpeech error: " + wsEx.Message, wsEx);
                }
                bool wasManuallyStopped = !_isRecordingVoice;
                CleanupVoiceUI();
                if (!string.IsNullOrWhiteSpace(wsRecognized))
                {
                    await ProcessUserInput(wsRecognized.Trim());
                    return;
                }
                if (wasManuallyStopped)
                    return;
                // fall through
            }

            // ── ESTRATEGIA 3: servicio de voz Python ─────────
            if (_chatVoiceService != null)
            {
                if (!_chatVoiceService.IsInitialized)
                {
                    // Up to three attempts, with a one-second pause after each failure. For
                    // example, fail, fail, succeed adds two pauses; three failures add about three
                    // seconds before giving up.
                    const int maxRetries = 3;
                    for (int attempt = 0; attempt < maxRetries; attempt++)
                    {
                        bool init = await _chatVoiceService.InitializeAsync();
                        if (init) break;
                        await Task.Delay(1000);
                    }
                }
                if (_chatVoiceService.IsInitialized)
                {
                    // The method returns right after handing over. Text arrives later through
                    // OnPythonSpeechRecognized, so the basic recognizer is never tried once this
                    // service is ready, even if it hears nothing.
                    await StartPythonVoiceRecording();
                    return;
                }
            }

            // ── ESTRATEGIA 4: Leer micrófono local ───────────
            if (_sttService != null)
            {
                StartRecordingTimer();
                // Listening is capped at 30 seconds overall and ends after 5 seconds of silence.
                // Both the success flag and the text must hold for the input to be sent.
                var result = await _sttService.StartListeningAsync(maxSeconds: 30, silenceSeconds: 5);
                CleanupVoiceUI();
                if (result.Success && !string.IsNullOrWhiteSpace(result.RecognizedText))
                {
                    await ProcessUserInput(result.RecognizedText.Trim());
                }
                else
                {
                    AddBotResponse("No escuché nada. Verifica permisos del micrófono y vuelve a intentar.");
                }
            }
            else
            {
                // ── Diagnóstico: por qué no se inicializó nada ─────────
                CleanupVoiceUI();
                // The web error falls back to _webSpeechInitError when the service is null or has
                // no LastError. For example, a Vosk error "x" and no web error gives " [Vosk: x]".
                string voskErr = _voskService?.LastError;
                string wsErr   = _webSpeechService?.LastError ?? _webSpeechInitError;
                string diag    = "";
                if (!string.IsNullOrEmpty(voskErr))  diag += $" [Vosk: {voskErr}]";
                if (!string.IsNullOrEmpty(wsErr))    diag += $" [WebSpeech: {wsErr}]";
                AddBotResponse($"No hay servicio de voz disponible.{diag} Voy a reintentar inicializar (5–10s)...");
                // The engines are re-initialized in the background; the user has to press the
                // microphone again. Focus goes back to the text box so typing still works.
                ReintentarMotoresDeVoz();
                InputTextBox.Focus();
            }
        }
        // ============================================================
        // MODO LLAMADA VOZ A VOZ
        // ============================================================

        private async Task StartVoiceCallMode()
        {
            // Garantizar motores inicializados
            await AsegurarMotoresDeVozAsync();

            // Call mode only needs one of these two engines to be ready; otherwise it looks for
            // the Python service or the basic recognizer.
            bool voskOk = _voskService != null && _voskService.IsInitialized;
            bool wsOk   = _webSpeechService != null && _webSpeechService.IsInitialized;

            // Si ningún motor STT está listo, reintentar
            if (!voskOk && !wsOk)
            {
                // This is the same three-attempt retry used for dictation, run only when neither
                // Vosk nor the web recognizer is ready.
                if (_chatVoiceService != null && !_chatVoiceService.IsInitialized)
                {
                    const int maxRetries = 3;
                    for (int attempt = 0; attempt < maxRetries; attempt++)
                    {
                        var init = await _chatVoiceService.InitializeAsync();
                        if (init) break;
                        await Task.Delay(1000);
                    }
                }

                // The call continues if the Python service is ready or a basic recognizer exists.
                // Otherwise it reports the errors and returns before any call state is changed.
                if ((_chatVoiceService == null || !_chatVoiceService.IsInitialized) && _sttService == null)
                {
                    string voskErr = _voskService?.LastError;
                    string wsErr   = _webSpeechService?.LastError ?? _webSpeechInitError;
                    string diag    = "";
                    if (!string.IsNullOrEmpty(voskErr))  diag += $" [Vosk: {voskErr}]";
                    if (!string.IsNullOrEmpty(wsErr))    diag += $" [WebSpeech: {wsErr}]";
                    AddBotResponse($"No hay servicio de voz disponible para modo llamada.{diag} Reintentando...");
                    ReintentarMotoresDeVoz();
                    return;
                }
            }

            // Every call starts with an empty transcript, a zero timer and the microphone unmuted.
            // The previous call's token is cancelled so its loop stops.
            _isVoiceCallMode      = true;
            _voiceCallSubMode     = VoiceCallSubMode.Conversation;
            _voiceCallCts?.Cancel();
            _voiceCallCts         = new CancellationTokenSource();
            _callTranscript       = new List<(string Role, string Text)>();
            _callSeconds          = 0;
            _callMicMuted         = false;

            // ── Activar IA en el router para la duración de la llamada ─
            bool iaActivadaEnLlamada = false;
            bool iaDisponible = false;

            try
            {
                // Each router step is guarded. A failure only leaves AI off, and the call still
                // starts in local mode.
                if (_router != null)
                {
                    // Bajar el umbral de respuesta
                    try { _router.SetOfflineThreshold(0.30); }
                    catch (Exception ex)
                    {
                        // A failure to lower the threshold is only logged; the AI availability
                        // check below still runs.
                        Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartVoiceCallMode", ex);
                    }

                    // Verificar que hay servicio IA configurado
                    iaDisponible = _router.IsAIServiceConfigured();

                    if (iaDisponible)
                    {
                        if (!_router.IsAIModeActive())
                        {
                            _router.ActivateAIModeProgrammatically();
                        }
                        // The mode is read back instead of assuming activation worked. This value
                        // alone chooses which greeting is spoken.
                        iaActivadaEnLlamada = _router.IsAIModeActive();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves iaActivadaEnLlamada at whatever it last held, so the
                // local-mode greeting is used unless activation was already confirmed.
                var callEx = ex;
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartVoiceCallMode", "[VoiceCall] Error activando IA: " + callEx.Message, callEx);
            }

            ShowCallOverlay(true);

            string saludo;
            if (iaActivadaEnLlamada)
                saludo = "¡Hola! Estamos en llamada con la inteligencia artificial activa. " +
                         "Pregúntame lo que quieras y conversemos como si habláramos por teléfono. " +
                         "Si necesitas que ejecute algo en Revit, dímelo directamente. " +
                         "Para colgar, presiona el botón rojo o di adiós.";
            else
                saludo = "¡Hola! Estamos en llamada. Aunque ahora mismo trabajo en modo conversación local, " +
                         "podemos hablar con normalidad. Cuéntame qué necesitas o sobre qué quieres conversar. " +
                         "Para colgar, presiona el botón rojo o di adiós.";

            // Hablar saludo, luego iniciar escucha
            SpeakSafely(saludo);
            // Waiting for speech to finish means the loop starts listening only after the greeting
            // has been spoken.
            await WaitForTtsDone();
            // The loop is not awaited. It receives the token created above, so cancelling
            // _voiceCallCts later ends this particular call.
            _ = VoiceCallLoopAsync(_voiceCallCts.Token);
        }

        // ============================================================
        // STOP VOICE RECORDING
        // ============================================================


        private async Task StopVoiceRecording()
        {
            // Cancelling ends any pending Vosk or web recognition. Clearing the flag is what lets
            // StartSingleShotRecording treat the resulting empty text as a manual stop.
            _voiceCts?.Cancel();
            RemoveListeningIndicator();
            _isRecordingVoice = false;
            StopRecordingTimer();
            UpdateMicrophoneRecordingUI(false);

            if (_chatVoiceService != null)
            {
                // Detaching the handlers first means a late result from the Python service is no
                // longer handled once the stop has begun.
                _chatVoiceService.SpeechRecognized -= OnPythonSpeechRecognized;
                _chatVoiceService.RecordingTick -= OnPythonRecordingTick;
                _chatVoiceService.RecordingCompleted -= OnPythonRecordingCompleted;

                // The service is only asked to stop when it reports that it is still listening.
                if (_chatVoiceService.IsListening)
                {
                    await _chatVoiceService.StopListeningAsync();
                }
            }

            RemoveTypingIndicator();
        }
    }
}
