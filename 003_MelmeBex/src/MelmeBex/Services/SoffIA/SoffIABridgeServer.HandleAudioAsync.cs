/*
 * Handles /api/audio. After the token, voice-permission, empty and size checks, it hands the raw
 * body to the transcriber. On success it passes the text to the mobile chat callback with AI
 * enabled, and returns both the transcript and the reply in one response.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        private async Task HandleAudioAsync(Stream s, HttpRequest req)
        {
            if (!RequireToken(req)) { await JsonAsync(s, 401, D("error", "unauthorized")); return; }
            if (!Options.AllowVoice)
            { await JsonAsync(s, 403, D("error", "voice_disabled")); return; }
            if (req.Body == null || req.Body.Length == 0)
            { await JsonAsync(s, 400, D("error", "empty_audio")); return; }
            // 60 s de PCM16 16k mono ~ 1.92 MB.
            if (req.Body.Length > 1920000)
            { await JsonAsync(s, 413, D("error", "audio_too_long")); return; }

            var (ok, text, error) = await SoffIATranscriptor.TranscribirAsync(req.Body).ConfigureAwait(false);
            // A transcription failure still answers 200, carrying ok=false and the transcriber's
            // error with an empty text.
            if (!ok)
            {
                await JsonAsync(s, 200, D("ok", false, "error", error, "text", ""));
                return;
            }
            Log?.Invoke("Voz del movil: " + text);

            // The reply stays empty when no chat callback is wired.
            string mia = "";
            if (OnMobileChatRequest != null)
                mia = await OnMobileChatRequest(new MobileChatRequest { Text = text, UseAi = true })
                          .ConfigureAwait(false);

            await JsonAsync(s, 200, D(
                "ok", true,
                "text", text,
                // La respuesta de la IA lista para locutar, para no hacer un segundo viaje por red.
                "reply", mia));
        }
    }
}
