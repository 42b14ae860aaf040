/*
 * Provides offline Spanish speech-to-text through Vosk. InitializeAsync loads the native library
 * once per process, finds a model folder on disk or downloads and unzips one, then builds the
 * shared Model that later calls reuse. Both recognition paths return null until that has
 * succeeded. TranscribirBufferAsync feeds a whole WAV buffer to a fresh recognizer in fixed-size
 * slices. RecognizeOnceAsync streams microphone blocks from NAudio, tracks silence by block energy
 * and stops after a pause that follows recognized speech, after a 15-second cap or on
 * cancellation, and both paths take the "text" field from Vosk's JSON results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Vosk;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// VOZ DE KARALIUX — dictado 100% OFFLINE con Vosk (espanol) + NAudio.
    /// El modelo es pequeno y se descarga una unica vez.
    /// </summary>
    public sealed class VoskVoiceService : IDisposable
    {
        /// <summary>
        /// Process-wide flag shared by all instances. It is set even when the loader reports
        /// failure, but not when the loader throws, so only a throwing attempt is retried by a
        /// later call.
        /// </summary>
        private static bool _nativeLoaded;
        private static readonly object _nativeLock = new object();
        /// <summary>
        /// Built once by InitializeAsync and shared by every recognizer this instance creates;
        /// released only in Dispose.
        /// </summary>
        private Model _model;
        /// <summary>
        /// Set only after the model is built; both recognition methods return null while it is
        /// false.
        /// </summary>
        private bool _isInitialized;
        private bool _disposed;
        private string _modelPath;
        /// <summary>
        /// Holds the type and message of the last failure in initialization or live recognition;
        /// failures in buffer transcription are only logged and leave it unchanged.
        /// </summary>
        public string LastError { get; private set; }

        public bool IsInitialized => _isInitialized;

        public bool IsMuted { get; set; }

        // ====== DLL nativa Vosk: carga con sus dependencias ======
        private static void EnsureNativeLibraryLoaded()
        {
            // Double-checked: the unlocked test skips the lock on later calls, and the test inside
            // the lock stops two threads that both passed the first check from loading twice.
            if (_nativeLoaded) return;
            lock (_nativeLock)
            {
                if (_nativeLoaded) return;
                try
                {
                    if (!ContractDocuments.NativeLibraryLoader.TryLoadWithDependencies(
                            "libvosk.dll",
                            new[] { "libwinpthread-1.dll", "libgcc_s_seh-1.dll", "libstdc++-6.dll" }))
                    {
                        // Sigue: si la DLL ya esta cargada en el proceso,
                        // la llamada P/Invoke la encontrara directamente.
                    }
                    // Reached whether or not the loader returned true, so a false result is never
                    // retried.
                    _nativeLoaded = true;
                }
                catch (Exception nativeEx)
                {
                    // Logged and swallowed, leaving the flag false so the next InitializeAsync
                    // tries again while initialization itself carries on.
                    Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.EnsureNativeLibraryLoaded", $"[Vosk] EnsureNativeLibraryLoaded error: {nativeEx.Message}", nativeEx);
                }
            }
        }


        /// <summary>
        /// Runs on the thread pool so the disk search, a possible download and the model load never
        /// block the caller; returns true once the model is ready, and false with LastError set
        /// otherwise.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    EnsureNativeLibraryLoaded();
                    // Busca el modelo en las carpetas locales conocidas.
                    // Solo se descarga si no existe ninguno.
                    _modelPath = LocateModelDirectory();
                    // Downloading is only the fallback, used when none of the local candidates
                    // holds a complete model.
                    if (_modelPath == null)
                    {
                        _modelPath = await DownloadModelAsync().ConfigureAwait(false);
                        if (_modelPath == null)
                        {
                            LastError = "No se pudo descargar el modelo Vosk (sin internet)";
                            return false;
                        }
                    }

                    // Sets the Vosk log level before the model is created, so it already applies
                    // while the model files are loaded.
                    Vosk.Vosk.SetLogLevel(-1);
                    _model = new Model(_modelPath);
                    // Set last, so a throw while building the model leaves the service
                    // uninitialized.
                    _isInitialized = true;
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = $"{ex.GetType().Name}: {ex.Message}";
                    Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.InitializeAsync", $"[Vosk] Init error: {LastError}\n{ex}", ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Checks the candidates in order and returns the first folder that exists and contains
        /// am/final.mdl, the file used throughout as the sign of a complete model; null when none
        /// qualifies. The last candidate is the folder DownloadModelAsync extracts into, so a model
        /// downloaded on an earlier run is found here without any network call.
        /// </summary>
        private static string LocateModelDirectory()
        {
            // If the assembly location has no directory, the empty string makes the first three
            // candidates relative to the current working directory.
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var candidates = new[]
            {
                Path.Combine(exeDir, "VoskModel", "vosk-model-small-es-0.42"),
                Path.Combine(exeDir, "Resources", "VoskModel", "vosk-model-small-es-0.42"),
                Path.Combine(exeDir, "vosk-model-small-es-0.42"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVVILIN", "VoskModel", "vosk-model-small-es-0.42")
            };
            foreach (var c in candidates)
            {
                if (Directory.Exists(c) && File.Exists(Path.Combine(c, "am", "final.mdl"))) return c;
            }
            return null;
        }

        /// <summary>
        /// Descarga (una sola vez) el modelo pequeno de espanol de Vosk al AppData local.
        /// </summary>
        private static async Task<string> DownloadModelAsync()
        {
            // Declared outside the try so the catch can delete a partial archive.
            string zip = null;
            try
            {
                var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVVILIN", "VoskModel");
                Directory.CreateDirectory(baseDir);

                var modelPath = Path.Combine(baseDir, "vosk-model-small-es-0.42");
                // Repeats the completeness check from LocateModelDirectory, so a finished model is
                // returned without touching the archive.
                if (Directory.Exists(modelPath) && File.Exists(Path.Combine(modelPath, "am", "final.mdl")))
                    return modelPath;

                zip = Path.Combine(baseDir, "vosk-model-small-es-0.42.zip");
                // A leftover archive is reused unless it is missing or under 1,000,000 bytes; a
                // 400 KB leftover is fetched again, while a larger truncated file passes this
                // test, throws during extraction and is deleted by the catch, so the next attempt
                // downloads afresh.
                if (!File.Exists(zip) || new FileInfo(zip).Length < 1_000_000) // sin descargar o descarga incompleta
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                    var url = "https://alphacephei.com/vosk/models/vosk-model-small-es-0.42.zip";
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // straight into the file rather than held whole in memory.
                    using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    // A non-success status throws here and ends in the catch, which returns null.
                    resp.EnsureSuccessStatusCode();
                    using (var fs = File.Create(zip))
                        await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
                }
                // Extracts into the base folder, where the archive is expected to create the
                // model's own folder; that is why success is judged below by whether modelPath
                // exists. A partial model folder left by an earlier failed extraction is removed
                // first, since extraction throws on files that already exist.
                if (Directory.Exists(modelPath)) Directory.Delete(modelPath, true);
                ZipFile.ExtractToDirectory(zip, baseDir);
                // A failed delete is only logged, since the model is already extracted.
                try { File.Delete(zip); } catch (Exception delEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.DownloadModelAsync", delEx); }
                return Directory.Exists(modelPath) ? modelPath : null;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.DownloadModelAsync", $"[Vosk] Download error: {ex.Message}", ex);
                // zip is null only when the failure came before the archive path was set, such as
                // while creating the base folder.
                if (zip != null)
                {
                    try { File.Delete(zip); } catch (Exception delEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.DownloadModelAsync", delEx); }
                }
                return null;
            }
        }

        /// <summary>
        /// Transcribe un buffer WAV completo (16 kHz, mono, 16-bit) con Vosk offline.
        /// Devuelve el texto reconocido o null si no se pudo.
        /// </summary>
        public async Task<string> TranscribirBufferAsync(byte[] audioWav)
        {
            // Runs on the thread pool; each call builds its own recognizer over the shared model,
            // so concurrent calls share no recognition state.
            return await Task.Run(() =>
            {
                // An uninitialized service, a null buffer or an empty buffer all return null
                // before any recognizer is created.
                if (!_isInitialized || audioWav == null || audioWav.Length == 0) return null;
                VoskRecognizer rec = null;
                try
                {
                    // The rate is fixed at 16000 Hz and the WAV header is never read for format,
                    // so audio at any other rate, channel count or sample size is fed as if it
                    // were 16 kHz mono 16-bit.
                    rec = new VoskRecognizer(_model, 16000.0f);
                    rec.SetMaxAlternatives(0);
                    rec.SetWords(false);

                    // Quita la cabecera RIFF/WAV (44 bytes tipicos) para enviar PCM puro
                    int skip = SaltoDeCabecera(audioWav);
                    // Sends the PCM data in 8000-byte slices: a 44-byte header plus 20,000 data
                    // bytes gives slices of 8000, 8000 and 4000 starting at offsets 44, 8044 and
                    // 16044.
                    for (int off = skip; off < audioWav.Length; off += 8000)
                    {
                        int len = Math.Min(8000, audioWav.Length - off);
                        var chunk = new byte[len];
                        Buffer.BlockCopy(audioWav, off, chunk, 0, len);
                        rec.AcceptWaveform(chunk, len);
                    }
                    // FinalResult flushes the audio the recognizer still holds and returns its
                    // text as JSON.
                    var json = rec.FinalResult();
                    return ExtraerTexto(json);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.TranscribirBufferAsync", "No se pudo transcribir el audio recibido", ex);
                    return null;
                }
                finally
                {
                    // Runs on every path, including a failure before the recognizer exists, when
                    // rec is still null.
                    try { rec?.Dispose(); } catch (Exception disposeEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.TranscribirBufferAsync", disposeEx); }
                }
            });
        }

        /// <summary>Escucha el microfono y se detiene sola al detectar silencio (contador real en ms) o al llegar al tope de tiempo.</summary>
        public Task<string> RecognizeOnceAsync(CancellationToken ct = default)
        {
            // Returns null when uninitialized, when nothing is recognized or on error; because ct
            // is also passed to Task.Run, a token already cancelled before the work starts yields
            // a cancelled task instead.
            return Task.Run(() =>
            {
                if (!_isInitialized) return null;
                WaveInEvent? waveIn = null;
                VoskRecognizer? recognizer = null;
                string? finalText = null;
                // Signalled by the audio callback, by RecordingStopped or by cancellation; the
                // worker thread blocks on it until then.
                var done = new ManualResetEventSlim(false);
                int silenceMs = 0;          // contador real de silencio acumulado
                var sw = Stopwatch.StartNew();
                // Serializes the audio callback, which NAudio raises on its own thread, with the
                // final read and the disposal of the recognizer on this thread.
                object sync = new object();
                // Once true, late callbacks return at once, so FinalResult and Dispose never
                // overlap the feeding of a block.
                bool stopping = false;
                try
                {
                    recognizer = new VoskRecognizer(_model, 16000.0f);
                    recognizer.SetMaxAlternatives(0);
                    recognizer.SetWords(false);

                    // Matches the recognizer's 16 kHz rate; 100 ms buffers are why each non-empty
                    // block adds 100 to silenceMs, a full block being 1600 samples or 3200 bytes.
                    waveIn = new WaveInEvent
                    {
                        WaveFormat = new WaveFormat(16000, 16, 1),
                        BufferMilliseconds = 100
                    };

                    EventHandler<WaveInEventArgs> dataAvailable = (s, e) =>
                    {
                        lock (sync)
                        {
                            if (stopping || recognizer == null) return;
                            try
                            {
                                if (e.BytesRecorded == 0) return;

                                // Energia acustica del bloque (RMS) para detectar silencio
                                double rms = ComputeRms(e.Buffer, e.BytesRecorded);
                                // Blocks with RMS below 80 count as silence; with 100 ms blocks,
                                // 15 quiet blocks in a row reach 1500 ms, and a single louder
                                // block resets the count to 0.
                                if (rms < 80)
                                    silenceMs += 100; // este bloque era silencio: se acumula
                                else
                                    silenceMs = 0;    // hubo voz real: se reinicia el contador

                                // Vosk entrega un resultado por frase completa
                                if (recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded))
                                {
                                    // A true return means Vosk closed an utterance; its text is
                                    // appended with a space, so "hola" and then "que tal" become
                                    // "hola que tal".
                                    var json = recognizer.Result();
                                    var txt = ExtraerTexto(json);
                                    if (!string.IsNullOrWhiteSpace(txt))
                                        finalText = (finalText == null ? txt : finalText + " " + txt);
                                }

                                // Pausa real confirmada (1.5 s de silencio tras haber hablado): parar de escuchar
                                if (silenceMs >= 1500 && !string.IsNullOrWhiteSpace(finalText))
                                    done.Set();

                                // Tope de seguridad: 15 s de grabacion
                                if (sw.ElapsedMilliseconds >= 15000)
                                    done.Set();
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", $"[Vosk] DataAvailable error: {ex.Message}", ex);
                                // Any error while handling a block ends the wait, yet the text
                                // gathered so far is still returned.
                                done.Set();
                            }
                        }
                    };

                    // Recording that ends by itself, such as on a device error, also releases the
                    // wait.
                    EventHandler<StoppedEventArgs> stopped = (s, e) => done.Set();

                    waveIn.DataAvailable += dataAvailable;
                    waveIn.RecordingStopped += stopped;
                    waveIn.StartRecording();

                    // On cancellation during listening this stops recording and releases the wait;
                    // the registration is removed when the using block ends, and any text gathered
                    // is still returned rather than a cancelled task.
                    using (ct.Register(() =>
                    {
                        try { waveIn.StopRecording(); } catch (Exception stopEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", stopEx); }
                        done.Set();
                    }))
                    {
                        // Has no timeout of its own: the 15-second cap is checked only inside the
                        // audio callback.
                        done.Wait();
                    }

                    // Marcar la parada para que el manejador de audio deje de tocar el reconocedor.
                    lock (sync)
                    {
                        stopping = true;
                    }

                    // Stopping again is needed because the wait may have ended through the silence
                    // or time rule while recording was still running; errors are logged so
                    // teardown continues.
                    try { waveIn.StopRecording(); } catch (Exception stopEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", stopEx); }
                    // Detaching the handlers keeps further callbacks from reaching this closure.
                    try { waveIn.DataAvailable -= dataAvailable; } catch (Exception unsubEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", unsubEx); }
                    try { waveIn.RecordingStopped -= stopped; } catch (Exception unsubEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", unsubEx); }

                    // Pequena espera para vaciar el ultimo buffer pendiente antes de coger el resultado final
                    Thread.Sleep(150);

                    string tail = null;
                    // Read under the lock so it cannot overlap a callback; it returns what remains
                    // after the last utterance that Result already delivered.
                    lock (sync)
                    {
                        try { tail = recognizer.FinalResult(); } catch (Exception finalEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", finalEx); }
                    }
                    // A null tail, left when FinalResult threw, makes ExtraerTexto return null and
                    // adds nothing.
                    var tail2 = ExtraerTexto(tail);
                    if (!string.IsNullOrWhiteSpace(tail2))
                        finalText = (finalText == null ? tail2 : finalText + " " + tail2);

                    return string.IsNullOrWhiteSpace(finalText) ? null : finalText.Trim();
                }
                catch (Exception ex)
                {
                    LastError = $"{ex.GetType().Name}: {ex.Message}";
                    Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", $"[Vosk] Recognize error: {LastError}\n{ex}", ex);
                    return null;
                }
                finally
                {
                    // Dispose and the null assignment happen under the lock, so a callback still
                    // in flight sees null and returns.
                    lock (sync)
                    {
                        try { recognizer?.Dispose(); } catch (Exception disposeEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", disposeEx); }
                        recognizer = null;
                    }
                    try { waveIn?.Dispose(); } catch (Exception disposeEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", disposeEx); }
                    try { done.Dispose(); } catch (Exception disposeEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.RecognizeOnceAsync", disposeEx); }
                }
            }, ct);
        }

        /// <summary>RMS del bloque de audio PCM 16-bit para detectar presencia de voz (silencio vs. habla).</summary>
        private static double ComputeRms(byte[] buffer, int bytes)
        {
            // A long holds the sum safely: a squared sample is at most 32768² (about 1.07e9), so
            // even a full 1600-sample block totals under 1.8e12.
            long sum = 0;
            int samples = bytes / 2; // muestras int16
            // Reads little-endian pairs and skips an odd trailing byte; bytes 0x10, 0xFF form
            // 0xFF10, which is -240 as a short and adds 57600.
            for (int i = 0; i < bytes - 1; i += 2)
            {
                short s = (short)(buffer[i] | (buffer[i + 1] << 8));
                sum += (long)s * s;
            }
            // Empty or one-byte blocks give 0; samples 100 and -100 give sqrt((10000 + 10000) / 2)
            // = 100.
            return samples > 0 ? Math.Sqrt((double)sum / samples) : 0;
        }

        /// <summary>
        /// Returns where the PCM data starts: 0 for arrays under 12 bytes or without RIFF, the
        /// position after the data chunk's 8-byte header when found, and 44 otherwise.
        /// </summary>
        private static int SaltoDeCabecera(byte[] a)
        {
            // Detecta y salta la cabecera RIFF/WAVE si viene
            if (a.Length < 12) return 0;
            if (a[0] == 'R' && a[1] == 'I' && a[2] == 'F' && a[3] == 'F')
            {
                // Busca el subchunk "data" (offset tipico 44 en PCM16 mono 16 kHz)
                for (int i = 12; i + 8 < a.Length && i < 4096; i++)
                {
                    // The scan starts at 12, past the RIFF id, size and WAVE tag, and stops at
                    // 4096; i + 8 < length keeps the four-byte test in range, and in the usual
                    // layout "data" sits at 36, so 44 is returned.
                    if (a[i] == 'd' && a[i + 1] == 'a' && a[i + 2] == 't' && a[i + 3] == 'a')
                        return i + 8; // tras "data" + 4 bytes de longitud
                }
                return 44; // valor por defecto estandar
            }
            return 0;
        }

        /// <summary>
        /// Takes the value of the first "text" key by finding the next two double quotes after it,
        /// so {"text" : "hola mundo"} gives "hola mundo"; null, empty or whitespace-only text
        /// returns null, which both callers treat as nothing recognized.
        /// </summary>
        private static string ExtraerTexto(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var key = "\"text\"";
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return null;
            i = json.IndexOf('"', i + key.Length);
            if (i < 0) return null;
            int j = json.IndexOf('"', i + 1);
            if (j <= i) return null;
            var txt = json.Substring(i + 1, j - i - 1).Trim();
            return string.IsNullOrEmpty(txt) ? null : txt;
        }

        /// <summary>
        /// A second call returns at once; only the model is released here, since each recognition
        /// call owns and disposes its own recognizer and recorder.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _model?.Dispose(); }
            catch (Exception disposeEx) { Diagnostics2.ErrorLogger.LogException("Chat", "VoskVoiceService.Dispose", disposeEx); }
        }
    }
}
