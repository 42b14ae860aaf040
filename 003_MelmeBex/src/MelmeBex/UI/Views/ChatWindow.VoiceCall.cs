/*
 * Ends a voice call and returns the chat to normal use. It clears the call flag, cancels
 * _voiceCallCts, resets the router's offline threshold to 0.5, stops recording and speech, and
 * hides the overlay. It then cleans up the voice UI and copies the call transcript into the chat
 * before posting and speaking a closing message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Automation;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Vosk;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // Termina el modo llamada (detiene STT continuo y limpia estado).
        // Centralizado para que volver al estado base deje estable el chat.
        private async Task EndVoiceCallMode()
        {
            // The call is marked over and its token cancelled before the awaited recording stop
            // runs.
            _isVoiceCallMode = false;
            _voiceCallCts?.Cancel();

            // Restaurar umbral de enrutado al modo normal
            try { _router?.SetOfflineThreshold(0.5); } catch (Exception ex)
            {
                // A failure resetting the threshold is only logged, so cleanup continues.
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.EndVoiceCallMode", ex);
            }

            if (_isRecordingVoice)
                await StopVoiceRecording();
            if (_chatVoiceService?.IsSpeaking == true)
                _chatVoiceService.StopSpeaking();

            ShowCallOverlay(false);       // apagar overlay con el modo llamada
            CleanupVoiceUI();
            DumpCallTranscriptToChat();   // la llamada queda guardada como conversación

            // The transcript is dumped first so that this closing message follows the call's
            // content in the chat.
            string breve = "Llamada finalizada. Puedes seguir escribiendo o hacer clic para enviar otro audio.";
            AddBotResponse(breve);
            SpeakSafely("Llamada finalizada.");
        }
    }
}
