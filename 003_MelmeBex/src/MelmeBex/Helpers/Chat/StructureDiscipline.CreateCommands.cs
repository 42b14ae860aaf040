/*
 * Dispatches structural creation commands from the chat assistant and computes a steel-weight
 * summary from the open Revit model. ExecuteCreateCommandAsync stores the external event in
 * _cachedExternalEvent and then switches on the command code, either to a creation routine or to a
 * task bundle. Unknown codes and escaping exceptions become failed CommandResults. Work that
 * touches the model is queued onto Revit's main thread through the external event and its handler.
 * That happens either through RevitElementHelpers.ExecuteRevitActionAsync or by setting the
 * handler's action and raising the event directly. CalculateSteelAsync uses the cached event,
 * which ExecuteCreateCommandAsync sets.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    public partial class StructureDiscipline : IDisciplineHandler
    {
        private async Task<CommandResult> CreateColumnsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = "";
                // Overwrites whatever action the shared handler held; when Revit runs it, the
                // lambda writes to the captured resultMessage.
                eventHandler.RevitAction = (uiapp) => 
                { 
                    resultMessage = "";
                };
                
                externalEvent.Raise();
                // Instead of awaiting completion, the method waits a fixed 500 ms and returns
                // whatever resultMessage holds at that moment.
                await Task.Delay(500); 

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail("Error: " + ex.Message, ex);
            }
        }

        private async Task<CommandResult> CreateSlabsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda returns an empty string, so a run without exceptions yields success
                // with an empty message.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (uiapp) =>
                {
                    return "";
                });
                
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CreateSlabsAsync", "ERROR EXTERNO CreateSlabsAsync: " + ex.Message, ex);
                return CommandResult.Fail("Error al crear losas: " + ex.Message, ex);
            }
        }

        public async Task<CommandResult> ExecuteCreateCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // Stored so that methods taking no event parameter, such as CalculateSteelAsync,
                // can still reach Revit's thread.
                _cachedExternalEvent = externalEvent;

                // Each case awaits its routine. CREATE_STRUCTURAL_PLANS passes only the
                // application and handler, and CREATE_STRUCTURAL_SCOPEBOX runs a bundle looked up
                // by key. Unlisted codes return a failure naming the code without throwing.
                return commandCode switch
                {
                    "CREATE_COLUMNS" => await CreateColumnsAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_BEAMS" => await CreateBeamsAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_SLABS" => await CreateSlabsAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_FOUNDATIONS" => await CreateFoundationsAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_BRACES" => await CreateBracesAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_STRUCTURAL_WALLS" => await CreateStructuralWallsAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_REINFORCEMENT" => await CreateReinforcementAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_STRUCTURAL_PLANS" => await CreateStructuralPlansAsync(uiApp, eventHandler),
                    "CREATE_TRUSSES" => await CreateTrussesAsync(parameters, uiApp, externalEvent, eventHandler),
                    "CREATE_STRUCTURAL_SCOPEBOX" =>
                        await ExecuteBundleAsync(
                            TasksBundleManager.GetBundle("BUNDLE_STRUCT_CREATE_VIEWS_BY_SCOPEBOX"),
                            uiApp,
                            externalEvent,
                            eventHandler),
                    _ => CommandResult.Fail($"Comando {commandCode} no disponible en esta version.", (string)null),
                };
            }
            catch (Exception ex)
            {
                // Any exception escaping a routine is wrapped with the command code so the chat
                // shows which command failed.
                return CommandResult.Fail($"Error ejecutando {commandCode}: {ex.Message}", ex);
            }
        }

        private static async Task<CommandResult> ExecuteBundleAsync(IBundleCommand bundle, UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // A null bundle gives a generic failure rather than a call on null.
            if (bundle == null)
                return CommandResult.Fail("Comando no disponible.", (string)null);

            BundleExecutionResult bundleResult = await bundle.ExecuteAsync(uiApp, externalEvent, eventHandler, null);
            // `??` binds tighter than `?:`, so a null result counts as a failure and gets the
            // default message. A success uses the result's ToString as its message.
            return bundleResult?.Success ?? false
                ? CommandResult.Ok(bundleResult.ToString())
                : CommandResult.Fail(bundleResult?.ToString() ?? "Error ejecutando el comando.", (string)null);
        }
    }
}
