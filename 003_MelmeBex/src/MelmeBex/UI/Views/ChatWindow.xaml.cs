/*
 * Turns chat-assistant requests into edits on the open Revit document and reports each one as a
 * tuple of a success flag, a Spanish message and counts. The two wall builders read the grids,
 * pick a level (the active plan view's level, otherwise the lowest one) and the first basic wall
 * type, then place 3 m walls on every straight grid or only on the outermost horizontal and
 * vertical ones. The move, rotate, copy and delete helpers act on the user's current selection,
 * read metre values from a parameter dictionary and convert them to Revit's internal feet. None of
 * them opens a transaction, so each must run while one is open on doc, and every exception is
 * returned as a failed result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Autodesk.Revit.UI;
using DBFilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using DBElement = Autodesk.Revit.DB.Element;
using DBFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using DBParameter = Autodesk.Revit.DB.Parameter;
using DBTransaction = Autodesk.Revit.DB.Transaction;
using DBBuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;
using DBGrid = Autodesk.Revit.DB.Grid;
using DBLine = Autodesk.Revit.DB.Line;
using DBWall = Autodesk.Revit.DB.Wall;
using DBLevel = Autodesk.Revit.DB.Level;
using DBWallType = Autodesk.Revit.DB.WallType;
using DBViewPlan = Autodesk.Revit.DB.ViewPlan;
using DBWallKind = Autodesk.Revit.DB.WallKind;
using DBXYZ = Autodesk.Revit.DB.XYZ;
using DBBoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
using DBElementTransformUtils = Autodesk.Revit.DB.ElementTransformUtils;
using DBFilterRule = Autodesk.Revit.DB.FilterRule;
using DBElementId = Autodesk.Revit.DB.ElementId;
using DBBuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // MÉTODOS AUXILIARES PARA CREACIÓN DE MUROS

        /// <summary>
        /// Crea muros en todas las rejillas del proyecto
        /// </summary>
        private (bool success, string message, int wallsCreated, int totalWalls, int type) CreateWallsOnGridsInternal(Autodesk.Revit.DB.Document doc)
        {
            // Places one wall along every straight grid line. Every early exit returns false with
            // all counts at zero. On success the created count goes into the first and last count
            // slots, and the middle slot stays 0.
            try
            {
                // 1. Obtener todas las rejillas del proyecto
                var gridCollector = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Grid));

                // The whole collector is materialised so it can be checked for emptiness and then
                // walked once.
                var grids = gridCollector.Cast<Autodesk.Revit.DB.Grid>().ToList();

                // With no grids there is nothing to build on, so the method stops before looking
                // up a level or wall type.
                if (!grids.Any())
                {
                    return (false, "No se encontraron rejillas en el proyecto", 0, 0, 0);
                }

                // 2. Obtener el nivel de la vista actual o el primer nivel disponible
                var levelId = (doc.ActiveView as Autodesk.Revit.DB.ViewPlan)?.GenLevel
                    ?? new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Level))
                        .Cast<Autodesk.Revit.DB.Level>()
                        .OrderBy(l => l.Elevation)
                        .FirstOrDefault();

                // Reached only when the active view is not a plan with a level and the document
                // holds no levels at all.
                if (levelId == null)
                {
                    return (false, "No se encontró un nivel", 0, 0, 0);
                }

                // 3. Obtener un tipo de muro básico
                var wallType = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.WallType))
                    .Cast<Autodesk.Revit.DB.WallType>()
                    .FirstOrDefault(w => w.Kind == Autodesk.Revit.DB.WallKind.Basic);

                // Only WallKind.Basic types are accepted, so curtain and stacked types are never
                // picked. The first match in collector order is used, and that order is not
                // sorted.
                if (wallType == null)
                {
                    return (false, "No se encontró un tipo de muro básico", 0, 0, 0);
                }

                // 4. Crear muros en cada rejilla
                int wallsCreated = 0;
                // Revit lengths are in feet: 3 m / 0.3048 m per foot = 9.8425… ft.
                double defaultHeight = 9.84251968503937; // 3 metros en pies

                // Walls are created one by one. If one creation throws, the catch below reports
                // the error, but walls created earlier in the loop are not removed here.
                foreach (var grid in grids)
                {
                    // Grids whose curve is not a Line (for example arcs) give null here and are
                    // skipped without a wall.
                    var curve = grid.Curve as Autodesk.Revit.DB.Line;
                    if (curve != null)
                    {
                        // Arguments after the height are base offset 0, flip false and structural
                        // false, so the wall sits on the level with no offset and is
                        // non-structural.
                        var wall = Autodesk.Revit.DB.Wall.Create(
                            doc,
                            curve,
                            wallType.Id,
                            levelId.Id,
                            defaultHeight,
                            0,
                            false,
                            false
                        );

                        // Only walls actually returned are counted, so the count can be lower than
                        // the number of straight grids.
                        if (wall != null)
                        {
                            wallsCreated++;
                        }
                    }
                }

                // levelId holds the Level element itself, which is why both its Id and its Name
                // are available here.
                return (true,
                    $"{wallsCreated} muros creados en las rejillas del nivel {levelId.Name}",
                    wallsCreated, 0, wallsCreated);
            }
            catch (Exception ex)
            {
                // Any Revit or conversion error becomes a failed result carrying the exception
                // text, so the chat caller always gets a tuple back.
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Crea muros en las rejillas exteriores (perimetro)
        /// </summary>
        private (bool success, string message, int wallsCreated, int totalWalls, int type) CreateExteriorWallsOnGridsInternal(Autodesk.Revit.DB.Document doc)
        {
            // Builds at most four walls, one on each outermost horizontal and vertical grid, to
            // outline the gridded area. The level and wall type are picked the same way as for the
            // all-grid variant.
            try
            {
                // 1. Obtener todas las rejillas del proyecto
                var gridCollector = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Grid));

                // Non-line grids stay in this list but drop out of both orientation filters below.
                var grids = gridCollector.Cast<Autodesk.Revit.DB.Grid>().ToList();

                if (!grids.Any())
                {
                    return (false, "No se encontraron rejillas", 0, 0, 0);
                }

                // 2. Clasificar rejillas por orientación
                var horizontalGrids = grids
                    .Where(g =>
                    {
                        // Orientation is taken from the unit direction of the line, so grid length
                        // plays no part.
                        var curve = g.Curve as Autodesk.Revit.DB.Line;
                        if (curve != null)
                        {
                            var direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                            // |Y| < 0.1 on a unit vector means the line is within about 5.7° of
                            // the X axis. Such a line cannot also pass the |X| < 0.1 test below,
                            // so no grid lands in both lists, and diagonal grids land in neither.
                            return Math.Abs(direction.Y) < 0.1; // Paralelas al eje X
                        }
                        return false;
                    })
                    .ToList();

                // Same rule mirrored: a near-zero X component means the grid runs roughly along Y.
                var verticalGrids = grids
                    .Where(g =>
                    {
                        var curve = g.Curve as Autodesk.Revit.DB.Line;
                        if (curve != null)
                        {
                            var direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                            return Math.Abs(direction.X) < 0.1; // Paralelas al eje Y
                        }
                        return false;
                    })
                    .ToList();

                // 3. Obtener nivel y tipo de muro
                var levelId = (doc.ActiveView as Autodesk.Revit.DB.ViewPlan)?.GenLevel
                    ?? new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Level))
                        .Cast<Autodesk.Revit.DB.Level>()
                        .OrderBy(l => l.Elevation)
                        .FirstOrDefault();

                var wallType = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.WallType))
                    .Cast<Autodesk.Revit.DB.WallType>()
                    .FirstOrDefault(w => w.Kind == Autodesk.Revit.DB.WallKind.Basic);

                // Both lookups are done before this single check, so the message does not say
                // which one is missing.
                if (levelId == null || wallType == null)
                {
                    return (false, "Falta nivel o tipo de muro", 0, 0, 0);
                }

                // 4. Crear muros exteriores
                int wallsCreated = 0;
                double defaultHeight = 9.84251968503937;

                // Muros horizontales exteriores (superior e inferior)
                if (horizontalGrids.Count >= 2)
                {
                    // Horizontal grids are ranked by the Y of their start point. Because they are
                    // nearly parallel to X, that Y is close enough to their position to find the
                    // lowest and highest one.
                    var sortedYGrids = horizontalGrids.OrderBy(g =>
                    {
                        var curve = g.Curve as Autodesk.Revit.DB.Line;
                        // The ?? 0 fallback only guards the cast. Every grid in this list already
                        // passed the Line check.
                        return curve?.GetEndPoint(0).Y ?? 0;
                    }).ToList();

                    // First and Last are the extreme grids. With exactly two horizontal grids each
                    // one becomes a perimeter wall.
                    var minYGrid = sortedYGrids.First();
                    var maxYGrid = sortedYGrids.Last();

                    // Muro inferior
                    var lowerCurve = minYGrid.Curve as Autodesk.Revit.DB.Line;
                    // The wall runs along the full grid line, so its length is the grid's length,
                    // not the span between the vertical grids.
                    if (lowerCurve != null)
                    {
                        Autodesk.Revit.DB.Wall.Create(
                            doc, lowerCurve, wallType.Id, levelId.Id, defaultHeight, 0, false, false);
                        // The counter goes up for each call made, without checking what
                        // Wall.Create returned.
                        wallsCreated++;
                    }

                    // Muro superior
                    var upperCurve = maxYGrid.Curve as Autodesk.Revit.DB.Line;
                    if (upperCurve != null)
                    {
                        // If the two extreme grids share the same Y, this places a second wall on
                        // the same line position.
                        Autodesk.Revit.DB.Wall.Create(
                            doc, upperCurve, wallType.Id, levelId.Id, defaultHeight, 0, false, false);
                        wallsCreated++;
                    }
                }

                // Muros verticales exteriores (izquierdo y derecho)
                if (verticalGrids.Count >= 2)
                {
                    // The vertical side mirrors the horizontal one, ranking by start-point X to
                    // find the leftmost and rightmost grids.
                    var sortedXGrids = verticalGrids.OrderBy(g =>
                    {
                        var curve = g.Curve as Autodesk.Revit.DB.Line;
                        return curve?.GetEndPoint(0).X ?? 0;
                    }).ToList();

                    // With fewer than two vertical grids this block is skipped, so a layout with
                    // only horizontal grids yields just the top and bottom walls.
                    var minXGrid = sortedXGrids.First();
                    var maxXGrid = sortedXGrids.Last();

                    // Muro izquierdo
                    var leftCurve = minXGrid.Curve as Autodesk.Revit.DB.Line;
                    if (leftCurve != null)
                    {
                        // Uses the same type, level, height and flags as the horizontal walls.
                        Autodesk.Revit.DB.Wall.Create(
                            doc, leftCurve, wallType.Id, levelId.Id, defaultHeight, 0, false, false);
                        wallsCreated++;
                    }

                    // Muro derecho
                    var rightCurve = maxXGrid.Curve as Autodesk.Revit.DB.Line;
                    if (rightCurve != null)
                    {
                        Autodesk.Revit.DB.Wall.Create(
                            doc, rightCurve, wallType.Id, levelId.Id, defaultHeight, 0, false, false);
                        wallsCreated++;
                    }
                }

                // The count is the sum of both blocks, so any value from 0 to 4. A success with 0
                // walls happens when neither direction has two grids.
                return (true, $"{wallsCreated} muros exteriores creados", wallsCreated, 0, wallsCreated);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // MÉTODOS AUXILIARES PARA OPERACIONES AVANZADAS

        private (bool success, string message, int updatedCount, int failedCount, int totalCount) MoveElementInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            // Moves the current selection by a vector given in metres. When nothing is selected it
            // can fall back to picking one element of a named kind in the active view.
            try
            {
                // Obtener elementos seleccionados
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                // The fallback runs only on an empty selection. A user selection always takes
                // priority over elementType.
                if (!selectedIds.Any())
                {
                    // Si no hay selección, intentar seleccionar por criterios
                    string elementType = parameters.TryGetValue("elementType", out var et) ? et?.ToString()?.ToLower() : null;

                    // The type name has already been lowercased, so the substring tests below
                    // match Spanish or English words in any case, for example "Muros" or "WALL".
                    if (!string.IsNullOrEmpty(elementType))
                    {
                        var vista = doc.ActiveView;
                        // Stays null when the word matches none of the four categories, and then
                        // the empty-selection error below is returned.
                        Autodesk.Revit.DB.FilteredElementCollector? collector = null;

                        if (elementType.Contains("muro") || elementType.Contains("wall"))
                        {
                            // Passing the view id limits the search to elements visible in the
                            // active view. WhereElementIsNotElementType leaves out type
                            // definitions, so only placed instances can be moved.
                            collector = new Autodesk.Revit.DB.FilteredElementCollector(doc, vista.Id)
                                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Walls)
                                .WhereElementIsNotElementType();
                        }
                        else if (elementType.Contains("puerta") || elementType.Contains("door"))
                        {
                            collector = new Autodesk.Revit.DB.FilteredElementCollector(doc, vista.Id)
                                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                                .WhereElementIsNotElementType();
                        }
                        else if (elementType.Contains("ventana") || elementType.Contains("window"))
                        {
                            collector = new Autodesk.Revit.DB.FilteredElementCollector(doc, vista.Id)
                                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                                .WhereElementIsNotElementType();
                        }
                        else if (elementType.Contains("columna") || elementType.Contains("column"))
                        {
                            collector = new Autodesk.Revit.DB.FilteredElementCollector(doc, vista.Id)
                                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Columns)
                                .WhereElementIsNotElementType();
                        }

                        if (collector != null)
                        {
                            // Only the first element in collector order is moved, even when the
                            // view holds many of that kind.
                            selectedIds = collector.Select(e => e.Id).Take(1).ToList(); // Tomar el primero
                        }
                    }
                }

                // Covers both an empty selection with no usable elementType and a category with no
                // elements in the view.
                if (!selectedIds.Any())
                {
                    return (false, "No hay elementos seleccionados. Seleccione elementos antes de mover, o especifique 'elementType' (muro, puerta, ventana, columna).", 0, 0, 0);
                }

                // Obtener distancia de movimiento
                double deltaX = 0, deltaY = 0, deltaZ = 0;

                if (parameters.TryGetValue("X", out var xObj) && xObj != null)
                    deltaX = ParseNumber(xObj);
                if (parameters.TryGetValue("Y", out var yObj) && yObj != null)
                    deltaY = ParseNumber(yObj);
                if (parameters.TryGetValue("Z", out var zObj) && zObj != null)
                    deltaZ = ParseNumber(zObj);
                // "distance" is applied after "X" and replaces it, so it always moves along X.
                if (parameters.TryGetValue("distance", out var distObj) && distObj != null)
                {
                    deltaX = ParseNumber(distObj);
                }

                // Convertir de metros a pies
                deltaX = deltaX / 0.3048;
                // Example: Y = 2 m becomes 2 / 0.3048 ≈ 6.5617 ft.
                deltaY = deltaY / 0.3048;
                deltaZ = deltaZ / 0.3048;

                // Tolerance is 0.001 ft (about 0.3 mm) per axis, so an all-zero or omitted vector
                // is rejected before anything moves.
                if (Math.Abs(deltaX) < 0.001 && Math.Abs(deltaY) < 0.001 && Math.Abs(deltaZ) < 0.001)
                {
                    return (false, "Especifique la distancia de movimiento (X, Y, Z en metros)", 0, 0, 0);
                }

                // One vector is shared by all selected ids, so the group keeps its relative
                // layout.
                var moveVector = new Autodesk.Revit.DB.XYZ(deltaX, deltaY, deltaZ);

                // Obtener nombres de elementos para feedback
                var elementNames = selectedIds
                    .Select(id => doc.GetElement(id))
                    .Where(e => e != null)
                    .Select(e => e.Category?.Name ?? e.Name)
                    .GroupBy(n => n)
                    .Select(g => $"{g.Count()} {g.Key}")
                    .ToList();

                // Realizar el movimiento
                Autodesk.Revit.DB.ElementTransformUtils.MoveElements(doc, selectedIds, moveVector);

                // The summary converts feet back to metres for display. The element list groups by
                // category name (falling back to element name), producing items like "2 Muros".
                return (true,
                    $"Elementos movidos exitosamente\n" +
                    $"Cantidad: {selectedIds.Count}\n" +
                    $"Desplazamiento: ({deltaX * 0.3048:F2}m, {deltaY * 0.3048:F2}m, {deltaZ * 0.3048:F2}m)\n" +
                    $"Elementos: {string.Join(",", elementNames)}",
                    0, selectedIds.Count, selectedIds.Count);
            }
            catch (Exception ex)
            {
                // Failures inside MoveElements, such as pinned or non-movable elements, surface
                // here as a failed result.
                return (false, $"Error al mover elementos: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Rota elementos seleccionados
        /// </summary>
        private (bool success, string message, int updatedCount, int failedCount, int totalCount) RotateElementInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            // Rotates the whole selection by one angle around one shared axis line, so the group
            // turns rigidly about a common centre.
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                // Unlike move, rotate has no category fallback and needs an existing selection.
                if (!selectedIds.Any())
                    return (false, "Seleccione elementos para rotar", 0, 0, 0);

                // Obtener ángulo (IA puede enviar: "Angle" mayúscula, "angle", o "degrees")
                double angle = 90; // Por defecto 90 grados
                // Three keys are accepted and read in order, so a later key wins: "degrees" over
                // "angle" over "Angle". With none of them the angle stays 90°, which is π/2 ≈
                // 1.5708 rad.
                if (parameters.TryGetValue("Angle", out var angleObj) && angleObj != null)
                    angle = ParseNumber(angleObj);
                if (parameters.TryGetValue("angle", out var angle2Obj) && angle2Obj != null)
                    angle = ParseNumber(angle2Obj);
                if (parameters.TryGetValue("degrees", out var degreesObj) && degreesObj != null)
                    angle = ParseNumber(degreesObj);

                // Convertir a radianes
                double angleRad = angle * Math.PI / 180.0;

                // Eje de rotación (Z por defecto - vertical)
                string axis = parameters.TryGetValue("axis", out var axisObj) ? axisObj?.ToString()?.ToUpper() : "Z";
                // Only "X" and "Y" pick horizontal axes. Any other text, and a missing or null
                // axis, fall through to the vertical Z axis.
                Autodesk.Revit.DB.XYZ rotationAxis = axis switch
                {
                    "X" => Autodesk.Revit.DB.XYZ.BasisX,
                    "Y" => Autodesk.Revit.DB.XYZ.BasisY,
                    _ => Autodesk.Revit.DB.XYZ.BasisZ
                };

                // Obtener centro de rotación (por defecto centro del bounding box)
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                // The extremes start inverted so the first bounding box sets them. If no selected
                // element has a box, the centre works out to (MaxValue + MinValue) / 2 = 0 on each
                // axis, that is the origin.
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                foreach (var id in selectedIds)
                {
                    var elem = doc.GetElement(id);
                    // Passing null asks for the model-space bounding box rather than one for a
                    // specific view.
                    var bbox = elem?.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // Min and max are gathered across all elements, so the centre is the
                        // middle of the combined box and not an average of element centres.
                        minX = Math.Min(minX, bbox.Min.X); minY = Math.Min(minY, bbox.Min.Y); minZ = Math.Min(minZ, bbox.Min.Z);
                        maxX = Math.Max(maxX, bbox.Max.X); maxY = Math.Max(maxY, bbox.Max.Y); maxZ = Math.Max(maxZ, bbox.Max.Z);
                    }
                }

                var center = new Autodesk.Revit.DB.XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);

                // Si se especificó un centro personalizado
                if (parameters.TryGetValue("centerX", out var cxObj) && parameters.TryGetValue("centerY", out var cyObj))
                {
                    // A custom centre needs both centerX and centerY. Values are metres and become
                    // feet here, for example 5 → 16.404 ft.
                    double cx = ParseNumber(cxObj) / 0.3048;
                    double cy = ParseNumber(cyObj) / 0.3048;
                    // When centerZ is missing, the Z of the bounding-box centre is kept.
                    double cz = parameters.TryGetValue("centerZ", out var czObj) ? ParseNumber(czObj) / 0.3048 : center.Z;
                    center = new Autodesk.Revit.DB.XYZ(cx, cy, cz);
                }

                // Crear eje de rotación
                var axis_line = Autodesk.Revit.DB.Line.CreateBound(center, center + rotationAxis * 10);

                // Realizar rotación
                foreach (var id in selectedIds)
                {
                    // The axis runs 10 ft from the centre along the chosen direction. Only its
                    // position and direction affect the rotation, and the angle is in radians.
                    Autodesk.Revit.DB.ElementTransformUtils.RotateElement(doc, id, axis_line, angleRad);
                }

                // The reported centre is converted back to metres and shows only X and Y.
                return (true,
                    $"Elementos rotados exitosamente\n" +
                    $"Cantidad: {selectedIds.Count}\n" +
                    $"ángulo: {angle}° alrededor del eje {axis}\n" +
                    $"Centro: ({center.X * 0.3048:F2}m, {center.Y * 0.3048:F2}m)",
                    0, selectedIds.Count, selectedIds.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error al rotar: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Copia elementos seleccionados con desplazamiento
        /// </summary>
        private (bool success, string message, int updatedCount, int failedCount, int totalCount) CopyElementInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            // Copies the selection one or more times in a row, with each copy offset further along
            // the same step.
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                if (!selectedIds.Any())
                    return (false, "Seleccione elementos para copiar", 0, 0, 0);

                // Obtener desplazamiento
                double deltaX = 0, deltaY = 0, deltaZ = 0;

                // Offsets use the same key rules as move: "distance" overrides "X", and missing
                // keys mean 0.
                if (parameters.TryGetValue("X", out var xObj) && xObj != null)
                    deltaX = ParseNumber(xObj);
                if (parameters.TryGetValue("Y", out var yObj) && yObj != null)
                    deltaY = ParseNumber(yObj);
                if (parameters.TryGetValue("Z", out var zObj) && zObj != null)
                    deltaZ = ParseNumber(zObj);
                if (parameters.TryGetValue("distance", out var distObj) && distObj != null)
                    deltaX = ParseNumber(distObj);

                // Número de copias (array)
                int copies = 1;
                // The copy count is clamped to 1…100, so 0 or negatives give one copy and 500
                // gives 100.
                if (parameters.TryGetValue("copies", out var copiesObj) && copiesObj != null)
                    copies = Math.Max(1, Math.Min(100, Convert.ToInt32(copiesObj)));

                // Convertir de metros a pies
                deltaX = deltaX / 0.3048;
                // The metre-to-feet conversion happens before the zero check, matching the 0.001
                // ft tolerance used in move.
                deltaY = deltaY / 0.3048;
                deltaZ = deltaZ / 0.3048;

                // Si no se especificó desplazamiento, usar un valor por defecto
                if (Math.Abs(deltaX) < 0.001 && Math.Abs(deltaY) < 0.001 && Math.Abs(deltaZ) < 0.001)
                {
                    // With no usable offset, copies are placed 1 m along X so they never land on
                    // top of the originals.
                    deltaX = 1 / 0.3048; // 1 metro por defecto
                }

                var newIds = new List<DBElementId>();

                // Crear copias
                for (int i = 0; i < copies; i++)
                {
                    // Copy i is shifted by (i + 1) steps from the originals. For example, copies =
                    // 3 with X = 2 m gives offsets of 2, 4 and 6 m.
                    var moveVector = new Autodesk.Revit.DB.XYZ(
                        deltaX * (i + 1),
                        deltaY * (i + 1),
                        deltaZ * (i + 1));

                    // Each pass copies the original selection, not the previous copy, so the
                    // spacing comes only from the multiplied vector.
                    var copiedIds = Autodesk.Revit.DB.ElementTransformUtils.CopyElements(
                        doc, selectedIds, moveVector);

                    // All new ids from every pass are collected, so the count is selection size ×
                    // copies.
                    newIds.AddRange(copiedIds);
                }

                // Seleccionar las nuevas copias
                uidoc.Selection.SetElementIds(newIds);

                // The suffix appears only for arrays of more than one copy.
                string copiesText = copies > 1 ? $"({copies} copias en array)" : "";

                // The offset shown is the single step between copies, converted back to metres,
                // not the offset of the last copy.
                return (true,
                    $"Elementos copiados exitosamente{copiesText}\n" +
                    $"Originales: {selectedIds.Count}\n" +
                    $"Nuevos elementos: {newIds.Count}\n" +
                    $"Desplazamiento: ({deltaX * 0.3048:F2}m, {deltaY * 0.3048:F2}m, {deltaZ * 0.3048:F2}m)",
                    newIds.Count, 0, newIds.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error al copiar: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Elimina elementos seleccionados
        /// </summary>
        private (bool success, string message, int updatedCount, int failedCount, int totalCount) DeleteElementInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            // Deletes the current selection after counting it by category for the summary, then
            // clears the selection.
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                if (!selectedIds.Any())
                    return (false, "Seleccione elementos para eliminar", 0, 0, 0);

                // Obtener información de los elementos antes de eliminar
                var elementInfo = new Dictionary<string, int>();
                // The breakdown must be built before deletion, because the elements are no longer
                // in the document afterwards.
                foreach (var id in selectedIds)
                {
                    var elem = doc.GetElement(id);
                    if (elem != null)
                    {
                        // Elements without a category are grouped under "Otros".
                        string category = elem.Category?.Name ?? "Otros";
                        if (!elementInfo.ContainsKey(category))
                            elementInfo[category] = 0;
                        elementInfo[category]++;
                    }
                }

                // The count comes from the selected ids, so it reflects what the user chose.
                int count = selectedIds.Count;

                // Eliminar elementos
                doc.Delete(selectedIds);

                // Limpiar selección
                uidoc.Selection.SetElementIds(new List<DBElementId>());

                // One line per category, for example "- 3 Muros".
                string details = string.Join("\n", elementInfo.Select(kv => $"- {kv.Value} {kv.Key}"));

                return (true,
                    $"Elementos eliminados exitosamente\n" +
                    $"Total eliminados: {count}\n" +
                    $"Desglose:\n{details}",
                    0, 0, count);
            }
            catch (Exception ex)
            {
                // Failures from doc.Delete come back here as a failed result instead of being
                // thrown to the chat caller.
                return (false, $"Error al eliminar: {ex.Message}", 0, 0, 0);
            }
        }
    }
}
