/*
 * Answers architecture chat commands against the active Revit view by selecting elements of a
 * category, renumbering a text parameter, or placing automatic linear dimensions on walls, rooms
 * and grids, and it returns Spanish status text. The two async methods hand a lambda to
 * RevitElementHelpers.ExecuteRevitActionAsync together with the shared _cachedExternalEvent and
 * the given handler, then wrap the awaited string in a CommandResult. The three dimensioning
 * methods take a UIApplication and do their work inside one Revit transaction each. They also
 * share one rule: only a ViewPlan is accepted, and the first linear DimensionType in the document
 * is used. Per-element creation is delegated to CreateWallDimension, CreateRoomDimensions and
 * CreateGridDimensions, and a failure on one element is logged and skipped rather than aborting
 * the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Handler for architecture related chat commands.
    /// </summary>
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        #region Private Methods
        /// <summary>
        /// Selects revit elements based on the command code.
        /// </summary>
        private async Task<CommandResult> SelectElementsByCodeAsync(string commandCode, UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            // Anything that escapes the awaited action lands in the catch below and becomes a
            // failed CommandResult carrying the exception.
            try
            {
                // The lambda's string return is the user-facing message; every early exit inside
                // it returns text instead of throwing, so those cases still end as
                // CommandResult.Ok.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    var activeView = uidoc?.ActiveView;
                    // A missing UIDocument also leaves activeView null, so this single check
                    // guards the later null-forgiving uses of doc and uidoc.
                    if (activeView == null) return "No hay vista activa.";

                    // Determine category
                    BuiltInCategory category = BuiltInCategory.INVALID;
                    string elementType = "elementos";

                    // The checks are case-sensitive substring tests taken in this order, so the
                    // first keyword found wins: "SELECT_WALL_DOOR" picks walls, while
                    // "select_wall" matches nothing and falls through to selecting everything.
                    if (commandCode.Contains("WALL")) { category = BuiltInCategory.OST_Walls; elementType = "muros"; }
                    else if (commandCode.Contains("DOOR")) { category = BuiltInCategory.OST_Doors; elementType = "puertas"; }
                    else if (commandCode.Contains("WINDOW")) { category = BuiltInCategory.OST_Windows; elementType = "ventanas"; }
                    else if (commandCode.Contains("ROOM")) { category = BuiltInCategory.OST_Rooms; elementType = "habitaciones"; }
                    else if (commandCode.Contains("COLUMN")) { category = BuiltInCategory.OST_StructuralColumns; elementType = "columnas"; }
                    else if (commandCode.Contains("LEVEL")) { category = BuiltInCategory.OST_Levels; elementType = "niveles"; }

                    ICollection<ElementId> ids;
                    // INVALID here means no keyword matched in the command code.
                    if (category != BuiltInCategory.INVALID)
                    {
                        // Passing the view id limits the collector to elements visible in the
                        // active view, and WhereElementIsNotElementType drops family and type
                        // definitions.
                        ids = new FilteredElementCollector(doc!, activeView.Id)
                            .OfCategory(category)
                            .WhereElementIsNotElementType()
                            .ToElementIds();
                    }
                    else
                    {
                        // Without a category filter this gathers every non-type element the active
                        // view shows, across all categories.
                        ids = new FilteredElementCollector(doc!, activeView.Id)
                            .WhereElementIsNotElementType()
                            .ToElementIds();
                        elementType = "todos";
                    }

                    // SetElementIds replaces the current selection; it does not add to it, and an
                    // empty collection clears it.
                    uidoc!.Selection.SetElementIds(ids);
                    // The count reports the collected ids, e.g. 12 doors gives "Seleccionados: 12
                    // puertas en la vista activa."
                    return $"Seleccionados: {ids.Count} {elementType} en la vista activa.";
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail("Error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Renumbers elements in the active view based on category.
        /// </summary>
        private async Task<CommandResult> RenumberElementsByCategoryAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler,
            BuiltInCategory category, string paramName, string prefix, string categoryName)
        {
            try
            {
                // Same execution path as the selection command, so the parameter writes below run
                // inside the lambda handed to the helper.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    var activeView = uidoc?.ActiveView;
                    // Returned as ordinary text, so a missing view is reported through
                    // CommandResult.Ok rather than as a failure.
                    if (activeView == null) return "No hay vista activa. Abra una vista primero.";

                    var elements = new FilteredElementCollector(doc!, activeView.Id)
                        .OfCategory(category)
                        .WhereElementIsNotElementType()
                        .ToList();

                    // Returning before the transaction is created means an empty view never opens
                    // a transaction.
                    if (elements.Count == 0)
                        return $"No se encontraron {categoryName} en la vista activa.";

                    // The counter is both the sequence number and the reported total, so it counts
                    // only marks actually written.
                    int count = 0;
                    // All writes share one transaction, so an exception during Set discards every
                    // mark written so far.
                    using (Transaction trans = new Transaction(doc!, $"Renumerar {categoryName}"))
                    {
                        trans.Start();
                        // Elements are numbered in collector order, not by position in the view.
                        foreach (Element elem in elements)
                        {
                            Parameter markParam = elem.LookupParameter(paramName);
                            // Elements without the named parameter, or with a read-only one, are
                            // skipped without using a number. With prefix "P" and three elements
                            // where the second lacks the parameter, the marks become P-1 and P-2.
                            if (markParam != null && !markParam.IsReadOnly)
                            {
                                count++;
                                // Any value already stored in the parameter is overwritten.
                                markParam.Set($"{prefix}-{count}");
                            }
                        }
                        trans.Commit();
                    }
                    return $"Renumerados {count} {categoryName} con prefijo {prefix}- en la vista activa.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail("Error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Dimensions walls in the active view.
        /// </summary>
        private string DimensionWalls(UIApplication app)
        {
            // doc is dereferenced below without a null check, so this method expects an open
            // document.
            Document doc = app.ActiveUIDocument?.Document;
            UIDocument uidoc = app.ActiveUIDocument;
            string result = "";
            int dimensionsCreated = 0;

            // The transaction starts before validation, so every early return below must roll it
            // back first.
            using (Transaction trans = new Transaction(doc, "Acotar Muros Automáticamente"))
            {
                trans.Start();
                try
                {
                    // The view is read from the Document, not the UIDocument, and must be a plan
                    // view for the checks below to pass.
                    var activeView = doc.ActiveView;
                    if (!(activeView is ViewPlan))
                    {
                        trans.RollBack();
                        return "Esta función requiere una vista de planta activa.";
                    }

                    // Only walls located by a curve are kept; the horizontal and vertical split
                    // further down also needs that curve to be a straight Line.
                    var walls = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .Where(w => w.Location is LocationCurve)
                        .ToList();

                    if (!walls.Any())
                    {
                        trans.RollBack();
                        return "No se encontraron muros en la vista activa.";
                    }

                    // The collector searches the whole document, and the first linear type it
                    // yields is used for every dimension this method creates.
                    var dimType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

                    if (dimType == null)
                    {
                        trans.RollBack();
                        return "No se encontró un tipo de cota lineal en el proyecto.";
                    }

                    var horizontalWalls = new List<Wall>();
                    var verticalWalls = new List<Wall>();

                    // Curved walls pass the LocationCurve filter but fail the Line cast, so they
                    // are dropped here and appear in neither reported count.
                    foreach (var wall in walls)
                    {
                        var locationCurve = wall.Location as LocationCurve;
                        var line = locationCurve?.Curve as Line;
                        if (line != null)
                        {
                            var direction = line.Direction.Normalize();
                            // The larger plan component decides the axis: direction (0.98, 0.2) is
                            // horizontal, and an exact 45° direction (0.707, 0.707) ties and goes
                            // to vertical.
                            if (Math.Abs(direction.X) > Math.Abs(direction.Y))
                                horizontalWalls.Add(wall);
                            else
                                verticalWalls.Add(wall);
                        }
                    }

                    if (horizontalWalls.Any())
                    {
                        // Descending midpoint Y puts the topmost walls first, and Take(10) caps
                        // the attempts, so at most 10 horizontal and 10 vertical dimensions are
                        // created.
                        var sortedHorizontal = horizontalWalls.OrderByDescending(w => GetWallMidpoint(w).Y).ToList();
                        foreach (var wall in sortedHorizontal.Take(10))
                        {
                            try
                            {
                                // The final true marks the wall as horizontal, and a false return
                                // counts as not created without raising an error.
                                bool success = CreateWallDimension(doc, activeView, wall, dimType, true);
                                if (success) dimensionsCreated++;
                            }
                            catch (Exception ex)
                            {
                                // Un muro aislado no debe abortar el resto del acotado; se deja constancia.
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.DimensionWallsAsync",
                                    "[ArchitectureDiscipline] No se pudo crear la cota de un muro; se omite: " + ex.Message, ex);
                            }
                        }
                    }

                    if (verticalWalls.Any())
                    {
                        // Descending midpoint X puts the rightmost vertical walls first, again
                        // capped at 10.
                        var sortedVertical = verticalWalls.OrderByDescending(w => GetWallMidpoint(w).X).ToList();
                        foreach (var wall in sortedVertical.Take(10))
                        {
                            try
                            {
                                bool success = CreateWallDimension(doc, activeView, wall, dimType, false);
                                if (success) dimensionsCreated++;
                            }
                            catch (Exception ex)
                            {
                                // Same rule as the horizontal loop: one failing wall is logged and
                                // skipped while the rest continue.
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.DimensionWallsAsync",
                                    "[ArchitectureDiscipline] No se pudo crear la cota de un muro; se omite: " + ex.Message, ex);
                            }
                        }
                    }

                    // The wall counts are the sizes of the two lists, not the number of walls
                    // attempted, so they can exceed the capped attempts.
                    result = $"ACOTADO DE MUROS COMPLETADO\n\n" +
                             $"Cotas creadas: {dimensionsCreated}\n" +
                             $"Muros horizontales: {horizontalWalls.Count}\n" +
                             $"Muros verticales: {verticalWalls.Count}\n" +
                             $"Vista: {activeView.Name}";

                    // Commit happens only after both loops, so every dimension in this call is
                    // kept or discarded together.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // An exception outside the per-wall guards replaces the summary with the
                    // message and rolls back all dimensions created so far.
                    result = "Error: " + ex.Message;
                    trans.RollBack();
                }
            }

            return result;
        }

        /// <summary>
        /// Dimensions rooms in the active view.
        /// </summary>
        private string DimensionRooms(UIApplication app)
        {
            // Like DimensionWalls, this expects an open document because doc is used without a
            // null check.
            Document doc = app.ActiveUIDocument?.Document;
            UIDocument uidoc = app.ActiveUIDocument;
            string result = "";
            int dimensionsCreated = 0;

            // Validation again runs inside the started transaction, so each early return rolls it
            // back first.
            using (Transaction trans = new Transaction(doc, "Acotar Habitaciones Automáticamente"))
            {
                trans.Start();
                try
                {
                    var activeView = doc.ActiveView;
                    if (!(activeView is ViewPlan))
                    {
                        trans.RollBack();
                        return "Esta función requiere una vista de planta activa.";
                    }

                    // Rooms with zero area are dropped; the message below ties this to rooms that
                    // are not fully enclosed by walls.
                    var rooms = new FilteredElementCollector(doc, activeView.Id)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>()
                        .Where(r => r.Area > 0)
                        .ToList();

                    if (!rooms.Any())
                    {
                        trans.RollBack();
                        return "No se encontraron habitaciones con área en la vista activa.\n\nAsegúrate de que las habitaciones estén completamente delimitadas por muros.";
                    }

                    // The same first-linear-type lookup as in DimensionWalls, repeated here.
                    var dimType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

                    if (dimType == null)
                    {
                        trans.RollBack();
                        return "No se encontró un tipo de cota lineal en el proyecto.";
                    }

                    // Procesar hasta 20 habitaciones para no sobrecargar
                    foreach (var room in rooms.Take(20))
                    {
                        try
                        {
                            // CreateRoomDimensions returns how many dimensions it placed for one
                            // room, so the total can be zero or several per room.
                            int dims = CreateRoomDimensions(doc, activeView, room, dimType);
                            dimensionsCreated += dims;
                        }
                        catch (Exception ex)
                        {
                            // A failing room is logged and skipped, so the remaining rooms still
                            // get their dimensions.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.DimensionRoomsAsync",
                                "[ArchitectureDiscipline] No se pudieron crear las cotas de un ambiente; se omite: " + ex.Message, ex);
                        }
                    }

                    // With 35 qualifying rooms this reports 20 processed out of 35 in total; with
                    // 8 it reports 8 of 8.
                    result = $"ACOTADO DE HABITACIONES COMPLETADO\n\n" +
                             $"Cotas creadas: {dimensionsCreated}\n" +
                             $"Habitaciones procesadas: {Math.Min(20, rooms.Count)}\n" +
                             $"Total habitaciones: {rooms.Count}\n" +
                             $"Vista: {activeView.Name}";

                    // Committing once keeps or discards every room dimension from this call as a
                    // unit.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Only exceptions outside the per-room guard reach here and roll back all room
                    // dimensions.
                    result = "Error: " + ex.Message;
                    trans.RollBack();
                }
            }

            return result;
        }

        /// <summary>
        /// Dimensions walls and grids in the active view.
        /// </summary>
        private string DimensionWallsAndGrids(UIApplication app)
        {
            // Unlike the two methods above, the view check here runs before any transaction
            // exists, so no rollback is needed on the early returns.
            Document doc = app.ActiveUIDocument?.Document;
            View activeView = doc.ActiveView;
            if (!(activeView is ViewPlan))
                return "Esta funcion requiere una vista de planta activa.";

            int wallsDimensioned = 0;
            int gridsDimensioned = 0;

            var dimType = new FilteredElementCollector(doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

            // Without a linear dimension type the method returns before opening a transaction.
            if (dimType == null)
                return "No se encontro un tipo de cota lineal en el proyecto.";

            using (Transaction trans = new Transaction(doc, "Acotar Muros y Ejes"))
            {
                trans.Start();
                try
                {
                    // No LocationCurve filter is applied here; walls without a straight Line are
                    // skipped safely by the as casts below.
                    var walls = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .ToList();

                    // The first 15 walls in collector order are attempted, with no sorting by
                    // position as in DimensionWalls.
                    foreach (var wall in walls.Take(15))
                    {
                        try
                        {
                            var locationCurve = wall.Location as LocationCurve;
                            var line = locationCurve?.Curve as Line;
                            if (line != null)
                            {
                                var direction = line.Direction.Normalize();
                                // Uses the same axis rule as DimensionWalls, so a 45° wall is
                                // treated as vertical.
                                bool isHorizontal = Math.Abs(direction.X) > Math.Abs(direction.Y);
                                if (CreateWallDimension(doc, activeView, wall, dimType, isHorizontal))
                                    wallsDimensioned++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing wall is logged and skipped without stopping the remaining
                            // walls or the grids.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.DimensionWallsAndGridsAsync",
                                "[ArchitectureDiscipline] No se pudo crear la cota de un muro; se omite: " + ex.Message, ex);
                        }
                    }

                    var grids = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(Grid))
                        .Cast<Grid>()
                        .ToList();

                    // A grid counts as horizontal only when its direction is within about 25.8° of
                    // the X axis, that is |X| > 0.9. Grids between roughly 25.8° and 64.2° fall
                    // into neither list, and no plan-direction grid can land in both. Horizontal
                    // grids are then sorted bottom to top by origin Y.
                    var horizontalGrids = grids.Where(g => g.Curve is Line l && Math.Abs(l.Direction.Normalize().X) > 0.9)
                        .OrderBy(g => (g.Curve as Line)?.Origin.Y ?? 0).ToList();

                    // Vertical grids use the same 0.9 threshold on Y and are ordered left to right
                    // by origin X; the 0 fallback is never reached because the filter already
                    // requires a Line.
                    var verticalGrids = grids.Where(g => g.Curve is Line l && Math.Abs(l.Direction.Normalize().Y) > 0.9)
                        .OrderBy(g => (g.Curve as Line)?.Origin.X ?? 0).ToList();

                    // CreateGridDimensions is called once per direction, and the counts it returns
                    // are added together.
                    gridsDimensioned += CreateGridDimensions(doc, activeView, dimType, horizontalGrids);
                    gridsDimensioned += CreateGridDimensions(doc, activeView, dimType, verticalGrids);

                    // Wall and grid dimensions share this single commit.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // This catch rolls back both wall and grid dimensions and reports the error
                    // instead of the summary.
                    trans.RollBack();
                    return "Error: " + ex.Message;
                }
            }

            // The counters are read after the transaction block, only once it has committed.
            return $"Acotado de muros y ejes completado\n\n" +
                   $"Cotas de muros: {wallsDimensioned}\n" +
                   $"Cotas de ejes: {gridsDimensioned}\n" +
                   $"Vista: {activeView.Name}";
        }
        #endregion
    }
}
