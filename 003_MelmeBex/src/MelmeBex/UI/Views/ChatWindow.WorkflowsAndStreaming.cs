/*
 * Routes a chat message to one of three handlers and also handles Enter in the map and video
 * search boxes. The first handler runs a design action through an executor that is created on
 * first use and kept. The second matches a multi-step workflow, hides the window and opens each
 * specialist tool in turn, waiting for each to close. The third streams a model answer to an
 * informational question. The workflow and streaming methods return false when they did not handle
 * the input, so the caller can fall through to the fixed replies.
 */
using MelmeBex.Services.Chat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    // Partial: enrutado de intenciones — TryExecuteRevitAction, TryExecuteSuiteChainAsync,
    // TryStreamInformationalAsync y handlers de búsqueda (mapa / YouTube).
    public partial class ChatWindow : Window
    {
        // --- Acción Revit (usa AIActionExecutor como única lógica de ejecución) ---

        private async Task<(bool hasAction, string propertyName)> TryExecuteRevitAction(string input)
        {
            try
            {
                // The executor is built on the first call and reused afterwards. If building or
                // running it throws, the error is logged and execution drops to the no-action
                // result below.
                if (_actionExecutor == null)
                    _actionExecutor = new AIActionExecutor(_uiApp, _externalEvent, _externalEventHandler);
                var (hasAction, propertyName) = await _actionExecutor.TryExecuteAsync(input);
                return (hasAction, propertyName);
            }
            catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatWindow.Commands.TryExecuteRevitAction", $"Error en TryExecuteRevitAction: {ex.Message}", ex); }
            // Reached only after an exception, so the caller treats the input as having no action.
            return (false, string.Empty);
        }

        // --- Encadenado por módulos: dispara un flujo multi-módulo desde el chat ---

        // Recorre cada cadena de SuiteChains por sus patrones de disparo y, si concuerda, ejecuta el encadenado por módulos.
        private async Task<bool> TryExecuteSuiteChainAsync(string inputLower)
        {
            foreach (var chain in SuiteChains)
            {
                bool matches = false;
                // Item1 holds the trigger substrings, and Contains is an ordinal, case-sensitive
                // match, so the caller must pass lowercased text. The first chain that matches
                // wins, and later chains are never checked.
                foreach (var pattern in chain.Item1)
                {
                    if (inputLower.Contains(pattern)) { matches = true; break; }
                }
                if (!matches) continue;

                // Confirmación rápida del flujo detectado en equipo
                var chainModules = System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(chain.Item3, a => System.Linq.Enumerable.FirstOrDefault(SuiteModules, m => System.Linq.Enumerable.Contains(m.Item2, a)).Item3),
                    n => !string.IsNullOrEmpty(n));
                // Each alias in Item3 is mapped to the display name of the first module whose
                // alias list contains it. An unknown alias yields a default tuple with a null
                // name, which the filter above drops.
                AddBotResponse($"Flujo en equipo: {chain.Item2}.\nConvocaré en orden a: {string.Join(" → ", chainModules)}.\nTrabaja en cada especialista y ciérralo para pasar al siguiente.");
                SpeakSafely($"Inicio el flujo {chain.Item2}. Convoco a los especialistas uno por uno.", false, null);

                // The window stays hidden while the specialists run. The finally block always
                // shows it again, even if opening a module throws.
                Hide();
                int done = 0;
                try
                {
                    foreach (var alias in chain.Item3)
                    {
                        var module = System.Linq.Enumerable.FirstOrDefault(SuiteModules, m => System.Linq.Enumerable.Contains(m.Item2, alias));
                        // FirstOrDefault returns a default tuple when no module lists this alias,
                        // so Item5 is null here.
                        if (module.Item5 == null) continue; // alias inexistente → se salta sin romper
                        // Counts only the modules actually opened. For example, three aliases with
                        // one unknown give done = 2.
                        done++;
                        UpdateProgressStatus($"Flujo {chain.Item2}: paso {done} — {module.Item3}");
                        // Awaiting here means the next module opens only after the previous one
                        // has closed.
                        await OpenModuleAndAwaitCloseAsync(module);
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatWindow.Commands.TryExecuteSuiteChainAsync", $"[Chain] {chain.Item2}: {ex.Message}", ex); }
                finally
                {
                    Show();
                    Activate();
                }

                // Also reported when an exception stopped the chain partway, with done counting
                // the modules opened before the failure. It still returns true, so no other
                // handler runs.
                AddBotResponse($"Flujo {chain.Item2} completado. Trabajamos en equipo, {done} especialista(s). ¿Seguimos con algo más?");
                SpeakSafely($"Flujo {chain.Item2} completado.", false, null);
                _router?.RecordActionOutcome($"Flujo de módulos '{chain.Item2}' ejecutado ({done} especialistas).");
                return true;
            }
            return false;
        }

        // Si la pregunta es informativa y el router admite streaming conversacional, la respuesta se
        // genera con el modelo (streaming, voz y memoria). Si no hay modelo o no llega contenido,
        // devuelve false y el flujo continúa con los caminos fijos.
        private async Task<bool> TryStreamInformationalAsync(string input, string inputLower)
        {
            if (_router is null || !_router.CanStreamConversational) return false;
            if (!IsInformationalQuestion(inputLower)) return false;

            HideProgressBar();
            RemoveTypingIndicator();
            // Cancels any earlier stream that is still writing, so only one stream at a time fills
            // a reply bubble.
            _streamCts?.Cancel();
            _streamCts = new System.Threading.CancellationTokenSource();

            var (streamPanel, streamTarget) = BeginStreamingBotResponse();
            var ctx = GetCurrentRevitContext();
            bool appendedAny = false;
            try
            {
                var full = await _router.StreamConversationalAsync(input, ctx, piece =>
                {
                    appendedAny = true;
                    // Each piece is appended through the dispatcher, and appendedAny is set first
                    // so the error paths know whether text is already visible.
                    Dispatcher.Invoke(() => AppendStreamingText(streamTarget, piece));
                }, _streamCts.Token);

                // If the model returned nothing and streamed nothing, the empty bubble is removed
                // and the fixed replies take over.
                if (string.IsNullOrWhiteSpace(full) && !appendedAny)
                {
                    Dispatcher.Invoke(() => streamPanel.Children.Remove(streamTarget));
                    return false; // sin contenido → sigue con los caminos fijos
                }
                // Memory, speech and the mobile notification happen only when the stream finishes
                // normally. Cancelled or failed streams are not stored.
                MelmeBex.Helpers.Chat.ChatMemoryStore.Append("bot", full);
                SpeakSafely(full, true, null);
                // A failure to notify the mobile assistant is logged and does not undo the answer.
                try { NotifyMobileAssistantText(full); } catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatWindow.Commands.TryStreamInformationalAsync", ex); }
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancelled stream counts as handled. The partial text is kept and marked as
                // stopped.
                Dispatcher.Invoke(() => AppendStreamingText(streamTarget, " …(detenido)"));
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Commands.TryStreamInformationalAsync", $"[Stream] Error: {ex.Message}", ex);
                // Partial text that was already shown is kept and counts as handled. Only an empty
                // bubble is removed before falling back.
                if (!appendedAny)
                {
                    Dispatcher.Invoke(() => streamPanel.Children.Remove(streamTarget));
                    return false;
                }
                return true;
            }
        }

        // --- Handlers UI (búsqueda mapa / YouTube) ---

        private async void TxtMapSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // The handler is async void, so exceptions are caught here because none can reach a
            // caller. Only the Return key starts a search.
            try { if (e.Key == Key.Return) await SearchMapLocation(); }
            catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatWindow.TxtMapSearch_KeyDown", $"[ChatWindow] TxtMapSearch: {ex.Message}", ex); }
        }

        /// <summary>
        /// Same pattern as the map box: Return starts the video search, and errors are logged
        /// instead of escaping the async void handler.
        /// </summary>
        private async void TxtYouTubeSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try { if (e.Key == Key.Return) await SearchYouTube(); }
            catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatWindow.TxtYouTubeSearch_KeyDown", $"[ChatWindow] TxtYouTubeSearch: {ex.Message}", ex); }
        }
    }
}
