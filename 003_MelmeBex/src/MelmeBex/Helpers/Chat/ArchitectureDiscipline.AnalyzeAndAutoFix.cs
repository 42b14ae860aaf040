/*
 * Answers architecture chat commands by mapping a command code to a private routine and wrapping
 * its outcome in a CommandResult. The two public entry points store the ExternalEvent they receive
 * in _cachedExternalEvent before dispatching, because most routines pass that field, not a
 * parameter, to RevitElementHelpers.ExecuteRevitActionAsync, which runs the lambda against the
 * live UIApplication. Each routine catches its own exceptions and turns them into
 * CommandResult.Fail, so callers get a result object rather than an exception. The narrated
 * auto-fix is the only routine here that opens a transaction and deletes elements; the other check
 * routines only read the model and build text reports.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using Annotations;

namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        private async Task<CommandResult> CreateSheetsByLevelAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    return "";
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        public async Task<CommandResult> ExecuteAnalyzeCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            // The field must be set before the switch, since every routine below that goes through
            // ExecuteRevitActionAsync reads _cachedExternalEvent; a stale or unset value would be
            // used otherwise.
            _cachedExternalEvent = externalEvent;
            try
            {
                // Every matched case returns, so control only falls through to the prefix check
                // when no exact code matched.
                switch (commandCode)
                {
                    case "FIND_WARNINGS":
                    case "ANALYZE_WARNINGS":
                    case "AUDIT_MODEL":
                    case "MODEL_HEALTH_CHECK":
                        return await AnalyzeWarningsAsync(uiApp, eventHandler);

                    case "DETECT_CLASHES":
                        return await DetectClashesAsync(uiApp, eventHandler);

                    case "QUANTITY_TAKEOFF":
                        return await QuantityTakeoffAsync(uiApp, eventHandler);

                    case "ROOM_AREA_REPORT":
                    case "ANALYZE_AREAS":
                        return await AnalyzeAreasAsync(uiApp, eventHandler);

                    case "ANALYZE_COUNT_ROOMS":
                        return await CountRoomsAsync(uiApp, eventHandler);

                    case "WALL_AREA_CALCULATE":
                        return await CalculateWallAreaAsync(uiApp, eventHandler);

                    case "FLOOR_AREA_REPORT":
                        return await CalculateFloorAreaAsync(uiApp, eventHandler);

                    case "ANALYZE_AUTOFIX":
                        return await ExecuteAutoFixAsync(uiApp, eventHandler, parameters);

                    case "ANALYZE_AUTOFIX_VISUAL":
                        return await ExecuteAutoFixVisualAsync(uiApp, eventHandler);

                    case "ANALYZE_AUTOFIX_INTERACTIVE":
                        return await ExecuteAutoFixInteractiveAsync(uiApp, eventHandler);

                    case "ANALYZE_AUTOFIX_NARRATED":
                        return await ExecuteAutoFixNarratedAsync(uiApp, eventHandler);
                }

                // Any remaining code starting with SELECT_ goes to the selection routine with the
                // full code. A null code matches no case and throws here, which the catch below
                // turns into a Fail result.
                if (commandCode.StartsWith("SELECT_"))
                    return await SelectElementsByCodeAsync(commandCode, uiApp, eventHandler);

                return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        #region Analyze Commands

        private async Task<CommandResult> CountRoomsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda runs through the external event, so all model reads happen inside the
                // helper's callback rather than on the awaiting thread.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // Rooms with Area 0 are dropped, so unplaced or unenclosed rooms count toward
                    // neither the total nor the average.
                    var rooms = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .Cast<Room>()
                        .Where(r => r.Area > 0)
                        .ToList();

                    int count = rooms.Count;
                    // Area is summed through the helper per room; the report labels the result in
                    // square metres.
                    double totalArea = rooms.Sum(r => RevitElementHelpers.GetRoomAreaInSquareMeters(r));

                    // Average is total over count, guarded for zero: 4 rooms totalling 50.00 give
                    // 12.50, and an empty list prints 0.00 instead of dividing by zero.
                    var report = $"Conteo de Habitaciones\n\n" +
                                $"Total: {count}\n" +
                                $"Area total: {totalArea:F2} m²\n" +
                                $"Area promedio: {(count > 0 ? totalArea / count : 0):F2} m²";
                    return report;
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        private async Task<CommandResult> AnalyzeAreasAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The whole report comes from DelegateCache.AnalyzeAreas.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.AnalyzeAreas);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        #endregion

        #region Auto-Fix Commands

        private async Task<CommandResult> ExecuteAutoFixAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler,
            Dictionary<string, object> parameters)
        {
            try
            {
                // Unlike the other routines, this one reads the document and runs the services
                // directly from the calling context, not inside ExecuteRevitActionAsync, and it
                // stops early when no document is open.
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return CommandResult.Fail("No hay documento activo");

                var autoFixService = new Services.Chat.AutoFixService(doc, uiApp);

                var analyzer = new Services.Chat.ModelAnalyzer(doc, uiApp);
                // Only warnings, areas and families are analysed; clash and sheet checks are
                // switched off, so their issues never reach the fixer.
                var analysisResult = await analyzer.AnalyzeModelAsync(
                    includeWarnings: true, includeCollisions: false);

                // Each of the four switches defaults to true, so an empty or null parameter
                // dictionary enables every kind of fix.
                bool fixWarnings = GetBoolParameter(parameters, "fixWarnings", true);
                bool fixDuplicates = GetBoolParameter(parameters, "fixDuplicates", true);
                bool fixUnusedViews = GetBoolParameter(parameters, "fixUnusedViews", true);
                bool purgeUnused = GetBoolParameter(parameters, "purgeUnused", true);

                // The fixer receives the analyser's issue list and the four switches and returns
                // one entry per attempted fix, each carrying a Success flag.
                var fixedIssues = await autoFixService.ApplyAutoFixesAsync(
                    analysisResult.Issues, fixWarnings, fixDuplicates, fixUnusedViews, purgeUnused);

                // Two passes over the returned list split it into fixed and unfixed counts; the
                // summary reports only these totals, not which issues they were.
                int successCount = fixedIssues.Count(f => f.Success);
                int failCount = fixedIssues.Count(f => !f.Success);

                var summary = $"=== AUTO-CORRECCION COMPLETADA ===\n\n";
                summary += $"Problemas corregidos: {successCount}\n";
                summary += $"Problemas sin corregir: {failCount}";

                return CommandResult.Ok(summary);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error ejecutando auto-fix: {ex.Message}", ex); }
        }

        private async Task<CommandResult> ExecuteAutoFixVisualAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The highlighting itself is done by DelegateCache.AutoFixVisual; this
                // routine only carries its message back as a success result.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.AutoFixVisual);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        private async Task<CommandResult> ExecuteAutoFixInteractiveAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // Read-only diagnostic: it opens no transaction and changes nothing, it only
                // gathers counts and builds a text report.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app => {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    string report = "";

                    var warnings = doc.GetWarnings();
                    int warningCount = warnings.Count;
                    // Warnings are grouped by the text before the first period, or the whole text
                    // when there is none, then sorted by group size so the largest groups come
                    // first.
                    var warningTypes = warnings.GroupBy(w => w.GetDescriptionText().Split('.').First()).OrderByDescending(g => g.Count()).ToList();
                    
                    // This collector has no WhereElementIsNotElementType filter, unlike
                    // CountRoomsAsync, and counts rooms with and without area separately.
                    var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).Cast<Room>().ToList();
                    int roomsWithArea = rooms.Count(r => r.Area > 0);
                    int roomsNoArea = rooms.Count(r => r.Area == 0);
                    
                    var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
                    // A view counts as a duplicate only by name prefix, English or Spanish;
                    // templates are excluded above. The narrated routine also matches names
                    // containing "- Copy", so the two counts can differ.
                    var duplicateViews = views.Where(v => v.Name.StartsWith("Copy of") || v.Name.StartsWith("Copia de")).ToList();
                    
                    var families = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().ToList();

                    report = "AUTO-FIX INTERACTIVO - DIAGNOSTICO\n\n";
                    report += "WARNINGS DEL MODELO\n";
                    report += $"Total: {warningCount}\n";
                    
                    if (warningTypes.Any())
                    {
                        report += "Top 3 más frecuentes:\n";
                        foreach (var wt in warningTypes.Take(3))
                        {
                            // Each key is cut to at most 40 characters and "..." is always
                            // appended, even when the key was shorter and nothing was cut.
                            report += $"• ({wt.Count()}) {wt.Key.Substring(0, Math.Min(40, wt.Key.Length))}...\n";
                        }
                    }
                    report += "\n";
                    
                    report += "ESTADO DE HABITACIONES\n";
                    report += $"Con área: {roomsWithArea}\n";
                    report += $"Sin área: {roomsNoArea}\n";
                    // A room with zero area usually lacks enclosing boundaries, hence the advice
                    // to check for closed walls.
                    if (roomsNoArea > 0)
                    {
                        report += "Acción: Verificar muros cerrados\n";
                    }
                    report += "\n";
                    
                    report += "ESTADO DE VISTAS\n";
                    report += $"Total: {views.Count}\n";
                    report += $"Duplicadas: {duplicateViews.Count}\n";
                    
                    if (duplicateViews.Any())
                    {
                        report += "Acción recomendada: Eliminar duplicadas\n";
                    }
                    report += "\n";
                    
                    report += "FAMILIAS\n";
                    report += $"Total cargadas: {families.Count}\n";
                    report += "Usa 'Purgar No Usados' para limpiar\n\n";
                    
                    report += "ACCIONES DISPONIBLES:\n";
                    report += "1. 'Auto-corregir (Silencioso)' - Fix automático\n";
                    report += "2. 'Auto-corregir (Visual)' - Resalta problemas\n";
                    report += "3. 'Verificar Warnings' - Lista detallada\n";
                    report += "4. 'Analizar Modelo' - Reporte completo\n";

                    return report;
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        private async Task<CommandResult> ExecuteAutoFixNarratedAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // Runs as one external-event callback and returns a step-by-step text log built in
                // a StringBuilder.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app => {
                    var doc = app.ActiveUIDocument?.Document;
                    var result = new System.Text.StringBuilder();
                    // Post-increment in each heading numbers the steps 1 to 5 in the order they
                    // are written.
                    int step = 1;
                    int actionsPerformed = 0;

                    // Deleting views changes the model, and Revit only allows that inside an open
                    // transaction, so every step runs inside this one.
                    using (var trans = new Transaction(doc, "Auto-Fix Narrado"))
                    {
                        trans.Start();
                        try
                        {
                            result.AppendLine("AUTO-FIX NARRADO - PASO A PASO\n");
                            
                            result.AppendLine($"PASO {step++}: Analizando modelo...");
                            var warnings = doc.GetWarnings();
                            result.AppendLine($"→ Encontrados {warnings.Count} warnings");
                            
                            result.AppendLine($"\nPASO {step++}: Buscando vistas duplicadas...");
                            // Matches English and Spanish copy prefixes plus names containing "-
                            // Copy", skipping templates.
                            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => (v.Name.StartsWith("Copy of") || v.Name.StartsWith("Copia de") || v.Name.Contains("- Copy")) && !v.IsTemplate).ToList();
                            result.AppendLine($"→ Encontradas {views.Count} vistas duplicadas");
                            
                            int viewsDeleted = 0;
                            // At most 15 matched views are deleted per run; with 20 matches the
                            // report says 20 found but 15 deleted.
                            foreach (var view in views.Take(15))
                            {
                                try
                                {
                                    // The name is read before Delete, because the view element
                                    // cannot be used once it has been removed.
                                    string viewName = view.Name;
                                    doc.Delete(view.Id);
                                    viewsDeleted++;
                                    result.AppendLine($"Eliminada: {viewName}");
                                }
                                catch (Exception ex) { result.AppendLine($"Error: {ex.Message}"); }
                            }
                            // Only view deletions count as actions; the room and level steps
                            // report without changing anything.
                            actionsPerformed += viewsDeleted;
                            
                            result.AppendLine($"\nPASO {step++}: Verificando habitaciones...");
                            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).Cast<Room>().ToList();
                            var roomsNoArea = rooms.Where(r => r.Area == 0).ToList();
                            if (roomsNoArea.Any())
                            {
                                result.AppendLine($"{roomsNoArea.Count} habitaciones sin área");
                                foreach (var room in roomsNoArea.Take(5))
                                {
                                    // Lists up to the first five zero-area rooms, each with its
                                    // number and integer element id.
                                    result.AppendLine($"→ Habitación {room.Number} (ID: {ModelExtensions.ElementIdToInt(room.Id)})");
                                }
                                result.AppendLine("Verifica que los muros estén cerrados");
                            }
                            else
                            {
                                result.AppendLine("Todas las habitaciones tienen área definida");
                            }
                            
                            result.AppendLine($"\nPASO {step++}: Verificando niveles...");
                            // Levels are sorted by elevation, so the five listed are the lowest
                            // five.
                            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                            result.AppendLine($"→ {levels.Count} niveles en el proyecto");
                            
                            foreach (var level in levels.Take(5))
                            {
                                // Elevation is in Revit's internal feet; 0.3048 converts to
                                // metres, e.g. 10 ft prints as 3.05 m.
                                double elevationMeters = level.Elevation * 0.3048;
                                result.AppendLine($"• {level.Name}: {elevationMeters:F2} m");
                            }
                            
                            result.AppendLine($"\nPASO {step++}: Generando resumen...");
                            result.AppendLine($"\nRESUMEN DE CORRECCIONES");
                            result.AppendLine($"Vistas duplicadas eliminadas: {viewsDeleted}");
                            result.AppendLine($"Habitaciones por revisar: {roomsNoArea.Count}");
                            result.AppendLine($"Total acciones realizadas: {actionsPerformed}");
                            
                            result.AppendLine($"\nEjecuta 'Verificar Warnings' para más detalles.");
                            
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            result.AppendLine($"\nError: {ex.Message}");
                            // Any uncaught error rolls back the whole transaction, so view
                            // deletions already logged as done are undone as well; the log text is
                            // still returned.
                            trans.RollBack();
                        }
                    }
                    return result.ToString();
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Reads a flag from the chat parameters and always returns a bool, never throws for a
        /// missing key.
        /// </summary>
        private bool GetBoolParameter(Dictionary<string, object> parameters, string key, bool defaultValue)
        {
            // A null dictionary or an absent key yields the caller's default.
            if (parameters == null || !parameters.ContainsKey(key)) return defaultValue;
            var value = parameters[key];
            if (value is bool boolValue) return boolValue;
            // Strings are parsed with bool.TryParse, which ignores case: "True" gives true, but an
            // unparseable string such as "yes" gives false rather than the default.
            if (value is string strValue) return bool.TryParse(strValue, out bool result) && result;
            // Any other value type, such as the integer 1, falls back to the default.
            return defaultValue;
        }

        #endregion

        public async Task<CommandResult> ExecuteModifyCommandAsync(string commandCode, Dictionary<string, object> parameters,
            UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            // As in the analyze entry point, the event is cached first so the modify routines
            // reach Revit through the same field.
            _cachedExternalEvent = externalEvent;
            try
            {
                switch (commandCode)
                {
                    // Both codes go to the same room routine; no distinction is made between
                    // renaming and renumbering.
                    case "MODIFY_RENAME_ROOMS":
                    case "RENUMBER_ROOMS":
                        return await RenameRoomsAsync(uiApp, eventHandler);

                    case "MODIFY_HEIGHTS":
                        return await AdjustHeightsAsync(uiApp, eventHandler);

                    case "MODIFY_MATERIALS":
                        return await ChangeMaterialsAsync(uiApp, eventHandler);

                    case "MODIFY_DELETE":
                        return await DeleteElementsAsync(uiApp, eventHandler);

                    case "MODIFY_DUPLICATE":
                        return await DuplicateElementsAsync(uiApp, eventHandler);

                    case "RENUMBER_DOORS":
                        // Doors and windows share one renumbering routine, given the category, the
                        // "Mark" parameter, a prefix ("P-" or "V-") and a label used in the reply.
                        return await RenumberElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_Doors, "Mark", "P-", "Puertas");

                    case "RENUMBER_WINDOWS":
                        return await RenumberElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_Windows, "Mark", "V-", "Ventanas");

                    // Unknown modify codes get no SELECT_ fallback; any code outside this list is
                    // reported as unavailable.
                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }
    }
}
