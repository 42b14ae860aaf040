/*
 * Handles the chat window's voice, search, welcome and phone-bridge features. For voice calls, a
 * typed or spoken question goes first to the router; weak router answers are replaced by a locally
 * generated fallback reply, and the reply is both spoken and returned. The map and video search
 * boxes lazily initialise their WebView controls, then navigate them to Google Maps or YouTube
 * result pages. The start/stop button toggles a SoffIABridgeServer, building it from the form's
 * options and wiring its events and callbacks back into this window. Speech goes through two voice
 * services in order, dropping to the second when the first is unavailable, muted or throws.
 */
using MelmeBex.Localization;
using MelmeBex.Models.Chat;
using MelmeBex.Services.Chat;
using MelmeBex.Services.SoffIA;
using Diagnostics2;
using System;
using System.Threading.Tasks;
using System.Windows;
namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private async Task<string> ProcessVoiceConversationOnlyForCall(string userText)
        {
            // Blank or whitespace input returns an empty string and nothing is spoken.
            if (string.IsNullOrWhiteSpace(userText))
            {
                return string.Empty;
            }

            try
            {
                string replyText = null;

                RouterResponse routerResponse = null;
                // With no router, replyText stays null, so the fallback reply is always used.
                if (_router != null)
                {
                    routerResponse = await _router.ProcessRequestAsync(userText);
                    if (routerResponse != null &&
                        !string.IsNullOrWhiteSpace(routerResponse.ResponseText))
                    {
                        string routerText = routerResponse.ResponseText.Trim();
                        // A router answer counts as weak if confidence is below 0.45 or the text
                        // opens or contains a "didn't understand / didn't find" phrase. For
                        // example, confidence 0.8 with "No entendí la orden" is still weak, so the
                        // fallback reply is used.
                        bool weakRouterResponse =
                            routerResponse.Confidence < 0.45 ||
                            routerText.StartsWith("No pude", StringComparison.OrdinalIgnoreCase) ||
                            routerText.StartsWith("No entendí", StringComparison.OrdinalIgnoreCase) ||
                            routerText.StartsWith("No entendi", StringComparison.OrdinalIgnoreCase) ||
                            routerText.IndexOf("no encontre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            routerText.IndexOf("no comprendo", StringComparison.OrdinalIgnoreCase) >= 0;

                        if (!weakRouterResponse)
                        {
                            replyText = routerText;
                        }
                    }
                }

                // This covers all three cases: no router, an empty router response, or a weak one.
                if (string.IsNullOrWhiteSpace(replyText))
                {
                    replyText = GenerateHumanFallbackReply(userText);
                }

                // The reply is spoken before it is returned, so the caller gets the same text that
                // was voiced.
                SpeakSafely(replyText);
                return replyText;
            }
            catch (Exception ex)
            {
                // Any failure from the router or the speech step ends here. The user still hears a
                // fallback reply instead of silence, but the exception is logged first.
                ErrorLogger.LogException(
                    "Chat",
                    "ChatWindow.Voice.ProcessVoiceConversationOnlyForCall",
                    $"[VoiceCall] Error en ProcessVoiceConversationOnlyForCall: {ex}",
                    ex);

                string fallbackError = GenerateHumanFallbackReply(userText);
                SpeakSafely(fallbackError);
                return fallbackError;
            }
        }
        private async Task SearchMapLocation()
        {
            string query = TxtMapSearch.Text?.Trim();
            // Empty or whitespace queries do nothing. The Trim also removes stray spaces before
            // the query is encoded into the URL.
            if (string.IsNullOrEmpty(query)) return;

            // The WebView is initialised the first time it is needed; setting Source before this
            // could target an uninitialised control.
            if (!_mapInitialized)
                await InitializeMapWebViewAsync();

            // Escaping keeps spaces, slashes and accents from breaking the URL path, so "Calle
            // 5/7" becomes one path segment.
            string encoded = Uri.EscapeDataString(query);
            string mapUrl = $"https://www.google.com/maps/search/{encoded}";
            MapaWebView.Source = new Uri(mapUrl);
        }
        private async Task SearchYouTube()
        {
            string query = TxtYouTubeSearch.Text?.Trim();
            if (string.IsNullOrEmpty(query)) return;

            if (!_youtubeInitialized)
                await InitializeYouTubeWebViewAsync();

            // Queries that don't mention Revit (in any letter case) get " Revit tutorial"
            // appended. So "muros cortina" is searched as "muros cortina Revit tutorial", while
            // "Revit familias" is searched unchanged.
            string searchQuery = query.ToLower().Contains("revit") ? query : $"{query} Revit tutorial";
            string encoded = Uri.EscapeDataString(searchQuery);
            string searchUrl = $"https://www.youtube.com/results?search_query={encoded}";
            YouTubeWebView.Source = new Uri(searchUrl);
        }
        private async Task ShowWelcomeMessageAsync()
        {
            try
            {
                string welcome = "Hola, soy EVVILIN Copilot, tu asistente BIM inteligente integrado en Revit.\n\n" +
                                "Puedo crear elementos, documentar, analizar y exportar directamente en tu modelo. " +
                                "Solo dime qué necesitas, ya sea escribiendo o por voz.\n\n" +
                                "Comandos rapidos: escribe o di lo que quieres hacer en Revit.";

                AddBotResponse(welcome);
                // The text welcome appears first, and the spoken welcome follows after a
                // one-second pause.
                await Task.Delay(1000);

                string voiceWelcome = "Hola, soy Evvilin Copilot. Estoy listo para trabajar en tu modelo de Revit. ¿Qué hacemos?";
                SpeakSafely(voiceWelcome, voiceStyle: "friendly");
            }
            catch (Exception ex)
            {
                // A failure in the welcome is only logged, so the window still opens without the
                // greeting.
                ErrorLogger.LogException("Chat",
                              "ChatWindow.Voice.ShowWelcomeMessageAsync",
                              $"Error en mensaje de bienvenida: {ex.Message}",
                              ex);
            }
        }
        /// <summary>
        /// The same button both starts and stops the server. If a server is running, it is stopped
        /// and nothing else happens.
        /// </summary>
        private async void SoffIABtnStartStop_Click(object sender, RoutedEventArgs e)
        {
            EnsureSoffIAInitialized();

            if (_soffIA?.IsRunning == true)
            {
                _soffIA.Stop();
                UpdateSoffIAStatusUi(false);
                return;
            }

            try
            {
                // The bridge handler is cached from PushButton.SoffIAHandler the first time; if
                // none exists, the server cannot start.
                if (_soffIAHandler == null) _soffIAHandler = MelmeBex.Commands.Chat.PushButton.SoffIAHandler;
                if (_soffIAHandler == null)
                {
                    Dialogs.Show("SoffIA", Lang.Get("SoffIA_SinPuente"), Dialogs.MessageIcon.Warning);
                    return;
                }

                // A port box that is missing or not numeric falls back to 5000. For example,
                // "8080" gives 8080, and "abc" gives 5000.
                int port = int.TryParse(SoffIATxtPort?.Text, out var p) ? p : 5000;
                var opts = new SoffIABridgeServer.ServerOptions
                {
                    Port = port,
                    Password = SoffIATxtPassword?.Password ?? "",
                    AllowChat = SoffIAChkAllowChat?.IsChecked == true,
                    AllowCommands = SoffIAChkAllowCommands?.IsChecked == true,
                    AllowVoice = SoffIAChkAllowVoice?.IsChecked == true,
                    AllowSave = SoffIAChkAllowSave?.IsChecked == true,
                    RequireConfirmation = SoffIAChkRequireConfirm?.IsChecked == true
                };

                // An empty or whitespace password blocks the start, and a warning is shown.
                if (string.IsNullOrWhiteSpace(opts.Password))
                {
                    Dialogs.Show("SoffIA", Lang.Get("SoffIA_SinClave"), Dialogs.MessageIcon.Warning);
                    return;
                }

                // Each start creates a new server instance, and its events are subscribed again on
                // that instance.
                _soffIA = new SoffIABridgeServer(_soffIAHandler, opts);
                // Log and client-change events are queued on the window's dispatcher, so UI
                // updates run on the UI thread whichever thread raises them.
                _soffIA.Log += msg => Dispatcher.BeginInvoke(new System.Action(() => AppendSoffIALog(msg)));
                _soffIA.ClientsChanged += () => Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    UpdateConnectionsLabel();
                    try
                    {
                        // When at least one client is connected, the view switches to the TabRun
                        // tab. Failures here are logged and never reach the server.
                        if ((_soffIA?.ConnectedCount ?? 0) > 0 && TabRun != null && MainTabControl != null)
                        {
                            MainTabControl.SelectedItem = TabRun;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.SoffIABtnStartStop_Click", ex);
                    }
                }));

                // Callbacks are assigned before Start so they are already in place when the server
                // begins running.
                _soffIA.OnMobileChatRequest = HandleMobileChatAsync;
                _soffIA.OnEngineCommand = HandleEngineCommandFromMobile;
                _soffIA.OnEngineCommandList = () => VocabularioMotor.Catalogo();
                _soffIA.OnMobileCallStateChanged = HandleMobileCallStateChanged;
                _soffIA.OnApiKeyGet = HandleApiKeyGetFromMobile;
                _soffIA.OnApiKeySet = HandleApiKeySetFromMobile;
                _soffIA.OnApiKeyClear = HandleApiKeyClearFromMobile;
                _soffIA.Start();
                UpdateSoffIAStatusUi(true);
                // Start is called without awaiting; this yield simply returns control to the
                // dispatcher once.
                await Task.Yield();
            }
            catch (Exception ex)
            {
                // Start failures show an error dialog and are written to the bridge log, and the
                // status UI is left unchanged.
                Dialogs.Show("SoffIA", Lang.Get("SoffIA_ServidorError") + ex.Message, Dialogs.MessageIcon.Error);
                AppendSoffIALog("ERR start: " + ex.Message);
            }
        }
        private async Task SpeakWithFallbackAsync(string speechText, string voiceStyle = "normal")
        {
            try
            {
                // The first engine is used only when it exists, is available and is not muted;
                // otherwise or on an exception, the second engine is tried.
                if (_neuralVoiceService != null &&
                    _neuralVoiceService.IsAvailable &&
                    !_neuralVoiceService.IsMuted)
                {
                    await _neuralVoiceService.SpeakAsync(speechText);
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Commands.SpeakWithFallbackAsync", $"[Voice] Gemini Live falló, probando Python local: {ex.Message}", ex);
            }

            try
            {
                if (_chatVoiceService != null &&
                    _chatVoiceService.IsInitialized &&
                    !_chatVoiceService.IsMuted)
                {
                    // A style is applied only when it is non-empty and not "normal"; the default
                    // "normal" uses plain SpeakAsync.
                    if (!string.IsNullOrEmpty(voiceStyle) && voiceStyle != "normal")
                    {
                        await _chatVoiceService.SpeakWithStyleAsync(speechText, voiceStyle);
                    }
                    else
                    {
                        await _chatVoiceService.SpeakAsync(speechText);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // If both engines are skipped or fail, the method returns without speaking, and
                // only the failures are logged.
                ErrorLogger.LogException("Chat", "ChatWindow.Commands.SpeakWithFallbackAsync", $"[Voice] Python Coqui no disponible: {ex.Message}", ex);
            }
        }
    }
}
