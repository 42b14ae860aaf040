/*
 * Adds three chat-driven document commands to the window: a ceiling on a chosen level, a new
 * isometric 3D view boxed around every model element, and floor plan views for one level, the
 * active view's level or all levels. Each command reads optional values from the parameter
 * dictionary and resolves levels and types with the same fallback pattern: a case-insensitive
 * substring match first, then the active view's level or the first element found. Metric inputs
 * are divided by 0.3048 to get Revit's internal feet, and results are multiplied back for the
 * messages. Each command catches every exception and returns a failure tuple. Because they create
 * and change elements, the Revit API requires the caller to have a transaction open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        private (bool success, string message, int operationsCount, int positiveVotes, int negativeVotes)
            CreateCeilingInternal(Document doc, Dictionary<string, object> parameters)
            {
                try
                {
                    View activeView = doc.ActiveView;
                    Level? targetLevel = null;
                    string? levelName = parameters.TryGetValue("level", out object? levelObj)
                        ? levelObj?.ToString() : null;

                    // Sorting by elevation makes every "first" pick below the lowest level, both
                    // the substring match and the final fallback.
                    List<Level> levels = [.. new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)];

                    // Substring match, so "nivel" matches both "Nivel 1" and "Nivel 2", and the
                    // lower one wins because of the sort.
                    if (!string.IsNullOrEmpty(levelName))
                        targetLevel = levels.FirstOrDefault(l =>
                            l.Name.IndexOf(levelName, StringComparison.OrdinalIgnoreCase) >= 0);

                    // GenLevel is null for views not tied to a level, such as 3D views, so those
                    // fall through to the lowest level.
                    targetLevel ??= activeView?.GenLevel ?? levels.FirstOrDefault();

                    if (targetLevel == null)
                        return (false, "No se encontró un nivel en el proyecto", 0, 0, 0);

                    // Meters in, feet out: the default 2.7 m becomes about 8.86 ft, the unit the
                    // offset parameter is set in later.
                    double height = 2.7;
                    if (parameters.TryGetValue("height", out object? heightObj) && heightObj != null)
                        height = Convert.ToDouble(heightObj, System.Globalization.CultureInfo.InvariantCulture);
                    height /= 0.3048;

                    // The type is picked in this order: a name match on "type", then the type used
                    // by the most existing ceilings, then the first ceiling type in the project.
                    CeilingType? ceilingType = null;
                    string? requestedType = parameters.TryGetValue("type", out object? typeObj)
                        ? typeObj?.ToString() : null;

                    List<CeilingType> ceilingTypes = [.. new FilteredElementCollector(doc)
                        .OfClass(typeof(CeilingType))
                        .Cast<CeilingType>()];

                    if (!string.IsNullOrEmpty(requestedType))
                        ceilingType = ceilingTypes.FirstOrDefault(ct =>
                            ct.Name.IndexOf(requestedType, StringComparison.OrdinalIgnoreCase) >= 0);

                    if (ceilingType == null)
                    {
                        // Groups placed ceilings by type id and takes the largest group; on a tie,
                        // the group met first by the collector wins because the ordering is
                        // stable.
                        var mostUsedCeiling = new FilteredElementCollector(doc)
                            .OfClass(typeof(Ceiling))
                            .Cast<Ceiling>()
                            .GroupBy(c => c.GetTypeId())
                            .OrderByDescending(g => g.Count())
                            .FirstOrDefault();

                        // The cast yields null if the id does not resolve to a CeilingType, and
                        // the next fallback then applies.
                        if (mostUsedCeiling != null)
                            ceilingType = doc.GetElement(mostUsedCeiling.Key) as CeilingType;
                    }

                    ceilingType ??= ceilingTypes.FirstOrDefault();

                    if (ceilingType == null)
                        return (false, "No se encontró ningún tipo de cielo raso en el proyecto", 0, 0, 0);

                    // Gets exactly one loop, either from a room boundary or from the rectangle
                    // below, and is passed to the ceiling creation.
                    var curveLoop = new List<CurveLoop>();
                    bool useRoomBoundary = false;
                    double area = 0;
                    string roomName = "";

                    // Area > 0 leaves out rooms with zero area, which have no usable boundary.
                    // Only rooms whose level id equals the target level are kept.
                    var rooms = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .Cast<SpatialElement>()
                        .Where(r => r.Level?.Id == targetLevel.Id && r.Area > 0)
                        .ToList();

                    if (rooms.Count > 0)
                    {
                        // Only the first room that yields a valid loop is used; the loop breaks
                        // right after it.
                        foreach (SpatialElement room in rooms)
                        {
                            // If one room's boundary cannot become a loop, for example because
                            // CurveLoop.Create rejects non-contiguous curves, the error is logged
                            // and the next room is tried.
                            try
                            {
                                var boundaryOptions = new SpatialElementBoundaryOptions();
                                IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(boundaryOptions);

                                if (boundaries != null && boundaries.Count > 0)
                                {
                                    // Only the first boundary loop is turned into curves; any
                                    // further loops are ignored.
                                    IList<BoundarySegment> firstBoundary = boundaries[0];
                                    List<Curve> curves = [];

                                    foreach (BoundarySegment segment in firstBoundary)
                                        curves.Add(segment.GetCurve());

                                    if (curves.Count >= 3)
                                    {
                                        curveLoop.Add(CurveLoop.Create(curves));
                                        useRoomBoundary = true;
                                        // Room.Area is in square feet, so 100 sq ft is reported as
                                        // about 9.29 m².
                                        area = room.Area * 0.3048 * 0.3048;
                                        roomName = room.Name ?? "";
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatView.Commands.CreateCeilingInternal", ex); }
                        }
                    }

                    // The fallback rectangle uses "width" and "length" in meters, 5 m by 5 m by
                    // default, which is about 16.40 ft per side.
                    if (!useRoomBoundary)
                    {
                        double width = 5.0;
                        double length = 5.0;

                        if (parameters.TryGetValue("width", out object? widthObj) && widthObj != null)
                            width = Convert.ToDouble(widthObj, System.Globalization.CultureInfo.InvariantCulture);
                        if (parameters.TryGetValue("length", out object? lengthObj) && lengthObj != null)
                            length = Convert.ToDouble(lengthObj, System.Globalization.CultureInfo.InvariantCulture);

                        width /= 0.3048;
                        length /= 0.3048;

                        XYZ origin = XYZ.Zero;
                        // With an active crop box, the rectangle is centered on the crop box's XY
                        // center. Otherwise its corner sits at the origin.
                        if (activeView?.CropBox != null && activeView.CropBoxActive)
                        {
                            BoundingBoxXYZ cropBox = activeView.CropBox;
                            origin = new XYZ(
                                (cropBox.Min.X + cropBox.Max.X) / 2.0 - width / 2.0,
                                (cropBox.Min.Y + cropBox.Max.Y) / 2.0 - length / 2.0,
                                0.0);
                        }

                        // The four lines run counter-clockwise from origin and end where they
                        // started, which makes the loop closed.
                        List<Curve> rectangleCurves =
                        [
                            Line.CreateBound(origin, new XYZ(origin.X + width, origin.Y, 0)),
                            Line.CreateBound(new XYZ(origin.X + width, origin.Y, 0),
                                new XYZ(origin.X + width, origin.Y + length, 0)),
                            Line.CreateBound(new XYZ(origin.X + width, origin.Y + length, 0),
                                new XYZ(origin.X, origin.Y + length, 0)),
                            Line.CreateBound(new XYZ(origin.X, origin.Y + length, 0), origin)
                        ];

                        curveLoop.Add(CurveLoop.Create(rectangleCurves));
                        // Converts the foot dimensions back, so the default 5 m × 5 m reports as
                        // 25.00 m².
                        area = width * length * 0.3048 * 0.3048;
                    }

                    Ceiling ceiling = CeilingFactory.CreateCeiling(doc, curveLoop,
                        ceilingType.Id, targetLevel.Id);

                    if (ceiling != null)
                    {
                        // The height is applied as the ceiling's offset above the target level,
                        // and only when that parameter exists and is writable.
                        Parameter offsetParam = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                        if (offsetParam != null && !offsetParam.IsReadOnly)
                            offsetParam.Set(height);
                    }

                    string source = useRoomBoundary ? $"(desde habitación: {roomName})" : "";
                    double heightInMeters = height * 0.3048;

                    // The vote pair returned on success is always (0, 1).
                    return (true,
                        $"Cielo raso creado exitosamente{source}\n" +
                        $"Tipo: {ceilingType.Name}\n" +
                        $"Nivel: {targetLevel.Name}, Altura: {heightInMeters:F2}m\n" +
                        $"área: {area:F2}m²",
                        1, 0, 1);
                }
                catch (Exception ex)
                {
                    return (false, $"Error al crear cielo raso: {ex.Message}", 0, 0, 0);
                }
            }

        /// <summary>
        /// Creates a uniquely named isometric view, sizes its section box to all elements accepted
        /// by the HasModelBoundingBox filter, then sets realistic style and fine detail. It returns
        /// one operation on success.
        /// </summary>
        private (bool success, string message, int operationsCount, int positiveVotes, int negativeVotes)
            Create3DViewInternal(Document doc)
            {
                try
                {
                    // Uses the first 3D view family type found; the command fails without one.
                    ViewFamilyType? threeDViewType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

                    if (threeDViewType == null)
                        return (false, "No se encontró tipo de vista 3D", 0, 0, 0);

                    List<string> existingViews = [.. new FilteredElementCollector(doc)
                        .OfClass(typeof(View3D))
                        .Cast<View3D>()
                        .Select(v => v.Name)];

                    // Tries "3D - Vista 1", "3D - Vista 2" and so on until a name is not used by
                    // any existing 3D view.
                    int viewNumber = 1;
                    string viewName = $"3D - Vista {viewNumber}";
                    while (existingViews.Contains(viewName))
                    {
                        viewNumber++;
                        viewName = $"3D - Vista {viewNumber}";
                    }

                    View3D view3d = View3D.CreateIsometric(doc, threeDViewType.Id);
                    view3d.Name = viewName;

                    // The element count gathered here also appears in the success message, even
                    // when some elements then give a null bounding box.
                    List<Element> elements = [.. new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .Where(CachedDelegates.Instance.HasModelBoundingBox)];

                    // With no elements, the view keeps its default section box and orientation,
                    // but style and detail are still set below.
                    if (elements.Count > 0)
                    {
                        // The extremes start at opposite limits, so the first non-null box sets
                        // every bound.
                        double minX = double.MaxValue;
                        double minY = double.MaxValue;
                        double minZ = double.MaxValue;
                        double maxX = double.MinValue;
                        double maxY = double.MinValue;
                        double maxZ = double.MinValue;

                        foreach (Element element in elements)
                        {
                            // Passing null gives the model bounding box, which does not depend on
                            // any view.
                            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
                            if (bbox != null)
                            {
                                minX = Math.Min(minX, bbox.Min.X);
                                minY = Math.Min(minY, bbox.Min.Y);
                                minZ = Math.Min(minZ, bbox.Min.Z);
                                maxX = Math.Max(maxX, bbox.Max.X);
                                maxY = Math.Max(maxY, bbox.Max.Y);
                                maxZ = Math.Max(maxZ, bbox.Max.Z);
                            }
                        }

                        BoundingBoxXYZ sectionBox = new BoundingBoxXYZ();
                        // Adds 5 m of margin, about 16.40 ft, on every side of the combined box.
                        double offset = 5.0 / 0.3048;
                        sectionBox.Min = new XYZ(minX - offset, minY - offset, minZ - offset);
                        sectionBox.Max = new XYZ(maxX + offset, maxY + offset, maxZ + offset);

                        view3d.SetSectionBox(sectionBox);
                        view3d.IsSectionBoxActive = true;

                        // The vector (1, -1, -0.5) has length 1.5, so it normalizes to about
                        // (0.667, -0.667, -0.333). The forward direction is its negation, about
                        // (-0.667, 0.667, 0.333).
                        XYZ mainDirection = new XYZ(1, -1, -0.5).Normalize();
                        XYZ upDirection = mainDirection.CrossProduct(XYZ.BasisZ).CrossProduct(mainDirection).Normalize();
                        XYZ viewDirection = mainDirection.Negate();

                        // The eye is placed at the center of the box. If the orientation is
                        // rejected, the error is only logged and the view is still returned as
                        // created.
                        try
                        {
                            ViewOrientation3D orientation = new ViewOrientation3D(
                                new XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2),
                                upDirection,
                                viewDirection);
                            view3d.SetOrientation(orientation);
                        }
                        catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatView.Commands.Create3DViewInternal", ex); }
                    }

                    view3d.DisplayStyle = DisplayStyle.Realistic;

                    // Fine detail is set only when the parameter exists and is writable.
                    Parameter detailParam = view3d.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL);
                    if (detailParam != null && !detailParam.IsReadOnly)
                        detailParam.Set((int)ViewDetailLevel.Fine);

                    try
                    {
                        view3d.GetRenderingSettings();
                    }
                    catch (Exception ex) { ErrorLogger.LogException("Chat", "ChatView.Commands.Create3DViewInternal", ex); }

                    int elementCount = elements.Count;

                    return (true,
                        $"Vista 3D creada exitosamente\n" +
                        $"Nombre: {viewName}\n" +
                        $"Estilo: Realista con nivel de detalle fino\n" +
                        $"Section Box: Activado (enfocando {elementCount} elementos)\n" +
                        $"Orientación: Sureste isométrica",
                        1, 0, 1);
                }
                catch (Exception ex)
                {
                    return (false, $"Error al crear vista 3D: {ex.Message}", 0, 0, 0);
                }
            }

        /// <summary>
        /// Finds the target levels, then creates one plan per level with a unique name, medium
        /// detail and a scale of 1:100. The operation count equals the number of views created.
        /// </summary>
        private (bool success, string message, int operationsCount, int positiveVotes, int negativeVotes)
            CreateFloorPlanInternal(Document doc, Dictionary<string, object> parameters)
            {
                try
                {
                    // "LevelName" takes precedence over "level"; either one may be missing.
                    string levelName = parameters.GetValueOrDefault("LevelName")?.ToString()
                        ?? parameters.GetValueOrDefault("level")?.ToString();
                    // A missing key means false. A value that Convert.ToBoolean cannot read throws
                    // and ends in the failure tuple.
                    bool createAllLevels = parameters.TryGetValue("allLevels", out object? allLevelsObj) && Convert.ToBoolean(allLevelsObj);

                    List<Level> levels = [.. new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)];

                    if (!levels.Any())
                        return (false, "No hay niveles en el proyecto", 0, 0, 0);

                    List<ViewFamilyType> floorPlanTypes = [.. new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(x => x.ViewFamily == ViewFamily.FloorPlan)];

                    if (!floorPlanTypes.Any())
                        return (false, "No se encontró tipo de vista de planta", 0, 0, 0);

                    // Prefers a type whose name contains "Floor" or "Planta", and otherwise uses
                    // the first floor plan type found.
                    ViewFamilyType floorPlanType = floorPlanTypes.FirstOrDefault(vft =>
                        (vft.Name.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (vft.Name.IndexOf("Planta", StringComparison.OrdinalIgnoreCase) >= 0)) ?? floorPlanTypes.First();

                    // Pre-calcular un set de nombres de viewplans existentes para evitar colisiones
                    HashSet<string> existingViewNames = [.. new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>()
                        .Select(v => v.Name)];

                    // Target levels in priority order: all levels if "allLevels" is true, then the
                    // first substring name match, then the active view's level, then the lowest
                    // level.
                    List<Level> levelsToCreate;
                    if (createAllLevels)
                    {
                        levelsToCreate = levels;
                    }
                    else if (!string.IsNullOrEmpty(levelName))
                    {
                        Level fullLevel = levels.FirstOrDefault(l =>
                            l.Name.IndexOf(levelName, StringComparison.OrdinalIgnoreCase) >= 0);
                        levelsToCreate = fullLevel != null
                            ? [fullLevel]
                            : [];
                    }
                    else
                    {
                        View? activeView = doc.ActiveView;
                        Level currentLevel = activeView?.GenLevel ?? levels.First();
                        levelsToCreate = [currentLevel];
                    }

                    // Only the name-match branch can leave this list empty, so the message always
                    // quotes the requested name.
                    if (!levelsToCreate.Any())
                        return (false, $"No se encontró el nivel '{levelName}'", 0, 0, 0);

                    int createdCount = 0;
                    var createdViewNames = new List<string>();

                    foreach (Level level in levelsToCreate)
                    {
                        // For level "Nivel 1", the names tried are "Planta - Nivel 1", then
                        // "Planta - Nivel 1 (1)", "Planta - Nivel 1 (2)", and so on.
                        string baseName = $"Planta - {level.Name}";
                        string viewName = baseName;
                        int counter = 1;
                        while (existingViewNames.Contains(viewName))
                            viewName = $"{baseName} ({counter++})";

                        // If ViewPlan.Create throws, the outer catch reports failure, but views
                        // already made in this loop are not removed by this method.
                        ViewPlan floorPlanView = ViewPlan.Create(doc, floorPlanType.Id, level.Id);
                        // If Revit rejects the chosen name, the view keeps the name Revit
                        // assigned, and that name is recorded and reported.
                        try { floorPlanView.Name = viewName; }
                        catch { viewName = floorPlanView.Name; }

                        // Buena Práctica: Configurar Nivel de Detalle a Medio (Standard de Arquitectura)
                        Parameter detailParam = floorPlanView.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL);
                        if (detailParam != null && !detailParam.IsReadOnly)
                        {
                            detailParam.Set((int)ViewDetailLevel.Medium);
                        }

                        // A scale of 100 means 1:100, as stated in the message.
                        floorPlanView.Scale = 100;

                        // Adding the name to the set keeps later iterations of this loop from
                        // reusing it.
                        existingViewNames.Add(viewName);
                        createdViewNames.Add(viewName);
                        createdCount++;
                    }

                    // With a single view, levelsToCreate holds exactly one level, so index 0 names
                    // the level that view was created on.
                    if (createdCount == 1)
                    {
                        return (true,
                            $"Vista de planta creada exitosamente\n" +
                            $"Nombre: {createdViewNames[0]}\n" +
                            $"Nivel: {levelsToCreate[0].Name}\n" +
                            $"Escala: 1:100, Detalle: Medio",
                            1, 0, 1);
                    }
                    else
                    {
                        // Lists at most five names: with seven views, five are shown followed by
                        // "... y 2 más".
                        return (true,
                            $"Vistas de planta creadas exitosamente\n" +
                            $"Cantidad: {createdCount}\n" +
                            $"Vistas: {string.Join(",", createdViewNames.Take(5))}" +
                            (createdCount > 5 ? $"... y {createdCount - 5} más" : ""),
                            createdCount, 0, createdCount);
                    }
                }
                catch (Exception ex)
                {
                    return (false, $"Error al crear planta: {ex.Message}", 0, 0, 0);
                }
            }
    }
}
