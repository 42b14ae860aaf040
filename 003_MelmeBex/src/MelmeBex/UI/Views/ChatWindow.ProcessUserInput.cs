/*
 * Routes one typed chat message through a fixed cascade of handlers and stops at the first one
 * that claims it. The order is special commands, catalog and memory lookups, reinforcement
 * automation, suite chains and modules, workflows, a deterministic command mapper, direct intents,
 * informational streaming, model actions and a rigid bundle parser. Only when all of these decline
 * does the text reach the AI router, which is guarded by a rate limiter and a response cache. The
 * progress bar shown at the start is hidden in the finally block on every path, and any exception
 * becomes a generic apology in the chat.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Chat;
using MelmeBex.Localization;
using MelmeBex.Services;
using MelmeBex.Services.Chat;
using Evvilin.Structural.UI;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// ChatWindow - Comandos, validaciones y utilidades internas
    /// Metodos de procesamiento de comandos.
    /// </summary>
    public partial class ChatWindow
    {
        /// <summary>
        /// Procesa el texto del usuario enviado desde la IU de Chat (Botón o Enter).
        /// </summary>
        private async Task ProcessUserInput(string input)
        {
            // Blank or whitespace-only input returns before anything happens, so the text box is
            // not cleared and nothing is echoed.
            if (string.IsNullOrWhiteSpace(input)) return;

            // 1. Detener voz y STT anterior
            try { _chatVoiceService?.StopSpeaking(); }
            catch (Exception _ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.ProcessUserInput", _ex); }
            // Each voice service is stopped in its own try block. A failure in one is logged and
            // does not keep the other from stopping or block the new message.
            try { _neuralVoiceService?.Stop(); }
            catch (Exception _ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.ProcessUserInput", _ex); }

            // 2. UI: Limpiar input y mostrar mensaje visual del usuario
            InputTextBox.Clear();
            // The raw input is echoed exactly as typed. The trimmed, lower-cased form is used only
            // for routing.
            DisplayUserMessage(input);

            // 3. UI: Mostrar ProgressBar e indicar estado
            ShowProgressBar(Lang.Get("Chat_Processing"));

            // Everything below runs inside one try whose finally hides the progress bar. Branches
            // that return without calling HideProgressBar still leave the bar hidden.
            try
            {
                // 4. Intenciones básicas (Comandos especiales)
                // Ajustar estados de IA SI es un comando rapido
                string normalized = input.Trim().ToLower();
                var stateManager = AIStateManager.Instance;

                // A nivel de Chat es mucho mejor desviar ANTES de llamar la IA LLM.
                if (await ProcessSpecialCommand(normalized, stateManager))
                {
                    // This explicit hide is redundant with the finally block but harmless, because
                    // hiding twice only repeats the same UI update.
                    HideProgressBar(); // Si es comando especial, retiramos barra
                    return;
                }

                // 4b. Paridad: rutas exactas de voz (skills + rebar zapatas + suite + motor)
                if (TryShowSkillsCatalog(normalized)) { HideProgressBar(); return; }
                if (TryMemoryCommand(normalized)) { HideProgressBar(); return; }
                if (await TryAutoRebarZapatasAsync(normalized)) { HideProgressBar(); return; }
                if (await TryAutoStirrupVigasAsync(normalized)) { HideProgressBar(); return; }
                if (await TryExecuteSuiteChainAsync(normalized)) { HideProgressBar(); return; }
                if (await TryOpenSuiteModuleAsync(normalized)) { HideProgressBar(); return; }
                if (await TryExecuteWorkflowAsync(normalized)) { HideProgressBar(); return; }

                // 4c. CommandMapper determinístico ("muestrame confinamiento..." → CONFINAMIENTO)
                string mappedCode = MapTextToCommandCode(normalized);
                // A non-empty code means the deterministic mapper recognised the phrase, so no AI
                // or later parser is consulted.
                if (!string.IsNullOrEmpty(mappedCode))
                {
                    UpdateProgressStatus("Ejecutando en Revit...");
                    // The original input is passed along with the mapped code. The return relies
                    // on the finally block to hide the progress bar.
                    await ExecuteDirectCommand(mappedCode, input);
                    return;
                }

                // 5. Ejecución directa de comandos interactivos ("crea viga", "selecciona muros")
                UpdateProgressStatus("Ejecutando en Revit...");
                // Uses the untrimmed input. Only handled decides whether processing stops here.
                var (handled, needsOnline, resultText) = await EjecutarIntencionAsync(input);
                if (handled)
                {
                    AddBotResponse(resultText);
                    SpeakSafely(resultText, true);
                    // The null-conditional call is needed because _router may be null; that case
                    // is only handled explicitly further down.
                    _router?.RecordActionOutcome(resultText);
                    HideProgressBar();
                    return;
                }

                // 5.5 Preguntas informativas libres ("que es un store", "cuantos cables cabe",
                //     "cuanto cuesta una aplicacion") → streaming directo del motor sin lista
                if (await TryStreamInformationalAsync(input, normalized))
                {
                    // The streaming handler has already shown its answer, so only the bar needs
                    // hiding.
                    HideProgressBar();
                    return;
                }

                // 6. Ejecucion de acciones Revit
                UpdateProgressStatus("Analizando comando...");
                // Runs on the normalized text. hasAction false means no model action matched and
                // the message falls through to the parser.
                var (hasAction, resultMessage) = await TryExecuteRevitAction(normalized);
                if (hasAction)
                {
                    UpdateProgressStatus("Ejecutando en Revit...");
                    // This branch returns without hiding the bar here; the finally block hides it.
                    AddBotResponse(resultMessage);
                    SpeakSafely(resultMessage, true);
                    _router?.RecordActionOutcome(resultMessage);
                    return;
                }

                // 7. Paridad: Parser rígido (BundleCommandParser) rescatado de legacy
                UpdateProgressStatus("Reconociendo comando...");
                // The bundle parser sees the raw input. It yields a command, a list of
                // suggestions, or neither, and only the last case reaches the AI.
                var bundleParseResult = BundleCommandParser.Parse(input);
                if (bundleParseResult.IsSuccess)
                {
                    // After a successful parse execution continues to the end of the method, where
                    // finally hides the bar; nothing else in the cascade runs.
                    await ExecuteBundleDirectly(bundleParseResult.Command);
                }
                else if (bundleParseResult.Suggestions != null && bundleParseResult.Suggestions.Any())
                {
                    // The question is both shown and spoken before the buttons are added, so it
                    // appears above them.
                    string buttonSuggestionsMsg = "Comando ambiguo. Te refieres a... ?\n\nSelecciona una opcion:";
                    AddBotResponse(buttonSuggestionsMsg);
                    SpeakSafely(buttonSuggestionsMsg);
                    
                    // At most five suggestions become buttons. Each pairs the suggestion text with
                    // the same text prefixed by SUGGEST_, for example "Muro" becomes ("Muro",
                    // "SUGGEST_Muro").
                    var buttonSuggestions = bundleParseResult.Suggestions
                        .Take(5)
                        .Select(s => (s, $"SUGGEST_{s}"))
                        .ToArray();
                    
                    // An empty message is sent so that only the option buttons are rendered under
                    // the previous question.
                    AddBotResponseWithOptions("", buttonSuggestions);
                    return;
                }
                else
                {
                    // Si el Bundle Parser no lo atrapó, vamos de frente a la IA LLM
                    ShowTypingIndicator();
                    UpdateTitleInternal(_localization.Get("processing"));
                    UpdateProgressStatus("Conectando con IA...");

                    // wasAiModeActive captures the _skipAiThisCall flag, not the router's mode.
                    // The flag is read and then cleared, so it affects only this one request.
                    bool wasAiModeActive = _skipAiThisCall;
                    _skipAiThisCall = false; // Reset one-shot

                    if (this._router != null)
                    {
                        // Verificar rate limiting
                        if (!this._rateLimiter.CanProceed())
                        {
                            // The denied branch never calls the router or the cache; the user only
                            // gets the wait time and usage figures.
                            var waitTime = this._rateLimiter.GetWaitTime();
                            RemoveTypingIndicator();

                            // The cast truncates the seconds, so a wait of 42.9 s is reported as
                            // 42.
                            string rateLimitMsg = _localization.GetFormatted("rate_limit_reached", (int)waitTime.TotalSeconds);
                            AddBotResponse(rateLimitMsg);
                            SpeakSafely(rateLimitMsg);

                            // Mostrar estadísticas de rate limit
                            var stats = this._rateLimiter.GetStatistics();
                            // Shows how many requests were made in the last hour against the
                            // hourly maximum.
                            AddSystemMessage(_localization.GetFormatted("rate_limit_info", stats.RequestsInLastHour, stats.MaxRequestsPerHour));
                        }
                        else
                        {
                            // Verificar cache
                            if (_aiCache.TryGetCached(input, out var cachedResponse))
                            {
                                // A cache hit is keyed by the raw input and replays the stored
                                // response text without calling the router or executing anything.
                                UpdateProgressStatus("Recuperando de caché...");
                                RemoveTypingIndicator();
                                AddBotResponse(cachedResponse.ResponseText);
                                SpeakSafely(cachedResponse.ResponseText);
                            }
                            else
                            {
                                UpdateProgressStatus("Procesando con IA...");

                                // Verificar si IA Online está activo antes de desactivarlo
                                bool wasAiActive = this._router.IsAIModeActive();

                                // Desactivar IA Online si no debe usarla
                                if (wasAiModeActive && wasAiActive)
                                {
                                    // Online AI is switched off only when the one-shot skip flag
                                    // was set and the router reports AI mode on. A failure to
                                    // switch is logged and the request still proceeds.
                                    try
                                    { this._router.DeactivateAIModeProgrammatically(); }
                                    catch (Exception _ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.ProcessUserInput", _ex); }
                                }

                                // Declared outside the try so it can be used after the finally
                                // block; it is definitely assigned because a throwing call skips
                                // the code below.
                                RouterResponse response;
                                try
                                {
                                    // The current model context travels with the request so the
                                    // router can answer about it.
                                    response = await this._router.ProcessRequestAsync(input, GetCurrentRevitContext());
                                }
                                finally
                                {
                                    // Restaurar IA Online si estaba activo
                                    if (wasAiModeActive && wasAiActive)
                                    {
                                        // Restoring runs in finally, so AI mode is turned back on
                                        // even when ProcessRequestAsync throws.
                                        try
                                        { this._router.ActivateAIModeProgrammatically(); }
                                        catch (Exception _ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.ProcessUserInput", _ex); }
                                    }
                                }

                                // Cachear respuesta exitosa
                                if (response.Success && response.Mode == RoutingMode.OnlineAI && !response.RequiresExecution)
                                {
                                    // Only successful online-AI answers that need no model
                                    // execution are cached, so a cache hit never replays an
                                    // action.
                                    _aiCache.Store(input, response);
                                }
                                
                                RemoveTypingIndicator();

                                // An engine code is run only if ConoceElMotor accepts it. An
                                // unknown code falls to the else branch, which shows the router's
                                // plain reply.
                                if (!string.IsNullOrWhiteSpace(response.EngineCode) && ConoceElMotor(response.EngineCode))
                                {
                                    UpdateProgressStatus("Ejecutando en Revit...");
                                    var execResult = await EjecutarCodigoAsync(response.EngineCode, response.CommandParameters);
                                    // The executor's message wins when it is non-blank. Otherwise
                                    // the router's text is shown, so an empty result still
                                    // produces a visible reply.
                                    string finalMsg = string.IsNullOrWhiteSpace(execResult.mensaje) ? response.ResponseText : execResult.mensaje;
                                    AddBotResponse(finalMsg);
                                    SpeakSafely(finalMsg);

                                    _router?.RecordActionOutcome(finalMsg);
                                    // The title reflects the global AI-enabled state, not the
                                    // temporary mode switch made above.
                                    UpdateTitleInternal(stateManager.IsAIEnabled ? "IA ACTIVA" : "IA INACTIVA");
                                    HideProgressBar();
                                }
                                else
                                {
                                    AddBotResponse(response.ResponseText);
                                    SpeakSafely(response.ResponseText);

                                    // Execution needs both the flag and a command type; a reply
                                    // that sets RequiresExecution without a type is only
                                    // displayed.
                                    if (response.RequiresExecution && response.CommandType.HasValue)
                                    {
                                        UpdateProgressStatus("Ejecutando en Revit...");
                                        await ExecuteRevitCommand(response);
                                    }

                                    // Mostrar código generado
                                    if (!string.IsNullOrWhiteSpace(response.GeneratedCode))
                                    {
                                        // Generated code is shown as a separate block after the
                                        // reply text.
                                        AddCodeBlock(response.GeneratedCode);
                                    }

                                    // Mostrar validaciones
                                    if (response.ValidationErrors?.Any() == true)
                                    {
                                        // Validation errors are joined one per line into a single
                                        // system message.
                                        string errorsMsg = string.Join("\n", response.ValidationErrors);
                                        AddSystemMessage($"Validaciones:\n{errorsMsg}");
                                    }

                                    // Mostrar alternativas sugeridas
                                    if (!response.Success && response.SuggestedAlternatives?.Any() == true)
                                    {
                                        // Alternatives are listed only for failed responses, each
                                        // as a "- " bullet line.
                                        string alternatives = string.Join("\n", response.SuggestedAlternatives.Select(s => $"- {s}"));
                                        AddSystemMessage($"Quisiste decir?\n{alternatives}");
                                    }
                                    
                                    UpdateTitleInternal(stateManager.IsAIEnabled ? "IA ACTIVA" : "IA INACTIVA");
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no router the title shows the fault and a fixed fallback reply is
                        // used. The rate limiter and cache are never touched.
                        UpdateTitleInternal("ROUTER ES NULL");
                        RemoveTypingIndicator();

                        string nullRouterMsg = "Entiendo que quieres hacer algo, pero estoy teniendo problemas con mi sistema de procesamiento. Puedes intentar usar el menu de opciones rapidas? ";
                        AddBotResponse(nullRouterMsg);
                        // A shorter phrase is spoken than the one displayed, and it is not marked
                        // as an assistant response.
                        SpeakSafely("Puedes intentar usar el menú de opciones rápidas.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Cleanup and messaging are wrapped again so that a failure while reporting the
                // error cannot escape the handler.
                try
                {
                    RemoveTypingIndicator();
                    HideProgressBar();

                    // The full exception is logged before the user sees a generic rephrase
                    // request.
                    Diagnostics2.ErrorLogger.LogException("Chat",
                        "ChatWindow.Commands.ProcessUserInput",
                        $"[ProcessUserInput] Error: {ex.Message}", ex);

                    string errorMessage = $"No te entendí bien. ¿Puedes escribirlo de otra forma? También puedes usar el menú de opciones rápidas.";

                    // Actualizar UI en caso de error
                    UpdateTitleInternal("EVVILIN COPILOT");
                    // The user gets the same message whatever the cause, so details remain only in
                    // the log.
                    AddBotResponse(errorMessage);
                    SpeakSafely("No te entendí bien. Puedes escribirlo de otra forma?");
                }
                catch
                {
                    // Last-resort path that logs without the exception and still tries to hide the
                    // bar.
                    Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.ProcessUserInput",
                           "[ProcessUserInput] Error critico manejado silenciosamente", null);

                    HideProgressBar();
                }
            }
            finally
            {
                // Runs on every exit path, including early returns and both catch branches, so the
                // progress bar never stays visible after a message.
                HideProgressBar();
            }
        }
    }
}
