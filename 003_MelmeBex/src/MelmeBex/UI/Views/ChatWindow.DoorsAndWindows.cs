/*
 * Places a single door or window into a wall of the Revit document and reports back a tuple of
 * success, a Spanish message for the user and counts. Both creation methods follow the same path:
 * take the first selected wall or else the longest basic wall in the active view, then pick a
 * family type by requested name, then by most placed type, then by first loaded type. The chosen
 * type is activated and a non-structural hosted instance is placed at a point along the wall. When
 * the wall already hosts openings and the position is still 0.5, candidate positions are tested
 * with HasConflictAtPosition, which measures the distance to each door or window on that wall.
 * Revit lengths come in internal feet and are multiplied by 0.3048 to report meters, and failures
 * come back as a false tuple rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Diagnostics2;
#nullable disable
namespace MelmeBex.UI.Views
{
    // ── ChatWindow.DoorsAndWindows.cs — Internal Commands para Puertas y Ventanas ──
    public partial class ChatWindow
    {
        /// <summary>
        /// Returns (success, message, count, errorCount, warningCount); on success count is 1, and
        /// on failure all three counts are 0 with the reason or the exception text in the message.
        /// Reads only the optional "DoorType" and "Position" entries from parameters.
        /// </summary>
        private (bool success, string result, int count, int errorCount, int warningCount) CreateDoorInternal(
            Document doc,
            Autodesk.Revit.UI.UIDocument uidoc,
            Dictionary<string, object> parameters)
        {
            // The outer catch turns any exception from Revit or LINQ into a failed tuple, so
            // callers never see an exception from this method.
            try
            {
                // 1. Obtener muro - verificar si hay selección
                Wall hostWall = null;
                // Normalized position along the wall's location curve: 0 is the start, 1 the end
                // and 0.5 the midpoint.
                double position = 0.5;
                
                // Only the first selected element that is a Wall is used and other selected
                // elements are skipped; with several walls selected, enumeration order decides
                // which one hosts.
                var selectedIds = uidoc.Selection.GetElementIds();
                if (selectedIds.Any())
                {
                    foreach (var id in selectedIds)
                    {
                        var element = doc.GetElement(id);
                        if (element is Wall wall)
                        {
                            hostWall = wall;
                            break;
                        }
                    }
                }

                // Without a selected wall, only basic walls visible in the active view are
                // considered, sorted longest first; a wall without a location curve sorts as
                // length 0, so the longest basic wall becomes the host.
                if (hostWall == null)
                {
                    // Buscar muros disponibles
                    var walls = new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .Where(w => w.WallType.Kind == WallKind.Basic)
                        .OrderByDescending(w => (w.Location as LocationCurve)?.Curve.Length ?? 0)
                        .ToList();

                    if (walls.Any())
                        hostWall = walls.First();
                    else
                        return (false, "No se encontro muro para insertar la puerta.\n Seleccione un muro antes de ejecutar el comando\n O asegurese de tener muros visibles en la vista activa", 0, 0, 0);
                }

                // Stops before any geometry is read if the wall element is no longer valid.
                if (!hostWall.IsValidObject)
                    return (false, "El muro seleccionado no es válido", 0, 0, 0);

                // 2. Calcular posición
                var locCurve = (hostWall.Location as LocationCurve)?.Curve;
                if (locCurve == null)
                    return (false, "No se pudo obtener la geometría del muro", 0, 0, 0);

                // Curve length and type width are in feet; multiplying by 0.3048 gives meters, so
                // 32.8 ft becomes about 10.0 m.
                double wallLength = locCurve.Length * 0.3048;
                double wallThickness = hostWall.WallType.Width * 0.3048;

                // 3. Buscar tipo de puerta placeholder más usado
                FamilySymbol doorType = null;

                // Primero intentar buscar por nombre del tipo si se especificó
                if (parameters.ContainsKey("DoorType"))
                {
                    // Match is a case-insensitive substring test on both the type name and the
                    // family name, and the first symbol in collector order wins, so "90" picks any
                    // type or family whose name contains "90".
                    var typeName = parameters["DoorType"]?.ToString();
                    doorType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Doors)
                        .Cast<FamilySymbol>()
                        .FirstOrDefault(d =>
                            d.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            d.FamilyName.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Si no se encontró o no se especificó, buscar el placeholder más usado dinámicamente
                if (doorType == null)
                {
                    // Groups every placed door by its type id and takes the largest group; with 5
                    // instances of type A and 3 of type B, type A is chosen, and on a tie the
                    // group met first is kept because OrderByDescending is stable.
                    var mostUsedDoorType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilyInstance))
                        .OfCategory(BuiltInCategory.OST_Doors)
                        .Cast<FamilyInstance>()
                        .GroupBy(d => d.Symbol.Id)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    if (mostUsedDoorType != null)
                        doorType = doc.GetElement(mostUsedDoorType.Key) as FamilySymbol;
                }

                // Fallback: primera puerta disponible en el proyecto
                if (doorType == null)
                {
                    // The last fallback takes the first door type the collector returns, even when
                    // no door has been placed yet.
                    doorType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Doors)
                        .Cast<FamilySymbol>()
                        .FirstOrDefault();
                }

                if (doorType == null)
                    return (false, "No se encontró ningún tipo de puerta en el proyecto. Cargue una familia de puertas.", 0, 0, 0);

                // 4. Activar si es necesario
                if (!doorType.IsActive)
                    doorType.Activate();

                // 5. Ajustar posición para evitar conflictos con otras aberturas en el muro
                if (parameters.ContainsKey("Position"))
                {
                    // The requested position is parsed with the invariant culture's number format
                    // and clamped to 0.1–0.9, so 1.5 becomes 0.9 and -2 becomes 0.1; a value that
                    // does not parse leaves 0.5.
                    if (double.TryParse(parameters["Position"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pos))
                        position = Math.Max(0.1, Math.Min(0.9, pos));
                }

                // Verificar aberturas existentes en el muro (puertas y ventanas)
                var existingDoors = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Doors))
                    .Cast<FamilyInstance>()
                    .Where(d => d.Host?.Id == hostWall.Id)
                    .ToList();

                // Openings are matched by host id, so only doors and windows hosted by this exact
                // wall are counted.
                var existingWindows = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Windows))
                    .Cast<FamilyInstance>()
                    .Where(w => w.Host?.Id == hostWall.Id)
                    .ToList();

                // The count is shown in the result message and decides whether a free position is
                // searched.
                int totalOpenings = existingDoors.Count + existingWindows.Count;

                // Si hay otras aberturas y no se especificó posición, buscar posición libre
                if (totalOpenings > 0 && position == 0.5)
                {
                    // Candidates are tried in this order, and each must lie at least 1 m from
                    // every opening already on the wall.
                    var candidatePositions = new List<double> { 0.25, 0.75, 0.15, 0.85 };
                    position = candidatePositions.FirstOrDefault(p => !HasConflictAtPosition(doc, hostWall, p));
                    // For doubles, FirstOrDefault yields 0 when no candidate is free, and since no
                    // candidate is 0, a 0 here means every candidate was taken.
                    if (position == 0) position = 0.5; // Fallback si todo esta ocupado
                }

                // 6. Calcular punto de inserción
                var point = locCurve.Evaluate(position, true);

                // 7. Obtener nivel
                var level = doc.GetElement(hostWall.LevelId) as Level;

                // 8. Insertar puerta
                var door = doc.Create.NewFamilyInstance(
                    point,
                    doorType,
                    hostWall,
                    level,
                    Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                // 9. Obtener dimensiones
                double width = 0.9;
                // The defaults of 0.9 m by 2.1 m are reported when the type has no width or height
                // parameter, or when reading them throws.
                double height = 2.1;
                try
                {
                    var widthParam = doorType.get_Parameter(BuiltInParameter.DOOR_WIDTH);
                    var heightParam = doorType.get_Parameter(BuiltInParameter.DOOR_HEIGHT);
                    // Dimensions are read from the type rather than the placed instance and
                    // converted from feet, so a 3 ft width reports as 0.91 m.
                    if (widthParam != null) width = widthParam.AsDouble() * 0.3048;
                    if (heightParam != null) height = heightParam.AsDouble() * 0.3048;
                }
                catch (Exception ex)
                {
                    // Log exception and use default values
                    ErrorLogger.LogException("Chat", "ChatView.Commands.CreateDoorInternal", ex);
                }

                // Reports the type, the host wall type, the level (N/A when the wall's level is
                // not a Level), the size, the position as a percentage (0.25 prints 25%) and the
                // opening count taken before this door was placed.
                return (true, $"Puerta creada exitosamente\n" +
                       $" Tipo: {doorType.FamilyName} - {doorType.Name}\n" +
                       $" Muro host: {hostWall.WallType.Name}\n" +
                       $" Nivel: {level?.Name ?? "N/A"}\n" +
                       $" Ancho puerta: {width:F2} m\n" +
                       $" Alto puerta: {height:F2} m\n" +
                       $" Posicion: {position*100:F0}% del muro\n" +
                       $" Otras aberturas en muro: {totalOpenings}", 1, 0, 1);
            }
            catch (Exception ex)
            {
                // Only ex.Message is returned; this exception is not passed to ErrorLogger, unlike
                // the ones in the dimension step.
                return (false, $"Error al crear puerta: {ex.Message}", 0, 0, 0);
            }
        }

        // Método auxiliar para verificar si una posición tiene conflicto con otras aberturas
        private bool HasConflictAtPosition(Document doc, Wall wall, double position)
        {
            // With no location curve, no conflict is reported, so the caller accepts the
            // candidate.
            var locCurve = (wall.Location as LocationCurve)?.Curve;
            if (locCurve == null) return false;

            var point = locCurve.Evaluate(position, true);
            // One meter expressed in feet, about 3.28, because point coordinates are in internal
            // feet.
            double minDistance = 1.0 / 0.3048; // 1 metro mínimo de separación

            // Doors and windows are collected together with an OR filter and kept only when hosted
            // by this wall; the collector runs again on every call, so each candidate queries the
            // whole document.
            var openings = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new LogicalOrFilter(
                    new ElementCategoryFilter(BuiltInCategory.OST_Doors),
                    new ElementCategoryFilter(BuiltInCategory.OST_Windows)))
                .Cast<FamilyInstance>()
                .Where(o => o.Host?.Id == wall.Id);

            foreach (var opening in openings)
            {
                // Openings whose location is not a point are skipped and cannot block a position.
                var openingPoint = (opening.Location as LocationPoint)?.Point;
                if (openingPoint != null)
                {
                    // Distance is a straight 3D line between the point on the wall's curve and the
                    // opening's insertion point; on a 10 m wall with a door at its midpoint,
                    // candidate 0.25 is 2.5 m away and free, while 0.45 would be 0.5 m away and in
                    // conflict.
                    if (point.DistanceTo(openingPoint) < minDistance)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Follows the same flow as CreateDoorInternal, and adds a preference for exterior walls, a
        /// "SillHeight" entry in meters and six candidate positions.
        /// </summary>
        private (bool success, string result, int count, int errorCount, int warningCount) CreateWindowInternal(
            Document doc,
            Autodesk.Revit.UI.UIDocument uidoc,
            Dictionary<string, object> parameters)
        {
            try
            {
                // 1. Obtener muro - verificar si hay selección
                Wall hostWall = null;
                // Sill height is kept in meters and converted to feet only when it is written to
                // the instance.
                double sillHeight = 1.0;
                double position = 0.5;
                
                var selectedIds = uidoc.Selection.GetElementIds();
                if (selectedIds.Any())
                {
                    foreach (var id in selectedIds)
                    {
                        var element = doc.GetElement(id);
                        if (element is Wall wall)
                        {
                            hostWall = wall;
                            break;
                        }
                    }
                }

                if (hostWall == null)
                {
                    // Buscar muros disponibles
                    var walls = new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .Where(w => w.WallType.Kind == WallKind.Basic)
                        .OrderByDescending(w => (w.Location as LocationCurve)?.Curve.Length ?? 0)
                        .ToList();
                    
                    // Priorizar muros exteriores para ventanas
                    hostWall = walls.FirstOrDefault(w => w.WallType.Function == WallFunction.Exterior) ??
                               walls.FirstOrDefault();
                               
                    // hostWall is null here only when no basic wall is visible; the exterior
                    // search keeps the longest-first order, so the longest exterior wall wins over
                    // any longer interior wall.
                    if (hostWall == null)
                        return (false, "No se encontro muro para insertar la ventana.\n Seleccione un muro antes de ejecutar el comando", 0, 0, 0);
                }

                // 2. Calcular posición
                var locCurve = (hostWall.Location as LocationCurve)?.Curve;
                if (locCurve == null)
                    return (false, "No se pudo obtener la geometría del muro", 0, 0, 0);

                // Obtener altura de alfeizar si se especificó
                if (parameters.ContainsKey("SillHeight"))
                {
                    // Parsed without clamping, so any number that parses is passed on to the sill
                    // parameter.
                    if (double.TryParse(parameters["SillHeight"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double sill))
                        sillHeight = sill;
                }

                if (parameters.ContainsKey("Position"))
                {
                    if (double.TryParse(parameters["Position"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pos))
                        position = Math.Max(0.1, Math.Min(0.9, pos));
                }

                // 3. Buscar tipo de ventana placeholder más usado
                FamilySymbol windowType = null;

                // Primero intentar buscar por nombre del tipo si se especificó
                if (parameters.ContainsKey("WindowType"))
                {
                    var typeName = parameters["WindowType"]?.ToString();
                    windowType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Windows)
                        .Cast<FamilySymbol>()
                        .FirstOrDefault(w =>
                            w.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            w.FamilyName.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Si no se encontró o no se especificó, buscar el placeholder más usado dinámicamente
                if (windowType == null)
                {
                    var mostUsedWindowType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilyInstance))
                        .OfCategory(BuiltInCategory.OST_Windows)
                        .Cast<FamilyInstance>()
                        .GroupBy(w => w.Symbol.Id)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    if (mostUsedWindowType != null)
                        windowType = doc.GetElement(mostUsedWindowType.Key) as FamilySymbol;
                }

                // Fallback: primera ventana disponible en el proyecto
                if (windowType == null)
                {
                    windowType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Windows)
                        .Cast<FamilySymbol>()
                        .FirstOrDefault();
                }

                if (windowType == null)
                    return (false, "No se encontró ningún tipo de ventana. Cargue una familia de ventanas.", 0, 0, 0);

                // Activation must come before NewFamilyInstance, because an inactive type cannot
                // be placed.
                if (!windowType.IsActive)
                    windowType.Activate();

                // 5. Verificar aberturas existentes y ajustar posición si es necesario
                var existingWindows = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Windows))
                    .Cast<FamilyInstance>()
                    .Where(w => w.Host?.Id == hostWall.Id)
                    .Count();

                // Only counts are needed here, because the conflict test queries the openings
                // again for each candidate.
                var existingDoors = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Doors))
                    .Cast<FamilyInstance>()
                    .Where(d => d.Host?.Id == hostWall.Id)
                    .Count();

                // Si hay otras aberturas y no se especificó posición personalizada, buscar posición libre
                if ((existingWindows + existingDoors) > 0 && position == 0.5)
                {
                    // After the candidates near the ends, two closer to the middle are tried for
                    // windows.
                    var candidatePositions = new List<double> { 0.25, 0.75, 0.15, 0.85, 0.35, 0.65 };
                    position = candidatePositions.FirstOrDefault(p => !HasConflictAtPosition(doc, hostWall, p));
                    if (position == 0) position = 0.5; // Fallback
                }

                // 6. Calcular punto de inserción
                var point = locCurve.Evaluate(position, true);

                // 7. Obtener nivel
                var level = doc.GetElement(hostWall.LevelId) as Level;

                // 8. Insertar ventana
                var window = doc.Create.NewFamilyInstance(
                    point,
                    windowType,
                    hostWall,
                    level,
                    Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                // 9. Ajustar altura de alfeizar si el parámetro existe
                try
                {
                    // The sill is set on the placed instance; when the parameter is missing or
                    // read-only the family's own sill stays, while the message still shows the
                    // requested value.
                    var sillParam = window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                    if (sillParam != null && !sillParam.IsReadOnly)
                    {
                        // With the default of 1.0 m, this writes about 3.28 ft.
                        sillParam.Set(sillHeight / 0.3048); // Convertir a pies
                    }
                }
                catch (Exception ex)
                {
                    // Log exception but continue - sill height may not be configurable
                    ErrorLogger.LogException("Chat", "ChatView.Commands.CreateWindowInternal", ex);
                }

                // 10. Obtener dimensiones
                double width = 1.2;
                // The defaults of 1.2 m by 1.5 m are reported when the window type has no width or
                // height parameter.
                double height = 1.5;
                try
                {
                    var widthParam = windowType.get_Parameter(BuiltInParameter.WINDOW_WIDTH);
                    var heightParam = windowType.get_Parameter(BuiltInParameter.WINDOW_HEIGHT);
                    if (widthParam != null) width = widthParam.AsDouble() * 0.3048;
                    if (heightParam != null) height = heightParam.AsDouble() * 0.3048;
                }
                catch (Exception ex)
                {
                    // Log exception and use default values
                    ErrorLogger.LogException("Chat", "ChatView.Commands.CreateWindowInternal", ex);
                }

                // The wall length is reported for windows only, converted from feet to meters.
                var wallLength = locCurve.Length * 0.3048;

                return (true, $"Ventana creada exitosamente\n" +
                       $" Tipo: {windowType.FamilyName} - {windowType.Name}\n" +
                       $" Muro host: {hostWall.WallType.Name}\n" +
                       $" Nivel: {level?.Name ?? "N/A"}\n" +
                       $" Ancho: {width:F2} m\n" +
                       $" Alto: {height:F2} m\n" +
                       $" Altura alfeizar: {sillHeight:F2} m\n" +
                       $" Posicion: {position*100:F0}% del muro\n" +
                       $" Longitud muro: {wallLength:F2} m", 1, 0, 1);
            }
            catch (Exception ex)
            {
                // As in the door method, the exception text is returned and the exception is not
                // logged here.
                return (false, $"Error al crear ventana: {ex.Message}", 0, 0, 0);
            }
        }
    }
}
