/*
 * Handles the chat window's UI events and runs model commands that come from the chat. Toggling
 * voice keeps the icon, the tooltip and the voice service's mute flag in step. When muting, it
 * also stops playback, recording and any voice call. On load, up to 40 saved messages are restored
 * once, and the welcome appears only if nothing was restored. Keyboard handling cancels streaming,
 * confirms multi-selection, and uses MessagesPanel.Tag as shared state for a two-step Ctrl+A then
 * Delete that clears all messages. EjecutarCodigoAsync rejects unknown codes, asks before
 * destructive ones unless already confirmed, runs the command through
 * ExecuteCommandViaExternalEventAsync and turns the result into a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MelmeBex.Models.Chat;
using MelmeBex.Services;
using MelmeBex.Services.Chat;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        private async void BtnVoiceMasterToggle_Click(object sender, RoutedEventArgs e)
        {
            // The flag is flipped first so that every step below reads the new state, including
            // the icon glyph and brush chosen from it.
            _voiceEnabled = !_voiceEnabled;
            VoiceMasterIcon.Text = _voiceEnabled ? "\uE767" : "\uE74F";
            VoiceMasterIcon.Foreground = _voiceEnabled
                ? PincelTema("MacOSBlue")
                : PincelTema("MacOSTextTertiary");

            // IsMuted is kept as the inverse of _voiceEnabled, and stays set while a call's
            // microphone is muted; this step is skipped while the service does not exist.
            if (_chatVoiceService != null)
                _chatVoiceService.IsMuted = !_voiceEnabled || (_isVoiceCallMode && _callMicMuted);

            if (!_voiceEnabled)
            {
                // When muting, everything already producing audio is stopped: speech from both
                // voice services, then an active recording. A failure stopping _ttsService is only
                // logged and does not stop the rest of this teardown.
                if (_chatVoiceService?.IsSpeaking == true) _chatVoiceService.StopSpeaking();
                if (_ttsService != null)
                    try { _ttsService.StopSpeaking(); }
                    catch (Exception ttsEx)
                    {
                        Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.BtnVoiceMasterToggle_Click", ttsEx);
                    }
                if (_isRecordingVoice) await StopVoiceRecording();

                // Matar también el overlay y salir del modo llamada.
                if (_isVoiceCallMode)
                {
                    // This clears the call inline rather than through EndVoiceCallMode, so no
                    // transcript is copied into the chat and no closing message is posted here.
                    _isVoiceCallMode = false;
                    _voiceCallCts?.Cancel();
                    ShowCallOverlay(false);
                }
            }

            BtnVoiceMasterToggle.ToolTip = _voiceEnabled
                ? "Voz activada - Click para silenciar"
                : "Voz silenciada - Click para activar";
        }

        private async void BtnYouTubeSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exceptions are logged here because one escaping an async void handler would be
                // rethrown on the dispatcher.
                await SearchYouTube();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Log("Chat", "ChatWindow.BtnYouTubeSearch_Click",
                    $"[ChatWindow] BtnYouTubeSearch: {ex.Message}", ex);
            }
        }

        private async void ChatWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // ESC to cancel streaming
                if (e.Key == Key.Escape)
                {
                    // Escape cancels the current stream token if one exists. It is not marked
                    // handled, and the checks below never match Escape.
                    _streamCts?.Cancel();
                }

                // Enter to confirm multi-selection
                if (e.Key == Key.Return && _multiSelectionManager.IsMultiSelectMode
                    && _multiSelectionManager.SelectedCodes.Any())
                {
                    // Enter is only taken when multi-select mode is on and at least one code is
                    // selected. Otherwise Enter passes through unhandled.
                    e.Handled = true;
                    await ProcessMultiSelection();
                }
                else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
                {
                    // Ctrl+A = Seleccionar todo
                    e.Handled = true;
                    // Ctrl+A selects nothing itself; it only marks the panel so that a later
                    // Delete clears everything. Modifiers must be exactly Control, so Ctrl+Shift+A
                    // does not match.
                    MessagesPanel.Tag = "SelectAll";
                }
                else if (e.Key == Key.Delete && MessagesPanel.Tag?.ToString() == "SelectAll")
                {
                    // Delete = Borrar todo (si se seleccionó todo)
                    ClearAllMessages();
                    // The mark is reset so that a second Delete does not clear again. Other keys
                    // pressed in between do not reset it.
                    MessagesPanel.Tag = null;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Log("MelmeBex", "ChatWindow.ChatWindow_KeyDown", ex.Message, ex);
            }
        }

        private async void ChatWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateAIStatusIndicator();

            bool loadedFromDisk = false;
            // The flag is set before loading, so a repeated Loaded event never loads again, even
            // if the first load threw.
            if (!_historyLoaded)
            {
                _historyLoaded = true;
                try { loadedFromDisk = LoadChatHistory(40); } // 40 restaurados = 20 turnos
                catch (Exception hex)
                {
                    Diagnostics2.ErrorLogger.Log("Chat", "ChatWindow.Base.ChatWindow_Loaded",
                        $"[Chat] Error cargando historial: {hex.Message}", hex);
                }
            }

            // The welcome is shown at most once, and only when this call restored nothing from
            // disk.
            if (!loadedFromDisk && !_welcomeMessageShown)
            {
                _welcomeMessageShown = true;
                await ShowWelcomeMessageAsync();
            }
        }

        private async void CmbMapType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Nothing happens until the map has been initialized and has a source URL to
                // extend.
                if (_mapInitialized && MapaWebView?.Source != null)
                {
                    var currentUrl = MapaWebView.Source.ToString();
                    // Index 1 maps to satellite, index 2 to terrain, and any other index appends
                    // nothing.
                    string typeParam = CmbMapType.SelectedIndex switch
                    {
                        1 => "&layer=satellite",
                        2 => "&layer=terrain",
                        _ => ""
                    };
                    // For example, a URL ending in ?q=x with index 1 becomes ?q=x&layer=satellite.
                    // A URL that already contains layer= has that setting replaced.
                    var baseUrl = Regex.Replace(currentUrl, "&layer=[^&]*", "");
                    if (baseUrl + typeParam != currentUrl)
                    {
                        MapaWebView.Source = new Uri(baseUrl + typeParam);
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Log("Chat", "ChatWindow.CmbMapType_SelectionChanged",
                    $"[ChatWindow] CmbMapType: {ex.Message}", ex);
            }
        }

        private async Task CreateFloorPlanForLevel(string levelName)
        {
            // The worker receives its owner window and level name before RequestCreateNamedPlan
            // runs on a thread-pool thread. The await completes when that method returns.
            var worker = new FloorPlanWorker();
            worker.Owner = this;
            worker.levelName = levelName;
            await Task.Run(new Action(worker.RequestCreateNamedPlan));
        }
    }

    public partial class ChatWindow
    {
        #region Ejecucion y Voz Chat

        // Ejecuta un comando de planos `{codigo}` con confirmacion + ExternalEvent.
        // Devuelve (confirmadoPorUsuario, exito, mensajeParaUsuario).
        internal async Task<(bool confirmado, bool exito, string mensaje)> EjecutarCodigoAsync(
            string codigo, Dictionary<string, object> parametros = null, bool yaConfirmado = false)
        {
            // Un código fuera del inventario (alucinación, p.ej. "show_code") NO se ejecuta.
            if (!Models.Chat.VocabularioMotor.Conoce(codigo))
                return (false, false, null);

            // Etiqueta en lenguaje del usuario (el mensaje sale del propio comando).
            string etiqueta = Models.Chat.VocabularioMotor.Nombrar(codigo);

            // If the user declines, the result still carries true in the first slot, with exito
            // false and a cancellation message. Only an unknown code returns false there, with a
            // null message.
            if (!yaConfirmado && RequiresConfirmation(codigo))
            {
                if (!ConfirmDestructiveAction(etiqueta, GetCurrentRevitContext()))
                    return (true, false, $"{etiqueta}: cancelado, no se modifico el modelo.");
            }

            try
            {
                // A null parametros is replaced by an empty dictionary so the command always
                // receives one.
                var result = await ExecuteCommandViaExternalEventAsync(
                    codigo, parametros ?? new Dictionary<string, object>());
                var sb = new StringBuilder();
                // Counts of zero are left out. For example, with success, Message "ok",
                // CreatedCount 3 and ModifiedCount 0, the text is "<etiqueta>: listo. ok Creados:
                // 3."
                sb.Append(result.Success ? $"{etiqueta}: listo." : $"{etiqueta}: no se pudo.");
                if (!string.IsNullOrWhiteSpace(result.Message)) sb.Append(' ').Append(result.Message);
                if (result.CreatedCount > 0) sb.Append(" Creados: ").Append(result.CreatedCount).Append('.');
                if (result.ModifiedCount > 0) sb.Append(" Modificados: ").Append(result.ModifiedCount).Append('.');
                if (result.AffectedCount > 0) sb.Append(" Procesados: ").Append(result.AffectedCount).Append('.');
                return (true, result.Success, sb.ToString());
            }
            catch (Exception cmdEx)
            {
                // The code is included in the log location. The user sees the label followed by
                // the exception text, and the first slot stays true.
                Diagnostics2.ErrorLogger.LogException("Chat", $"ChatWindow.Motor.EjecutarCodigoAsync({codigo})", cmdEx);
                return (true, false, $"{etiqueta}: {cmdEx.Message}");
            }
        }


        #endregion
    }
}
