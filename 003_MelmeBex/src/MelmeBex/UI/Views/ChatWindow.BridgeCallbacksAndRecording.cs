/*
 * Marshals phone-bridge callbacks, background-task faults and voice-recording events onto the WPF
 * dispatcher, and updates the connection label, the selected tab and the call status text.
 * Recording methods change the _isRecordingVoice and _recordingSeconds fields, and they skip the
 * microphone button while _isVoiceCallMode is set. Transcription first loads the speech engines on
 * the UI thread, then tries the cloud engine and then the local Vosk engine. A failures
 * preprocessor handles each failure message by its severity and by whether it has resolutions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views;

public partial class ChatWindow : Window
{
    #region SoffIA Bridge (conexión móvil)

    /// <summary>
    /// Acts only on faulted tasks and reports through the dispatcher, because a task continuation
    /// may run off the UI thread.
    /// </summary>
    private void OnBackgroundTaskFaulted(Task t)
    {
        if (t.IsFaulted)
        {
            var context = new ErrorDispatchContext();
            context.Owner = this;
            // GetBaseException unwraps the AggregateException to its innermost cause. The fallback
            // text is used only when Exception is null.
            context.errorMsg = t.Exception?.GetBaseException().Message ?? "Error desconocido";
            Dispatcher.BeginInvoke(new Action(context.ReportVoiceUnavailable));
        }
    }

    private void AutoStartSoffIAServerIfNeeded2()
    {
        try
        {
            // A start failure is logged and not rethrown, so the caller carries on.
            StartSoffIAServerSilent();
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.AutoStartSoffIAServerIfNeeded", ex); }
    }

    #endregion

    #region SoffIA ↔ Chat Bridge

    /// <summary>
    /// Bridge callbacks can arrive on other threads, so entries are queued to AppendSoffIALog
    /// rather than written to controls directly. BeginInvoke does not wait, so entries appear in
    /// queue order after the caller has returned.
    /// </summary>
    private void PostSoffIALog(string msg) =>
        Dispatcher.BeginInvoke(new Action(() => AppendSoffIALog(msg)));

    private void ScheduleConnectionsRefresh() =>
        Dispatcher.BeginInvoke(new Action(RefreshConnectionsAndShowRun));

    private void RefreshConnectionsAndShowRun()
    {
        // The label is refreshed on every call, whatever the connection count.
        UpdateConnectionsLabel();
        // Mostrar rejilla amarilla (pestaña Ejecutar) al conectar el móvil
        try
        {
            // A null _soffIA counts as zero connections, so the tab changes only once at least one
            // client is connected.
            if ((_soffIA?.ConnectedCount ?? 0) > 0 && TabRun != null && MainTabControl != null)
                MainTabControl.SelectedItem = TabRun;
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.StartSoffIAServerSilent", ex); }
    }

    private void PostSoffIALogEntry(string msg) =>
        Dispatcher.BeginInvoke(new Action(() => AppendSoffIALog(msg)));

    private void ScheduleSoffIAStartStopClick() =>
        Dispatcher.BeginInvoke(new Action(OnSoffIAStartStopClick));

    private void OnSoffIAStartStopClick()
    {
        // Same steps as RefreshConnectionsAndShowRun; only the name in the error log differs.
        UpdateConnectionsLabel();
        // Navegar a la pestaña Ejecutar (rejilla amarilla)
        try
        {
            if ((_soffIA?.ConnectedCount ?? 0) > 0 && TabRun != null && MainTabControl != null)
            {
                MainTabControl.SelectedItem = TabRun;
            }
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.SoffIABtnStartStop_Click", ex); }
    }

    private void OnApiKeyRemovedFromMobile() =>
        AddSystemMessage("🗝️ API Key eliminada desde el móvil.");

    #endregion

    #region Voice Character Selection

    private void UpdateVoiceCharacterIcon()
    {
        // If the button, its template or the named TextBlock is missing, only the icon update is
        // skipped; the system message below is still shown.
        if (BtnVoiceCharacter?.Template?.FindName("VoiceCharIcon", BtnVoiceCharacter) is TextBlock icon)
        {
            icon.Text = "\uE77B";
            // SetResourceReference makes the colour follow later changes to the named resource, as
            // a dynamic resource does.
            icon.SetResourceReference(TextBlock.ForegroundProperty, _voiceIsFemale ? "AccentPink" : "MacOSBlue");
        }

        string charName = _voiceIsFemale ? "Valentina (mujer)" : "Carlos (hombre)";
        MostrarMensajeSistema("Voz cambiada a: " + charName);
    }

    #endregion

    #region Voice Call UI Updates

    private void ShowListeningState()
    {
        CallStatusText.Text = "Escuchando...";
        StartCallWaveAnimation();
    }

    private void ShowSpeakingState()
    {
        // Only the speaking state rewrites the mode label, and it takes the text from
        // _voiceCallSubMode.
        CallModeText.Text = _voiceCallSubMode == VoiceCallSubMode.RevitCommands ? "Modo Revit" : "Conversación";
        CallStatusText.Text = "Hablando...";
        StopCallWaveAnimation();
    }

    private void ShowProcessingState()
    {
        CallStatusText.Text = "Procesando...";
        StopCallWaveAnimation();
    }

    private void SetSpeakingStatus()
    {
        // Changes only the status text, leaving the wave animation and the mode label as they are.
        CallStatusText.Text = "Hablando...";
    }

    private void BeginVoiceRecording()
    {
        _isRecordingVoice = true;
        // Restarts the seconds count from zero for each recording.
        _recordingSeconds = 0;
        if (!_isVoiceCallMode)
        {
            UpdateMicrophoneRecordingUI(true);
            AddListeningIndicator();
        }
    }

    private void EndVoiceRecording()
    {
        // Clears the flag last, after the indicator and the button have been reset.
        RemoveListeningIndicator();
        if (!_isVoiceCallMode)
            UpdateMicrophoneRecordingUI(false);
        _isRecordingVoice = false;
    }

    private void ResetVoiceRecordingUI()
    {
        // Unlike EndVoiceRecording, this also removes the typing indicator. Unlike
        // CancelVoiceRecording, it leaves the recording timer alone.
        RemoveListeningIndicator();
        RemoveTypingIndicator();
        _isRecordingVoice = false;
        if (!_isVoiceCallMode)
            UpdateMicrophoneRecordingUI(false);
    }

    private void ShowTypingAfterRecording()
    {
        // Queued on the dispatcher so the recording side can call it from any thread. It swaps the
        // listening indicator for the typing indicator.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RemoveListeningIndicator();
            StopRecordingTimer();
            ShowTypingIndicator();
        }));
    }

    private void CancelVoiceRecording()
    {
        RemoveListeningIndicator();
        RemoveTypingIndicator();
        _isRecordingVoice = false;
        StopRecordingTimer();
        // Resets the microphone button even in call mode, unlike the other reset paths.
        UpdateMicrophoneRecordingUI(false);
    }

    /// <summary>
    /// Stopping and ending a call share the same cleanup.
    /// </summary>
    private void HandleVoiceCallStopped() =>
        CleanupVoiceUI();

    private void HandleVoiceCallEnded() =>
        CleanupVoiceUI();

    #endregion

    #region External Event Infrastructure (Revit API Thread)

    private void OnTaskCancelled(Task task)
    {
        HideProgressBar();
        AddSystemMessage("Tarea cancelada por el usuario.");
    }

    // ── ExternalEvent result (async bridge between Revit thread and UI thread) ──

    /// <summary>Resultado de la ejecución del ExternalEvent.</summary>
    private class ExternalEventCommandResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Defaults to an empty string, so Message is not null unless null is assigned.
        /// </summary>
        public string Message { get; set; } = "";
        public int CreatedCount { get; set; }
        public int ModifiedCount { get; set; }
        public int AffectedCount { get; set; }
        public TimeSpan Duration { get; set; }
    }

    private sealed class ChatFailuresPreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// Example: two warnings and one error with a resolution give two deletions plus one
        /// resolve, and the method returns ProceedWithCommit. Warnings alone return Continue.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool resuelto = false;
            foreach (var f in accessor.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(f);
                else if (f.HasResolutions()) { accessor.ResolveFailure(f); resuelto = true; }
                else
                {
                    var ids = f.GetFailingElementIds();
                    // The failing ids are copied into a List because DeleteElements takes an
                    // IList.
                    if (ids != null && ids.Count > 0) { accessor.DeleteElements(new List<ElementId>(ids)); resuelto = true; }
                    else return FailureProcessingResult.WaitForUserInput;
                }
            }
            return resuelto ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }

    #endregion

    #region Voice Pipeline

    /// <summary>
    /// Transcribe un buffer de audio. Intenta Azure STT primero (si está inicializado);
    /// si no devuelve texto, cae al motor Vosk local (offline). Devuelve null si ninguno está disponible.
    /// </summary>
    private async Task<string?> TranscribeAudioAsync(byte[] audio)
    {
        // 0. Garantizar que los motores STT están cargados ANTES de transcribir.
        await Dispatcher.InvokeAsync(() => AsegurarMotoresDeVozAsync()).Task.Unwrap();

        // 1. Azure STT
        if (_azureSpeechService?.IsInitialized == true)
        {
            var txt = await _azureSpeechService.TranscribirBufferAsync(audio);
            // A blank or whitespace cloud result falls through to Vosk.
            if (!string.IsNullOrWhiteSpace(txt)) return txt;
        }

        // 2. Vosk (Local, offline)
        if (_voskService?.IsInitialized == true)
        {
            // The Vosk result is returned as it is, even when it is empty.
            return await _voskService.TranscribirBufferAsync(audio);
        }

        // Reached only when Vosk is not initialized, whether the cloud engine was uninitialized or
        // returned blank text.
        return null;
    }

    private async Task StartPythonVoiceRecording2()
    {
        try
        {
            // Errors are logged and shown in the chat, never rethrown to the caller.
            await _chatVoiceService.StartListeningAsync(30);
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartPythonVoiceRecording", $"[Voice] Error en thread de grabación: {ex.Message}", ex);
            // The catch may run off the UI thread, so cleanup of the timer and indicators is
            // queued on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StopRecordingTimer();
                RemoveListeningIndicator();
                RemoveTypingIndicator();
                AddSystemMessage($"Error de grabación: {ex.Message}");
            }));
        }
    }

    #endregion

    #region Voice Call Mode

    /// <summary>
    /// Awaitable wrapper over EndVoiceCallMode.
    /// </summary>
    private async Task EndVoiceCallModeAsync() => await EndVoiceCallMode();

    #endregion
}
