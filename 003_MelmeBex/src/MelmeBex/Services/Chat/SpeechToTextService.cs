/*
 * Turns microphone speech into text by running a System.Speech dictation engine in continuous
 * mode, gathering confident phrases into one buffer. StartListeningAsync resets the shared state,
 * starts recognition and then polls every 100 ms until the maximum time passes, silence follows
 * recognized text, or StopListeningAsync cancels the token. The recognizer's event handlers
 * restart the silence stopwatch whenever speech or sound is detected, and they append accepted
 * text that CreateResult later trims and scores. Every exit path goes through StopListeningAsync,
 * which clears _isListening so that a new session can begin.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio de conversión de voz a texto usando System.Speech (integrado en Windows).
    /// Usa RecognizeAsync para reconocimiento continuo de voz.
    /// </summary>
    public class SpeechToTextService : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Created once in the constructor and reused across sessions; only Dispose releases it.
        /// </summary>
        private readonly SpeechRecognitionEngine _recognizer;
        private readonly Stopwatch _recordingTimer;
        /// <summary>
        /// Restarted by the recognition and audio-level handlers, so its elapsed time measures how
        /// long it has been since any voice activity.
        /// </summary>
        private readonly Stopwatch _silenceTimer;
        /// <summary>
        /// Replaced with a new source on each start; cancelling it is the signal that ends the
        /// polling loop.
        /// </summary>
        private CancellationTokenSource? _timeoutCancellation;

        /// <summary>
        /// Guards against overlapping sessions; it is set in StartListeningAsync and cleared only
        /// in the finally block of StopListeningAsync.
        /// </summary>
        private bool _isListening = false;
        /// <summary>
        /// Collects phrases with a trailing space after each one; CreateResult trims the final
        /// space away.
        /// </summary>
        private string _recognizedText = string.Empty;
        private const int MaxRecordingSeconds = 30;
        private const int SilenceTimeoutSeconds = 5;

        #endregion

        #region Events

        public event EventHandler<RecognitionEventArgs>? RecognitionStarted;
        public event EventHandler<RecognitionResultEventArgs>? RecognitionCompleted;
        public event EventHandler<RecognitionErrorEventArgs>? RecognitionError;
        public event EventHandler<TimerEventArgs>? TimerTick;

        #endregion

        #region Constructor

        public SpeechToTextService()
        {
            // Inicializa el reconocedor de voz del sistema
            try
            {
                // Tries Mexican Spanish first, then Spain Spanish, then the system default engine
                // if no Spanish recognizer is installed.
                _recognizer = new SpeechRecognitionEngine(new CultureInfo("es-MX"));
            }
            catch
            {
                try
                {
                    // Intentar con es-ES
                    _recognizer = new SpeechRecognitionEngine(new CultureInfo("es-ES"));
                }
                catch
                {
                    // Fallback al reconocedor predeterminado del sistema
                    _recognizer = new SpeechRecognitionEngine();
                }
            }

            // Cargar gramática de dictado
            _recognizer.LoadGrammar(new DictationGrammar());
            _recognizer.SetInputToDefaultAudioDevice();

            // Timers
            _recordingTimer = new Stopwatch();
            _silenceTimer = new Stopwatch();

            // Handlers are attached once here, so they stay active for every later session of this
            // instance.
            ConfigureEvents();
        }

        #endregion

        #region Configuration

        private static readonly char[] SeparatorChars = { ' ' };

        private void ConfigureEvents()
        {
            _recognizer.SpeechRecognized += OnSpeechRecognized;
            _recognizer.SpeechHypothesized += OnSpeechHypothesized;
            _recognizer.SpeechRecognitionRejected += OnSpeechRejected;
            _recognizer.AudioLevelUpdated += OnAudioLevelUpdated;
        }

        /// <summary>
        /// Only phrases scored above 0.5 are kept; for example, "abre la puerta" at 0.8 is appended
        /// as "abre la puerta " and resets the silence timer, while the same phrase at 0.4 is
        /// dropped without resetting it.
        /// </summary>
        private void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
        {
            if (e.Result.Confidence > 0.5)
            {
                _recognizedText += e.Result.Text + " ";
                _silenceTimer.Restart();
                Console.WriteLine($"Reconocido: {e.Result.Text} (Confianza: {e.Result.Confidence:P})");
            }
        }

        /// <summary>
        /// Interim hypotheses count as ongoing speech, so a long phrase does not trigger the
        /// silence stop before it is fully recognized.
        /// </summary>
        private void OnSpeechHypothesized(object? sender, SpeechHypothesizedEventArgs e)
        {
            // Resultado intermedio - reiniciar temporizador de silencio
            _silenceTimer.Restart();
        }

        private void OnSpeechRejected(object? sender, SpeechRecognitionRejectedEventArgs e)
        {
            // Rejected audio is only logged; it adds no text and leaves the silence timer running.
            Diagnostics2.ErrorLogger.LogException("Chat", "SpeechToTextService.OnSpeechRejected", "Audio rechazado por baja confianza", null);
        }

        private void OnAudioLevelUpdated(object? sender, AudioLevelUpdatedEventArgs e)
        {
            // Any input level above 10 counts as sound and keeps the session alive, even if no
            // words are recognized.
            if (e.AudioLevel > 10)
            {
                _silenceTimer.Restart();
            }
        }

        /// <summary>
        /// Raises RecognitionCompleted before returning, so event subscribers and the awaiting
        /// caller receive the same result object; Success is false whenever the trimmed text is
        /// empty.
        /// </summary>
        private RecognitionResult CreateResult(RecognitionStopReason reason)
        {
            var text = _recognizedText.Trim();
            var duration = _recordingTimer.Elapsed;

            var result = new RecognitionResult
            {
                Success = !string.IsNullOrWhiteSpace(text),
                RecognizedText = text,
                StopReason = reason,
                Duration = duration,
                Confidence = CalculateOverallConfidence(text)
            };

            RecognitionCompleted?.Invoke(this, new RecognitionResultEventArgs { Result = result });
            return result;
        }

        /// <summary>
        /// Derived from word count alone and not from the engine's scores: one word gives 0.6, two
        /// to five words give 0.75, and six or more give 0.85, so "abre la puerta" scores 0.75.
        /// </summary>
        private double CalculateOverallConfidence(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            
            // Estimación basada en la longitud - más texto = más confianza
            var words = text.Split(SeparatorChars, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            if (words.Length == 1) return 0.6;
            if (words.Length <= 5) return 0.75;
            return 0.85;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Indica si el reconocimiento está en progreso.
        /// </summary>
        public bool IsListening => _isListening;

        /// <summary>
        /// Tiempo transcurrido desde que se inició el reconocimiento.
        /// </summary>
        public TimeSpan RecordingTime => _recordingTimer.Elapsed;

        #endregion

        #region IDisposable

        /// <summary>
        /// Cancels any pending session token before disposing the recognizer; it does not wait for
        /// StopListeningAsync.
        /// </summary>
        public void Dispose()
        {
            _timeoutCancellation?.Cancel();
            _timeoutCancellation?.Dispose();
            _recognizer?.Dispose();
        }

        #endregion

        #region StartAsync

        /// <summary>
        /// Drives the session from a polling loop and returns the first stop condition it meets;
        /// time and silence stops halt the recognizer before the result is built, otherwise the
        /// caller's finally block stops it.
        /// </summary>
        private async Task<RecognitionResult> MonitorRecordingAsync(int maxSeconds, int silenceSeconds)
        {
            // Monitorear con el timer verificando los temporizadores
            while (!_timeoutCancellation?.Token.IsCancellationRequested ?? false)
            {
                // Polls ten times per second, which sets how precise the time limits and tick
                // events are.
                await Task.Delay(100);

                var elapsed = _recordingTimer.Elapsed;
                // Reports whole elapsed seconds plus an mm:ss string; for example, 75.4 s becomes
                // 75 and "01:15".
                TimerTick?.Invoke(this, new TimerEventArgs
                {
                    ElapsedSeconds = (int)elapsed.TotalSeconds,
                    ElapsedFormatted = elapsed.ToString(@"mm\:ss")
                });

                // Verificar timeout
                if (_recordingTimer.Elapsed.TotalSeconds >= maxSeconds)
                {
                    Console.WriteLine($"Tiempo maximo alcanzado: {maxSeconds}s");
                    await StopListeningAsync();
                    return CreateResult(RecognitionStopReason.MaxTimeReached);
                }

                // Verificar silencio
                if (_silenceTimer.Elapsed.TotalSeconds >= silenceSeconds && 
                    !string.IsNullOrWhiteSpace(_recognizedText))
                {
                    Console.WriteLine($"Silencio detectado: {silenceSeconds}s");
                    await StopListeningAsync();
                    return CreateResult(RecognitionStopReason.SilenceDetected);
                }

                // Verificar cancelación
                if (_timeoutCancellation.Token.IsCancellationRequested)
                {
                    Console.WriteLine("Cancelado por usuario");
                    return CreateResult(RecognitionStopReason.UserCancelled);
                }
            }

            // Reached when StopListeningAsync cancels the token between polls, so an external stop
            // is reported as UserCancelled.
            return CreateResult(RecognitionStopReason.UserCancelled);
        }

        /// <summary>
        /// Inicia el reconocimiento de voz continuo.
        /// El reconocimiento se detendrá automáticamente por tiempo máximo o silencio.
        /// </summary>
        public async Task<RecognitionResult> StartListeningAsync(int maxSeconds = 30, int silenceSeconds = 5)
        {
            // A second call during an active session returns a failed result at once, without
            // touching the running session.
            if (_isListening)
                return new RecognitionResult { Success = false, ErrorMessage = "Ya esta escuchando" };

            try
            {
                // Configurar estado
                _isListening = true;
                // The text buffer and both stopwatches are reset before recognition begins, so
                // events from the new session never mix with old text or time.
                _recognizedText = string.Empty;
                _recordingTimer.Restart();
                _silenceTimer.Restart();
                _timeoutCancellation = new CancellationTokenSource();

                // Iniciar reconocimiento
                _recognizer.RecognizeAsync(RecognizeMode.Multiple);
                // Raised after the engine has been started, so subscribers only learn of sessions
                // that actually began.
                RecognitionStarted?.Invoke(this, new RecognitionEventArgs { StartTime = DateTime.Now });

                // Monitorear con el timer verificando los temporizadores
                return await MonitorRecordingAsync(maxSeconds, silenceSeconds);
            }
            catch (Exception ex)
            {
                // Any exception from starting or monitoring is raised as an event and also
                // returned as a failed result instead of being rethrown.
                RecognitionError?.Invoke(this, new RecognitionErrorEventArgs { ErrorMessage = ex.Message });
                return new RecognitionResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // Runs on every exit path, including the result paths where _isListening is still
                // true, so the recognizer is always stopped and the flag is cleared.
                await StopListeningAsync();
            }
        }

        #endregion

        /// <summary>
        /// Detiene el reconocimiento de voz.
        /// </summary>
        public async Task StopListeningAsync()
        {
            // Does nothing when idle, so the call from StartListeningAsync's finally block is
            // harmless after a manual stop.
            if (!_isListening) return;

            try
            {
                // The engine is stopped first and then the token is cancelled, which ends a
                // polling loop that is still waiting if the stop came from outside.
                _recognizer.RecognizeAsyncStop();
                _timeoutCancellation?.Cancel();
                _recordingTimer.Stop();
                _silenceTimer.Stop();

                // Pequeña espera para capturar el último resultado
                await Task.Delay(100);
            }
            finally
            {
                // Cleared in finally so that a failing stop still allows a new session to start.
                _isListening = false;
            }
        }
    }

    #region Data Classes

    /// <summary>
    /// Shared by normal results, where Success depends on the text, and error results, where
    /// ErrorMessage is set and the other values keep their defaults.
    /// </summary>
    public class RecognitionResult
    {
        public bool Success { get; set; }
        public string RecognizedText { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        public RecognitionStopReason StopReason { get; set; }
        public TimeSpan Duration { get; set; }
        public double Confidence { get; set; }

        public override string ToString()
        {
            // A successful result shows the quoted text, confidence, duration and stop reason; a
            // failed result shows only ErrorMessage.
            return Success 
                ? $"'{RecognizedText}' ({Confidence:P}, {Duration.TotalSeconds:F1}s, {StopReason})" 
                : ErrorMessage ?? "";
        }
    }

    public class RecognitionEventArgs : EventArgs
    {
        public DateTime StartTime { get; set; }
    }

    public class RecognitionResultEventArgs : EventArgs
    {
        public RecognitionResult? Result { get; set; }
    }

    public class RecognitionErrorEventArgs : EventArgs
    {
        public string ErrorMessage { get; set; } = "";
    }

    /// <summary>
    /// Carries the same elapsed time in two forms: whole seconds for logic and mm:ss for display.
    /// </summary>
    public class TimerEventArgs : EventArgs
    {
        public int ElapsedSeconds { get; set; }
        public string ElapsedFormatted { get; set; } = "";
    }

    #endregion
}
