/*
 * Runs the chat window's voice-call loop. Each pass shows a listening state, waits for one
 * recognized phrase and records it in the call transcript. It then either switches the call
 * sub-mode, ends the call, or hands the phrase to the assistant, and waits for spoken output to
 * finish before listening again. Calls into the window's other members go through the Dispatcher,
 * while the loop itself awaits the listening and speech timing. WaitForTtsDone polls the voice
 * service's IsSpeaking flag so the loop does not listen while a reply is still playing. Nested
 * static classes hold string constants, and an enum names the two call sub-modes.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using MelmeBex.Services;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;
using WinForms = System.Windows.Forms;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Conversaciï¿½n por voz: un ciclo que escucha el micrï¿½fono, procesa la frase y
        /// responde por TTS, hasta que el usuario diga "cuelga/adiï¿½s" o cancele.
        /// Usa WaitForTtsDone para no reabrir el micrï¿½fono mientras el TTS aï¿½n
        /// estï¿½ sonando (evita que el asistente se escuche a sï¿½ mismo).
        /// </summary>
        private async Task VoiceCallLoopAsync(CancellationToken ct)
        {
            // The loop keeps running only while the token is not cancelled and _isVoiceCallMode
            // stays true, so clearing either one stops it at the next check.
            while (!ct.IsCancellationRequested && _isVoiceCallMode)
            {
                try
                {
                    // BeginInvoke queues the state change without waiting for it, so listening
                    // starts at once.
                    Dispatcher.BeginInvoke((Action)ShowListeningState);

                    // Escuchar una sola frase (bloquea hasta que el usuario termine)
                    var recognized = await ListenOnceAsync(ct);

                    // Listening can take a long time, so cancellation and the call flag are
                    // checked again before the phrase is used.
                    if (ct.IsCancellationRequested || !_isVoiceCallMode) break;

                    // An empty or whitespace-only result is treated as silence: nothing is added
                    // to the transcript and the loop listens again.
                    if (string.IsNullOrWhiteSpace(recognized))
                    {
                        // Silencio: seguimos escuchando sin procesar
                        continue;
                    }

                    // Mostrar lo que dijo el usuario en el transcript
                    _callTranscript.Add(("Tú", recognized));

                    // Detecciï¿½n de cambio de submodo por voz ("cambiar a comandos/conversaciï¿½n")
                    var switchMode = DetectVoiceCallModeSwitch(recognized);
                    // A recognized mode switch is handled entirely here, and the phrase never
                    // reaches the assistant.
                    if (switchMode.HasValue)
                    {
                        _voiceCallSubMode = switchMode.Value;
                        // The acknowledgement text depends on the new sub-mode, so it always
                        // confirms the mode just chosen.
                        var ack = _voiceCallSubMode == VoiceCallSubMode.RevitCommands
                            ? "Perfecto, ahora todo lo que me pidas lo ejecuto en Revit. ¡Dime qué necesitas!"
                            : "Listo, ahora estamos solo conversando sin tocar el modelo. ¿De qué quieres hablar?";
                        _callTranscript.Add(("Copilot", ack));
                        Dispatcher.BeginInvoke((Action)ShowSpeakingState);
                        SpeakSafely(ack, false, null);
                        // Waiting here keeps the microphone from picking up the acknowledgement on
                        // the next pass.
                        await WaitForTtsDone();
                        continue;
                    }

                    // Detecciï¿½n de comando de cuelgue por voz
                    if (IsEndCallCommand(recognized))
                    {
                        // The end-call request is dispatched to the UI thread, and the loop then
                        // breaks regardless of the outcome.
                        await Dispatcher.InvokeAsync(() => EndVoiceCallModeAsync());
                        break;
                    }

                    // Procesar como mensaje normal
                    Dispatcher.BeginInvoke((Action)ShowProcessingState);

                    // Reply stays null in the command branch, so only conversation replies are
                    // added to the transcript.
                    string reply = null;
                    if (_voiceCallSubMode == VoiceCallSubMode.RevitCommands)
                    {
                        // In command mode the recognized text goes through the chat's input path,
                        // and the second await waits for that command to finish before listening.
                        await await Dispatcher.InvokeAsync(() => ProcessUserInput(recognized));
                    }
                    else
                    {
                        // The first await yields the Task<string> that the dispatched call
                        // returns, and the second await unwraps that task to get the reply text.
                        reply = await await Dispatcher.InvokeAsync(() => ProcessVoiceConversationOnlyForCall(recognized));
                    }

                    // Mostrar la respuesta de Copilot en el transcript
                    if (!string.IsNullOrEmpty(reply))
                        _callTranscript.Add(("Copilot", reply));
                    // The speaking status is set even when the reply is empty.
                    Dispatcher.BeginInvoke((Action)SetSpeakingStatus);

                    // Esperar a que termine el TTS antes de abrir el micrï¿½fono de nuevo
                    await WaitForTtsDone();

                    // Pequeï¿½a pausa para que el audio del asistente decante
                    // y el micrï¿½fono no capte el ï¿½ltimo eco.
                    await Task.Delay(300, ct);
                }
                catch (OperationCanceledException)
                {
                    // Task.Delay with the token throws OperationCanceledException on cancellation,
                    // and that exception ends the loop here.
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop retries after a short pause, so one
                    // failed pass does not end the call.
                    Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.VoiceCallLoopAsync", "[VoiceCall] Error en loop: " + ex.Message, ex);
                    // Si hay un error, esperamos un poco y reintentamos
                    await Task.Delay(500, ct);
                }
            }
        }

        /// <summary>
        /// Espera hasta que el TTS termine de hablar. Verifica IsSpeaking
        /// con un timeout para no bloquear indefinidamente.
        /// </summary>
        private async Task WaitForTtsDone()
        {
            // Pequeï¿½o debounce inicial para que el proceso se inicie
            await Task.Delay(150);

            // Esperar mientras IsSpeaking - hasta 60s
            var iterations = 240; // 240 * 250ms = 60 segundos max
            // The post-decrement makes the loop run at most 240 times, and with 250 ms between
            // checks that gives the 60-second cap.
            while (iterations-- > 0)
            {
                // For example, if speech stops 300 ms after the call, the check at 150 ms still
                // sees speaking. The check near 400 ms sees it has stopped, and with the final 200
                // ms the wait takes about 600 ms.
                var speaking = false;
                // A null voice service or a throwing IsSpeaking counts as not speaking, so the
                // wait ends after about 350 ms in those cases.
                try { if (_chatVoiceService?.IsSpeaking == true) speaking = true; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.WaitForTtsDone", ex); }
                // This wait takes no token, so cancelling the call does not cut it short.
                if (!speaking) break;
                await Task.Delay(250);
            }
            // Pausa final para que el eco del audio se disipe antes de
            // que el micrï¿½fono vuelva a captar
            await Task.Delay(200);
        }

        /// <summary>
        /// Estados del asistente (AI Avatar Status):
        /// Â· Active     = "*" - Escuchando, activo, escribiendo
        /// Â· Paused     = "||" - En pausa (wait time)
        /// Â· Inactive   = "o" - Inactivo
        /// </summary>
        private static class AIStatusIcons
        {
            /// <summary>
            /// These are the display strings for the three avatar states described in the summary
            /// above.
            /// </summary>
            public const string Active = "*";   // Escuchando/Escribiendo
            public const string Paused = "||";  // Pausa
            public const string Inactive = "o"; // Inactivo
        }

        /// <summary>
        /// Códigos de acción de los bundles.
        /// </summary>
        private static class ActionCodes
        {
            /// <summary>
            /// Action identifiers for bundles are kept as string keys.
            /// </summary>
            public const string Create = "BUNDLES_ACTION_CREATE";
            public const string Dimension = "BUNDLES_ACTION_DIMENSION";
            public const string Tag = "BUNDLES_ACTION_TAG";
            public const string Place = "BUNDLES_ACTION_PLACE";
            public const string Import = "BUNDLES_ACTION_IMPORT";
            public const string Analyze = "BUNDLES_ACTION_ANALYZE";
        }

        /// <summary>
        /// Cï¿½digos de disciplina para "bundles" por especialidad.
        /// </summary>
        private static class DisciplineCodes
        {
            /// <summary>
            /// Discipline identifiers are string keys in the same style as the action codes.
            /// </summary>
            public const string Architecture = "DISCIPLINE_ARCHITECTURE";
            public const string Structure = "DISCIPLINE_STRUCTURE";
            public const string Electrical = "DISCIPLINE_ELECTRICAL";
            public const string Plumbing = "DISCIPLINE_PLUMBING";
            public const string Mechanical = "DISCIPLINE_MECHANICAL";
        }

        /// <summary>
        /// Comandos de texto para interaccionar con el asistente.
        /// </summary>
        private static class CommandNames
        {
            // Comandos principales
            public const string Telbevel = "telbevel";
            /// <summary>
            /// The matched command words are lowercase constants.
            /// </summary>
            public const string Set = "set";
            public const string Not = "not";
            
            // Subcomandos de set
            public const string Status = "status";
            public const string Estado = "estado";
            public const string Cache = "cache";
            public const string RateLimit = "ratelimit";
            public const string Limit = "limit";
            /// <summary>
            /// Lang, unlike the other values, keeps a trailing space, so any comparison made with
            /// it includes that space.
            /// </summary>
            public const string Lang = "lang ";
        }

        /// <summary>
        /// Redes sociales y enlaces de soporte.
        /// </summary>
        private static class SocialLinks
        {
            /// <summary>
            /// Support and social contact values are kept as constants in one place.
            /// </summary>
            public const string FAQ = "https://www.company.example/faq";
            public const string Facebook = "https://www.facebook.com/examplecompany";
            public const string Instagram = "https://www.instagram.com/examplecompany";
            public const string LinkedIn = "https://www.linkedin.com/company/examplecompany";
            public const string YouTube = "https://www.youtube.com/@examplecompany";
            public const string TikTok = "https://www.tiktok.com/@examplecompany";
            public const string Twitter = "https://twitter.com/examplecompany";
            public const string WhatsAppNumber = "51900000000";
            public const string SupportEmail = "support@company.example";
        }

        internal enum VoiceCallSubMode
        {
            /// <summary>
            /// Conversation is the zero value, so it is the default for any field of this type.
            /// </summary>
            Conversation = 0,
            RevitCommands = 1,
        }
    }
}
