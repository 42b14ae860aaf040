/*
 * Members of the chat window that its pieces call and no piece holds, written from those calls:
 * Enter in the input box sends the text (Shift+Enter keeps a new line), an option chip either
 * toggles its place in a multi-selection or runs its code, and a closed module window brings the
 * chat back. The start-up of the voice and AI services, the speech engines (Vosk, the browser's
 * speech) and the local voice server, the tutorials view, the plan-per-level worker and the
 * hand-over of another add-in's command are written from their callers too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // The voice tab of another layout: no element of the markup carries these, so they stay null.
        internal System.Windows.Controls.TabItem VoiceInputTab;
        internal System.Windows.Controls.TextBlock VoiceSubStatusLabel;
        internal System.Windows.Controls.ProgressBar VoiceAmplitudeBar;

        // Built by the router set-up of ChatWindow.SuggestionsAndSetup.cs.
        private AIRevitService _aiRevitService;

        private async void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return || Keyboard.Modifiers == ModifierKeys.Shift) return;
            e.Handled = true;
            try { await ProcessUserInput(InputTextBox.Text); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.InputTextBox_KeyDown", ex); }
        }

        private FrameworkElement CreateOptionButton(string text, string code, bool allowMultiSelect)
        {
            var chip = BurbujasChat.Opcion(text, code);
            chip.MouseEnter += (s, e) => BurbujasChat.ResaltarOpcion(chip, true);
            chip.MouseLeave += (s, e) => BurbujasChat.ResaltarOpcion(chip, false);
            chip.MouseLeftButtonUp += async (s, e) =>
            {
                try
                {
                    if (allowMultiSelect && _multiSelectionManager.IsMultiSelectMode)
                    {
                        if (_multiSelectionManager.SelectedCodes.Contains(code)) _multiSelectionManager.RemoveSelection(code, chip);
                        else _multiSelectionManager.AddSelection(code, chip);
                        return;
                    }
                    await ProcessCommandSelection(code, text);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.CreateOptionButton", ex); }
            };
            return chip;
        }

        private void OnModuleClosed(string moduleName)
        {
            Show();
            Activate();
            AddBotResponse($"{moduleName} cerrado. Aquí sigo: pídeme el siguiente paso.");
        }

        /// <summary>
        /// Started once per window (ArrancarVozYIA): the spoken output, the neural voice and the
        /// router. The recognition engines start on first use (AsegurarMotoresDeVozAsync).
        /// </summary>
        private async Task InitializeVoiceAndAIServicesAsync()
        {
            await InitializeTTSServiceAsync();
            InitializeNeuralVoiceService();
            await InitializeRouterAsync();
            VoiceBackends.Guardar(_chatVoiceService, _neuralVoiceService);
        }

        /// <summary>The voice backends last started, kept for the clean-up of any window.</summary>
        private static class VoiceBackends
        {
            private static ChatPythonVoiceService _python;
            private static GeminiLiveVoiceService _gemini;

            internal static ChatPythonVoiceService CachedPython() => _python;
            internal static GeminiLiveVoiceService CachedGemini() => _gemini;

            internal static void Guardar(ChatPythonVoiceService python, GeminiLiveVoiceService gemini)
            {
                if (python != null) _python = python;
                if (gemini != null) _gemini = gemini;
            }
        }

        private async Task InitializeVoskServiceAsync()
        {
            try
            {
                _voskService ??= new VoskVoiceService();
                var ok = await _voskService.InitializeAsync();
                UpdateTitleInternal(ok ? "Vosk: OK" : "Vosk: sin modelo");
            }
            catch (Exception ex)
            {
                _voskService = null;
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.InitializeVoskServiceAsync", "[Vosk] " + ex.Message, ex);
            }
        }

        private async Task InitializeWebSpeechServiceAsync()
        {
            try
            {
                _webSpeechService ??= new WebSpeechVoiceService(Dispatcher);
                if (!await _webSpeechService.InitializeAsync())
                    _webSpeechInitError = _webSpeechService.LastError;
            }
            catch (Exception ex)
            {
                _webSpeechService = null;
                _webSpeechInitError = ex.Message;
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.InitializeWebSpeechServiceAsync", "[WebSpeech] " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Starts chat_voice_server.py with the first interpreter found; false when the script or
        /// an interpreter is missing or the start fails.
        /// </summary>
        private Task<bool> LaunchPythonVoiceServerAsync()
        {
            try
            {
                if (_pythonServerProcess != null && !_pythonServerProcess.HasExited) return Task.FromResult(true);
                var script = FindVoiceServerScript();
                if (script == null) return Task.FromResult(false);
                var serverDir = Path.GetDirectoryName(script);
                var python = FindPythonExecutable(serverDir);
                if (python == null) return Task.FromResult(false);
                _pythonServerProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = (python == "py" ? "-3.9 " : "") + "\"" + script + "\"",
                    WorkingDirectory = serverDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                return Task.FromResult(_pythonServerProcess != null);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.LaunchPythonVoiceServerAsync", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>Same as the map view, for the tutorials tab.</summary>
        private async Task InitializeYouTubeWebViewAsync()
        {
            if (_youtubeInitialized) return;
            try
            {
                var environment = await GetWebViewEnvironmentAsync();
                await YouTubeWebView.EnsureCoreWebView2Async(environment);
                _youtubeInitialized = true;
                YouTubeLoadingOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.InitializeYouTubeWebViewAsync", ex);
                ShowWebViewError(YouTubeLoadingOverlay, "YouTube", ex.Message);
            }
        }

        /// <summary>
        /// An engine code that names a command class of another add-in of the suite
        /// ("RalnoVan.Commands...", "SelreTix.Commands...") is opened there; the result is filled
        /// here and true returned. Any other code is left to this window's commands.
        /// </summary>
        private static bool LanzarDeOtroComplemento(UIApplication app, string commandCode, ExternalEventCommandResult result, DateTime startTime)
        {
            int punto = commandCode?.IndexOf('.') ?? -1;
            if (punto <= 0) return false;
            string complemento = commandCode.Substring(0, punto);
            if (complemento != "RalnoVan" && complemento != "SelreTix") return false;
            try
            {
                InvokeExternalCommand(complemento, commandCode, app);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = (ex.InnerException ?? ex).Message;
            }
            result.Duration = DateTime.Now - startTime;
            return true;
        }

        /// <summary>
        /// Creates the floor plan of one level through the chat's own command
        /// (CREATE_FLOOR_PLAN_BY_LEVEL), waiting for the host; a failure throws so the caller
        /// counts it.
        /// </summary>
        private sealed class FloorPlanWorker
        {
            public ChatWindow Owner;
            public string levelName;

            public void RequestCreateNamedPlan()
            {
                var result = Owner.ExecuteCommandViaExternalEventAsync("CREATE_FLOOR_PLAN_BY_LEVEL",
                    new Dictionary<string, object> { ["LevelName"] = levelName }).GetAwaiter().GetResult();
                if (!result.Success) throw new InvalidOperationException(result.Message);
            }
        }
    }
}
