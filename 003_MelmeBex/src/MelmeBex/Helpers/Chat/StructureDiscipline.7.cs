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
        /// <summary>
        /// Sums column and beam weights in kilograms and returns one summary line. Exceptions
        /// inside the lambda are swallowed, giving partial totals or empty text; only exceptions
        /// from the dispatch itself reach the outer catch.
        /// </summary>
        private async Task<CommandResult> CalculateSteelAsync(Autodesk.Revit.UI.UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // 1. Delegar extraccion de datos al hilo principal
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (uiapp) =>
                {
                    var uidoc = uiapp.ActiveUIDocument;
                    // With no active document the lambda returns an empty string, which still
                    // becomes a successful result.
                    if (uidoc == null) return "";

                    var doc = uidoc.Document;
                    // Only placed instances are collected; element types are excluded so each
                    // weight counts once per physical element.
                    var cols = new FilteredElementCollector(doc).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().ToElements();
                    var beams = new FilteredElementCollector(doc).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().ToElements();

                    double steelCol = 0, steelBeam = 0;
                    var colByType = new Dictionary<string, double>();
                    var beamByType = new Dictionary<string, double>();

                    try
                    {
                        // If any column throws, the loop stops and the totals gathered up to that
                        // element are kept; the beam pass still runs.
                        foreach (var col in cols)
                        {
                            double weight = 0;
                            var param = col.LookupParameter("Weight");
                            // A found "Weight" value is scaled by 0.45359237, the
                            // pound-to-kilogram factor; a missing parameter leaves weight at zero.
                            if (param != null) weight = param.AsDouble() * 0.45359237;
                            // The distance is always 10 because the second point is the first
                            // shifted by 10 on Z. So every point-based column without a positive
                            // weight adds 10 × 0.3048 × 40.8 ≈ 124.4.
                            if (weight <= 0 && col.Location is LocationPoint lp && lp.Point != null)
                                weight = lp.Point.DistanceTo(lp.Point - new Autodesk.Revit.DB.XYZ(0, 0, 10)) * 0.3048 * 40.8;
                            steelCol += weight;
                            var type = doc.GetElement(col.GetTypeId());
                            // Elements whose type cannot be found are grouped under "Sin tipo".
                            var name = type != null ? type.Name : "Sin tipo";
                            // The key is created at zero on first sighting so the += below never
                            // meets a missing key.
                            if (!colByType.ContainsKey(name)) colByType[name] = 0;
                            colByType[name] += weight;
                        }
                    }
                    catch { }

                    try
                    {
                        foreach (var beam in beams)
                        {
                            double weight = 0;
                            var param = beam.LookupParameter("Weight");
                            if (param != null) weight = param.AsDouble() * 0.45359237;
                            // Beams without a positive weight count a flat 35.0 each, so three
                            // such beams add 105.0.
                            if (weight <= 0) weight = 35.0;
                            steelBeam += weight;
                            var type = doc.GetElement(beam.GetTypeId());
                            var name = type != null ? type.Name : "Sin tipo";
                            if (!beamByType.ContainsKey(name)) beamByType[name] = 0;
                            beamByType[name] += weight;
                        }
                    }
                    catch { }

                    try
                    {
                        double area = 120.0;
                        // SafeParam.Nav and SafeParam.Dbl receive the first beam, which is null
                        // when there are none, and a default of 0. When the value read is not
                        // positive, the rate falls back to 85.0.
                        var pBarra = SafeParam.Nav(beams.FirstOrDefault(), p => p.LookupParameter("Weight"));
                        double wBarra = SafeParam.Dbl(pBarra, p => p.AsDouble() * 0.453592, 0);
                        double rebarKg = wBarra > 0 ? wBarra : 85.0;
                        string reb = $"Rebar={rebarKg:F1}kg/m3";
                        // Example: columns totalling 500 and beams totalling 300 give
                        // "Steel=800.0kg, Rebar=85.0kg/m3, Area=120m2".
                        return $"Steel={steelCol + steelBeam:F1}kg, {reb}, Area={area}m2";
                    }
                    catch { }
                    return "";
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                // The error is logged before being turned into a failed result for the chat.
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateSteelAsync", "ERROR EXTERNO CalculateSteelAsync: " + ex.Message, ex);
                return CommandResult.Fail("Error al calcular acero: " + ex.Message, ex);
            }
        }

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
