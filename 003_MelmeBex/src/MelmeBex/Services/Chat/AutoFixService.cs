/*
 * Repairs a Revit document in up to four stages that ApplyAutoFixesAsync always runs in the same
 * order. The first stage acts on warnings from a caller-supplied issue list. The second removes
 * walls that share type, endpoints and height. The third deletes printable non-template views that
 * appear on no sheet, and the last is a purge stage. Warning issues are routed by keywords in
 * their titles, and overlap issues are then classified element by element into an OverlapType,
 * each handled by deleting a near-identical twin or nudging the element sideways. Every stage
 * opens its own Transaction on the one stored document, and errors are logged through ErrorLogger
 * and returned as AutoFixedIssue records rather than thrown. All distances are in the API's
 * internal unit of feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services;
using Annotations;
using App.BrickEdges;
using Diagnostics2;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio para aplicar correcciones automaticas a los errores del modelo
    /// </summary>
    public class AutoFixService
    {
        /// <summary>
        /// The single document that every collector, transaction, delete and move in this class
        /// works on; it is set once in the constructor and never replaced, so all stages see each
        /// other's committed edits.
        /// </summary>
        private readonly Document _document;

        /// <summary>
        /// A null document throws ArgumentNullException here, which is why no other method checks
        /// _document before using it.
        /// </summary>
        public AutoFixService(Document document, UIApplication uiApp)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Aplica correcciones automaticas a los warnings del modelo
        /// </summary>
        public async Task<List<AutoFixedIssue>> ApplyAutoFixesAsync(
            List<ModelIssue> issues,
            bool fixWarnings = true,
            bool fixDuplicates = true,
            bool fixUnusedViews = true,
            bool purgeUnused = true)
        {
            // Results from every enabled stage accumulate here in stage order; whatever was added
            // before an exception escaped a stage is still returned to the caller.
            var fixedIssues = new List<AutoFixedIssue>();

            // One try covers all four stages, so an exception that escapes a stage skips the
            // stages after it. The stage methods catch most of their own errors, so in practice
            // this mainly sees a null issues list, which makes Where throw inside FixWarningsAsync
            // before any transaction starts.
            try
            {
                // 1. Corregir warnings
                if (fixWarnings)
                {
                    // Only issues whose Category is Warning and whose CanAutoFix is true are acted
                    // on, and each one gets its own transaction, so one failing issue does not
                    // undo the others.
                    var warningFixes = await FixWarningsAsync(issues);
                    fixedIssues.AddRange(warningFixes);
                }

                // 2. Eliminar duplicados
                if (fixDuplicates)
                {
                    // This stage ignores the issue list and scans every wall in the model; all of
                    // its deletions share one transaction that is committed only if every delete
                    // succeeds.
                    var duplicateFixes = await RemoveDuplicatesAsync();
                    fixedIssues.AddRange(duplicateFixes);
                }

                // 3. Eliminar vistas no utilizadas
                if (fixUnusedViews)
                {
                    // Every view in the model is scanned; a view is removed only if it is not a
                    // template, can be printed and is placed on no sheet.
                    var viewFixes = await RemoveUnusedViewsAsync();
                    fixedIssues.AddRange(viewFixes);
                }

                // 4. Purgar elementos no utilizados
                if (purgeUnused)
                {
                    // Always the last stage when enabled; it adds a record only when its purged
                    // count is above zero.
                    var purgeFixes = await PurgeUnusedAsync();
                    fixedIssues.AddRange(purgeFixes);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller always receives a list,
                // never an exception, from this method.
                ErrorLogger.Error("Chat", "AutoFixService.ApplyAutoFixesAsync",
                    $"Error en auto-fix: {ex.Message}", ex);
            }

            // An empty list can mean that every stage was disabled, that no stage found anything,
            // or that an early exception stopped the run; the list alone does not tell these
            // apart.
            return fixedIssues;
        }

        /// <summary>
        /// Corrige warnings especificos
        /// </summary>
        private async Task<List<AutoFixedIssue>> FixWarningsAsync(List<ModelIssue> issues)
        {
            // Holds the records returned by the helpers and the failure records built in the catch
            // below when an issue throws as a whole.
            var fixed_List = new List<AutoFixedIssue>();

            // ToList takes a snapshot of the matching issues before any model edit, so the loop
            // walks a fixed list. A null issues argument throws here, outside the per-issue try,
            // and reaches the catch in ApplyAutoFixesAsync.
            foreach (var issue in issues.Where(i => i.Category == IssueCategory.Warning && i.CanAutoFix).ToList())
            {
                try
                {
                    // Because each issue has its own transaction, an exception before Commit
                    // leaves this transaction uncommitted, and disposing it rolls back only this
                    // issue's edits while earlier issues stay committed.
                    using var transaction = new Transaction(_document, "Auto-Fix Warning");
                    transaction.Start();

                    // A null result means the title matched none of the known keywords; the
                    // transaction is still committed with no change made and nothing is recorded
                    // for the issue.
                    var fix = await FixSingleWarningAsync(issue);
                    if (fix != null)
                    {
                        fixed_List.Add(fix);
                    }

                    // Commit also runs when the helper returned a record with Success false,
                    // because the helpers catch their own errors and return a failure record
                    // instead of throwing.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Reaching this point means something escaped the helper or the transaction
                    // itself, for example a null Title, which throws on ToLowerInvariant in
                    // FixSingleWarningAsync.
                    ErrorLogger.Error("Chat", "AutoFixService.FixWarningsAsync",
                        $"Error corrigiendo warning: {ex.Message}", ex);
                    // Unlike the helper records, which set a fixed title of their own and no
                    // IssueId, this failure record carries the input issue's Id and Title so the
                    // caller can match it back.
                    fixed_List.Add(new AutoFixedIssue
                    {
                        IssueId = issue.Id,
                        IssueTitle = issue.Title,
                        Success = false,
                        ErrorMessage = ex.Message
                    });
                }
            }

            return fixed_List;
        }

        /// <summary>
        /// Corrige un warning individual
        /// </summary>
        private async Task<AutoFixedIssue?> FixSingleWarningAsync(ModelIssue issue)
        {
            // Lower-casing makes the keyword tests case-insensitive: a title of "Duplicate Mark
            // Values" becomes "duplicate mark values" and matches the first branch below.
            var title = issue.Title.ToLowerInvariant();

            // The keyword tests run in this order and the first match wins, so a title containing
            // both "duplicate" and "overlap" goes to duplicate removal and never reaches
            // FixOverlapsAsync.
            if (title.Contains("identical") || title.Contains("duplicate"))
            {
                // Every affected id except the first one listed is deleted, leaving one survivor
                // in the model.
                return await RemoveDuplicateElementsAsync(issue.AffectedElementIds);
            }

            if (title.Contains("unplaced"))
            {
                // Every affected id is deleted here; unlike the duplicate branch, no survivor is
                // kept.
                return await RemoveUnplacedElementsAsync(issue.AffectedElementIds);
            }

            if (title.Contains("overlap"))
            {
                // Each affected element is classified and handled on its own, and a single record
                // summarises the outcome for all of them.
                return await FixOverlapsAsync(issue.AffectedElementIds);
            }

            // Titles without any of the three keywords end here, and FixWarningsAsync records
            // nothing for them.
            return null;
        }

        /// <summary>
        /// Busca elementos duplicados basados en geometría y propiedades
        /// </summary>
        private List<ElementId> FindDuplicateWalls()
        {
            // Ids of walls to delete; it stays empty if collection or grouping throws, since that
            // error is only logged.
            var duplicates = new List<ElementId>();

            try
            {
                // Takes every Wall instance in the document, whatever view or level it belongs to.
                var walls = new FilteredElementCollector(_document)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .ToList();

                // Agrupar por propiedades similares
                var groupedWalls = walls.GroupBy(w => new
                {
                    TypeId = w.GetTypeId(),
                    Location = GetWallLocationLine(w),
                    Height = GetWallHeight(w)
                }).Where(g => g.Count() > 1);

                // The grouping key is the wall's type id, the text of its two endpoints and its
                // user height, and anonymous-type equality compares all three, so walls group only
                // when every part matches. Example: three walls of one type, each from (0,0,0) to
                // (10,0,0) and 10 ft high, form one group; Skip(1) keeps the first in collector
                // order and returns the other two ids. A wall drawn in the reverse direction gives
                // a different endpoint string and lands in a different group.
                foreach (var group in groupedWalls)
                {
                    // Mantener el primer elemento, eliminar duplicados después
                    duplicates.AddRange(group.Skip(1).Select(w => w.Id));
                }
            }
            catch (Exception ex)
            {
                // Logging here leaves duplicates as collected so far, which is empty when the
                // failure came from the collector or grouping.
                ErrorLogger.Error("Chat", "AutoFixService.FindDuplicateWalls",
                    $"Error buscando muros duplicados: {ex.Message}", ex);
            }

            // RemoveDuplicatesAsync deletes every id returned, so each group must contribute all
            // of its walls but one.
            return duplicates;
        }

        /// <summary>
        /// Builds a text key from the start and end points of the wall's location curve using XYZ's
        /// string form, so two walls match only when both endpoint strings are equal and in the
        /// same order.
        /// </summary>
        private string GetWallLocationLine(Wall wall)
        {
            try
            {
                var locationCurve = wall.Location as LocationCurve;
                var curve = locationCurve?.Curve;
                // Walls without a LocationCurve, or whose Curve is null, get the empty key instead
                // of throwing.
                if (curve == null) return "";

                var start = curve.GetEndPoint(0);
                var end = curve.GetEndPoint(1);
                return $"{start}-{end}";
            }
            catch
            {
                // Any exception while reading the curve also yields the empty key, so grouping in
                // FindDuplicateWalls continues for the remaining walls.
                return "";
            }
        }

        /// <summary>
        /// Reads the user-set wall height parameter, in feet; a missing parameter or an exception
        /// both give 0, so walls lacking the parameter compare equal on height.
        /// </summary>
        private double GetWallHeight(Wall wall)
        {
            try
            {
                var heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                return heightParam?.AsDouble() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Verifica si una vista está colocada en algún plano
        /// </summary>
        private bool IsViewOnSheet(Autodesk.Revit.DB.View view)
        {
            // Walks every sheet and each of its viewports, comparing the viewport's ViewId with
            // the given view, and stops at the first match. RemoveUnusedViewsAsync calls this once
            // per view, so the work grows with the number of views times the number of viewports.
            try
            {
                var sheets = new FilteredElementCollector(_document)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>();

                foreach (var sheet in sheets)
                {
                    var viewportIds = sheet.GetAllViewports();
                    foreach (var viewportId in viewportIds)
                    {
                        // Ids that do not resolve to a Viewport give null and are skipped rather
                        // than compared.
                        var viewport = _document.GetElement(viewportId) as Viewport;
                        if (viewport != null && viewport.ViewId == view.Id)
                        {
                            return true;
                        }
                    }
                }
                if (new FilteredElementCollector(_document)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Any(s => s.ScheduleId == view.Id))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // Any error is treated as not placed on a sheet, which makes the view a deletion
                // candidate in RemoveUnusedViewsAsync.
                return false;
            }
        }

        /// <summary>
        /// Elimina elementos duplicados
        /// </summary>
        private async Task<AutoFixedIssue> RemoveDuplicateElementsAsync(List<int> elementIds)
        {
            // Runs inside the per-issue transaction opened by FixWarningsAsync; each int id from
            // the issue is converted with ElementIdConverter.ToElementId before deletion.
            try
            {
                var idsToDelete = elementIds.Select(id => ElementIdConverter.ToElementId(id)).ToList();

                // Si hay más de 1, eliminar todos excepto el primero
                if (idsToDelete.Count > 1)
                {
                    // Dropping index 0 keeps the first id listed in the issue as the survivor:
                    // with ids [101, 102, 103], only 102 and 103 are deleted.
                    idsToDelete.RemoveAt(0);
                    // All remaining ids go to one Delete call; if it throws, the catch below
                    // returns a failure record instead of propagating.
                    _document.Delete(idsToDelete);
                }
                else
                {
                    idsToDelete.Clear();
                }

                // The reported count and ModifiedElementIds are taken from idsToDelete as it
                // stands at this point, converted back to ints with
                // ModelExtensions.ElementIdToInt.
                return await Task.FromResult(new AutoFixedIssue
                {
                    IssueTitle = "Elementos duplicados",
                    FixApplied = $"Eliminados {idsToDelete.Count} elementos duplicados",
                    ModifiedElementIds = idsToDelete.Select(id => ModelExtensions.ElementIdToInt(id)).ToList(),
                    Success = true
                });
            }
            catch (Exception ex)
            {
                // Returning a failure record instead of throwing means FixWarningsAsync still
                // commits its surrounding transaction for this issue.
                return new AutoFixedIssue
                {
                    IssueTitle = "Elementos duplicados",
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Elimina elementos no colocados
        /// </summary>
        private async Task<AutoFixedIssue> RemoveUnplacedElementsAsync(List<int> elementIds)
        {
            // Deletes every listed element in one call, with no survivor kept, inside the
            // per-issue transaction opened by FixWarningsAsync.
            try
            {
                // Each int id from the issue is converted to an ElementId before the Delete call.
                var idsToDelete = elementIds.Select(id => ElementIdConverter.ToElementId(id)).ToList();
                _document.Delete(idsToDelete);

                // The report echoes the caller's own int ids and their count rather than reading
                // anything back from the document.
                return await Task.FromResult(new AutoFixedIssue
                {
                    IssueTitle = "Elementos sin colocar",
                    FixApplied = $"Eliminados {elementIds.Count} elementos sin colocar",
                    ModifiedElementIds = elementIds,
                    Success = true
                });
            }
            catch (Exception ex)
            {
                // Any failure in conversion or deletion is returned as a record with Success
                // false, and the surrounding transaction is still committed.
                return new AutoFixedIssue
                {
                    IssueTitle = "Elementos sin colocar",
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Determina el tipo de solapamiento basado en las categorías de los elementos
        /// </summary>
        private OverlapType DetermineOverlapType(Element element)
        {
            // Classifies an element by its category so that FixOverlapsAsync can route it to a
            // handler. Each test accepts either a built-in category match or an English or Spanish
            // fragment of the lower-cased category name, and the tests run in a fixed order where
            // the first match wins. Example: a category named "Walls" becomes "walls", contains
            // "wall" and yields WallOverWall before any later test runs.
            try
            {
                var category = element.Category;
                // An element without a category yields None, which FixOverlapsAsync reports as an
                // unknown overlap type and leaves unchanged.
                if (category == null) return OverlapType.None;

                // Name fragments are plain substring tests, so because the tests are ordered, any
                // category name containing a word from an earlier branch is classified there even
                // if a later branch would also match; for instance "cable trays" contains "cable"
                // and yields CableOverlap.
                var categoryName = category.Name.ToLowerInvariant();
                // The built-in category from CategoryExtensions.GetBuiltInCategory is compared
                // against the BuiltInCategory enum values in each test, as a second route
                // alongside the name fragments.
                var builtInCategory = CategoryExtensions.GetBuiltInCategory(category);

                // Muros - comparar con BuiltInCategory.OST_Walls (-2000011)
                if (categoryName.Contains("wall") || categoryName.Contains("muro") || 
                    builtInCategory == BuiltInCategory.OST_Walls)
                    return OverlapType.WallOverWall;

                // Habitaciones - comparar con BuiltInCategory.OST_Rooms (-2000160)
                if (categoryName.Contains("room") || categoryName.Contains("habitaci") || 
                    builtInCategory == BuiltInCategory.OST_Rooms)
                    return OverlapType.RoomOverlap;

                // Puertas y ventanas - comparar con BuiltInCategory.OST_Doors (-2000023) y OST_Windows (-2000014)
                if (categoryName.Contains("door") || categoryName.Contains("window") || 
                    categoryName.Contains("puerta") || categoryName.Contains("ventana") ||
                    builtInCategory == BuiltInCategory.OST_Doors || builtInCategory == BuiltInCategory.OST_Windows)
                    return OverlapType.DoorWindowOverlap;

                // Estructura (columnas, vigas) - comparar con BuiltInCategory.OST_StructuralColumns (-2001330) y OST_StructuralFraming (-2001320)
                if (categoryName.Contains("column") || categoryName.Contains("beam") || 
                    categoryName.Contains("columna") || categoryName.Contains("viga") ||
                    builtInCategory == BuiltInCategory.OST_StructuralColumns || builtInCategory == BuiltInCategory.OST_StructuralFraming)
                    return OverlapType.ColumnBeamOverlap;

                // MEP - Ductos - comparar con BuiltInCategory.OST_DuctCurves (-2008000) y OST_FlexDuctCurves (-2008020)
                if (categoryName.Contains("duct") || categoryName.Contains("ducto") ||
                    builtInCategory == BuiltInCategory.OST_DuctCurves || builtInCategory == BuiltInCategory.OST_FlexDuctCurves)
                    return OverlapType.DuctOverlap;

                // MEP - Equipos mecánicos - comparar con BuiltInCategory.OST_MechanicalEquipment (-2001140)
                if (categoryName.Contains("mechanical equipment") || 
                    categoryName.Contains("equipo mecanico") || 
                    categoryName.Contains("air handling") ||
                    builtInCategory == BuiltInCategory.OST_MechanicalEquipment)
                    return OverlapType.MechanicalEquipmentOverlap;

                // MEP - Difusores - comparar con BuiltInCategory.OST_DuctTerminal (-2008013)
                if (categoryName.Contains("air terminal") || 
                    categoryName.Contains("difusor") ||
                    categoryName.Contains("rejilla") ||
                    builtInCategory == BuiltInCategory.OST_DuctTerminal)
                    return OverlapType.AirTerminalOverlap;

                // MEP - Cables/Conduits - comparar con BuiltInCategory.OST_Conduit (-2008132) y OST_CableTray (-2008130)
                if (categoryName.Contains("conduit") || 
                    categoryName.Contains("cable") || 
                    categoryName.Contains("cableway") ||
                    builtInCategory == BuiltInCategory.OST_Conduit ||
                    builtInCategory == BuiltInCategory.OST_CableTray)
                    return OverlapType.CableOverlap;

                // MEP - Equipos eléctricos - comparar con BuiltInCategory.OST_ElectricalEquipment (-2001040)
                if (categoryName.Contains("electrical equipment") || 
                    categoryName.Contains("panel") || 
                    categoryName.Contains("transformer") ||
                    categoryName.Contains("equipo electrico") ||
                    builtInCategory == BuiltInCategory.OST_ElectricalEquipment)
                    return OverlapType.ElectricalEquipmentOverlap;

                // MEP - Luminarias - comparar con BuiltInCategory.OST_LightingFixtures (-2001120)
                if (categoryName.Contains("lighting") || 
                    categoryName.Contains("luminaria") ||
                    (categoryName.Contains("fixture") && !categoryName.Contains("plumbing") &&
                     !categoryName.Contains("sanitario") && builtInCategory != BuiltInCategory.OST_PlumbingFixtures) ||
                    builtInCategory == BuiltInCategory.OST_LightingFixtures)
                    return OverlapType.LightingFixtureOverlap;

                // MEP - Tuberías - comparar con BuiltInCategory.OST_PipeCurves (-2008044) y OST_FlexPipeCurves (-2008050)
                if ((categoryName.Contains("pipe") && !categoryName.Contains("accessor") &&
                     builtInCategory != BuiltInCategory.OST_PipeAccessory) || 
                    categoryName.Contains("tuberia") ||
                    builtInCategory == BuiltInCategory.OST_PipeCurves ||
                    builtInCategory == BuiltInCategory.OST_FlexPipeCurves)
                    return OverlapType.PipeOverlap;

                // MEP - Fixture sanitario - comparar con BuiltInCategory.OST_PlumbingFixtures (-2001160)
                if (categoryName.Contains("plumbing fixture") || 
                    categoryName.Contains("fixture sanitario") ||
                    categoryName.Contains("sink") || 
                    categoryName.Contains("toilet") ||
                    categoryName.Contains("lavabo") ||
                    builtInCategory == BuiltInCategory.OST_PlumbingFixtures)
                    return OverlapType.PlumbingFixtureOverlap;

                // MEP - Valvulas - comparar con BuiltInCategory.OST_PipeAccessory (-2008055)
                if (categoryName.Contains("valve") || categoryName.Contains("valvula") ||
                    builtInCategory == BuiltInCategory.OST_PipeAccessory)
                    return OverlapType.ValveOverlap;

                // Si es un solapamiento menor por intersección mínima
                if (IsMinorOverlap(element))
                    return OverlapType.MinorOverlap;

                // Por defecto, es un solapamiento crítico
                return OverlapType.CriticalOverlap;
            }
            catch
            {
                // Any exception during classification, for example while reading the category
                // name, gives None, so the element is reported as an unknown type and left
                // unchanged.
                return OverlapType.None;
            }
        }

        /// <summary>
        /// Determina si es un solapamiento menor (intersección mínima)
        /// </summary>
        private bool IsMinorOverlap(Element element)
        {
            // Reached only for elements whose category matched none of the named branches. It
            // takes the element's model bounding box (a null view), finds other elements of the
            // same category whose boxes intersect it, and reports a minor overlap if any of their
            // centers lies within 0.0164 ft; otherwise the element is classed as critical.
            try
            {
                // Obtener elementos en la misma ubicación
                var boundingBox = element.get_BoundingBox(null);
                // An element with no model bounding box cannot be compared, so it returns false
                // and ends up as CriticalOverlap.
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // The element itself is excluded by id, and only neighbours of the same category
                // count, so a wall touching a generic model cannot make that model minor.
                var elementsInSameArea = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .Where(e => e.Id != element.Id && e.Category?.Id == element.Category?.Id)
                    .ToList();

                // Verificar distancia mínima entre elementos (menos de 5mm = mínimo)
                foreach (var otherElement in elementsInSameArea)
                {
                    var otherBoundingBox = otherElement.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.0164 ft times 304.8 gives about 5.0 mm. Example: two centers 3 mm apart
                    // are about 0.0098 ft apart, below the limit, so the method returns true at
                    // that neighbour. Because the test uses centers, two boxes of very different
                    // sizes that share a center also count as minor.
                    if (distance < 0.0164) // 5mm en pies
                    {
                        return true; // Solapamiento menor
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calcula la distancia mínima entre dos bounding boxes
        /// </summary>
        private double CalculateMinimumDistance(BoundingBoxXYZ bbox1, BoundingBoxXYZ bbox2)
        {
            // Simplificado: calcular distancia entre centros
            var center1 = (bbox1.Min + bbox1.Max) / 2;
            // Takes the midpoint of each box's Min and Max corners and returns the straight-line
            // distance between the two midpoints. Example: boxes from (0,0,0) to (2,2,2) and from
            // (1,0,0) to (3,2,2) have centers (1,1,1) and (2,1,1), so the result is 1 ft even
            // though the boxes overlap. Every distance threshold in the handlers below is
            // therefore a center-to-center limit.
            var center2 = (bbox2.Min + bbox2.Max) / 2;
            return center1.DistanceTo(center2);
        }

        /// <summary>
        /// Verifica si dos curvas son similares (mismo eje)
        /// </summary>
        private bool AreCurvesSimilar(Curve curve1, Curve curve2, double tolerance)
        {
            // Compares endpoints pairwise in order, start with start and end with end, and
            // requires both distances to be under the tolerance. A curve drawn in the opposite
            // direction has its start near the other curve's end, so it is not similar. Example
            // with tolerance 0.01 ft: starts 0.004 ft apart and ends 0.02 ft apart gives false.
            try
            {
                var start1 = curve1.GetEndPoint(0);
                var end1 = curve1.GetEndPoint(1);
                var start2 = curve2.GetEndPoint(0);
                var end2 = curve2.GetEndPoint(1);

                // Verificar si los extremos están cerca
                var distStart = start1.DistanceTo(start2);
                var distEnd = end1.DistanceTo(end2);

                // Only endpoints are compared, so two arcs sharing both ends but bulging
                // differently still count as similar.
                return distStart < tolerance && distEnd < tolerance;
            }
            catch
            {
                // Any error gives false, which sends the calling handler on to its move step
                // instead of a deletion.
                return false;
            }
        }

        /// <summary>
        /// Calcula un offset perpendicular a una curva
        /// </summary>
        private XYZ? CalculatePerpendicularOffset(Curve curve, double offset)
        {
            // Uses only the two endpoints, so for an arc the direction is its chord. The unit
            // direction is turned 90 degrees counter-clockwise in plan, (x, y) to (-y, x), with Z
            // dropped and the result renormalised, so the offset is always horizontal. Example: a
            // line from (0,0,0) to (10,0,0) with offset 0.0833 gives direction (1,0,0),
            // perpendicular (0,1,0) and a returned vector (0, 0.0833, 0).
            try
            {
                var start = curve.GetEndPoint(0);
                var end = curve.GetEndPoint(1);

                // Calcular vector de la curva
                var direction = (end - start).Normalize();

                // Calcular vector perpendicular (en plano XY)
                var perpendicular = new XYZ(-direction.Y, direction.X, 0).Normalize();

                return perpendicular * offset;
            }
            catch
            {
                // Errors give null; every caller checks for null and then reports the element as
                // not corrected.
                return null;
            }
        }

        /// <summary>
        /// Corrige solapamientos automáticamente basado en tipo
        /// </summary>
        private async Task<AutoFixedIssue> FixOverlapsAsync(List<int> elementIds)
        {
            // Runs inside the per-issue transaction opened by FixWarningsAsync, so all moves and
            // deletions for this issue are committed together.
            try
            {
                // Each int id is resolved to an element and ids that no longer exist in the
                // document are dropped.
                var elements = elementIds
                    .Select(id => _document.GetElement(ElementIdConverter.ToElementId(id)))
                    .Where(e => e != null)
                    .ToList();

                // If nothing resolves, because the list was empty or every id was missing, a
                // failure record is returned without touching the model.
                if (!elements.Any())
                {
                    return new AutoFixedIssue
                    {
                        IssueTitle = "Solapamientos",
                        FixApplied = "No se encontraron elementos para corregir",
                        Success = false,
                        ErrorMessage = "Lista de elementos vacia"
                    };
                }

                // fixedCount, modifiedIds and fixDescriptions build the single summary record;
                // descriptions are also collected for elements that are reported rather than
                // corrected.
                int fixedCount = 0;
                var modifiedIds = new List<int>();
                var fixDescriptions = new List<string>();

                foreach (var element in elements)
                {
                    try
                    {
                        // Each element is classified on its own, so a mixed list of walls and
                        // pipes sends each element to its own handler.
                        var overlapType = DetermineOverlapType(element);
                        bool fixed_One = false;

                        switch (overlapType)
                        {
                            case OverlapType.WallOverWall:
                                // The as casts give null when the element's runtime type differs,
                                // and every handler returns false on null, so such an element is
                                // counted as not corrected without any description being added.
                                fixed_One = await FixWallOverlapAsync(element as Wall);
                                break;

                            case OverlapType.RoomOverlap:
                                fixed_One = await FixRoomOverlapAsync(element as SpatialElement);
                                break;

                            case OverlapType.DoorWindowOverlap:
                                fixed_One = await FixDoorWindowOverlapAsync(element as FamilyInstance);
                                break;

                            case OverlapType.ColumnBeamOverlap:
                                // The structural, duct, cable, pipe and valve handlers take the
                                // plain Element, since they need only its location, bounding box
                                // and category.
                                fixed_One = await FixStructuralOverlapAsync(element);
                                break;

                            case OverlapType.DuctOverlap:
                                fixed_One = await FixDuctOverlapAsync(element);
                                break;

                            case OverlapType.MechanicalEquipmentOverlap:
                                fixed_One = await FixMechanicalEquipmentOverlapAsync(element as FamilyInstance);
                                break;

                            case OverlapType.AirTerminalOverlap:
                                fixed_One = await FixAirTerminalOverlapAsync(element as FamilyInstance);
                                break;

                            case OverlapType.CableOverlap:
                                fixed_One = await FixCableOverlapAsync(element);
                                break;

                            case OverlapType.ElectricalEquipmentOverlap:
                                fixed_One = await FixElectricalEquipmentOverlapAsync(element as FamilyInstance);
                                break;

                            case OverlapType.LightingFixtureOverlap:
                                fixed_One = await FixLightingFixtureOverlapAsync(element as FamilyInstance);
                                break;

                            case OverlapType.PipeOverlap:
                                fixed_One = await FixPipeOverlapAsync(element);
                                break;

                            case OverlapType.PlumbingFixtureOverlap:
                                fixed_One = await FixPlumbingFixtureOverlapAsync(element as FamilyInstance);
                                break;

                            case OverlapType.ValveOverlap:
                                fixed_One = await FixValveOverlapAsync(element);
                                break;

                            case OverlapType.MinorOverlap:
                                fixed_One = await FixMinorOverlapAsync(element);
                                break;

                            // The element is left untouched; only a note with its category name
                            // and id is added to the summary.
                            case OverlapType.CriticalOverlap:
                                // No se pueden corregir solapamientos críticos automáticamente
                                fixDescriptions.Add($"Solapamiento critico detectado en {element.Category?.Name} " +
                                    $"(ID: {ModelExtensions.ElementIdToInt(element.Id)}) - Requiere revision manual");
                                break;

                            default:
                                // Reached for None, which comes from a missing category or a
                                // classification error; the element is left unchanged.
                                fixDescriptions.Add($"Tipo de solapamiento desconocido en {element.Category?.Name} " +
                                    $"(ID: {ModelExtensions.ElementIdToInt(element.Id)})");
                                break;
                        }

                        // Only a handler returning true counts: the element's id and a short note
                        // are recorded, and handlers that find nothing to do add no note at all.
                        if (fixed_One)
                        {
                            fixedCount++;
                            modifiedIds.Add(ModelExtensions.ElementIdToInt(element.Id));
                            fixDescriptions.Add($"Corregido: {element.Category?.Name} (ID: {ModelExtensions.ElementIdToInt(element.Id)})");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per element lets the remaining elements still be handled after
                        // one of them throws.
                        ErrorLogger.Error("Chat", "AutoFixService.FixOverlapsAsync",
                            $"Error corrigiendo solapamiento en elemento {element.Id}: {ex.Message}", ex);
                        fixDescriptions.Add($"Error en {element.Category?.Name} (ID: {ModelExtensions.ElementIdToInt(element.Id)}): {ex.Message}");
                    }
                }

                // Example: with three resolved elements of which two were corrected, the text
                // begins "Corregidos 2 de 3 solapamientos." followed by one note per line; with
                // none corrected the other header is used with the same notes.
                var fixApplied = fixedCount > 0
                    ? $"Corregidos {fixedCount} de {elements.Count} solapamientos.\n{string.Join("\n", fixDescriptions)}"
                    : $"No se pudieron corregir automaticamente los solapamientos.\n{string.Join("\n", fixDescriptions)}";

                // Success is true whenever at least one element was corrected, even if others
                // still need manual review; ErrorMessage is set only when none were.
                return await Task.FromResult(new AutoFixedIssue
                {
                    IssueTitle = "Solapamientos",
                    FixApplied = fixApplied,
                    ModifiedElementIds = modifiedIds,
                    Success = fixedCount > 0,
                    ErrorMessage = fixedCount == 0 ? "Algunos solapamientos requieren correccion manual" : null
                });
            }
            catch (Exception ex)
            {
                // Errors outside the per-element loop, such as in resolving ids, end here as a
                // failed record.
                return new AutoFixedIssue
                {
                    IssueTitle = "Solapamientos",
                    FixApplied = "Error al intentar corregir solapamientos",
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Corrige solapamiento de muros
        /// </summary>
        private async Task<bool> FixWallOverlapAsync(Wall? wall)
        {
            // A null here also covers elements that reached this handler but were not Wall
            // instances.
            if (wall == null) return false;

            try
            {
                // Walls without a location curve cannot be compared or moved along a line, so they
                // are reported as not corrected.
                var locationCurve = wall.Location as LocationCurve;
                if (locationCurve == null) return false;
                var curve = locationCurve.Curve;

                var boundingBox = wall.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Candidates are other walls of the same type whose bounding boxes intersect this
                // wall's box.
                var overlappingWalls = new FilteredElementCollector(_document)
                    .OfClass(typeof(Wall))
                    .WherePasses(filter)
                    .Cast<Wall>()
                    .Where(w => w.Id != wall.Id && w.GetTypeId() == wall.GetTypeId())
                    .ToList();

                // With no same-type neighbour the wall is left as it is and false is returned.
                if (!overlappingWalls.Any()) return false;

                foreach (var otherWall in overlappingWalls)
                {
                    var otherLocationCurve = otherWall.Location as LocationCurve;
                    if (otherLocationCurve == null) continue;
                    var otherCurve = otherLocationCurve.Curve;

                    // Verificar si los muros están en la misma posición
                    if (AreCurvesSimilar(curve, otherCurve, 0.01))
                    {
                        // Eliminar el muro duplicado
                        _document.Delete(wall.Id);
                        return true;
                    }
                }

                // Si no hay duplicado exacto, mover ligeramente uno de ellos
                var offset = CalculatePerpendicularOffset(curve, 0.0833); // ~1 pulgada de offset
                // With neighbours but no matching twin, the wall is shifted 0.0833 ft (about 1
                // inch) sideways in plan; a wall running along +X moves by (0, 0.0833, 0) toward
                // +Y.
                if (offset != null)
                {
                    ElementTransformUtils.MoveElement(_document, wall.Id, offset);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixWallOverlapAsync",
                    $"Error corrigiendo muro: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de habitaciones
        /// </summary>
        private async Task<bool> FixRoomOverlapAsync(SpatialElement? room)
        {
            // A null here also covers elements that were not SpatialElement instances.
            if (room == null) return false;

            try
            {
                // A room with no location is treated as unplaced and deleted outright.
                var roomLocation = room.Location;

                // Si la habitación no está colocada, eliminarla
                if (roomLocation == null)
                {
                    _document.Delete(room.Id);
                    return true;
                }

                // Verificar si es una habitación duplicada
                var areaParam = room.get_Parameter(BuiltInParameter.ROOM_AREA);
                // ROOM_AREA is read in square feet. Under 1 sq ft (about 0.093 square metres) the
                // room is deleted: an area of 0 is removed, while a 150 sq ft room is kept and
                // false is returned.
                if (areaParam != null)
                {
                    var area = areaParam.AsDouble();
                    // Si el área es muy pequeña o cero, eliminar
                    if (area < 1.0)
                    {
                        _document.Delete(room.Id);
                        return true;
                    }
                }

                // A placed room with a usable area is not changed, and the element is reported as
                // not corrected.
                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixRoomOverlapAsync",
                    $"Error corrigiendo habitacion: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento puerta/ventana
        /// </summary>
        private async Task<bool> FixDoorWindowOverlapAsync(FamilyInstance? instance)
        {
            // A null here also covers elements that were not FamilyInstance objects.
            if (instance == null) return false;

            try
            {
                // Obtener el host de la puerta/ventana
                var hostId = instance.Host?.Id;
                // Instances without a host return false before any search, since the candidates
                // are limited to the same host.
                if (hostId == null) return false;

                var boundingBox = instance.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Candidates are other family instances whose boxes intersect this one and that
                // share its host.
                var overlappingInstances = new FilteredElementCollector(_document)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(filter)
                    .Cast<FamilyInstance>()
                    .Where(fi => fi.Id != instance.Id && fi.Host?.Id == hostId)
                    .ToList();

                // Verificar si son puertas/ventanas idénticas
                foreach (var otherInstance in overlappingInstances)
                {
                    var otherBoundingBox = otherInstance.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.0833 ft is about 1 inch between centers. Both a center distance below that
                    // and the same Symbol are required, and the instance passed in is the one
                    // deleted; a close neighbour of a different type is skipped and the loop
                    // continues.
                    if (distance < 0.0833) // 0.0833 pies = ~1 pulgada
                    {
                        // Verificar si son del mismo tipo
                        if (instance.Symbol.Id == otherInstance.Symbol.Id)
                        {
                            // Eliminar la duplicada
                            _document.Delete(instance.Id);
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixDoorWindowOverlapAsync",
                    $"Error corrigiendo puerta/ventana: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento estructural (columnas, vigas)
        /// </summary>
        private async Task<bool> FixStructuralOverlapAsync(Element element)
        {
            // Works on any element routed here as a column or beam, using only its bounding box,
            // category and type.
            if (element == null) return false;

            try
            {
                var boundingBox = element.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Candidates must intersect this element's box and share both its category and its
                // type id.
                var overlappingElements = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .Where(e => e.Id != element.Id &&
                               e.Category?.Id == element.Category?.Id &&
                               e.GetTypeId() == element.GetTypeId())
                    .ToList();

                foreach (var other in overlappingElements)
                {
                    var otherBoundingBox = other.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    // Verificar si están exactamente en la misma posición
                    var center1 = (boundingBox.Min + boundingBox.Max) / 2;
                    var center2 = (otherBoundingBox.Min + otherBoundingBox.Max) / 2;
                    var distance = center1.DistanceTo(center2);

                    // 0.1 ft is 1.2 inches between box centers; the first neighbour inside it
                    // causes this element, not the neighbour, to be deleted.
                    if (distance < 0.1) // 0.1 pies de tolerancia
                    {
                        // Eliminar el duplicado
                        _document.Delete(element.Id);
                        return true;
                    }
                }

                // No matching neighbour leaves the element unchanged and false is returned.
                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixStructuralOverlapAsync",
                    $"Error corrigiendo elemento estructural: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de ductos
        /// </summary>
        private async Task<bool> FixDuctOverlapAsync(Element duct)
        {
            // Ducts without a location curve return false before any search.
            if (duct == null) return false;

            try
            {
                var locationCurve = duct.Location as LocationCurve;
                if (locationCurve == null) return false;
                var curve = locationCurve.Curve;

                var boundingBox = duct.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Only rigid-duct category elements are candidates, so an element routed here as a
                // flex duct is compared only against rigid ducts.
                var overlappingDucts = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .Where(e => e.Id != duct.Id && e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_DuctCurves)
                    .ToList();

                // With no candidate the duct is left unchanged.
                if (!overlappingDucts.Any()) return false;

                // Verificar si los ductos están en la misma posición
                foreach (var otherDuct in overlappingDucts)
                {
                    var otherLocationCurve = otherDuct.Location as LocationCurve;
                    if (otherLocationCurve == null) continue;
                    var otherCurve = otherLocationCurve.Curve;

                    // Endpoints within 0.01 ft, in the same order, mark a twin; this duct is
                    // deleted and the neighbour kept.
                    if (AreCurvesSimilar(curve, otherCurve, 0.01))
                    {
                        // Eliminar el ducto duplicado
                        _document.Delete(duct.Id);
                        return true;
                    }
                }

                // Si no son iguales, mover ligeramente
                var offset = new XYZ(0, 0, 0.1667); // ~2 pulgadas de offset vertical para ductos
                // Unlike the wall, cable and pipe handlers, the shift is vertical: 0.1667 ft
                // (about 2 inches) upward along Z, whatever the duct's direction. It runs whenever
                // a candidate exists but none is a twin, and the method then returns true.
                ElementTransformUtils.MoveElement(_document, duct.Id, offset);
                
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixDuctOverlapAsync",
                    $"Error corrigiendo ducto: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de equipo mecánico
        /// </summary>
        private async Task<bool> FixMechanicalEquipmentOverlapAsync(FamilyInstance? equipment)
        {
            // A null here also covers elements that were not FamilyInstance objects.
            if (equipment == null) return false;

            try
            {
                var boundingBox = equipment.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // The same-symbol requirement is applied in the query itself, so only instances of
                // the identical family type are compared.
                var overlappingEquipment = new FilteredElementCollector(_document)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(filter)
                    .Cast<FamilyInstance>()
                    .Where(e => e.Id != equipment.Id && 
                               e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_MechanicalEquipment &&
                               e.Symbol.Id == equipment.Symbol.Id)
                    .ToList();

                foreach (var otherEquipment in overlappingEquipment)
                {
                    var otherBoundingBox = otherEquipment.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.5 ft is 6 inches between centers; the first match deletes this equipment
                    // instance.
                    if (distance < 0.5) // 0.5 pies = ~6 pulgadas
                    {
                        // Eliminar el duplicado
                        _document.Delete(equipment.Id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixMechanicalEquipmentOverlapAsync",
                    $"Error corrigiendo equipo mecanico: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de difusor/terminal de aire
        /// </summary>
        private async Task<bool> FixAirTerminalOverlapAsync(FamilyInstance? terminal)
        {
            // A null here also covers elements that were not FamilyInstance objects.
            if (terminal == null) return false;

            try
            {
                var boundingBox = terminal.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                var overlappingTerminals = new FilteredElementCollector(_document)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(filter)
                    .Cast<FamilyInstance>()
                    .Where(e => e.Id != terminal.Id && 
                               e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_DuctTerminal)
                    .ToList();

                foreach (var otherTerminal in overlappingTerminals)
                {
                    var otherBoundingBox = otherTerminal.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // Here the same-symbol test sits in the loop rather than the query; a close
                    // terminal of a different type is skipped and the loop continues.
                    if (distance < 0.5 && terminal.Symbol.Id == otherTerminal.Symbol.Id) // 0.5 pies
                    {
                        // Eliminar el duplicado
                        _document.Delete(terminal.Id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixAirTerminalOverlapAsync",
                    $"Error corrigiendo difusor: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de cables/conduits
        /// </summary>
        private async Task<bool> FixCableOverlapAsync(Element cable)
        {
            // Elements without a location curve return false before any search.
            if (cable == null) return false;

            try
            {
                var locationCurve = cable.Location as LocationCurve;
                if (locationCurve == null) return false;
                var curve = locationCurve.Curve;

                var boundingBox = cable.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Conduits and cable trays are searched together, so a conduit can match a cable
                // tray as its twin when the endpoints line up.
                var overlappingCables = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .Where(e => e.Id != cable.Id && e.Category != null &&
                               (CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_Conduit ||
                                CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_CableTray))
                    .ToList();

                if (!overlappingCables.Any()) return false;

                foreach (var otherCable in overlappingCables)
                {
                    var otherLocationCurve = otherCable.Location as LocationCurve;
                    if (otherLocationCurve == null) continue;
                    var otherCurve = otherLocationCurve.Curve;

                    // Endpoints within 0.01 ft, in the same order, delete this element and keep
                    // the neighbour.
                    if (AreCurvesSimilar(curve, otherCurve, 0.01))
                    {
                        // Eliminar el duplicado
                        _document.Delete(cable.Id);
                        return true;
                    }
                }

                // Si no son iguales, mover ligeramente
                var offset = CalculatePerpendicularOffset(curve, 0.25); // 0.25 pies
                // Otherwise the element shifts 0.25 ft (3 inches) sideways in plan, further than
                // the 1-inch wall and 2-inch pipe shifts.
                if (offset != null)
                {
                    ElementTransformUtils.MoveElement(_document, cable.Id, offset);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixCableOverlapAsync",
                    $"Error corrigiendo cable/conduit: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de equipo eléctrico
        /// </summary>
        private async Task<bool> FixElectricalEquipmentOverlapAsync(FamilyInstance? equipment)
        {
            // A null here also covers elements that were not FamilyInstance objects.
            if (equipment == null) return false;

            try
            {
                var boundingBox = equipment.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                var overlappingEquipment = new FilteredElementCollector(_document)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(filter)
                    .Cast<FamilyInstance>()
                    .Where(e => e.Id != equipment.Id && 
                               e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_ElectricalEquipment)
                    .ToList();

                foreach (var otherEquipment in overlappingEquipment)
                {
                    var otherBoundingBox = otherEquipment.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.3 ft is 3.6 inches between centers, and both that distance and the same
                    // symbol are required before this instance is deleted.
                    if (distance < 0.3 && equipment.Symbol.Id == otherEquipment.Symbol.Id) // 0.3 pies = ~3.6 pulgadas
                    {
                        // Eliminar el duplicado
                        _document.Delete(equipment.Id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixElectricalEquipmentOverlapAsync",
                    $"Error corrigiendo equipo electrico: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de luminaria
        /// </summary>
        private async Task<bool> FixLightingFixtureOverlapAsync(FamilyInstance? fixture)
        {
            // A null here also covers elements that were not FamilyInstance objects.
            if (fixture == null) return false;

            try
            {
                var boundingBox = fixture.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                var overlappingFixtures = new FilteredElementCollector(_document)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(filter)
                    .Cast<FamilyInstance>()
                    .Where(e => e.Id != fixture.Id && 
                               e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_LightingFixtures)
                    .ToList();

                foreach (var otherFixture in overlappingFixtures)
                {
                    var otherBoundingBox = otherFixture.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.5 ft between centers and the same symbol are both required; the fixture
                    // passed in is deleted and the neighbour kept.
                    if (distance < 0.5 && fixture.Symbol.Id == otherFixture.Symbol.Id) // 0.5 pies
                    {
                        // Eliminar el duplicado
                        _document.Delete(fixture.Id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixLightingFixtureOverlapAsync",
                    $"Error corrigiendo luminaria: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de tubería
        /// </summary>
        private async Task<bool> FixPipeOverlapAsync(Element pipe)
        {
            // Pipes without a location curve return false before any search.
            if (pipe == null) return false;

            try
            {
                var locationCurve = pipe.Location as LocationCurve;
                if (locationCurve == null) return false;
                var curve = locationCurve.Curve;

                var boundingBox = pipe.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Rigid and flexible pipe categories are searched together, so either kind can
                // serve as the twin.
                var overlappingPipes = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .Where(e => e.Id != pipe.Id && e.Category != null &&
                               (CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_PipeCurves ||
                                CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_FlexPipeCurves))
                    .ToList();

                if (!overlappingPipes.Any()) return false;

                foreach (var otherPipe in overlappingPipes)
                {
                    var otherLocationCurve = otherPipe.Location as LocationCurve;
                    if (otherLocationCurve == null) continue;
                    var otherCurve = otherLocationCurve.Curve;

                    // Endpoints within 0.01 ft, in the same order, delete this pipe and keep the
                    // neighbour.
                    if (AreCurvesSimilar(curve, otherCurve, 0.01))
                    {
                        // Eliminar el duplicado
                        _document.Delete(pipe.Id);
                        return true;
                    }
                }

                // Si no son iguales, mover ligeramente
                var offset = CalculatePerpendicularOffset(curve, 0.1667); // ~2 pulgadas
                // Otherwise the pipe shifts 0.1667 ft (about 2 inches) sideways in plan, whereas
                // ducts move the same distance vertically.
                if (offset != null)
                {
                    ElementTransformUtils.MoveElement(_document, pipe.Id, offset);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixPipeOverlapAsync",
                    $"Error corrigiendo tuberia: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de plumbing fixture
        /// </summary>
        private async Task<bool> FixPlumbingFixtureOverlapAsync(FamilyInstance? fixture)
        {
            // A null here also covers elements that were not FamilyInstance objects.
            if (fixture == null) return false;

            try
            {
                var boundingBox = fixture.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                var overlappingFixtures = new FilteredElementCollector(_document)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(filter)
                    .Cast<FamilyInstance>()
                    .Where(e => e.Id != fixture.Id && 
                               e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_PlumbingFixtures)
                    .ToList();

                foreach (var otherFixture in overlappingFixtures)
                {
                    var otherBoundingBox = otherFixture.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.5 ft between centers and the same symbol are both required before this
                    // fixture is deleted.
                    if (distance < 0.5 && fixture.Symbol.Id == otherFixture.Symbol.Id) // 0.5 pies
                    {
                        // Eliminar el duplicado
                        _document.Delete(fixture.Id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixPlumbingFixtureOverlapAsync",
                    $"Error corrigiendo fixture sanitario: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento de válvula
        /// </summary>
        private async Task<bool> FixValveOverlapAsync(Element valve)
        {
            // Works on any element routed here as a pipe accessory, using only its bounding box
            // and category.
            if (valve == null) return false;

            try
            {
                var boundingBox = valve.get_BoundingBox(null);
                if (boundingBox == null) return false;

                var outline = new Outline(boundingBox.Min, boundingBox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                // Candidates are all pipe accessories with intersecting boxes; no type or symbol
                // match is required.
                var overlappingValves = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .Where(e => e.Id != valve.Id && 
                               e.Category != null &&
                               CategoryExtensions.GetBuiltInCategory(e.Category) == BuiltInCategory.OST_PipeAccessory)
                    .ToList();

                foreach (var otherValve in overlappingValves)
                {
                    var otherBoundingBox = otherValve.get_BoundingBox(null);
                    if (otherBoundingBox == null) continue;

                    var distance = CalculateMinimumDistance(boundingBox, otherBoundingBox);
                    // 0.2 ft is 2.4 inches between centers; the first accessory inside it, of any
                    // type, causes this valve to be deleted.
                    if (distance < 0.2) // 0.2 pies
                    {
                        // Eliminar el duplicado
                        _document.Delete(valve.Id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixValveOverlapAsync",
                    $"Error corrigiendo valvula: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Corrige solapamiento menor (mover ligeramente)
        /// </summary>
        private async Task<bool> FixMinorOverlapAsync(Element element)
        {
            // Only elements that DetermineOverlapType classed as minor come here, so the shift is
            // kept to about 1 mm.
            try
            {
                var location = element.Location;
                // A point-located element moves 0.00328 ft (about 1 mm) along +X, whatever its
                // orientation.
                if (location is LocationPoint locationPoint)
                {
                    // Mover ligeramente en X
                    var offset = new XYZ(0.00328, 0, 0); // 0.00328 pies = ~1mm
                    ElementTransformUtils.MoveElement(_document, element.Id, offset);
                    return true;
                }
                
                // A curve-located element moves about 1 mm perpendicular to its chord in plan; one
                // running along +X moves toward +Y.
                if (location is LocationCurve locationCurve)
                {
                    var curve = locationCurve.Curve;
                    var offset = CalculatePerpendicularOffset(curve, 0.00328);
                    if (offset != null)
                    {
                        ElementTransformUtils.MoveElement(_document, element.Id, offset);
                        return true;
                    }
                }

                // Elements with any other kind of location, or none, are left unchanged and
                // reported as not corrected.
                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.FixMinorOverlapAsync",
                    $"Error corrigiendo solapamiento menor: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Elimina duplicados
        /// </summary>
        private async Task<List<AutoFixedIssue>> RemoveDuplicatesAsync()
        {
            // Holds at most one record, added only when at least one duplicate wall was deleted.
            var fixes = new List<AutoFixedIssue>();

            try
            {
                // One transaction covers every deletion in this stage; FindDuplicateWalls only
                // reads, so running it inside the transaction changes nothing.
                using var transaction = new Transaction(_document, "Eliminar Duplicados");
                transaction.Start();

                var duplicates = FindDuplicateWalls();
                if (duplicates.Any())
                {
                    foreach (var duplicateId in duplicates)
                    {
                        // Walls are deleted one at a time. If any delete throws, Commit is
                        // skipped, disposing the transaction rolls back every deletion made in
                        // this stage, and the empty list is returned.
                        _document.Delete(duplicateId);
                    }

                    // The record lists every deleted wall id converted back to ints, taken from
                    // the same list that drove the deletions.
                    fixes.Add(new AutoFixedIssue
                    {
                        IssueTitle = "Muros duplicados",
                        FixApplied = $"Eliminados {duplicates.Count} muros duplicados",
                        ModifiedElementIds = duplicates.Select(id => ModelExtensions.ElementIdToInt(id)).ToList(),
                        Success = true
                    });
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.RemoveDuplicatesAsync",
                    $"Error eliminando duplicados: {ex.Message}", ex);
            }

            return await Task.FromResult(fixes);
        }

        /// <summary>
        /// Elimina vistas no utilizadas
        /// </summary>
        private async Task<List<AutoFixedIssue>> RemoveUnusedViewsAsync()
        {
            // Holds at most one record, added only when at least one candidate view was found.
            var fixes = new List<AutoFixedIssue>();

            try
            {
                // IsViewOnSheet runs for each non-template view while this query is evaluated,
                // before any transaction is open.
                var allViews = new FilteredElementCollector(_document)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .Where(v => !v.IsTemplate && !(v is ViewSheet) && !IsViewOnSheet(v) && v.CanBePrinted)
                    .ToList();

                // No transaction is opened when there are no candidates, so an unchanged model
                // produces no empty undo step.
                if (allViews.Count > 0)
                {
                    using var transaction = new Transaction(_document, "Eliminar Vistas No Utilizadas");
                    transaction.Start();

                    var deletedIds = new List<int>();
                    int skippedCount = 0;

                    foreach (var view in allViews)
                    {
                        try
                        {
                            // A Revit InvalidOperationException from Delete only counts the view
                            // as skipped and the loop continues. Any other exception escapes the
                            // loop, Commit is skipped, and disposing the transaction rolls back
                            // every view deleted in this stage.
                            _document.Delete(view.Id);
                            deletedIds.Add(ModelExtensions.ElementIdToInt(view.Id));
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        {
                            // Vista protegida por el sistema, no se puede eliminar
                            skippedCount++;
                        }
                    }

                    // Committing after the loop keeps every successful view deletion in one undo
                    // step.
                    transaction.Commit();

                    // Success is true even if every candidate was skipped. Example: five
                    // candidates with two refused give "Eliminadas 3 vistas no utilizadas (2
                    // protegidas)".
                    fixes.Add(new AutoFixedIssue
                    {
                        IssueTitle = "Vistas no utilizadas",
                        FixApplied = $"Eliminadas {deletedIds.Count} vistas no utilizadas" +
                                   (skippedCount > 0 ? $" ({skippedCount} protegidas)" : ""),
                        ModifiedElementIds = deletedIds,
                        Success = true
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.RemoveUnusedViewsAsync",
                    $"Error eliminando vistas: {ex.Message}", ex);
            }

            return await Task.FromResult(fixes);
        }

        /// <summary>
        /// Purga elementos no utilizados
        /// </summary>
        private async Task<List<AutoFixedIssue>> PurgeUnusedAsync()
        {
            // Holds at most one record, added only when purgedCount ends above zero.
            var fixes = new List<AutoFixedIssue>();

            try
            {
                // The transaction is committed even when nothing was deleted.
                using var transaction = new Transaction(_document, "Purgar Elementos No Utilizados");
                transaction.Start();

                int purgedCount = 0;
                var unusedElements = new List<ElementId>();

                if (unusedElements.Any())
                {
                    _document.Delete(unusedElements);
                    purgedCount = unusedElements.Count;
                }

                transaction.Commit();

                // No record is added when purgedCount is zero, so an empty purge leaves no trace
                // in ApplyAutoFixesAsync's results.
                if (purgedCount > 0)
                {
                    fixes.Add(new AutoFixedIssue
                    {
                        IssueTitle = "Elementos no utilizados",
                        FixApplied = $"Purgados {purgedCount} elementos no utilizados",
                        Success = true
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Chat", "AutoFixService.PurgeUnusedAsync",
                    $"Error purgando elementos: {ex.Message}", ex);
            }

            return await Task.FromResult(fixes);
        }

        /// <summary>
        /// Category class chosen by DetermineOverlapType that FixOverlapsAsync switches on; each
        /// named value maps to one handler, while None, MinorOverlap and CriticalOverlap cover the
        /// fallback paths.
        /// </summary>
        private enum OverlapType
        {
            /// <summary>
            /// Returned for a missing category or an error during classification; FixOverlapsAsync
            /// reports it as unknown and changes nothing.
            /// </summary>
            None,
            WallOverWall,
            RoomOverlap,
            DoorWindowOverlap,
            ColumnBeamOverlap,
            DuctOverlap,
            MechanicalEquipmentOverlap,
            AirTerminalOverlap,
            CableOverlap,
            ElectricalEquipmentOverlap,
            LightingFixtureOverlap,
            PipeOverlap,
            PlumbingFixtureOverlap,
            ValveOverlap,
            /// <summary>
            /// Chosen only when no category test matched and a same-category neighbour's center
            /// lies within 0.0164 ft.
            /// </summary>
            MinorOverlap,
            /// <summary>
            /// The final fallback when no category test matched and no close neighbour was found;
            /// such elements are only reported, never changed.
            /// </summary>
            CriticalOverlap
        }
    }
}
