/*
 * Speaks one text through a streaming live voice session and plays the returned 16-bit mono PCM
 * while it is still arriving. SpeakAsync stops any earlier playback, builds a buffer and an output
 * device, and hands StreamPcmAsync a callback that feeds each decoded chunk into the buffer and
 * starts the device once enough audio is queued. StreamPcmAsync opens a WebSocket and sends the
 * setup message. It waits for the setup confirmation, sends the text as one complete turn, then
 * reads messages through ReceiveMessageAsync and ExtractAudio until the server marks the turn
 * done. Stop and Dispose cancel the shared token source and halt whichever output is current,
 * under a lock.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Voz NEURAL de Gemini — modelo oficial gemini-3.1-flash-live-preview.
    /// Misma llave que el chat (ApiKeyConfig). Conexión WebSocket vía WSS.
    /// Reproduce el audio PCM 16-bit 24 kHz en streaming (sin fallback).
    /// </summary>
    public sealed class GeminiLiveVoiceService : IDisposable
    {
        private const string LiveModel = "models/gemini-3.1-flash-live-preview";
        /// <summary>
        /// The {0} placeholder is filled with the resolved key by string.Format when connecting.
        /// </summary>
        private const string WssUrl = "wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent?key={0}";
        /// <summary>
        /// At 24000 samples per second, 16-bit mono is 48000 bytes per second, so the 9600-byte
        /// start threshold below equals 0.2 s of audio.
        /// </summary>
        private const int SampleRate = 24000;

        // Streaming: arranca a reproducir en cuanto llega un buffer mínimo.
        private const int ArranqueBytes = 9600; // ~200 ms a 24 kHz 16-bit mono

        // Voz por defecto: Orus.
        public string VoiceName { get; set; } = "Orus";
        /// <summary>
        /// Sent as the session's systemInstruction during setup; the spoken turn itself also
        /// carries a prefix asking for the text verbatim.
        /// </summary>
        public string StyleInstruction { get; set; } = "Eres el asistente de voz de EvviLin. Habla en español latino con tono profesional, cálido y natural. Repite EXACTAMENTE el texto que se te pide, sin agregar comentarios.";
        /// <summary>
        /// Set to false only when no key can be resolved; nothing in this class sets it back to
        /// true.
        /// </summary>
        public bool IsAvailable { get; set; } = true;
        /// <summary>
        /// Checked only when SpeakAsync starts, so muting during playback does not stop audio
        /// already playing.
        /// </summary>
        public bool IsMuted { get; set; }

        /// <summary>
        /// Replaced on every SpeakAsync call; cancelling it ends the receive loop, the drain wait
        /// and the final pause of the current call.
        /// </summary>
        private CancellationTokenSource _playCts = new CancellationTokenSource();
        private readonly object _playLock = new object();
        /// <summary>
        /// The device currently playing, swapped under _playLock because Stop can run on a
        /// different thread from SpeakAsync.
        /// </summary>
        private WaveOutEvent _output;

        public void Stop() => StopInternal();

        private void StopInternal()
        {
            // Cancel first so the running SpeakAsync leaves its loops, then stop the device so
            // sound ends immediately instead of after the buffer drains.
            try { _playCts?.Cancel(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "GeminiLiveVoiceService.StopInternal", ex); }
            lock (_playLock)
            {
                try { _output?.Stop(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "GeminiLiveVoiceService.StopInternal", ex); }
            }
        }

        private static string ResolveKey()
        {
            string k = Helpers.Chat.ApiKeyConfig.GetGeminiKey();
            // Uses the configured key when it is non-empty, otherwise the other key source.
            return !string.IsNullOrEmpty(k) ? k : GeminiEmbeddedKey.Get();
        }

        /// <summary>
        /// Habla el texto usando Gemini 3.1 Flash Live Preview vía WebSocket. Lanza excepción si falla.
        /// </summary>
        public async Task SpeakAsync(string text, CancellationToken externalCt = default)
        {
            if (IsMuted || string.IsNullOrWhiteSpace(text)) return;

            // Only one utterance plays at a time: any previous call is cancelled before this one
            // claims _playCts and _output.
            StopInternal();
            // Linked to the caller's token, so either the caller or Stop can cancel this
            // utterance.
            _playCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            var ct = _playCts.Token;

            // The 120 s buffer holds 5,760,000 bytes; with DiscardOnBufferOverflow false,
            // AddSamples throws rather than silently dropping audio when it is full. ReadFully
            // pads reads with silence, so the device keeps running while it waits for the next
            // chunk.
            var buffer = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 1))
            {
                BufferDuration = TimeSpan.FromSeconds(120),
                DiscardOnBufferOverflow = false,
                ReadFully = true,
            };
            var output = new WaveOutEvent { DesiredLatency = 150 };
            // Published before Init and Play so a concurrent Stop can reach this device.
            lock (_playLock) { _output = output; }
            output.Init(buffer);

            bool sonando = false;
            // Runs for each decoded chunk; if chunks are 4800 bytes, playback starts on the second
            // one, when 9600 bytes are buffered.
            void AlTrozo(byte[] trozo)
            {
                buffer.AddSamples(trozo, 0, trozo.Length);
                if (!sonando && buffer.BufferedBytes >= ArranqueBytes)
                {
                    output.Play();
                    sonando = true;
                }
            }

            bool recibidoAlguno;
            try
            {
                recibidoAlguno = await StreamPcmAsync(text, ct, AlTrozo).ConfigureAwait(false);

                // No audio arrived (missing key, no setup confirmation, or an early close), so the
                // device is disposed without ever playing.
                if (!recibidoAlguno) return;

                // Si el audio fue muy corto, nunca inició reproducción con buffer mínimo — reproducir lo
                // que haya quedado antes de cerrar.
                if (!sonando && buffer.BufferedBytes > 0)
                {
                    // Covers replies shorter than the threshold, for example a single 4000-byte
                    // chunk.
                    output.Play();
                    sonando = true;
                }

                // Vaciar: esperar a que el buffer llegue a 0.
                while (sonando && buffer.BufferedBytes > 0 && !ct.IsCancellationRequested)
                {
                    // Because ReadFully pads with silence, the device never stops by itself, so
                    // the end of playback has to be detected by polling the buffered byte count.
                    await Task.Delay(40, ct).ConfigureAwait(false);
                }

                // Pausa final discreta para que el último sample no corte abrupto.
                if (sonando && !ct.IsCancellationRequested)
                {
                    // An empty buffer only means the data has moved into the device's own buffers;
                    // waiting 180 ms exceeds the 150 ms DesiredLatency so the tail is heard.
                    await Task.Delay(180, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Se detuvo manualmente — limpiar sin alarmar.
            }
            finally
            {
                // Runs on success, cancellation and failure alike; exceptions other than
                // cancellation still propagate to the caller after this cleanup.
                try { output.Stop(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "GeminiLiveVoiceService.SpeakAsync", ex); }
                output.Dispose();
                // Clears the field only if it still points at this call's device, so a newer
                // SpeakAsync that already replaced it is not disturbed.
                lock (_playLock) { if (ReferenceEquals(_output, output)) _output = null; }
            }
        }

        /// <summary>
        /// Ejecuta el turno, invocando <paramref name="alTrozo"/> por cada fragmento PCM.
        /// Devuelve true si llegó al menos un trozo de audio.
        ///
        /// Contrato con la sesión bidi: tras <c>clientContent</c> con <c>turnComplete</c>, el bucle
        /// SIEMPRE drena hasta recibir <c>serverContent.turnComplete</c> o el tope de tiempo. No
        /// existe "ya recibí audio → cortar".
        /// </summary>
        private async Task<bool> StreamPcmAsync(string text, CancellationToken ct, Action<byte[]> alTrozo)
        {
            bool recibidoAlguno = false;
            string apiKey = ResolveKey();
            if (string.IsNullOrEmpty(apiKey))
            {
                // SpeakAsync treats the false result as silence and returns without error.
                IsAvailable = false;
                return false;
            }

            using var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(new Uri(string.Format(WssUrl, apiKey)), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "GeminiLiveVoiceService.StreamPcmAsync", $"[GeminiLive] Conexión falló: {ex.Message}", ex);
                throw;
            }

            // Sesión BidiGenerateContent — setup con modalidad de audio, voz e instrucción de estilo.
            string setup = "{\"setup\":{\"model\":\"" + LiveModel + "\",\"generationConfig\":{\"responseModalities\":[\"AUDIO\"],\"speechConfig\":{\"voiceConfig\":{\"prebuiltVoiceConfig\":{\"voiceName\":\"" + VoiceName + "\"}}}},\"systemInstruction\":{\"parts\":[{\"text\":" + JsonEncode(StyleInstruction) + "}]}}}";
            await SendAsync(ws, setup, ct).ConfigureAwait(false);

            // Esperar setupComplete.
            string firstMessage = await ReceiveMessageAsync(ws, ct).ConfigureAwait(false);
            // A plain substring check; any other first reply, or a close, ends the call with no
            // audio.
            if (firstMessage == null || !firstMessage.Contains("setupComplete")) return false;

            // Mandar el turno: mensaje clientContent con turnComplete: true
            string body = "{\"clientContent\":{\"turns\":[{\"role\":\"user\",\"parts\":[{\"text\":" + JsonEncode("Di exactamente esto, sin agregar nada: " + text) + "}]}],\"turnComplete\":true}}";
            await SendAsync(ws, body, ct).ConfigureAwait(false);

            // Recibir audio PCM en streaming hasta que turnComplete/generationComplete del servidor,
            // o hasta que se cierre la conexión. El while nunca se corta por "ya hay audio": solo por
            // cierre, cancelación, o tope defensivo de tiempo (60 s) que protege contra cuelgue.
            recibidoAlguno = false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The 60 s stopwatch bounds the whole receive phase even if the server never sends
            // turnComplete.
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < 60)
            {
                string message = await ReceiveMessageAsync(ws, ct).ConfigureAwait(false);
                // A close frame from the server ends the loop like a completed turn.
                if (message == null) break;

                bool terminado = ExtractAudio(message, trozo =>
                {
                    recibidoAlguno = true;
                    alTrozo(trozo);
                });

                if (terminado) break;
            }

            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    // CancellationToken.None lets the close handshake run even when the playback
                    // token is already cancelled.
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "GeminiLiveVoiceService.StreamPcmAsync", ex);
            }

            return recibidoAlguno;
        }

        /// <summary>
        /// Extrae bytes PCM de una respuesta del WebSocket y devuelve true si el servidor
        /// marcó el fin del turno (generationComplete o turnComplete).
        /// </summary>
        private static bool ExtractAudio(string json, Action<byte[]> alTrozo)
        {
            try
            {
                // Any parse, base64 or non-boolean flag error lands in the catch and returns
                // false, so that message is skipped and the loop keeps reading; chunks delivered
                // before the error stay delivered.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Messages without serverContent, such as other session notices, carry neither
                // audio nor a completion flag.
                if (!root.TryGetProperty("serverContent", out JsonElement content)) return false;

                if (content.TryGetProperty("modelTurn", out JsonElement modelTurn)
                    && modelTurn.TryGetProperty("parts", out JsonElement parts)
                    && parts.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement part in parts.EnumerateArray())
                    {
                        if (part.TryGetProperty("inlineData", out JsonElement inline)
                            && inline.TryGetProperty("data", out JsonElement dataEl))
                        {
                            string base64 = dataEl.GetString() ?? "";
                            byte[] bytes = Convert.FromBase64String(base64);
                            // An empty data string decodes to zero bytes and is skipped, so it
                            // never counts as received audio.
                            if (bytes.Length > 0) alTrozo(bytes);
                        }
                    }
                }

                bool genComplete = content.TryGetProperty("generationComplete", out JsonElement gen) && gen.GetBoolean();
                bool turnComplete = content.TryGetProperty("turnComplete", out JsonElement turn) && turn.GetBoolean();
                // Either flag ends the turn, even in the same message that carried the last audio
                // chunk.
                return genComplete || turnComplete;
            }
            catch
            {
                return false;
            }
        }

        private static async Task SendAsync(ClientWebSocket ws, string text, CancellationToken ct)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }

        private static async Task<string> ReceiveMessageAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Reads in 32 KB slices until EndOfMessage; a 70,000-byte message takes three reads
            // (32768, 32768, 4464) before being decoded as one UTF-8 string.
            var buffer = new byte[32768];
            using var ms = new System.IO.MemoryStream();

            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A close frame returns null, which both callers treat as the end of the session.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static string JsonEncode(string s) => JsonSerializer.Serialize(s);

        public void Dispose()
        {
            StopInternal();
            // Disposes only the latest token source, after StopInternal has cancelled it.
            try { _playCts?.Dispose(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "GeminiLiveVoiceService.Dispose", ex); }
        }
    }
}
