/*
 * Runs a voice session against an HTTP speech server: it records microphone audio to an in-memory
 * WAV, posts it for transcription and raises events with the recognized text, and it also fetches
 * synthesized speech and plays it. StartListeningAsync loops over
 * RecordAudioWithSilenceDetectionAsync and TranscribeWithRetryAsync until its token source is
 * cancelled. EnsureConnectedAsync, InitializeAsync and the retry path share the
 * _consecutiveFailures and _lastHealthCheck state, which decides when the server is probed again.
 * The active voice id is held on the client and pushed to the server on every switch. Mute blocks
 * both recording and playback before any request is made.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using Evvilin.Core.Services;
using Diagnostics2;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Handles STT and TTS through a Python voice server for the Chat UI.
    /// Supports dynamic voice character switching.
    /// </summary>
    public sealed class ChatPythonVoiceService : IDisposable
    {
        /// <summary>
        /// Holds the server root as BaseAddress, so every request path below is relative to it;
        /// this instance is disposed in Dispose.
        /// </summary>
        private readonly HttpClient _http;
        private readonly ILogger<ChatPythonVoiceService> _logger;
        private readonly string _serverUrl;

        public bool IsInitialized { get; private set; }
        public string ActiveCharacter { get; private set; } = "valentina";
        /// <summary>
        /// True only for the two ids listed, so any other id, including one the switch names as
        /// unknown, counts as male for ToggleVoiceGenderAsync.
        /// </summary>
        public bool IsFemaleVoice => ActiveCharacter == "valentina" || ActiveCharacter == "sofia";
        
        public bool IsListening { get; private set; }
        public bool IsSpeaking { get; private set; }
        /// <summary>
        /// Checked only when listening or speaking starts, so setting it does not interrupt a
        /// recording or playback already under way.
        /// </summary>
        public bool IsMuted { get; set; }

        public event SpeechRecognizedHandler? SpeechRecognized;
        public event Action<string, string>? VoiceCharacterChanged;
        /// <summary>
        /// Raised from the recording callback with the whole seconds elapsed and a flag that is
        /// true only while confirmed speech is followed by quiet buffers.
        /// </summary>
        public event Action<int, bool>? RecordingTick;
        /// <summary>
        /// Raised once per loop pass in StartListeningAsync, whether the audio was too short,
        /// transcribed or failed.
        /// </summary>
        public event Action? RecordingCompleted;

        /// <summary>
        /// Owned by the listening loop: it is replaced on each StartListeningAsync and cancelled by
        /// StopListeningAsync and Dispose.
        /// </summary>
        private CancellationTokenSource? _recordingCts;

        // Resiliencia: Configuración de reintentos y timeouts
        private int _consecutiveFailures;
        /// <summary>
        /// Number of extra attempts, so a transcription is tried at most three times.
        /// </summary>
        private const int MaxRetries = 2;
        private DateTime _lastHealthCheck = DateTime.MinValue;

        // Constantes para detección inteligente de silencio
        private const int DefaultSilenceThresholdRms = 300;
        /// <summary>
        /// Measured from the last confirmed speech buffer, not from the first quiet one.
        /// </summary>
        private const double SilenceTimeoutSeconds = 5.0;
        private const int MaxRecordSeconds = 30;
        /// <summary>
        /// At 16 kHz, 16-bit mono (32000 bytes per second), 800 bytes hold about 25 ms of audio, so
        /// shorter clips skip the server call.
        /// </summary>
        private const int MinUsableAudioBytes = 800;
        
        // Constantes para calibración y estabilidad
        private const int CalibrationDurationMs = 500; // 500ms de ruido ambiente inicial
        private const int SpeechDebounceBuffers = 3;   // 3 buffers consecutivos (150ms) antes de confirmar voz
        private const int MaxSilenceThresholdRms = 1500; // Tope máximo para evitar cortes en voz suave

        public ChatPythonVoiceService(string serverUrl = "http://localhost:8001", ILogger<ChatPythonVoiceService>? logger = null)
        {
            _serverUrl = serverUrl;
            _logger = logger ?? NullLogger<ChatPythonVoiceService>.Instance;
            // The 60-second timeout bounds synthesis and transcription; InitializeAsync applies
            // its own shorter 5-second limit on top.
            _http = new HttpClient
            {
                BaseAddress = new Uri(serverUrl),
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        public async Task<bool> InitializeAsync()
        {
            try
            {
                // The probe is cut off after 5 seconds even though the client timeout is 60, so an
                // unreachable server fails fast.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var response = await _http.GetAsync("/", cts.Token);
                IsInitialized = response.IsSuccessStatusCode;
                // Reset even on a non-success status, because IsInitialized is then false and
                // EnsureConnectedAsync will probe again anyway.
                _consecutiveFailures = 0;
                // Starts the 30-second window in which EnsureConnectedAsync skips the probe.
                _lastHealthCheck = DateTime.UtcNow;
                
                if (IsInitialized)
                    _logger.LogInformation("Chat Voice Server Python conectado en {Url}", _serverUrl);
                else
                    _logger.LogWarning("Chat Voice Server Python no respondió correctamente");
                    
                return IsInitialized;
            }
            catch (Exception ex)
            {
                IsInitialized = false;
                _logger.LogError(ex, "No se pudo conectar al Chat Voice Server Python en {Url}", _serverUrl);
                return false;
            }
        }

        /// <summary>
        /// Verifica conexión con reintentos automáticos. Útil antes de operaciones críticas.
        /// </summary>
        private async Task<bool> EnsureConnectedAsync()
        {
            // Si ya inicializado y health check reciente, no re-verificar
            if (IsInitialized && _consecutiveFailures == 0 && (DateTime.UtcNow - _lastHealthCheck).TotalSeconds < 30)
                return true;

            // For example, a probe 20 s ago with no failures returns true with no request, while
            // one 31 s ago, or any failed transcription, triggers a new probe.
            return await InitializeAsync();
        }

        /// <summary>
        /// Only clears the flag that SpeakWithStyleAsync sets; playback itself ends through the
        /// token passed to SpeakWithStyleAsync.
        /// </summary>
        public void StopSpeaking()
        {
            IsSpeaking = false;
        }

        /// <summary>
        /// Cambiar el personaje de voz dinámicamente.
        /// Disponibles: "valentina" (mujer), "carlos" (hombre).
        /// </summary>
        public async Task<bool> SwitchVoiceCharacterAsync(string characterId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(characterId)) return false;

            // Normalized before matching, so ids in mixed case or with surrounding spaces still
            // hit the lowercase switch arms; ActiveCharacter changes even if the server call
            // fails.
            ActiveCharacter = characterId.ToLowerInvariant().Trim();

            var displayName = ActiveCharacter switch
            {
                "valentina" => "Valentina (mujer)",
                "carlos" => "Carlos (hombre)",
                "sofia" => "Sofía (mujer)",
                "jorge" => "Jorge (hombre)",
                _ => ActiveCharacter
            };

            try
            {
                if (await EnsureConnectedAsync())
                {
                    var payload = new { voice = ActiveCharacter };
                    // Sent only when the connection check passes; a non-success status falls
                    // through to the client-side event and a false result.
                    var response = await _http.PostAsJsonAsync("/switch-voice", payload, ct);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("Personaje de voz cambiado a: {Character}", displayName);
                        VoiceCharacterChanged?.Invoke(ActiveCharacter, displayName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("No se pudo sincronizar cambio de voz con servidor Python: {Err}", ex.Message);
            }

            // Update anyway client-side
            VoiceCharacterChanged?.Invoke(ActiveCharacter, displayName);
            // The return value reports only whether the server acknowledged the switch; listeners
            // were already notified either way.
            return false;
        }

        /// <summary>
        /// Alterna entre dos personajes de género opuesto.
        /// </summary>
        public Task<bool> ToggleVoiceGenderAsync(CancellationToken ct = default)
        {
            // Picks the male default when the current voice is female, and the female default
            // otherwise.
            var target = IsFemaleVoice ? "carlos" : "valentina";
            return SwitchVoiceCharacterAsync(target, ct);
        }

        /// <summary>
        /// Cancels any running listening loop without waiting for it to finish.
        /// </summary>
        public void Dispose()
        {
            _recordingCts?.Cancel();
            _recordingCts?.Dispose();
            _http.Dispose();
        }

        /// <summary>
        /// Resolves only when listening ends, through StopListeningAsync, Dispose or a cancelled
        /// delay; each pass records one utterance and transcribes it.
        /// </summary>
        public async Task StartListeningAsync(int recordSeconds = MaxRecordSeconds)
        {
            if (IsMuted)
            {
                _logger.LogInformation("Audio está muteado, omitiendo grabación");
                return;
            }

            // Verificar conexión antes de iniciar loop
            if (!await EnsureConnectedAsync())
            {
                _logger.LogError("No se puede iniciar escucha: servidor de voz inaccesible");
                return;
            }

            // A second call cancels the previous loop's token before starting its own.
            _recordingCts?.Cancel();
            var loopCts = new CancellationTokenSource();
            _recordingCts = loopCts;
            var ct = loopCts.Token;

            IsListening = true;

            while (IsListening && !ct.IsCancellationRequested)
            {
                try
                {
                    var audioBytes = await RecordAudioWithSilenceDetectionAsync(recordSeconds, ct);
                    
                    // An empty array from a machine with no microphone lands here too, so the loop
                    // keeps retrying every 300 ms.
                    if (audioBytes.Length < MinUsableAudioBytes)
                    {
                        _logger.LogDebug("Audio insuficiente ({Bytes} bytes), esperando más voz...", audioBytes.Length);
                        RecordingCompleted?.Invoke();
                        await Task.Delay(TimeSpan.FromMilliseconds(300), ct);
                        continue;
                    }

                    // Transcripción con reintentos automáticos
                    var result = await TranscribeWithRetryAsync(audioBytes, language: "es", ct);
                    RecordingCompleted?.Invoke();

                    // A failed transcription arrives as Success false with empty text, so no event
                    // is raised for it.
                    if (result.Success && !string.IsNullOrWhiteSpace(result.Text))
                    {
                        _logger.LogInformation("Transcripción exitosa: \"{Text}\" ({Confidence}%)", result.Text, result.Confidence);
                        SpeechRecognized?.Invoke(this, result.Text.Trim());
                    }
                    else
                    {
                        _logger.LogDebug("Transcripción vacía o baja confianza: {Text} ({Conf}%)", result.Text, result.Confidence);
                    }
                    
                    // Breve pausa de estabilización
                    await Task.Delay(TimeSpan.FromMilliseconds(300), ct);
                }
                catch (OperationCanceledException)
                {
                    // Delays also use the token, so a stop during a pause ends the loop here.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error en bucle de escucha, reintentando...");
                    RecordingCompleted?.Invoke();
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            if (ReferenceEquals(_recordingCts, loopCts))
                IsListening = false;
        }

        /// <summary>
        /// Cancelling the token ends the current recording early, and the loop exits at its next
        /// check.
        /// </summary>
        public async Task StopListeningAsync()
        {
            _recordingCts?.Cancel();
            IsListening = false;
            await Task.CompletedTask;
        }

        public async Task SpeakAsync(string text, CancellationToken ct = default)
        {
            // Uses the style value "normal" for plain speech.
            await SpeakWithStyleAsync(text, "normal", ct);
        }

        public async Task SpeakWithStyleAsync(string text, string style, CancellationToken ct = default)
        {
            if (IsMuted) return;

            // Covers both the request and the playback; the finally clears it even when
            // EnsureSuccessStatusCode throws.
            IsSpeaking = true;
            try
            {
                var tts = await _http.PostAsJsonAsync(
                    "/synthesize",
                    new { text, style },
                    ct);

                tts.EnsureSuccessStatusCode();
                // The body must be a WAV file, because PlayAudioAsync parses it with
                // WaveFileReader.
                var audioBytes = await tts.Content.ReadAsByteArrayAsync();

                await PlayAudioAsync(audioBytes, ct);
            }
            finally
            {
                IsSpeaking = false;
            }
        }

        // ==================== HELPER METHODS ====================

        /// <summary>
        /// Graba audio con DETECCIÓN INTELIGENTE de silencio basada en RMS de int16.
        /// 
        /// Filosofía: grabar TODA la entrada posible. Cortar SOLO si:
        ///   1. Hubo voz (RMS > umbral) y luego 5s de silencio → cortar.
        ///   2. Se llega al tiempo máximo → cortar.
        ///
        /// Si no hay voz (RMS < umbral desde el inicio), NO cortar por silencio:
        /// sigue grabando hasta el tiempo máximo.
        ///
        /// RMS = sqrt(mean(sample²)) sobre muestras int16
        /// </summary>
        private async Task<byte[]> RecordAudioWithSilenceDetectionAsync(int maxSeconds, CancellationToken ct)
        {
            // Receives the WAV file the writer builds, including its header.
            using var stream = new MemoryStream();

            // Estado de detección
            bool speechDetected = false;
            // Refreshed on every confirmed speech buffer, so it marks the end of the latest
            // speech.
            DateTime silenceStart = DateTime.UtcNow;
            DateTime recordingStart = DateTime.UtcNow;
            // Cancelled by the data callback when post-speech silence reaches the timeout; it both
            // stops processing and ends the wait below.
            using var silenceCts = new CancellationTokenSource();
            int lastTickSecond = -1;

            // ── Calibración de ruido ambiente (500ms) ──
            bool calibrationPhase = true;
            double calibrationRmsSum = 0;
            int calibrationCount = 0;
            double calibrationMaxRms = 0;

            // Estado de estabilidad (Debounce)
            int consecutiveSpeechBuffers = 0;
            int consecutiveSilenceBuffers = 0;
            bool currentlyInSilence = false;
            // Starting value only; buffers are not compared against it until calibration replaces
            // it.
            double effectiveThreshold = DefaultSilenceThresholdRms;

            // Diagnóstico
            double peakRms = 0;
            long totalSamplesProcessed = 0;
            // Counts confirmed speech buffers, not individual samples.
            long speechSamplesCount = 0;
            string stopReason = "max-time";

            // Runs continuations asynchronously so the await after StopRecording does not resume
            // on the audio callback thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Diagnóstico de micrófonos disponibles
            int deviceCount = WaveInEvent.DeviceCount;
            // An empty result is below MinUsableAudioBytes, so the caller treats it as too short.
            if (deviceCount == 0)
            {
                _logger.LogError("No hay dispositivos de grabación disponibles");
                return Array.Empty<byte>();
            }
            _logger.LogInformation("Dispositivos de grabación: {Count}", deviceCount);
            // Logs at most the first five devices; recording uses WaveInEvent's default device
            // because no device number is set.
            for (int i = 0; i < Math.Min(deviceCount, 5); i++)
            {
                var cap = WaveInEvent.GetCapabilities(i);
                _logger.LogInformation("[{Index}] {Name}", i, cap.ProductName);
            }

            // 16 kHz, 16-bit mono with 50 ms buffers gives about 1600 bytes (800 samples) per
            // DataAvailable call.
            var waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 50
            };

            // Disposing the writer later finalizes the WAV header lengths before the bytes are
            // read out.
            var writer = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(stream), waveIn.WaveFormat);

            waveIn.DataAvailable += (sender, e) =>
            {
                // Once either token is cancelled, later buffers are neither written nor analyzed,
                // so the WAV ends at the cut point.
                if (ct.IsCancellationRequested || silenceCts.IsCancellationRequested) return;

                writer.Write(e.Buffer, 0, e.BytesRecorded);

                // RMS nativo sobre int16 — SIMPLE y SEGURO
                double rms = 0;
                int samples = e.BytesRecorded / 2;
                // Reads little-endian pairs and stops before an odd trailing byte; for example,
                // bytes 0x00 and 0x80 form 0x8000, which the short cast makes -32768.
                for (int i = 0; i < e.BytesRecorded - 1; i += 2)
                {
                    short sample = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
                    rms += sample * sample;
                }
                // Max guards against an empty buffer; for example, samples 1000 and -1000 give
                // sqrt(2000000 / 2) = 1000.
                rms = Math.Sqrt(rms / Math.Max(samples, 1));

                // Track pico
                if (rms > peakRms) peakRms = rms;
                totalSamplesProcessed += samples;

                // ── CALIBRACIÓN INICIAL (primeros 500ms) ──
                if (calibrationPhase)
                {
                    calibrationRmsSum += rms;
                    calibrationCount++;
                    if (rms > calibrationMaxRms) calibrationMaxRms = rms;

                    // Ends on the first buffer at or past 500 ms, so about ten 50 ms buffers are
                    // averaged.
                    if ((DateTime.UtcNow - recordingStart).TotalMilliseconds >= CalibrationDurationMs)
                    {
                        calibrationPhase = false;
                        double avgAmbientRms = calibrationRmsSum / Math.Max(calibrationCount, 1);
                        
                        // Umbral: el menor entre (promedio * 2.5) y (pico calibración * 1.5)
                        // Garantizamos un mínimo de 150 y un tope de 1500 para no perder voz suave ni ruidos fuertes.
                        double adaptiveFromAvg = avgAmbientRms * 2.5;
                        double adaptiveFromPeak = calibrationMaxRms * 1.5;
                        
                        effectiveThreshold = Math.Min(adaptiveFromAvg, adaptiveFromPeak);
                        effectiveThreshold = Math.Max(effectiveThreshold, 150); // Mínimo absoluto
                        effectiveThreshold = Math.Min(effectiveThreshold, MaxSilenceThresholdRms); // Tope para voz suave
                    }

                    var calSecond = (int)(DateTime.UtcNow - recordingStart).TotalSeconds;
                    if (calSecond != lastTickSecond)
                    {
                        lastTickSecond = calSecond;
                        try { RecordingTick?.Invoke(calSecond, false); } catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatPythonVoiceService.RecordAudioWithSilenceDetectionAsync", ex); }
                    }
                    // Calibration audio is kept in the WAV, but it never counts toward speech or
                    // silence.
                    return;
                }

                // ── ANÁLISIS DE ESTABILIDAD (Debounce) ──
                if (rms > effectiveThreshold)
                {
                    consecutiveSpeechBuffers++;
                    consecutiveSilenceBuffers = 0;
                    
                    // Three loud buffers in a row (about 150 ms) confirm speech; a single click is
                    // reset by the next quiet buffer, and each loud buffer after the third keeps
                    // refreshing silenceStart.
                    if (consecutiveSpeechBuffers >= SpeechDebounceBuffers)
                    {
                        speechDetected = true;
                        silenceStart = DateTime.UtcNow;
                        currentlyInSilence = false;
                        speechSamplesCount++;
                    }
                }
                else
                {
                    // A quiet buffer breaks the speech run, so loud blips shorter than the
                    // debounce never move silenceStart forward.
                    consecutiveSilenceBuffers++;
                    consecutiveSpeechBuffers = 0;
                    currentlyInSilence = true;

                    // Corte por silencio post-voz: 5 segundos de silencio estricto
                    if (speechDetected)
                    {
                        // Example: speech confirmed at 2.0 s and quiet thereafter stops recording
                        // at the first quiet buffer at or after 7.0 s.
                        double silenceElapsed = (DateTime.UtcNow - silenceStart).TotalSeconds;
                        if (silenceElapsed >= SilenceTimeoutSeconds)
                        {
                            stopReason = $"silencio-post-habla ({silenceElapsed:F1}s)";
                            silenceCts.Cancel();
                        }
                    }
                }

                // Actualizar UI cada segundo REAL
                var currentSecond = (int)(DateTime.UtcNow - recordingStart).TotalSeconds;
                if (currentSecond != lastTickSecond)
                {
                    lastTickSecond = currentSecond;
                    try { RecordingTick?.Invoke(currentSecond, currentlyInSilence && speechDetected); } catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatPythonVoiceService.RecordAudioWithSilenceDetectionAsync", ex); }
                }
            };

            waveIn.RecordingStopped += (s, e) => tcs.TrySetResult(true);
            try
            {
                waveIn.StartRecording();
            }
            catch
            {
                waveIn.Dispose();
                writer.Dispose();
                throw;
            }

            _logger.LogInformation("GRABACIÓN — máx {Max}s | silencio: {Sil}s | umbral base: {Rms} (se calibrará)",
                maxSeconds, SilenceTimeoutSeconds, DefaultSilenceThresholdRms);

            // Combinar cancelación: silencio O token/max-time
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, silenceCts.Token);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(maxSeconds), linkedCts.Token);
                // Reached only when the full delay elapses without cancellation.
                stopReason = $"tiempo-maximo ({maxSeconds}s)";
            }
            catch (OperationCanceledException)
            {
                // Cancelado por silencio o token externo — normal
            }

            // Waiting for RecordingStopped before disposal means no callback can still be writing
            // while the writer is closed.
            waveIn.StopRecording();
            await tcs.Task;
            waveIn.Dispose();
            writer.Flush();
            writer.Dispose();

            // Read only after the writer is disposed, so the header holds the final lengths.
            var audioBytes = stream.ToArray();
            stream.Dispose();
            silenceCts.Dispose();

            _logger.LogInformation(
                "Grabación finalizada — {Bytes} bytes | voz={Speech} | peakRMS={Peak:F0} | razón={Reason} | muestras-habla={Talk}",
                audioBytes.Length, speechDetected, peakRms, stopReason, speechSamplesCount);

            return audioBytes;
        }

        /// <summary>
        /// Play audio bytes (WAV) using NAudio.
        /// </summary>
        private static async Task PlayAudioAsync(byte[] audioBytes, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            using var audioStream = new MemoryStream(audioBytes);
            using var reader = new WaveFileReader(audioStream);
            using var output = new WaveOutEvent();

            output.Init(reader);
            // Subscribed before Play so that an end of playback is never missed.
            output.PlaybackStopped += (s, e) => tcs.TrySetResult(true);
            output.Play();

            // Esperar a que termine de reproducir O a que se cancele
            using var ctReg = ct.Register(() =>
            {
                try { output.Stop(); }
                catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatPythonVoiceService.PlayAudioAsync", ex); }
            });

            // The using declarations then dispose the registration, output, reader and stream, in
            // that order.
            await tcs.Task;
        }

        // ==================== RESILENCIA: REINTENTOS Y TIMEOUTS ====================

        /// <summary>
        /// Transcribe audio con reintentos automáticos y fallback graceful.
        /// Si falla, devuelve resultado vacío pero no crashea.
        /// </summary>
        private async Task<TranscribeResult> TranscribeWithRetryAsync(byte[] audioBytes, string language, CancellationToken ct)
        {
            Exception? lastException = null;

            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    // A fresh multipart body is built on every attempt because each one is
                    // disposed at the end of its iteration.
                    using var content = new MultipartFormDataContent();
                    var audioContent = new ByteArrayContent(audioBytes);
                    audioContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
                    // Sends the audio as form field "file" and the language code as form field
                    // "language".
                    content.Add(audioContent, "file", "audio.wav");
                    content.Add(new StringContent(language), "language");

                    var resp = await _http.PostAsync("/transcribe", content, ct);
                    resp.EnsureSuccessStatusCode();
                    // System.Net.Http.Json reads with web defaults, so JSON property names match
                    // these properties case-insensitively.
                    var result = await resp.Content.ReadFromJsonAsync<TranscribeResult>(cancellationToken: ct);
                    
                    if (result != null)
                    {
                        _logger.LogInformation("STT exitoso (intento {Attempt}): '{Text}' ({Conf}%)", attempt + 1, result.Text, result.Confidence);
                        _consecutiveFailures = 0;
                        return result;
                    }

                    // A null body counts as a failed attempt but moves to the next try with no
                    // backoff delay.
                    _logger.LogWarning("STT devolvió resultado nulo (intento {Attempt})", attempt + 1);
                    lastException = new InvalidOperationException("Resultado STT nulo");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Propagates to StartListeningAsync, which ends its loop.
                    throw; // No reintentar si el usuario canceló
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    _logger.LogWarning(ex, "STT falló (intento {Attempt}/{Max}): {Err}", attempt + 1, MaxRetries + 1, ex.Message);
                    
                    // Esperar antes de reintentar (backoff exponencial)
                    if (attempt < MaxRetries)
                    {
                        // attempt 0 waits 2^0 × 500 = 500 ms and attempt 1 waits 1000 ms; the last
                        // attempt does not wait.
                        var delayMs = (int)(Math.Pow(2, attempt) * 500); // 500ms, 1000ms
                        await Task.Delay(delayMs, ct);
                    }
                }
            }

            // Todos los reintentos fallaron — fallback graceful
            _consecutiveFailures++;
            _logger.LogError(lastException, "STT falló tras {Attempts} intentos — servidor de voz inaccesible. Fallback: resultado vacío.", 
                MaxRetries + 1);

            // Invalidar conexión para forzar health check en próxima llamada
            _lastHealthCheck = DateTime.MinValue;

            // Success false makes the listening loop log the result and raise no event.
            return new TranscribeResult { Success = false, Text = "", Confidence = 0 };
        }

        /// <summary>
        /// Clase para deserialización del resultado de transcripción.
        /// </summary>
        private sealed class TranscribeResult
        {
            public string Text { get; set; } = string.Empty;
            public string Language { get; set; } = "es";
            public float Confidence { get; set; }
            public float DurationSeconds { get; set; }
            /// <summary>
            /// Defaults to false, so a reply without this field is treated as unsuccessful by the
            /// listening loop.
            /// </summary>
            public bool Success { get; set; }
        }
    }
}
