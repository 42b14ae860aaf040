/*
 * Runs the architecture chat commands as methods of a nested helper class. Each command takes the
 * UIApplication, works on the active document and returns a Spanish text report for the chat.
 * Commands that change the model open their own Revit transaction and roll it back on early exits
 * such as an empty selection or the wrong view type. They commit only after looping over the
 * elements, and a failure on one element is logged and skipped so the rest still run. The wall
 * area total only reads the model and opens no transaction. The small predicate and selector
 * members return the same values as lambdas used inside the commands.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Handler for Architecture-specific commands
    /// </summary>
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        private sealed partial class DelegateCache
        {
            // Command implementations

            internal string ChangeMaterials(UIApplication app)
            {
                // The document comes from the active UI document, and the UI document supplies the
                // selection that decides whether this lists materials or applies one.
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;

                string resultMessage = "";
                int modifiedCount = 0;

                // The transaction opens before the branch is known. The listing path changes
                // nothing and rolls back, while the apply path needs it because setting a
                // parameter modifies the model.
                using (Transaction tx = new Transaction(doc, "Cambiar Materiales"))
                {
                    tx.Start();

                    try
                    {
                        // Get selected elements
                        ICollection<ElementId> selectedIds = uidoc.Selection.GetElementIds();

                        // Get all available materials in the project
                        List<Material> materials = new FilteredElementCollector(doc)
                            .OfClass(typeof(Material))
                            .Cast<Material>()
                            .OrderBy(m => m.Name)
                            .ToList();

                        // With no materials there is nothing to list or apply. The early RollBack
                        // closes the started transaction before the using block disposes it.
                        if (materials.Count == 0)
                        {
                            tx.RollBack();
                            return "No hay materiales disponibles en el proyecto.";
                        }

                        // If no selection, show material list
                        if (selectedIds.Count == 0)
                        {
                            // The listing branch runs when nothing is selected. Materials are
                            // already sorted by name, so each group lists its members
                            // alphabetically and the groups themselves are ordered by class key.
                            resultMessage = "MATERIALES DISPONIBLES EN EL PROYECTO\n\n";
                            resultMessage += $"Total: {materials.Count} materiales\n\n";

                            // Group materials by category
                            var grouped = materials.GroupBy(m => m.MaterialClass ?? "Sin clasificar")
                                .OrderBy(g => g.Key);

                            // At most 10 classes and 5 names per class are shown. For example, a
                            // class with 12 materials prints 5 names and then "... y 7 más".
                            foreach (var group in grouped.Take(10)) // Show first 10 categories
                            {
                                resultMessage += $"▸ {group.Key}:\n";
                                foreach (var mat in group.Take(5)) // First 5 materials per category
                                {
                                    resultMessage += $"• {mat.Name}\n";
                                }
                                if (group.Count() > 5)
                                {
                                    resultMessage += $"... y {group.Count() - 5} más\n";
                                }
                            }

                            resultMessage += "\nINSTRUCCIONES:\n";
                            resultMessage += "1. Selecciona elementos en Revit\n";
                            resultMessage += "2. Ejecuta este comando nuevamente\n";
                            // The listing is informational only, so the transaction is discarded
                            // before returning.
                            resultMessage += "3. Se aplicará el primer material disponible";

                            tx.RollBack();
                            return resultMessage;
                        }

                        // If elements selected, change their material
                        Material concreteMaterial = materials.FirstOrDefault(m =>
                            m.Name.ToLower().Contains("concreto") ||
                            m.Name.ToLower().Contains("concrete") ||
                            m.Name.ToLower().Contains("hormigon")) ?? materials.First();

                        // Only the structural material parameter is tried. Elements that lack it
                        // or have it read-only are passed over without error, so modifiedCount can
                        // be lower than the selection count. For example, 4 selected with 3
                        // writable walls gives 3 modified of 4.
                        foreach (ElementId elementId in selectedIds)
                        {
                            // GetElement can return null for an id that no longer resolves, and
                            // such ids are skipped.
                            Element element = doc.GetElement(elementId);
                            if (element != null)
                            {
                                // Try to change material parameter
                                try
                                {
                                    // For walls, floors, etc.
                                    Parameter matParam = element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                                    if (matParam != null && !matParam.IsReadOnly)
                                    {
                                        // Every element receives the same material: the first, in
                                        // name order, whose lowercased name contains one of the
                                        // three concrete words. For example, "Acero" and "Concreto
                                        // 25MPa" yield "Concreto 25MPa". With no match, the
                                        // alphabetically first material is used.
                                        matParam.Set(concreteMaterial.Id);
                                        modifiedCount++;
                                    }
                                }
                                catch (Exception elemEx)
                                {
                                    // A failure on one element is logged and the loop continues.
                                    // Only errors outside this inner try reach the outer catch,
                                    // which discards every change made so far.
                                    Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.ChangeMaterialsAsync", $"[ArchitectureDiscipline] No se pudo modificar un elemento; se omite: {elemEx.Message}", elemEx);
                                }
                            }
                        }

                        resultMessage = "MATERIALES APLICADOS\n\n" +
                                     $"Material: {concreteMaterial.Name}\n" +
                                     $"Elementos modificados: {modifiedCount}\n" +
                                     $"Elementos seleccionados: {selectedIds.Count}";
                        // Commit happens only after all elements are processed, so all successful
                        // parameter changes land as a single undoable step.
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Any exception escaping the loop replaces the report with the error text,
                        // and the rollback undoes every change in this run.
                        resultMessage = $"Error: {ex.Message}";
                        tx.RollBack();
                    }
                }

                return resultMessage;
            }

            internal string GetMaterialName(Material m) => m.Name;

            /// <summary>
            /// Returns the same grouping key as the listing branch, with a class-less material
            /// falling under "Sin clasificar".
            /// </summary>
            internal string GetMaterialClass(Material m) => m.MaterialClass ?? "Sin clasificar";

            internal string GetGroupKey2(IGrouping<string, Material> g) => g.Key;

            /// <summary>
            /// Repeats the match used to pick the material to apply. The name is lowercased first,
            /// so "CONCRETE" and "Concrete" both match.
            /// </summary>
            internal bool IsConcreteMaterial(Material m) =>
                m.Name.ToLower().Contains("concreto") ||
                m.Name.ToLower().Contains("concrete") ||
                m.Name.ToLower().Contains("hormigon");

            /// <summary>
            /// Deletes the current selection inside one transaction and reports the deleted
            /// elements by category name.
            /// </summary>
            internal string DeleteElements(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;

                string resultMessage = "";
                int deletedCount = 0;

                using (Transaction tx = new Transaction(doc, "Eliminar Elementos"))
                {
                    tx.Start();

                    try
                    {
                        // Get currently selected elements
                        List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();

                        // An empty selection returns instructions without touching the model.
                        if (selectedIds.Count == 0)
                        {
                            tx.RollBack();
                            return "No hay elementos seleccionados.\n\n" +
                                   "INSTRUCCIONES:\n" +
                                   "1. Selecciona los elementos que deseas eliminar en Revit\n" +
                                   "2. Ejecuta este comando nuevamente\n\n" +
                                   "SUGERENCIA: Usa Ctrl+Click para seleccionar múltiples elementos.";
                        }

                        // Get elements info before deletion
                        var elementsToDelete = selectedIds.Select(id => doc.GetElement(id))
                                                             .Where(e => e != null)
                                                             .GroupBy(e => e.Category?.Name ?? "Sin categoría")
                                                             .ToList();

                        resultMessage = "ELEMENTOS A ELIMINAR:\n";
                        foreach (var group in elementsToDelete)
                        {
                            resultMessage += $"• {group.Key}: {group.Count()}\n";
                        }
                        resultMessage += "\n";

                        // Delete the selected elements
                        foreach (ElementId elementId in selectedIds)
                        {
                            // Revit can also remove elements that depend on a deleted one. Any id
                            // whose Delete throws is logged and skipped, so deletedCount can be
                            // lower than the selected total.
                            try
                            {
                                doc.Delete(elementId);
                                deletedCount++;
                            }
                            catch (Exception delEx)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.DeleteElementsAsync", $"[ArchitectureDiscipline] No se pudo eliminar un elemento; se omite: {delEx.Message}", delEx);
                            }
                        }

                        resultMessage += "ELIMINACIÓN COMPLETADA\n\n" +
                                         $"Elementos eliminados: {deletedCount}\n" +
                                         $"Total seleccionados: {selectedIds.Count}";

                        // Clear selection after deletion
                        uidoc.Selection.SetElementIds(new List<ElementId>());

                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // On an outer failure the summary is replaced by the error, and the
                        // rollback restores every element deleted in this run.
                        resultMessage = $"Error: {ex.Message}";
                        tx.RollBack();
                    }
                }

                return resultMessage;
            }

            /// <summary>
            /// Mirrors the null filter applied before grouping in DeleteElements.
            /// </summary>
            internal bool IsNotNull(Element e) => e != null;

            /// <summary>
            /// Mirrors the category key used for the deletion summary; an element with no category
            /// maps to "Sin categoría".
            /// </summary>
            internal string GetCategoryName(Element e) => e.Category?.Name ?? "Sin categoría";

            /// <summary>
            /// Places one category tag per wall visible in the active plan view, at the midpoint of
            /// the wall's location line.
            /// </summary>
            internal string TagWalls(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;

                int tagCount = 0;
                string resultMessage = "";

                using (Transaction tx = new Transaction(doc, "Etiquetar Muros"))
                {
                    tx.Start();

                    try
                    {
                        // Check active view
                        if (!(doc.ActiveView is ViewPlan))
                        {
                            resultMessage = "Debes estar en una vista de plano para etiquetar muros.";
                            tx.RollBack();
                            return resultMessage;
                        }

                        // Get all walls in the active view
                        List<Wall> walls = new FilteredElementCollector(doc, doc.ActiveView.Id)
                            .OfClass(typeof(Wall))
                            .WhereElementIsNotElementType()
                            .Cast<Wall>()
                            .ToList();

                        foreach (Wall wall in walls)
                        {
                            try
                            {
                                // Get wall location
                                LocationCurve locationCurve = wall.Location as LocationCurve;
                                // Walls without a location curve are still counted in the total
                                // but get no tag.
                                if (locationCurve != null)
                                {
                                    // Get midpoint of wall
                                    Curve curve = locationCurve.Curve;
                                    // With normalized set to true, parameter 0.5 is halfway along
                                    // the curve whatever its length. For example, a line from
                                    // (0,0) to (10,0) gives (5,0).
                                    XYZ midPoint = curve.Evaluate(0.5, true);

                                    // Create tag configuration
                                    TagMode tagMode = TagMode.TM_ADDBY_CATEGORY;
                                    TagOrientation tagOrientation = TagOrientation.Horizontal;

                                    // Create tag
                                    IndependentTag tag = IndependentTag.Create(
                                        doc,
                                        doc.ActiveView.Id,
                                        new Reference(wall),
                                        false,
                                        tagMode,
                                        tagOrientation,
                                        midPoint);

                                    tagCount++;
                                }
                            }
                            catch (Exception tagEx)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.TagWallsAsync", $"[ArchitectureDiscipline] No se pudo etiquetar un muro; se omite: {tagEx.Message}", tagEx);
                            }
                        }

                        // The report shows tags created against walls found. For example, 10 walls
                        // with one failure reads 9 of 10.
                        resultMessage = $"Etiquetas creadas: {tagCount}\n" +
                                     $"Total de muros: {walls.Count}\n" +
                                     $"Vista: {doc.ActiveView.Name}";

                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        resultMessage = $"Error: {ex.Message}";
                        tx.RollBack();
                    }
                }

                return resultMessage;
            }

            /// <summary>
            /// Tags every window visible in the active plan view at the window's insertion point,
            /// using the same transaction and skip pattern as TagWalls.
            /// </summary>
            internal string TagWindows(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;

                int tagCount = 0;
                string resultMessage = "";

                using (Transaction tx = new Transaction(doc, "Etiquetar Ventanas"))
                {
                    tx.Start();

                    try
                    {
                        // Check active view
                        if (!(doc.ActiveView is ViewPlan))
                        {
                            resultMessage = "Debes estar en una vista de plano para etiquetar ventanas.";
                            tx.RollBack();
                            return resultMessage;
                        }

                        // Get all windows in the active view
                        List<Element> windows = new FilteredElementCollector(doc, doc.ActiveView.Id)
                            .OfCategory(BuiltInCategory.OST_Windows)
                            .WhereElementIsNotElementType()
                            .ToList();

                        foreach (Element window in windows)
                        {
                            try
                            {
                                LocationPoint location = window.Location as LocationPoint;
                                // Windows without a point location are counted in the total but
                                // not tagged.
                                if (location != null)
                                {
                                    XYZ point = location.Point;

                                    TagMode tagMode = TagMode.TM_ADDBY_CATEGORY;
                                    TagOrientation tagOrientation = TagOrientation.Horizontal;

                                    IndependentTag tag = IndependentTag.Create(
                                        doc,
                                        doc.ActiveView.Id,
                                        new Reference(window),
                                        false,
                                        tagMode,
                                        tagOrientation,
                                        point);

                                    tagCount++;
                                }
                            }
                            catch (Exception tagEx)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.TagWindowsAsync", $"[ArchitectureDiscipline] No se pudo etiquetar una ventana; se omite: {tagEx.Message}", tagEx);
                            }
                        }

                        resultMessage = $"Etiquetas creadas: {tagCount}\n" +
                                     $"Total de ventanas: {windows.Count}\n" +
                                     $"Vista: {doc.ActiveView.Name}";

                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        resultMessage = $"Error: {ex.Message}";
                        // An outer error discards every tag created so far in this run.
                        tx.RollBack();
                    }
                }

                return resultMessage;
            }

            /// <summary>
            /// Returns true only for a curtain wall whose grid has no U grid lines. Ordinary walls,
            /// with no curtain grid, return false, and V grid lines are not considered.
            /// </summary>
            internal bool HasNoCurtainGridLines(Wall wall)
            {
                CurtainGrid grid = wall.CurtainGrid;
                if (grid == null)
                    return false;

                ICollection<ElementId> lineIds = grid.GetUGridLineIds();
                // A null id collection also yields false, so only a present but empty collection
                // counts as having no lines.
                return lineIds != null && !lineIds.Any();
            }

            /// <summary>
            /// True only when the dimension type's style is Linear; angular, radial and other
            /// styles return false.
            /// </summary>
            internal bool IsLinearDimensionType(DimensionType dt) => dt.StyleType == DimensionStyleType.Linear;

            /// <summary>
            /// Rooms with zero area, such as unplaced or unenclosed ones, fail this test.
            /// </summary>
            internal bool HasPositiveArea2(Autodesk.Revit.DB.Architecture.Room r) => r.Area > 0;

            internal bool IsLinearDimensionStyle(DimensionType dt) => dt.StyleType == DimensionStyleType.Linear;

            /// <summary>
            /// Returns the same list viewed as an enumerable, without making a copy.
            /// </summary>
            internal IEnumerable<BoundarySegment> AsBoundarySegments(IList<BoundarySegment> segments) => segments;

            /// <summary>
            /// Copies each selected element by a fixed offset inside one transaction and reports
            /// how many source elements were copied.
            /// </summary>
            internal string DuplicateElements(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;

                var selectedIds = uidoc.Selection.GetElementIds();
                // The selection check comes before the transaction, so an empty selection never
                // opens one.
                if (!selectedIds.Any())
                    return "Selecciona elementos a duplicar primero.";

                int count = 0;
                using (Transaction tx = new Transaction(doc, "Duplicar Elementos"))
                {
                    tx.Start();

                    // The vector is in Revit's internal units (feet) along +X. One foot is 0.3048
                    // m, which the message rounds to 30 cm.
                    XYZ offset = new XYZ(1, 0, 0); // 30cm offset in feet
                    foreach (var id in selectedIds)
                    {
                        try
                        {
                            // One copy call can return several new ids, for example when hosted
                            // elements come along. count therefore counts copied source elements,
                            // not new elements.
                            var newIds = ElementTransformUtils.CopyElement(doc, id, offset);
                            if (newIds != null && newIds.Any()) count++;
                        }
                        catch (Exception dupEx)
                        {
                            // A per-element failure is logged and skipped. There is no outer catch
                            // here, so a failing Commit would propagate to the caller.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.DuplicateElementsAsync", $"[ArchitectureDiscipline] No se pudo duplicar un elemento; se omite: {dupEx.Message}", dupEx);
                        }
                    }

                    tx.Commit();
                }

                return $"Elementos duplicados: {count}\n\n" +
                       "Los nuevos elementos están desplazados 30cm a la derecha.\n" +
                       "Usa Modify > Move (MV) para reubicarlos.";
            }

            internal bool IsLinearDimensionKind(DimensionType dt) => dt.StyleType == DimensionStyleType.Linear;

            internal bool IsLinearDimensionClass(DimensionType dt) => dt.StyleType == DimensionStyleType.Linear;

            /// <summary>
            /// Treats a straight grid as horizontal when its direction leans more toward X than Y.
            /// For example, direction (0.8, 0.6) is horizontal. An exact 45° line is neither
            /// horizontal nor vertical, and arc grids always return false.
            /// </summary>
            internal bool IsHorizontalGrid(Grid g)
            {
                Autodesk.Revit.DB.Curve c = g.Curve;
                if (c is Line l)
                    return Math.Abs(l.Direction.X) > Math.Abs(l.Direction.Y);
                return false;
            }

            /// <summary>
            /// Gives the Y of the grid line's origin, or 0 for non-line grids, which are
            /// indistinguishable from a line whose origin lies at Y = 0.
            /// </summary>
            internal double GetGridOriginY(Grid g) => (g.Curve as Line)?.Origin.Y ?? 0;

            /// <summary>
            /// Mirror of IsHorizontalGrid: true when the Y component of the direction dominates.
            /// For example, (0.1, 0.99) is vertical.
            /// </summary>
            internal bool IsVerticalGrid(Grid g)
            {
                Autodesk.Revit.DB.Curve c = g.Curve;
                if (c is Line l)
                    return Math.Abs(l.Direction.Y) > Math.Abs(l.Direction.X);
                return false;
            }

            /// <summary>
            /// Same as GetGridOriginY but for X, again falling back to 0 for curved grids.
            /// </summary>
            internal double GetGridOriginX(Grid g) => (g.Curve as Line)?.Origin.X ?? 0;

            internal double GetLineOriginY(Grid g) => (g.Curve as Line)?.Origin.Y ?? 0;

            internal double GetLineOriginX(Grid g) => (g.Curve as Line)?.Origin.X ?? 0;

            /// <summary>
            /// Tags the curtain panels visible in the active view, after first confirming that a
            /// curtain panel tag family is loaded.
            /// </summary>
            internal string TagCurtainPanels(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;

                // No view-type check is made, so the command runs in any active view that can host
                // tags.
                View activeView = doc.ActiveView;

                // Obtener todos los paneles de muro cortina
                List<Element> panels = new FilteredElementCollector(doc, activeView.Id)
                    .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
                    .WhereElementIsNotElementType()
                    .ToList();

                // Both early returns happen before the transaction starts, so they need no
                // rollback.
                if (panels.Count == 0)
                    return "No se encontraron paneles de muro cortina en la vista activa.";

                // Obtener tipo de etiqueta para paneles
                FamilySymbol panelTagType = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_CurtainWallPanelTags)
                    .Cast<FamilySymbol>()
                    .FirstOrDefault();

                if (panelTagType == null)
                    return "No se encontro un tipo de etiqueta para paneles de muro cortina. Cargue una familia de etiquetas primero.";

                int tagged = 0;
                using (Transaction tx = new Transaction(doc, "Etiquetar Paneles Cortina"))
                {
                    tx.Start();

                    try
                    {
                        foreach (var panel in panels)
                        {
                            try
                            {
                                // Obtener punto de inserción del panel
                                Autodesk.Revit.DB.Location location = panel.Location;
                                XYZ point = null;

                                // The tag point is chosen in order: point location, then curve
                                // midpoint, then the centre of the bounding box in the active
                                // view.
                                if (location is LocationPoint lp)
                                {
                                    point = lp.Point;
                                }
                                else if (location is LocationCurve lc)
                                {
                                    point = lc.Curve.Evaluate(0.5, true);
                                }
                                else
                                {
                                    // Usar bounding box como alternativa
                                    BoundingBoxXYZ bb = panel.get_BoundingBox(activeView);
                                    if (bb != null)
                                    {
                                        // The box centre averages the two corners. For example,
                                        // min (0,0,0) and max (4,2,10) give (2,1,5).
                                        point = (bb.Min + bb.Max) / 2.0;
                                    }
                                    else
                                    {
                                        // A panel with no location and no box in this view is
                                        // skipped without being counted.
                                        continue; // Saltar si no hay punto disponible
                                    }
                                }

                                UV location2d = new UV(point.X, point.Y);

                                // Crear etiqueta
                                IndependentTag tag = IndependentTag.Create(
                                    doc,
                                    activeView.Id,
                                    new Reference(panel),
                                    false,
                                    TagMode.TM_ADDBY_CATEGORY,
                                    TagOrientation.Horizontal,
                                    point
                                );

                                tagged++;
                            }
                            catch (Exception ex)
                            {
                                // A failure on one panel is logged and the loop moves to the next
                                // panel.
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.TagCurtainPanelsAsync", $"[ArchitectureDiscipline] No se pudo etiquetar un panel; se omite: {ex.Message}", ex);
                            }
                        }

                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // An outer failure rolls back every tag in this run, and the error text
                        // is returned instead of the report.
                        tx.RollBack();
                        return $"Error: {ex.Message}";
                    }
                }

                return $"Etiquetado de paneles cortina completado\n\n" +
                       $"Paneles etiquetados: {tagged}\n" +
                       $"Total paneles: {panels.Count}\n" +
                       $"Vista: {activeView.Name}";
            }

            /// <summary>
            /// Adds the prefix "Planta - " to every non-template plan view whose name does not
            /// already start with "Planta".
            /// </summary>
            internal string RenameViews(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                int renamed = 0;

                using (Transaction tx = new Transaction(doc, "Renombrar Vistas"))
                {
                    tx.Start();

                    try
                    {
                        // Templates are excluded so only real views are renamed, and name order
                        // fixes the sequence in which renames are attempted.
                        var views = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewPlan))
                            .Cast<ViewPlan>()
                            .Where(v => !v.IsTemplate)
                            .OrderBy(v => v.Name)
                            .ToList();

                        foreach (var view in views)
                        {
                            string currentName = view.Name;
                            // The prefix test is case-sensitive. "Nivel 1" becomes "Planta - Nivel
                            // 1", "Planta baja" stays, and "planta baja" is still prefixed.
                            // Renamed names begin with "Planta", so a second run renames none of
                            // them again.
                            if (!currentName.StartsWith("Planta"))
                            {
                                string newName = $"Planta - {currentName}";
                                try
                                {
                                    // Setting the name can throw, for example when another view
                                    // already uses it. That view is logged and left unchanged, and
                                    // the other renames still commit.
                                    view.Name = newName;
                                    renamed++;
                                }
                                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.RenameViewsAsync", ex); }
                            }
                        }

                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // An outer error rolls back every rename in this run, and the error text
                        // is returned instead of the count.
                        tx.RollBack();
                        return $"Error: {ex.Message}";
                    }
                }

                return $"Vistas renombradas: {renamed}";
            }

            /// <summary>
            /// Mirrors the template filter used when collecting plan views.
            /// </summary>
            internal bool IsNotTemplate(ViewPlan v) => !v.IsTemplate;

            internal string GetViewName(ViewPlan v) => v.Name;

            /// <summary>
            /// Compares the built-in category of the symbol's category, read through the extension
            /// helper, with a fixed built-in category value. Symbols with no category return false.
            /// </summary>
            internal bool IsFamilySymbolInCategory(FamilySymbol symbol)
            {
                Category category = symbol.Category;
                if (category == null)
                    return false;

                return global::App.BrickEdges.CategoryExtensions.GetBuiltInCategory(category) == (BuiltInCategory)(-2005000);
            }

            /// <summary>
            /// Sums the computed area of every wall in the whole document, not just the active
            /// view, and reports it in square metres. It only reads values, so no transaction is
            /// opened.
            /// </summary>
            internal string CalculateWallArea(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;

                // Get all walls in the document
                List<Wall> walls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .Cast<Wall>()
                    .ToList();

                double totalAreaSquareFeet = 0;
                foreach (Wall wall in walls)
                {
                    try
                    {
                        // The computed host area is read in Revit's internal square feet. Walls
                        // without the parameter add nothing, but they still count in the wall
                        // total.
                        Parameter areaParam = wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        if (areaParam != null)
                            totalAreaSquareFeet += areaParam.AsDouble();
                    }
                    catch (Exception ex)
                    {
                        // A wall whose area cannot be read is logged and left out of the sum, and
                        // the remaining walls are still added.
                        Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CalculateWallAreaAsync", $"[ArchitectureDiscipline] No se pudo leer el área de un muro; se omite del total: {ex.Message}", ex);
                    }
                }

                // The feet-based total is converted once after summing rather than wall by wall.
                double areaM2 = RevitElementHelpers.SquareFeetToSquareMeters(totalAreaSquareFeet);

                // F2 rounds to two decimals, so a total of 123.456 m² prints as 123.46.
                return $"Cálculo de Área de Muros:\nCantidad de muros: {walls.Count}\nÁrea total: {areaM2:F2} m²";
            }
        }
    }
}
