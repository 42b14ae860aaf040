/*
 * Runs four chat-triggered architecture actions on the active Revit document and returns each
 * result as a plain-text report in Spanish. AnalyzeAreas only reads the model. It collects rooms,
 * area-scheme areas, floors and walls, converts Revit's internal square feet to square metres and
 * formats the totals. AutoFixVisual, CreateSheetsByLevel and AdjustWallHeights each wrap their
 * edits in one Transaction. That transaction is committed after the report is built, or rolled
 * back if an uncaught exception occurs, in which case the error message replaces the report.
 * Failures on single elements inside the loops are logged through Diagnostics2.ErrorLogger and
 * skipped, so one bad element does not undo the others.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Verificaciones de Arquitectura y analisis de habitaciones.
    /// </summary>
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        private sealed partial class DelegateCache
        {
            #region A5 automation actions

            /// <summary>
            /// Builds a read-only area report. It runs four separate collectors (rooms, areas,
            /// floors, walls), keeps only their sums and counts, and then writes the sections in a
            /// fixed order: rooms, per level, top five, area schemes, construction surfaces,
            /// warnings.
            /// </summary>
            internal string AnalyzeAreas(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;

                string r = "";
                try
                {
                    var allRooms = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>()
                        .ToList();

                    // Rooms are split on Area. Only positive-area rooms feed the totals, the
                    // per-level groups and the top five. Zero-area rooms are counted separately
                    // and listed in the warning section at the end.
                    var validRooms = allRooms.Where(room => room.Area > 0).ToList();
                    var invalidRooms = allRooms.Where(room => room.Area == 0).ToList();

                    double totalAreaFt = validRooms.Sum(room => room.Area);
                    // Room.Area is in square feet, Revit's internal unit, and 0.092903 converts it
                    // to square metres. For example, 1000 ft² × 0.092903 gives 92.90 m². The same
                    // factor is reused for every area below.
                    double totalAreaM2 = totalAreaFt * 0.092903;

                    // Por nivel
                    var roomsByLevel = validRooms
                        .GroupBy(room => room.Level?.Name ?? "Sin nivel")
                        .OrderBy(g => g.Key)
                        .ToList();

                    // Areas (Room Tags)
                    var areas = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Areas)
                        .Cast<Area>()
                        .Where(a => a.Area > 0)
                        .ToList();

                    // Area-scheme totals stay separate from room totals and are printed only when
                    // at least one area has a positive size.
                    double totalAreaSchemesFt = areas.Sum(a => a.Area);
                    double totalAreaSchemesM2 = totalAreaSchemesFt * 0.092903;

                    // Superficies de construccion
                    var floors = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .Cast<Floor>()
                        .ToList();

                    // Floors without the HOST_AREA_COMPUTED parameter add nothing to the sum but
                    // are still included in floors.Count, so the element count in the report can
                    // cover more floors than the area does.
                    double totalFloorAreaFt = 0;
                    foreach (var floor in floors)
                    {
                        // Obtener area via parametro, no .Area del elemento
                        var param = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        if (param != null)
                        {
                            totalFloorAreaFt += param.AsDouble();
                        }
                    }
                    double totalFloorAreaM2 = totalFloorAreaFt * 0.092903;

                    // Walls are summed exactly like floors, through HOST_AREA_COMPUTED in square
                    // feet. Wall types are excluded so that only placed walls are counted.
                    var walls = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .OfType<Wall>()
                        .ToList();

                    double totalWallAreaFt = 0;
                    foreach (var wall in walls)
                    {
                        var param = wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        if (param != null)
                        {
                            totalWallAreaFt += param.AsDouble();
                        }
                    }
                    double totalWallAreaM2 = totalWallAreaFt * 0.092903;

                    // Assigning r inside the try means that an exception anywhere below discards
                    // every section already written, and only the error text is returned.
                    r = "ANALISIS DE AREAS COMPLETO\n\n";
                    r += "HABITACIONES\n";
                    r += $"Total: {allRooms.Count}\n";
                    r += $"Con área: {validRooms.Count}\n";
                    r += $"Sin área: {invalidRooms.Count}\n";
                    r += $"Área total: {totalAreaM2:N2} m²\n\n";

                    r += "ÁREAS POR NIVEL:\n";
                    // Each level's area is summed again from its group's rooms. Rooms with no
                    // level fall under the "Sin nivel" key, and groups come out ordered by level
                    // name.
                    foreach (var group in roomsByLevel)
                    {
                        double areaFt = group.Sum(room => room.Area);
                        double areaM2 = areaFt * 0.092903;
                        r += $"• {group.Key}: {areaM2:N2} m² ({group.Count()} hab.)\n";
                    }
                    r += "\n";

                    r += "TOP 5 HABITACIONES MÁS GRANDES:\n";
                    // OrderByDescending is a stable sort, so rooms with equal areas keep their
                    // collector order when the list is cut to five.
                    var topRooms = validRooms.OrderByDescending(room => room.Area).Take(5).ToList();
                    foreach (var room in topRooms)
                    {
                        double roomAreaM2 = room.Area * 0.092903;
                        var nameParam = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                        // Falls back to "Sin nombre" when the ROOM_NAME parameter is missing or
                        // holds no string.
                        string roomName = nameParam?.AsString() ?? "Sin nombre";
                        r += $"• {roomName} ({room.Number}): {roomAreaM2:N2} m²\n";
                    }
                    r += "\n";

                    if (areas.Any())
                    {
                        r += $"ESQUEMAS DE ÁREA: {areas.Count} áreas ({totalAreaSchemesM2:N2} m²)\n\n";
                    }

                    r += "SUPERFICIES DE CONSTRUCCIÓN\n";
                    r += $"Pisos: {floors.Count} elementos ({totalFloorAreaM2:N2} m²)\n";
                    r += $"Muros: {walls.Count} elementos ({totalWallAreaM2:N2} m²)\n\n";

                    // At most five zero-area rooms are listed by number and integer id. For
                    // example, 8 invalid rooms print five lines followed by "... y 3 más".
                    if (invalidRooms.Any())
                    {
                        r += "ADVERTENCIAS:\n";
                        r += $"{invalidRooms.Count} habitación(es) sin área definida.\n";
                        r += $"Verifica que estén completamente cerradas por muros.\n\n";
                        r += $"Habitaciones afectadas:\n";
                        foreach (var room in invalidRooms.Take(5))
                        {
                            r += $"- {room.Number} (ID: {ModelExtensions.ElementIdToInt(room.Id)})\n";
                        }
                        if (invalidRooms.Count > 5)
                        {
                            r += $"... y {invalidRooms.Count - 5} más\n";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Replaces the whole report, so the caller never receives a partial report
                    // together with an error.
                    r = $"Error en análisis: {ex.Message}";
                }
                return r;
            }

            /// <summary>
            /// Marks the elements named by model warnings in red in the active view, selects some
            /// of them, deletes views whose names look like copies, and reports the counts. All
            /// edits share one transaction so they commit or roll back together.
            /// </summary>
            internal string AutoFixVisual(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;

                string r = "";
                // The transaction must be started before SetElementOverrides and Delete run,
                // because both modify the document.
                using (Transaction trans = new Transaction(doc, "Auto-Fix Visual"))
                {
                    trans.Start();
                    try
                    {
                        // 1. AUTO-FIX WARNINGS (Visual: Select + Color override)
                        var warnings = doc.GetWarnings();
                        // The reported warning total counts every warning, while the set below
                        // holds each failing element only once, even when several warnings name
                        // it.
                        int totalWarnings = warnings.Count;

                        // Recolectar elementos de todos los warnings
                        var elementsToSelect = new HashSet<ElementId>();
                        foreach (var warning in warnings)
                        {
                            foreach (ElementId elemId in warning.GetFailingElements())
                            {
                                elementsToSelect.Add(elemId);
                            }
                        }

                        // Habitaciones sin area
                        var invalidRooms = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .Cast<Room>()
                            .Where(room => room.Area == 0)
                            .ToList();

                        // 2. VISTAS DUPLICADAS
                        var allViews = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Where(v => !v.IsTemplate &&
                                   (v.Name.StartsWith("Copy of") ||
                                    v.Name.StartsWith("Copia de") ||
                                    v.Name.Contains("- Copy")))
                            .ToList();

                        // 3. MARCAR ELEMENTOS PROBLEMÁTICOS (roja override + selección)
                        var activeView = doc.ActiveView;
                        // The override colours projection lines and the surface foreground pattern
                        // red and thickens lines to weight 5. It is applied only in the view that
                        // is active when the action runs.
                        var red = new Color(0xFF, 0x00, 0x00);

                        var overrideSettings = new OverrideGraphicSettings();
                        overrideSettings.SetProjectionLineColor(red);
                        overrideSettings.SetSurfaceForegroundPatternColor(red);
                        overrideSettings.SetProjectionLineWeight(5);

                        int markedCount = 0;
                        // At most 50 elements are marked, taken in the set's enumeration order. An
                        // element whose override throws is logged and skipped, and markedCount
                        // counts only the successes.
                        foreach (ElementId elemId in elementsToSelect.Take(50)) // Max 50 elementos
                        {
                            try
                            {
                                // Resaltar con color rojo
                                activeView.SetElementOverrides(elemId, overrideSettings);
                                markedCount++;
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.ExecuteAutoFixVisualAsync", "[ArchitectureDiscipline] No se pudo marcar visualmente un elemento; se omite: " + ex.Message, ex);
                            }
                        }

                        // 4. ELIMINAR VISTAS DUPLICADAS
                        int viewsDeleted = 0;
                        // Only non-template views whose names start with "Copy of" or "Copia de",
                        // or contain "- Copy", were collected. At most 20 are deleted per run, and
                        // a view that cannot be deleted is logged and left in place.
                        foreach (View view in allViews.Take(20))
                        {
                            try
                            {
                                doc.Delete(view.Id);
                                viewsDeleted++;
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.ExecuteAutoFixVisualAsync", "[ArchitectureDiscipline] No se pudo eliminar una vista problemática; se omite: " + ex.Message, ex);
                            }
                        }

                        // 5. SELECCIONAR ELEMENTOS PROBLEMÁTICOS
                        if (elementsToSelect.Any())
                        {
                            // Replaces the current selection with at most 20 of the failing
                            // elements. The selection is left untouched when the model has no
                            // warnings.
                            uidoc.Selection.SetElementIds(elementsToSelect.Take(20).ToList());
                        }

                        r = "AUTO-FIX VISUAL COMPLETADO\n\n";
                        r += "ELEMENTOS RESALTADOS (ROJO):\n";
                        r += $"Warnings del modelo: {totalWarnings}\n";
                        r += $"Elementos marcados: {markedCount}\n\n";

                        r += "HABITACIONES SIN ÁREA:\n";
                        r += $"Encontradas: {invalidRooms.Count}\n";
                        // Zero-area rooms are only reported here and never modified. Up to five of
                        // their integer ids are joined with commas.
                        r += invalidRooms.Any()
                            ? $"IDs: {string.Join(",", invalidRooms.Take(5).Select(room => ModelExtensions.ElementIdToInt(room.Id)))}\n"
                            : "";
                        r += "\n";

                        r += "VISTAS DUPLICADAS ELIMINADAS:\n";
                        r += $"Eliminadas: {viewsDeleted}\n\n";

                        r += "ACCIONES RECOMENDADAS:\n";
                        r += "• Los elementos en ROJO requieren atención\n";
                        r += "• Revisa la selección actual en Revit\n";
                        r += "• Usa 'Verificar Warnings' para más detalles\n\n";

                        // Commit comes last so that the report reflects everything done in the
                        // transaction. If Commit throws, the catch replaces the report and calls
                        // RollBack.
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        r = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                return r;
            }
            #endregion


            #region Sheets and Heights

            /// <summary>
            /// Creates one sheet per level returned by RevitElementHelpers.GetAllLevels, using a
            /// single title block. It names each sheet "Planta - " followed by the level name and
            /// numbers the sheets consecutively from A-100.
            /// </summary>
            internal string CreateSheetsByLevel(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;

                int created = 0;
                string r = "";
                using (Transaction trans = new Transaction(doc, "Crear Hojas por Nivel"))
                {
                    trans.Start();
                    try
                    {
                        // The first title-block family symbol the collector finds is used for
                        // every sheet, whichever title block that happens to be.
                        var titleBlock = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_TitleBlocks)
                            .OfClass(typeof(FamilySymbol))
                            .FirstOrDefault();

                        // Without a title block no sheet can be created, so the still-empty
                        // transaction is rolled back and a message is returned at once.
                        if (titleBlock == null)
                        {
                            r = "No hay bloques de titulo disponibles en el proyecto.";
                            trans.RollBack();
                            return r;
                        }

                        var levels = RevitElementHelpers.GetAllLevels(doc);

                        foreach (Level level in levels)
                        {
                            ViewSheet sheet = null;
                            try
                            {
                                sheet = ViewSheet.Create(doc, titleBlock.Id);
                                sheet.Name = $"Planta - {level.Name}";
                                // The number comes from the count of sheets completed so far, so a
                                // level that fails does not leave a gap. For example, with levels
                                // L1, L2 and L3 where L2 throws, L1 gets A-100 and L3 gets A-101.
                                sheet.SheetNumber = $"A-{100 + created}";
                                created++;
                            }
                            catch (Exception ex)
                            {
                                // A sheet that was made but could not be named or numbered, for
                                // example because A-100 is already taken, is removed again.
                                if (sheet != null) doc.Delete(sheet.Id);
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateSheetsByLevelAsync", "[ArchitectureDiscipline] No se pudo crear una hoja; se omite: " + ex.Message, ex);
                            }
                        }

                        r = $"Hojas creadas exitosamente\n\n";
                        r += $"Hojas creadas: {created}\n";
                        // The upper bound is 99 + created. For example, three created sheets give
                        // "A-100 a A-102".
                        r += $"Numeracion: A-100 a A-{99 + created}";

                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        r = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                return r;
            }

            /// <summary>
            /// Sets the unconnected height of walls to 3 m. It uses the current selection when
            /// there is one; otherwise it uses the walls visible in the active view. Both paths
            /// share the transaction and commit once at the end.
            /// </summary>
            internal string AdjustWallHeights(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;

                string r = "";
                using (Transaction trans = new Transaction(doc, "Ajustar Alturas"))
                {
                    trans.Start();
                    try
                    {
                        // Obtener muros seleccionados
                        var selectedIds = uidoc.Selection.GetElementIds();
                        // With an empty selection the method falls back to the walls collected in
                        // the active view only, not the whole model.
                        if (!selectedIds.Any())
                        {
                            // Si no hay selección, obtener muros de la vista activa
                            var walls = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                .OfClass(typeof(Wall))
                                .Cast<Wall>()
                                .ToList();

                            // Nothing has changed yet, so rolling back and returning here leaves
                            // the model untouched.
                            if (!walls.Any())
                            {
                                trans.RollBack();
                                return "No hay muros en la vista activa.\n\nSelecciona muros manualmente o activa una vista con muros.";
                            }

                            // Obtener niveles
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            // The view path stops with a message when the project has fewer than
                            // two levels, and the transaction is rolled back first.
                            if (levels.Count < 2)
                            {
                                trans.RollBack();
                                return "Se necesitan al menos 2 niveles para ajustar alturas.";
                            }

                            // Parameter values are set in Revit's internal feet, so 3 m becomes 3
                            // / 0.3048 ≈ 9.8425 ft.
                            double heightFt = 3.0 / 0.3048; // 3 metros a pies
                            int modified = 0;

                            // At most 50 walls from the view are changed per run, in collector
                            // order.
                            foreach (Wall wall in walls.Take(50))
                            {
                                try
                                {
                                    var unconnectedHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                                    // Walls whose WALL_USER_HEIGHT_PARAM is missing or read-only
                                    // are skipped without a log entry and are left out of the
                                    // modified count.
                                    if (unconnectedHeight != null && !unconnectedHeight.IsReadOnly)
                                    {
                                        unconnectedHeight.Set(heightFt);
                                        modified++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.AdjustHeightsAsync", "[ArchitectureDiscipline] No se pudo modificar un elemento; se omite: " + ex.Message, ex);
                                }
                            }

                            r = "ALTURAS AJUSTADAS\n\n";
                            r += $"Muros modificados: {modified}\n";
                            r += $"Nueva altura: 3.00 m\n";
                            // Only the view path names the view in the report, since that is where
                            // the walls came from.
                            r += $"Vista: {doc.ActiveView.Name}";
                        }
                        else
                        {
                            // Ajustar elementos seleccionados
                            double heightFt = 3.0 / 0.3048;
                            int modified = 0;

                            // In the selection path, selected elements that are not walls are
                            // skipped silently, and there is no 50-element cap as in the view
                            // path.
                            foreach (ElementId id in selectedIds)
                            {
                                var elem = doc.GetElement(id);
                                if (elem is Wall wall)
                                {
                                    try
                                    {
                                        var param = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                                        if (param != null && !param.IsReadOnly)
                                        {
                                            param.Set(heightFt);
                                            modified++;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.AdjustHeightsAsync", "[ArchitectureDiscipline] No se pudo modificar un elemento; se omite: " + ex.Message, ex);
                                    }
                                }
                            }

                            r = "ALTURAS AJUSTADAS\n\n";
                            r += $"Elementos modificados: {modified}\n";
                            r += $"Nueva altura: 3.00 m";
                        }

                        // Reached by both branches. The early returns above have already rolled
                        // back, so Commit runs only after a branch has built its report.
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        r = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                return r;
            }
            #endregion
        }
    }
}
