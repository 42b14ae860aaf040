/*
 * Wires the chat window's toolbar buttons to voice, map, video and messaging actions. Each async
 * void handler awaits shared helpers and logs any exception rather than letting it escape. Shared
 * fields hold the voice state: _isVoiceCallMode and _isRecordingVoice decide what the microphone
 * button does, _lastMicClickTime times double clicks, and _voiceIsFemale picks the voice for both
 * speech services. The map and video views are set up only on first use, guarded by
 * _mapInitialized and _youtubeInitialized.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // --- VOZ: Arranque de motores de reconocimiento ---

        private async Task ArrancarMotoresDeVozAsync()
        {
            // The title is updated before any engine starts, and each awaited engine starts only
            // after the previous one has completed.
            UpdateTitleInternal("Preparando el micrófono...");
            await InitializeSTTServiceAsync();
            await InitializeVoskServiceAsync();
            await InitializeWebSpeechServiceAsync();
            await InitializeAzureRestSpeechServiceAsync();
            InitializeAzureSpeechServiceAsync();
        }

        // --- EVENTOS: Botones de la barra del chat ---

        private async void BtnCallEnd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clicking end outside call mode does nothing.
                if (_isVoiceCallMode)
                {
                    await EndVoiceCallMode();
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "ChatWindow.BtnCallEnd_Click", ex.Message, ex);
            }
        }

        private async void BtnEvvilinChannel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The video view is created only on the first click; later clicks just navigate.
                if (!_youtubeInitialized)
                {
                    await InitializeYouTubeWebViewAsync();
                }

                YouTubeWebView.Source = new Uri("https://www.youtube.com/@example-channel");
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.BtnEvvilinChannel_Click", "[ChatWindow] BtnEvvilinChannel: " + ex.Message, ex);
            }
        }

        private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The box text is passed on as it stands.
                await ProcessUserInput(InputTextBox.Text);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.BtnEnviar_Click", "[ChatWindow] BtnEnviar: " + ex.Message, ex);
            }
        }

        private async void BtnMapSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SearchMapLocation();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.BtnMapSearch_Click", "[ChatWindow] BtnMapSearch: " + ex.Message, ex);
            }
        }

        // --- VOZ: Clic en micrófono (doble clic = modo llamada, clic simple = dictado) ---

        private async void BtnMicrophone_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The time is stored before any branch, so every click counts as the previous one
                // for the next double-click test, even a click that ends a call.
                DateTime now = DateTime.UtcNow;
                double elapsedMs = (now - _lastMicClickTime).TotalMilliseconds;
                _lastMicClickTime = now;

                // Order matters: an active call is ended first, then an active recording is
                // stopped, and only an idle click is checked for a double click.
                if (_isVoiceCallMode)
                {
                    await EndVoiceCallMode();
                    return;
                }

                if (_isRecordingVoice)
                {
                    // While recording, if the service is initialized but not listening, the click
                    // is ignored instead of stopping the recording.
                    if (_chatVoiceService != null && _chatVoiceService.IsInitialized && !_chatVoiceService.IsListening)
                    {
                        return;
                    }

                    await StopVoiceRecording();
                    return;
                }

                // Two clicks 250 ms apart start call mode. Clicks 600 ms apart are treated as
                // separate single clicks.
                if (elapsedMs > 0 && elapsedMs < 400)
                {
                    // Resetting to MinValue makes a quick third click measure as far apart from
                    // this one, so it cannot form another double click.
                    _lastMicClickTime = DateTime.MinValue;
                    await StartVoiceCallMode();
                    return;
                }

                // This wait is longer than the 400 ms window, so a second click can arrive in the
                // meantime and start call mode. The check below then stops this first click from
                // also starting dictation.
                await Task.Delay(450);

                if (_isVoiceCallMode || _isRecordingVoice)
                {
                    return;
                }

                await StartSingleShotRecording();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.BtnMicrophone_Click", "[Voice] Error crítico en micrófono: " + ex.Message + "\n" + ex.StackTrace, ex);
                // On failure the voice controls are reset and the error is shown in the chat, and
                // focus returns to the text box so the user can type instead.
                CleanupVoiceUI();
                AddBotResponse("Error de micrófono: " + ex.Message + ". Intenta de nuevo.");
                InputTextBox.Focus();
            }
        }

        // --- MAPA: Ubicación predeterminada ---

        private async void BtnMyLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The map view is created only on the first click.
                if (!_mapInitialized)
                {
                    await InitializeMapWebViewAsync();
                }

                // Fixed coordinates at zoom 15, not a position read from the device.
                string mapUrl = "https://www.google.com/maps/@-12.0464,-77.0428,15z";
                MapaWebView.Source = new Uri(mapUrl);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.BtnMyLocation_Click", "[ChatWindow] BtnMyLocation: " + ex.Message, ex);
            }
        }

        // --- VOZ: Cambio de personaje (mujer / hombre) ---

        private async void BtnVoiceCharacter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is flipped first, and both services are then brought in line with it.
                _voiceIsFemale = !_voiceIsFemale;

                if (_neuralVoiceService != null)
                {
                    _neuralVoiceService.VoiceName = _voiceIsFemale ? NeuralVoiceFemale : NeuralVoiceMale;
                }

                // The service is toggled only when its gender differs from the flag, so a service
                // that already matches is not flipped away from it.
                if (_chatVoiceService != null && _chatVoiceService.IsInitialized && _chatVoiceService.IsFemaleVoice != _voiceIsFemale)
                {
                    await _chatVoiceService.ToggleVoiceGenderAsync(CancellationToken.None);
                }

                Dispatcher.Invoke(() =>
                {
                    // The icon sits inside the button's template and is skipped when the template
                    // has not produced it.
                    var icon = BtnVoiceCharacter?.Template?.FindName("VoiceCharIcon", BtnVoiceCharacter) as TextBlock;
                    if (icon != null)
                    {
                        icon.Text = "\uE77B";
                        icon.SetResourceReference(TextBlock.ForegroundProperty, _voiceIsFemale ? "AccentPink" : "MacOSBlue");
                    }

                    string characterName = _voiceIsFemale ? "Valentina (mujer)" : "Carlos (hombre)";
                    MostrarMensajeSistema("Voz cambiada a: " + characterName);
                });

                // The greeting confirms the change in the newly selected voice.
                SpeakSafely(_voiceIsFemale ? "Hola, soy Valentina. ¿En qué te ayudo?" : "Hola, soy Carlos. ¿En qué te ayudo?", false, null);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.BtnVoiceCharacter_Click", "[Voice] Error cambiando personaje: " + ex.Message, ex);
            }
        }
    }
}
