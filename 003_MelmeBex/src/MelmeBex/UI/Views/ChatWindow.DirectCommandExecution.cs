/*
 * Chat window logic that creates the floor plan of a level and runs typed commands against
 * the open model. ExecuteDirectCommand first asks for confirmation on destructive commands. It
 * then tries three routes in a fixed order: a direct command map run through an external event,
 * Roslyn code execution, and finally a discipline handler picked from the command's prefix. Every
 * route that produces a result shows it in the chat, speaks it, and records it with the router
 * when one exists.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.IO.Compression;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using WpfSelectionBox = System.Windows.Controls.ListBox;
using WpfSelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using DataObject = System.Windows.DataObject;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using System.Collections.Concurrent;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// Posts a start message and creates the level's plan as the multi-select path does
        /// (CreateFloorPlanForLevel). It then posts a success message for the given level, and any
        /// exception is logged and shown as an error reply instead.
        /// </summary>
        private async Task ExecuteCreateFloorPlan(string levelName)
        {
            AddBotResponse($"Creando plano de planta para nivel: {levelName}.. .");
            try
            {
                await CreateFloorPlanForLevel(levelName);
                AddBotResponse($"Plano de planta creado exitosamente para {levelName}");
            }
            catch (Exception ex)
            {
                LogError(ex, "ExecuteCreateFloorPlan");
                AddBotResponse($"Error al crear plano: {ex.Message}");
            }
        }

        private async Task ExecuteDirectCommand(string commandCode, string displayText)
        {
            try
            {
                // The confirmation check comes before any routing, so a cancelled action returns
                // before any handler or external event is reached.
                if (RequiresConfirmation(commandCode))
                {
                    var ctx = GetCurrentRevitContext();
                    if (!ConfirmDestructiveAction(displayText, ctx))
                    {
                        AddSystemMessage("Acción cancelada. No se modificó el modelo.");
                        SpeakSafely("Acción cancelada.", false, null);
                        return;
                    }
                }

                // A match in AutoCreateCommandMap takes precedence over both the Roslyn route and
                // the prefix routing below. The command runs with an empty argument dictionary.
                if (AutoCreateCommandMap.TryGetValue(commandCode, out var direct3d))
                {
                    UpdateProgressStatus("Ejecutando en Revit...");
                    var eventResult = await ExecuteCommandViaExternalEventAsync(direct3d, new Dictionary<string, object>());
                    // An empty or whitespace message gets a fallback chosen by the success flag.
                    // For example, Success=true with Message="" gives "Listo.", and Success=false
                    // with Message=" " gives "No se pudo ejecutar la acción."
                    var commandMessage = string.IsNullOrWhiteSpace(eventResult.Message)
                        ? eventResult.Success ? "Listo." : "No se pudo ejecutar la acción."
                        : eventResult.Message;
                    AddBotResponse($"{(eventResult.Success ? "OK:" : "Aviso:")} {commandMessage}");
                    SpeakSafely(commandMessage, true, null);
                    // When _router is null the outcome is not recorded. The entry is keyed by the
                    // mapped value, not by the typed command code.
                    _router?.RecordActionOutcome($"{direct3d}: {commandMessage}");
                }
                else if (ConoceElMotor(commandCode))
                {
                    UpdateProgressStatus("Ejecutando en Revit...");
                    // The reply text comes only from the returned message. The second tuple
                    // element is discarded.
                    var (roslynSuccess, _, roslynMessage) = await EjecutarCodigoAsync(commandCode, null, false);
                    AddBotResponse(roslynMessage);
                    SpeakSafely(roslynMessage, true);
                    _router?.RecordActionOutcome(roslynMessage);
                }
                else
                {
                    var disciplineCode = GetDisciplineFromCommandCode(commandCode);
                    // _currentDiscipline is updated even when no handler exists for that
                    // discipline.
                    _currentDiscipline = disciplineCode;

                    var disciplineHandler = MelmeBex.Helpers.Chat.DisciplineHandlerFactory.GetHandler(disciplineCode);
                    if (disciplineHandler != null)
                    {
                        UpdateProgressStatus("Ejecutando en Revit...");
                        var disciplineContext = new Dictionary<string, object>();
                        MelmeBex.Helpers.Chat.CommandResult result = null;

                        // The prefix checks run in order and the first match wins. A code matching
                        // none of them leaves result null and falls through to the "en desarrollo"
                        // reply. For example, "RENUMBER_X" skips the first three branches and goes
                        // to ExecuteModifyCommandAsync, while "EXPORT_X" gets no handler call at
                        // all.
                        if (commandCode.StartsWith("CREATE_"))
                        {
                            result = await disciplineHandler.ExecuteCreateCommandAsync(
                                commandCode, disciplineContext, _uiApp, _externalEvent, _externalEventHandler
                            );
                        }
                        else if (commandCode.StartsWith("TAG_") || commandCode.StartsWith("DIM_") ||
                                 commandCode.StartsWith("DOC_") || commandCode.StartsWith("PLACE_") ||
                                 commandCode.StartsWith("RENAME_"))
                        {
                            result = await disciplineHandler.ExecuteDocumentCommandAsync(
                                commandCode, disciplineContext, _uiApp, _externalEvent, _externalEventHandler
                            );
                        }
                        else if (commandCode.StartsWith("ANALYZE_") || commandCode.StartsWith("DETECT_") ||
                                 commandCode.StartsWith("MODEL_") || commandCode.StartsWith("AUDIT_") ||
                                 commandCode.StartsWith("FIND_") || commandCode.StartsWith("SELECT_") ||
                                 commandCode.StartsWith("QUANTITY_") || commandCode.StartsWith("ROOM_AREA") ||
                                 commandCode.StartsWith("WALL_AREA") || commandCode.StartsWith("FLOOR_AREA"))
                        {
                            result = await disciplineHandler.ExecuteAnalyzeCommandAsync(
                                commandCode, disciplineContext, _uiApp, _externalEvent, _externalEventHandler
                            );
                        }
                        else if (commandCode.StartsWith("MODIFY_") || commandCode.StartsWith("RENUMBER_"))
                        {
                            result = await disciplineHandler.ExecuteModifyCommandAsync(
                                commandCode, disciplineContext, _uiApp, _externalEvent, _externalEventHandler
                            );
                        }

                        // A non-null result is reported the same way on every branch. Only the
                        // prefix changes between "OK:" and "Aviso:".
                        if (result != null)
                        {
                            var prefix = result.Success ? "OK:" : "Aviso:";
                            AddBotResponse($"{prefix} {result.Message}");
                            SpeakSafely(result.Message, true);
                            _router?.RecordActionOutcome($"{commandCode}: {result.Message}");
                        }
                        else
                        {
                            AddBotResponse($"Comando {displayText} en desarrollo. Proximamente disponible.");
                        }
                    }
                    else
                    {
                        AddBotResponse($"Comando {displayText} reconocido pero disciplina no disponible.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any route, including the confirmation step, are logged with the
                // command code and shown in the chat. Unlike the success paths, nothing is spoken
                // and nothing is recorded with the router.
                LogError(ex, $"ExecuteDirectCommand: {commandCode}");
                AddBotResponse($"Error ejecutando comando: {ex.Message}");
            }
        }
    }
}
