/*
 * Runs architecture commands against the active Revit document and turns each outcome into a chat
 * reply: a model health report, a floor area total, wall dimensions, category tags and renumbered
 * marks. Each method builds a delegate and, from the thread-pool thread started by Task.Run, hands it
 * to RevitElementHelpers.ExecuteRevitActionAsync, which raises _cachedExternalEvent so that Revit runs
 * it in its API context. The caller awaits that task. Because every method overwrites the same
 * RevitAction, the methods must not overlap on one handler. Results leave the delegate through a
 * captured local or its return value once the event has run it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Implementacion del handler de disciplina ARQ. Operaciones arquitectonicas
    /// sobre muros, puertas, vaciados y acotados.
    /// </summary>
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        #region AnalyzeWarningsAsync
        /// <summary>
        /// Produces a text health report, or a failed CommandResult when no analysis result was
        /// produced or any exception is thrown. Unlike the other methods, it passes the uiApp argument
        /// rather than eventHandler.UIApp.
        /// </summary>
        private async Task<CommandResult> AnalyzeWarningsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                ModelAnalysisResult analysisResult = null;

                await Task.Run(() =>
                {
                    return RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var analyzer = new ModelAnalyzer(doc, app);

                        // Geometry, worksets and warnings are analysed; families and old versions
                        // are excluded. GetAwaiter().GetResult() blocks until the analysis ends,
                        // so analysisResult is set before the event's run ends. An exception from it
                        // reaches the outer catch.
                        analysisResult = analyzer.AnalyzeModelAsync(
                            includeWarnings: true
                        ).GetAwaiter().GetResult();
                    });
                });

                // Null here means the delegate never assigned a result.
                if (analysisResult == null)
                {
                    return CommandResult.Fail("No se pudo completar el análisis");
                }

                var summary = analysisResult.Summary;
                var statusText = summary.GetHealthStatus();

                var reportText = "=== ANALISIS COMPLETADO ===\n\n" +
                               $"Duracion: {analysisResult.DurationMs}ms\n" +
                               $"Estado: {statusText} ({summary.HealthScore}/100)\n\n" +
                               "--- Problemas Detectados ---\n" +
                               $"Total: {summary.TotalIssues}\n" +
                               $"Criticos: {summary.CriticalIssues}\n" +
                               $"Altos: {summary.HighPriorityIssues}\n" +
                               $"Medios: {summary.MediumPriorityIssues}\n" +
                               $"Bajos: {summary.LowPriorityIssues}\n\n" +
                               $"Pueden corregirse automaticamente: {analysisResult.Issues.Count(i => i.CanAutoFix)}\n" +
                               $"Requieren revision manual: {summary.RequiresManualReview}";

                return CommandResult.Ok(reportText);
            }
            catch (Exception ex)
            {
                // The exception object is passed along with the message, so the caller gets both.
                return CommandResult.Fail($"Error en analisis: {ex.Message}", ex);
            }
        }
        #endregion

        #region CalculateFloorAreaAsync
        /// <summary>
        /// Adds up the computed area of every floor instance in the whole document, not just the
        /// active view, and reports it in square metres.
        /// </summary>
        private async Task<string> CalculateFloorAreaAsync(RevitExternalEventHandler eventHandler)
        {
            double totalAreaFeet = 0;
            int count = 0;

            // IMPORTANTE: FilteredElementCollector debe ejecutarse en el thread de Revit
            await Task.Run(() =>
            {
                return RevitElementHelpers.ExecuteRevitActionAsync(eventHandler.UIApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var floors = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .ToElements();

                    // The count covers every floor instance, including floors whose area could not
                    // be read and so added nothing to the total.
                    count = floors.Count;

                    foreach (var floor in floors)
                    {
                        try
                        {
                            // HOST_AREA_COMPUTED is read in Revit internal units, square feet. A
                            // floor without the parameter adds 0.
                            var area = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;
                            totalAreaFeet += area;
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[ArchitectureDiscipline] No se pudo leer el área de un piso; se omite del total: {ex.Message}");
                        }
                    }
                });
            });

            // Conversion happens once on the total rather than per floor. For example, 1000 and
            // 500 square feet are summed to 1500 before conversion. The F2 format below then
            // rounds the converted value to two decimals, such as 139.3548 to 139.35.
            var totalAreaSquareMeters = RevitElementHelpers.SquareFeetToSquareMeters(totalAreaFeet);

            return $"Reporte de Área de Pisos:\n" +
                   $"Cantidad de pisos: {count}\n" +
                   $"Área total: {totalAreaSquareMeters:F2} m²";
        }
        #endregion

        #region DimensionFilteredWallsAsync
        /// <summary>
        /// Adds dimensions to exterior or non-exterior walls in the active plan view. tipoMuro is
        /// used only in the reply text.
        /// </summary>
        private async Task<string> DimensionFilteredWallsAsync(string tipoMuro, bool exteriorOnly, RevitExternalEventHandler eventHandler)
        {
            return await Task.Run(() =>
            {
                Func<UIApplication, string> action = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var activeView = doc.ActiveView;
                    // Any non-plan view stops the command before a type lookup or transaction
                    // takes place.
                    if (!(activeView is ViewPlan))
                    {
                        return "Esta funcion requiere una vista de planta activa.";
                    }

                    int dimensionsCreated = 0;
                    // The first linear dimension style found is used, whichever one the collector
                    // returns first.
                    var linearDimType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);


                    if (linearDimType == null)
                    {
                        return "No se encontro un tipo de cota lineal en el proyecto.";
                    }

                    // The collector is limited to walls visible in the active view.
                    var walls = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .Where(w =>
                        {
                            var wallType = doc.GetElement(w.GetTypeId()) as WallType;
                            // A wall whose type is not a WallType gets isExterior false, so it
                            // falls in the interior set.
                            bool isExterior = wallType?.Function == WallFunction.Exterior;
                            return exteriorOnly ? isExterior : !isExterior;
                        })
                        .ToList();

                    if (walls.Count == 0)
                    {
                        return $"No se encontraron muros {tipoMuro} en la vista activa.";
                    }

                    // All dimensions go into one transaction, so they appear as a single undoable
                    // step.
                    using (var t = new Transaction(doc, $"Acotar Muros {(exteriorOnly ? "Exteriores" : "Interiores")}"))
                    {
                        t.Start();

                        try
                        {
                            // At most 20 walls are dimensioned per run, although the reply reports
                            // the full walls.Count as found.
                            foreach (var wall in walls.Take(20))
                            {
                                try
                                {
                                    // Only straight walls continue. Curved wall curves fail the
                                    // cast to Line and are skipped without counting.
                                    var locationCurve = wall.Location as LocationCurve;
                                    var line = locationCurve?.Curve as Line;

                                    if (line != null)
                                    {
                                        var direction = line.Direction.Normalize();
                                        // A wall is horizontal when its X component is larger than
                                        // its Y component. For example, (0.8, 0.6) is horizontal
                                        // and (0.6, 0.8) is vertical. An exact 45-degree wall,
                                        // (0.707, 0.707), fails the strict comparison and counts
                                        // as vertical.
                                        bool isHorizontal = Math.Abs(direction.X) > Math.Abs(direction.Y);

                                        bool success = CreateWallDimension(doc, activeView, wall, linearDimType, isHorizontal);
                                        if (success)
                                        {
                                            dimensionsCreated++;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one wall is logged and skipped, so the other
                                    // walls in the same transaction still get their dimensions.
                                    System.Diagnostics.Debug.WriteLine($"[ArchitectureDiscipline] No se pudo crear una cota; se omite: {ex.Message}");
                                }
                            }

                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            // If Commit itself throws, the whole transaction is rolled back, and
                            // the error text is returned in place of the summary.
                            t.RollBack();
                            return $"Error: {ex.Message}";
                        }
                    }

                    return $"Acotado de muros {tipoMuro} completado\n\n" +
                           $"Cotas creadas: {dimensionsCreated}\n" +
                           $"Muros {tipoMuro} encontrados: {walls.Count}\n" +
                           $"Vista: {activeView.Name}";
                };
                return RevitElementHelpers.ExecuteRevitActionAsync(eventHandler.UIApp, _cachedExternalEvent, eventHandler, action);
            });
        }
        #endregion

        #region TagElementsByCategoryAsync
        /// <summary>
        /// Tags every instance of the given category visible in the active view, placing each tag
        /// at the centre of the element's bounding box.
        /// </summary>
        private async Task<string> TagElementsByCategoryAsync(string categoryName, BuiltInCategory category, RevitExternalEventHandler eventHandler)
        {
            return await Task.Run(() =>
            {
                Func<UIApplication, string> action = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var view = app.ActiveUIDocument?.ActiveView;

                    // A missing active view ends the command before any transaction is opened.
                    if (view == null)
                        return "No hay vista activa.";

                    int taggedCount = 0;

                    using (var t = new Transaction(doc, $"Etiquetar {categoryName}"))
                    {
                        t.Start();

                        try
                        {
                            // Elements are collected after the transaction starts, so a collector
                            // failure goes to the rollback path below.
                            var elements = new FilteredElementCollector(doc, view.Id)
                                .OfCategory(category)
                                .WhereElementIsNotElementType()
                                .ToElements();

                            var tagFamily = new FilteredElementCollector(doc)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .FirstOrDefault(f => f.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_GenericAnnotation);

                            foreach (var element in elements)
                            {
                                try
                                {
                                    var bb = element.get_BoundingBox(view);
                                    // Elements with no bounding box in this view cannot be placed
                                    // and are skipped without counting.
                                    if (bb == null)
                                        continue;

                                    // The tag point is the centre of the box. For example, Min
                                    // (0,0,0) and Max (10,4,3) give (5,2,1.5).
                                    var midPoint = (bb.Min + bb.Max) / 2;

                                    // Crear referencia
                                    var reference = new Reference(element);
                                    // The false argument creates the tag without a leader.
                                    // TM_ADDBY_CATEGORY lets Revit choose the tag from the
                                    // element's category.
                                    IndependentTag.Create(doc, view.Id, reference, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, midPoint);
                                    taggedCount++;
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"[ArchitectureDiscipline] No se pudo etiquetar un elemento; se omite: {ex.Message}");
                                }
                            }

                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure outside the per-element loop discards every tag created
                            // so far and returns the error text in place of a count.
                            t.RollBack();
                            return $"Error: {ex.Message}";
                        }
                    }

                    // Zero tags produces the "not found" reply even when elements existed but
                    // every tag attempt failed.
                    return taggedCount > 0
                        ? $"{categoryName} etiquetados: {taggedCount}"
                        : $"No se encontraron {categoryName} en la vista activa.";
                };
                return RevitElementHelpers.ExecuteRevitActionAsync(eventHandler.UIApp, _cachedExternalEvent, eventHandler, action);
            });
        }
        #endregion

        #region RenumberElementsAsync
        /// <summary>
        /// Writes sequential values such as prefix1, prefix2 into a parameter of every instance of
        /// the category in the whole document, in the order set by GetElementNumberSafe.
        /// </summary>
        private async Task<string> RenumberElementsAsync(string categoryName, BuiltInCategory category, string paramName, string prefix, RevitExternalEventHandler eventHandler)
        {
            return await Task.Run(() =>
            {
                Func<UIApplication, string> action = (app) =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    int renumbered = 0;

                    using (var t = new Transaction(doc, $"Renumerar {categoryName}"))
                    {
                        t.Start();

                        try
                        {
                            // OrderBy is a stable sort, so elements with equal keys, including
                            // every element that yields 0, keep the collector's order.
                            var elements = new FilteredElementCollector(doc)
                                .OfCategory(category)
                                .WhereElementIsNotElementType()
                                .ToElements()
                                .OrderBy(e => GetElementNumberSafe(e))
                                .ToList();

                            int number = 1;
                            foreach (var element in elements)
                            {
                                // The named parameter is tried first. The built-in Mark parameter
                                // is the fallback when no parameter has that name.
                                Parameter param = element.LookupParameter(paramName) ??
                                                  element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);

                                // Only writable parameters use up a number, so the sequence has no
                                // gaps. For three elements where the second is read-only, the
                                // first and third get P1 and P2.
                                if (param != null && !param.IsReadOnly)
                                {
                                    // The return value of Set is not checked, so every writable
                                    // parameter is counted as renumbered.
                                    param.Set($"{prefix}{number}");
                                    renumbered++;
                                    number++;
                                }
                            }

                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            // One failure anywhere rolls back every value written in this run, so
                            // the document never keeps a partial renumbering.
                            t.RollBack();
                            return $"Error: {ex.Message}";
                        }
                    }

                    return $"{categoryName} renumeradas: {renumbered} (formato: {prefix}1, {prefix}2...)";
                };
                return RevitElementHelpers.ExecuteRevitActionAsync(eventHandler.UIApp, _cachedExternalEvent, eventHandler, action);
            });
        }

        /// <summary>
        /// Gives the sort key for renumbering: the integer value of the ElementId read from
        /// COLUMN_LOCATION_MARK. It returns 0 when the parameter is missing or reading it throws,
        /// so such elements sort together.
        /// </summary>
        private int GetElementNumberSafe(Element e)
        {
            try
            {
                var param = e.get_Parameter(BuiltInParameter.COLUMN_LOCATION_MARK);
                return param?.AsElementId().IntegerValue ?? 0;
            }
            catch
            {
                return 0;
            }
        }
        #endregion
    }
}
