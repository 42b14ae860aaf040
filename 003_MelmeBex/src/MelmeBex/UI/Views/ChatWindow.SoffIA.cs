/*
 * Runs phone-bridge requests on the chat window's UI thread. A mobile chat message goes through
 * ProcessUserInput with the request's UseAi choice applied first. A call start or stop becomes
 * system messages and a change in voice-call mode.
 */
using MelmeBex.Services.SoffIA;
using System;
using System.Threading.Tasks;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {

        private void HandleMobileCallState(bool started, string deviceId)
        {
            // This async lambda runs fire-and-forget, so its own try/catch is the only handler for
            // its errors, which go to the SoffIA log.
            Dispatcher.BeginInvoke(new System.Action(async () =>
            {
                try
                {
                    AddSystemMessage(started ? $"Llamada iniciada desde el móvil ({deviceId})" : $"Llamada finalizada ({deviceId})");
                    // With a recognizer, only the _isVoiceCallMode flag follows the phone.
                    // Otherwise voice-call mode is started or ended, and each branch checks the
                    // current mode, so a repeated start or stop does nothing.
                    if (MelmeBex.Services.SoffIA.SoffIATranscriptor.HayReconocedor)
                    {
                        _isVoiceCallMode = started;
                        AddSystemMessage(started ? "Escuchando desde el movil. Habla al telefono." : "Llamada terminada.");
                    }
                    else if (started && !_isVoiceCallMode) await StartVoiceCallMode();
                    else if (!started && _isVoiceCallMode) await EndVoiceCallMode();
                }
                catch (System.Exception ex) { AppendSoffIALog($"Call err: {ex.Message}"); }
            }));
        }
    }
}
