/*
 * Adds two chat commands that edit the open model: one places a structural column and the other
 * places a floor, and both reply with a Spanish summary. Each method reads loosely typed values
 * from the parameters dictionary, converts any metre values to the model's internal feet, and then
 * picks a type and a level through a chain of fallbacks. It then picks a location or an outline,
 * creates the element, and builds the summary text. Both return a tuple of a success flag, the
 * message and three counts, and any exception becomes a failure message. Neither method opens a
 * transaction, so the caller must already have one open for the element creation to succeed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using MelmeBex.Services;
using Annotations;
using Diagnostics2;
using WF = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Creates one structural column. It resolves the symbol first, then the base and top
        /// levels, then the location: explicit x/y in metres, then the first grid crossing with no
        /// column on it, then the centre of the active crop box. It then sets the top constraint
        /// and reports type, section, levels, height and position in metres.
        /// </summary>
        private (bool success, string message, int planCount, int sectionCount, int revisionCount) CreateColumnInternal(Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // 1. Intersecciones de grids
                var grids = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Grid))
                    .Cast<Autodesk.Revit.DB.Grid>().ToList();

                // The crossings are gathered up front but are only used when x and y are not both
                // supplied.
                List<XYZ> intersections = new List<XYZ>();
                for (int i = 0; i < grids.Count; i++)
                {
                    // Starting j at i + 1 tests each unordered pair once, so 4 grids give 6
                    // checks. A point where three grids meet is added once per pair, so it can
                    // appear more than once in the list.
                    for (int j = i + 1; j < grids.Count; j++)
                    {
                        var c1 = grids[i].Curve;
                        var c2 = grids[j].Curve;
                        SetComparisonResult res = ModelExtensions.IntersectCurves(c1, c2, out List<XYZ> results);
                        // Only pairs the helper reports as Overlap, and that return at least one
                        // point, add crossings.
                        if (res == SetComparisonResult.Overlap && results.Count > 0)
                        {
                            foreach (XYZ pt in results)
                            {
                                intersections.Add(pt);
                            }
                        }
                    }
                }

                // 2. Obtener símbolo de columna
                FamilySymbol columnType = null;
                object o;
                // "type" takes priority over "ColumnType". A key present with a null value yields
                // null, which lets the next lookup run.
                string requestedType = parameters.TryGetValue("type", out o) ? o?.ToString() : null;
                if (requestedType == null) requestedType = parameters.TryGetValue("ColumnType", out o) ? o?.ToString() : null;

                // Buscar en los tipos de familia disponibles
                var columnTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .Cast<FamilySymbol>()
                    .Where(fs => fs.Family != null)
                    .ToList();

                // This is a case-insensitive substring match against either the type name or the
                // family name, and the first symbol in collector order wins. For example, "30x"
                // would match a type named "30x60".
                if (!string.IsNullOrEmpty(requestedType))
                {
                    columnType = columnTypes.FirstOrDefault(ct =>
                        ct.Name.IndexOf(requestedType, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ct.Family.Name.IndexOf(requestedType, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Fallback: the symbol used by the largest number of existing column instances in
                // the model.
                if (columnType == null)
                {
                    var commonFamily = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .GroupBy(c => c.Symbol?.Id)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    if (commonFamily != null)
                    {
                        columnType = doc.GetElement(commonFamily.Key) as FamilySymbol;
                    }
                }

                // Last fallback: the first family whose name contains one of the keywords,
                // otherwise any column symbol at all.
                if (columnType == null)
                {
                    columnType = columnTypes.FirstOrDefault(ct =>
                        ct.Family.Name.IndexOf("Structural", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ct.Family.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ct.Family.Name.IndexOf("Concreto", StringComparison.OrdinalIgnoreCase) >= 0) ?? columnTypes.FirstOrDefault();
                }

                if (columnType == null)
                    return (false, "No se encontró ningún tipo de columna en el proyecto. Cargue una familia de columnas.", 0, 0, 0);

                // Revit requires a symbol to be activated before instances of it can be placed.
                if (!columnType.IsActive)
                    columnType.Activate();

                // 3. Obtener niveles
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                // Levels are sorted by elevation, so index + 1 is always the next level up.
                if (levels.Count == 0)
                    return (false, "No hay niveles en el proyecto", 0, 0, 0);

                // 4. Determinar nivel base y superior
                Level baseLevel = null;
                Level topLevel = null;

                string baseLevelName = parameters.TryGetValue("baseLevel", out object blObj) ? blObj?.ToString() : null;
                string topLevelName = parameters.TryGetValue("topLevel", out object tlObj) ? tlObj?.ToString() : null;

                if (!string.IsNullOrEmpty(baseLevelName))
                {
                    // Because the list is sorted, a substring match picks the lowest matching
                    // level. For example, "1" matches both "Nivel 1" and "Nivel 10" and returns
                    // whichever is lower.
                    baseLevel = levels.FirstOrDefault(l => l.Name.IndexOf(baseLevelName, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                if (!string.IsNullOrEmpty(topLevelName))
                {
                    topLevel = levels.FirstOrDefault(l => l.Name.IndexOf(topLevelName, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Only when no base level was matched by name does the active view's level become
                // the base. The level above it then replaces topLevel, even if one was already
                // matched by name.
                if (baseLevel == null)
                {
                    var activeView = doc.ActiveView;
                    if (activeView?.GenLevel != null)
                    {
                        baseLevel = activeView.GenLevel;
                        int baseIndex = levels.FindIndex(l => l.Id == baseLevel.Id);
                        // If the view's level is the highest, topLevel is left as it was.
                        if (baseIndex < levels.Count - 1)
                        {
                            topLevel = levels[baseIndex + 1];
                        }
                    }
                }

                if (baseLevel == null)
                    baseLevel = levels.First();

                // The default top is the level just above the base. When the base is the highest
                // level the column gets no top constraint, and the summary reports a nominal 3.0 m height.
                if (topLevel == null)
                {
                    int baseLevelIndex = levels.FindIndex(l => l.Id == baseLevel.Id);
                    topLevel = baseLevelIndex >= 0 && baseLevelIndex < levels.Count - 1 ? levels[baseLevelIndex + 1] : null;
                }

                // 5. Determinar ubicación
                XYZ location = XYZ.Zero;
                bool usedGridIntersection = false;

                // Inputs are in metres, and dividing by 0.3048 gives feet, so x = 3 becomes about
                // 9.843 ft. Both x and y must be present for explicit placement.
                double? x = parameters.TryGetValue("x", out object xObj) && xObj != null ? ParseNumber(xObj) / 0.3048 : (double?)null;
                double? y = parameters.TryGetValue("y", out object yObj) && yObj != null ? ParseNumber(yObj) / 0.3048 : (double?)null;

                if (x.HasValue && y.HasValue)
                {
                    location = new XYZ(x.Value, y.Value, baseLevel.Elevation);
                }
                else if (intersections.Count > 0)
                {
                    // Only point-located columns are counted; instances without a LocationPoint
                    // are skipped.
                    var existingColumns = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .Select(c => c.Location as LocationPoint)
                        .Where(p => p != null)
                        .Select(p => p.Point)
                        .ToList();

                    foreach (var gridPoint in intersections)
                    {
                        // The tolerance is 0.5 ft, about 15 cm, on X and Y only. Elevation is
                        // ignored, so a column on any level marks the crossing as taken.
                        bool hasColumn = existingColumns.Any(cp =>
                            Math.Abs(cp.X - gridPoint.X) < 0.5 &&
                            Math.Abs(cp.Y - gridPoint.Y) < 0.5);

                        // The first free crossing in pair order is used. If every crossing is
                        // taken, location stays XYZ.Zero.
                        if (!hasColumn)
                        {
                            location = new XYZ(gridPoint.X, gridPoint.Y, baseLevel.Elevation);
                            usedGridIntersection = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Reached only when there are no grid crossings. Without an active crop box,
                    // the column is placed at the origin.
                    var activeView = doc.ActiveView;
                    if (activeView?.CropBox != null && activeView.CropBoxActive)
                    {
                        BoundingBoxXYZ box = activeView.CropBox;
                        location = new XYZ(
                            (box.Min.X + box.Max.X) / 2,
                            (box.Min.Y + box.Max.Y) / 2,
                            baseLevel.Elevation
                        );
                    }
                }

                // 6. Crear columna
                FamilyInstance newColumn = doc.Create.NewFamilyInstance(
                    location,
                    columnType,
                    baseLevel,
                    StructuralType.Column
                );

                // Configurar nivel superior si existe
                if (topLevel != null && newColumn != null)
                {
                    // Ties the column top to topLevel, and zeroing the offset makes it end exactly
                    // at that level's elevation.
                    Parameter topLevelParam = newColumn.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                    if (topLevelParam != null && !topLevelParam.IsReadOnly)
                    {
                        topLevelParam.Set(topLevel.Id);
                    }

                    Parameter topOffsetParam = newColumn.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                    if (topOffsetParam != null && !topOffsetParam.IsReadOnly)
                    {
                        topOffsetParam.Set(0.0);
                    }
                }

                // Height in metres comes from the level elevations. For example, levels at 0 ft
                // and 10 ft give 3.048 m.
                double columnHeight = topLevel != null ? (topLevel.Elevation - baseLevel.Elevation) * 0.3048 : 3.0;
                string dimensions = "";
                try
                {
                    // The section is read from type parameters named "Width" and "Depth",
                    // converted from feet to centimetres, so 1 ft prints as "30". It is shown only
                    // when both exist.
                    var widthParams = columnType.GetParameters("Width");
                    if (widthParams.Count > 0)
                    {
                        double width = widthParams[0].AsDouble() * 0.3048 * 100;
                        var depthParams = columnType.GetParameters("Depth");
                        if (depthParams.Count > 0)
                        {
                            double depth = depthParams[0].AsDouble() * 0.3048 * 100;
                            dimensions = $", Sección: {width:F0}x{depth:F0}cm";
                        }
                    }
                }
                catch (Exception dimensionEx)
                {
                    // A failure here is logged and only drops the section from the summary; the
                    // column already exists.
                    ErrorLogger.LogException("Chat", "ChatView.Commands.CreateColumnInternal", dimensionEx);
                }

                // Marks the summary when the location came from a grid crossing rather than from
                // coordinates or the view.
                string locationInfo = usedGridIntersection ? "(en intersección de grids)" : "";
                string levelInfo = topLevel != null
                    ? $"Niveles: {baseLevel.Name} ? {topLevel.Name}"
                    : $"Nivel: {baseLevel.Name}";

                // The position is converted back to metres for display. The fixed counts 1, 0, 1
                // fill the tuple's plan, section and revision slots.
                return (true,
                    $"Columna creada exitosamente{locationInfo}\n" +
                    $"Tipo: {columnType.Family.Name} - {columnType.Name}{dimensions}\n" +
                    $"{levelInfo}, Altura: {columnHeight:F2}m\n" +
                    $"Posición: ({location.X * 0.3048:F2}, {location.Y * 0.3048:F2})m",
                    1, 0, 1);
            }
            catch (Exception ex)
            {
                // Any Revit exception, including one from NewFamilyInstance, becomes a failure
                // result with its message.
                return (false, $"Error al crear columna: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Creates one floor. It resolves the level and the floor type, then uses the outline of
        /// the first usable room on that level. Failing that, it uses a rectangle from the size
        /// parameters, centred on the active crop box or placed at the given offsets. It reports
        /// type, thickness, level and area.
        /// </summary>
        private (bool success, string message, int planCount, int sectionCount, int revisionCount) CreateFloorInternal(Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                var activeView = doc.ActiveView;

                // 1. Obtener nivel
                Level targetLevel = null;
                // Matched as a case-insensitive substring, and the lowest matching level wins
                // because the list is sorted.
                string levelName = parameters.TryGetValue("level", out object lvlObj) ? lvlObj?.ToString() : null;

                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                if (!string.IsNullOrEmpty(levelName))
                {
                    targetLevel = levels.FirstOrDefault(l => l.Name.IndexOf(levelName, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Falls back to the active view's level, then to the lowest level.
                if (targetLevel == null)
                    targetLevel = activeView?.GenLevel ?? levels.FirstOrDefault();

                if (targetLevel == null)
                    return (false, "No se encontró un nivel en el proyecto", 0, 0, 0);

                // 2. Obtener tipo de piso
                FloorType floorType = null;
                string requestedType = parameters.TryGetValue("type", out object typeObj) ? typeObj?.ToString() : null;

                // Foundation slab types are excluded from name matching and from the final
                // fallback.
                var floorTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .Where(ft => !ft.IsFoundationSlab)
                    .ToList();

                if (!string.IsNullOrEmpty(requestedType))
                {
                    floorType = floorTypes.FirstOrDefault(ft =>
                        ft.Name.IndexOf(requestedType, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                if (floorType == null)
                {
                    // Fallback: the floor type used by the most existing floors.
                    var commonType = new FilteredElementCollector(doc)
                        .OfClass(typeof(Floor))
                        .Cast<Floor>()
                        .Where(f => f.FloorType != null)
                        .GroupBy(f => f.FloorType.Id)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    if (commonType != null)
                    {
                        floorType = doc.GetElement(commonType.Key) as FloorType;
                    }
                }

                if (floorType == null)
                    floorType = floorTypes.FirstOrDefault();

                if (floorType == null)
                    return (false, "No se encontró ningún tipo de piso en el proyecto", 0, 0, 0);

                // 3. Determinar o crear el perímetro del piso
                double width = 5.0;   // metros
                double length = 5.0;  // metros
                double offsetX = 0.0;
                double offsetY = 0.0;

                // Parámetros opcionales para dimensiones
                if (parameters.TryGetValue("width", out object wObj) && wObj != null)
                    width = ParseNumber(wObj);
                if (parameters.TryGetValue("length", out object lObj) && lObj != null)
                    length = ParseNumber(lObj);
                // "size" is applied after width and length, so it overrides both. For example,
                // size = 4 gives a 4 × 4 m floor.
                if (parameters.TryGetValue("size", out object sObj) && sObj != null)
                {
                    width = length = ParseNumber(sObj);
                }
                if (parameters.TryGetValue("offsetX", out object oxObj) && oxObj != null)
                    offsetX = ParseNumber(oxObj);
                if (parameters.TryGetValue("offsetY", out object oyObj) && oyObj != null)
                    offsetY = ParseNumber(oyObj);

                // Convertir a pies
                width = width / 0.3048;
                length = length / 0.3048;
                offsetX = offsetX / 0.3048;
                offsetY = offsetY / 0.3048;

                // 4. Crear geometría del perímetro
                List<CurveLoop> profile = new List<CurveLoop>();
                bool usedRoomBoundary = false;
                double roomArea = 0;

                // Intentar usar el límite de una habitación existente en el nivel
                var rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<SpatialElement>()
                    .Where(r => r.Level?.Id == targetLevel.Id && r.Area > 0)
                    .ToList();

                // Only rooms on the target level with positive area are candidates. The first one
                // that yields a usable outline ends the search.
                if (rooms.Count > 0)
                {
                    // Usar la primera habitación válida
                    foreach (var room in rooms)
                    {
                        try
                        {
                            // Only the first loop returned is used, so any further boundary loops
                            // of the room do not become openings.
                            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions();
                            var boundaries = room.GetBoundarySegments(options);

                            if (boundaries != null && boundaries.Count > 0)
                            {
                                var boundarySegments = boundaries[0];
                                List<Curve> curves = new List<Curve>();

                                foreach (var segment in boundarySegments)
                                {
                                    curves.Add(segment.GetCurve());
                                }

                                // Fewer than three segments cannot close a region, so that room is
                                // skipped and the next one is tried.
                                if (curves.Count >= 3)
                                {
                                    profile.Add(CurveLoop.Create(curves));
                                    usedRoomBoundary = true;
                                    // Room area is in square feet; for example, 100 ft² becomes
                                    // about 9.29 m².
                                    roomArea = room.Area * 0.3048 * 0.3048; // pies² a m²
                                    break;
                                }
                            }
                        }
                        catch (Exception roomEx)
                        {
                            // A room whose boundary fails is logged and the loop moves on to the
                            // next room.
                            ErrorLogger.LogException("Chat", "ChatView.Commands.CreateFloorInternal", roomEx);
                        }
                    }
                }

                // The rectangle is used only when no room outline was taken. The outline lies at Z
                // 0, and the level is passed separately at creation.
                if (!usedRoomBoundary)
                {
                    // Crear rectángulo basado en parámetros o vista activa
                    XYZ origin = new XYZ(offsetX, offsetY, 0);

                    // Si hay una vista con límites de corte, centrar en ella
                    if (activeView?.CropBox != null && activeView.CropBoxActive)
                    {
                        // The crop box centre replaces the offsets, shifted by half the size so
                        // the rectangle is centred on it.
                        BoundingBoxXYZ box = activeView.CropBox;
                        origin = new XYZ(
                            (box.Min.X + box.Max.X) / 2 - width / 2,
                            (box.Min.Y + box.Max.Y) / 2 - length / 2,
                            0
                        );
                    }

                    // The four lines run counter-clockwise and end back at origin, giving the
                    // closed, contiguous loop that CurveLoop.Create requires.
                    List<Curve> rectCurves = new List<Curve>
                    {
                        Line.CreateBound(origin, new XYZ(origin.X + width, origin.Y, 0)),
                        Line.CreateBound(new XYZ(origin.X + width, origin.Y, 0),
                                        new XYZ(origin.X + width, origin.Y + length, 0)),
                        Line.CreateBound(new XYZ(origin.X + width, origin.Y + length, 0),
                                        new XYZ(origin.X, origin.Y + length, 0)),
                        Line.CreateBound(new XYZ(origin.X, origin.Y + length, 0), origin)
                    };

                    profile.Add(CurveLoop.Create(rectCurves));
                    // Area in square metres; a 5 × 5 m rectangle gives 25.00 m².
                    roomArea = width * length * 0.3048 * 0.3048; // pies² a m²
                }

                // 5. Crear piso
                Floor newFloor = FloorFactory.CreateFloor(doc, profile, floorType.Id, targetLevel.Id);

                // 6. Calcular espesor para el mensaje
                double thickness = 0;
                // Thickness comes from the type's parameter, converted from feet to centimetres.
                // It stays 0 when the parameter is absent.
                Parameter thicknessParam = floorType.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM);
                if (thicknessParam != null)
                {
                    thickness = thicknessParam.AsDouble() * 0.3048 * 100; // pies a cm
                }

                string source = usedRoomBoundary ? "(desde habitación detectada)" : "";

                // The fixed counts 1, 0, 1 mirror the column command's return.
                return (true,
                    $"Piso creado exitosamente{source}\n" +
                    $"Tipo: {floorType.Name}, Espesor: {thickness:F1}cm\n" +
                    $"Nivel: {targetLevel.Name}\n" +
                    $"área: {roomArea:F2}m²",
                    1, 0, 1);
            }
            catch (Exception ex)
            {
                // Failures from the floor creation or the type lookup end here with the exception
                // message.
                return (false, $"Error al crear piso: {ex.Message}", 0, 0, 0);
            }
        }

        // A number given with a decimal point reads the same in every culture; other text is
        // read in the current culture and still throws when it is no number.
        private static double ParseNumber(object value) =>
            double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)
                ? v : Convert.ToDouble(value);
    }
}
