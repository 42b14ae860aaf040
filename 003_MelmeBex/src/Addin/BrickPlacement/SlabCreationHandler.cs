/*
 * Builds Revit floor slabs from one of several kinds of input, chosen by the CreationMode of a
 * SlabParameters object that SetParameters must supply before Revit calls Execute. Execute resets
 * the per-run state, validates the input, and sends control to one creation method. The
 * outline-based modes all end in CreateFloorFromLoops. The structural modes (picked elements, a
 * level scan, a picked face) all end in CreateFromBeams, which finds the bays between beams by
 * uniting their top solids, then tries a beam graph, then a clipped envelope, and makes one floor
 * per bay. A slope, if any, is applied after each floor is committed, in its own transaction
 * through the slab shape editor. Slope failures are counted in _pendientesFallidas, and several
 * slabs share _globalSlopeBBox so their slope stays continuous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Models.Losa;
using static MelmeBex.Models.Losa.Constants;
using Finishes;
using MelmeBex.Localization;
using App.Resources;
using Annotations;
using Diagnostics2;
using Logger = Core.AppLogger;
using FailuresPreprocessor = Excavation.FailurePreprocessor;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Runs as a Revit external event handler: the UI fills the parameters and raises the event,
    /// and Revit later calls Execute in a valid API context. One instance is reused across runs, so
    /// fields that hold per-run state are reset at the start of Execute.
    /// </summary>
    public class SlabCreationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Taken once from the UIDocument in the constructor; every collector, transaction and
        /// geometry call below uses it, so the handler always works on the document it was built
        /// with.
        /// </summary>
        private Document doc;
        /// <summary>
        /// Null until SetParameters is called. CreateFromScale, CreateFromFace and
        /// CreateFloorFromLoops write back into this object (SelectedElements, Level, flipped
        /// opening loops), so a caller reusing it for a second run sees those changes.
        /// </summary>
        private SlabParameters parameters;
        /// <summary>
        /// Distance in Revit internal units (feet) below which two points count as the same; also
        /// the shortest segment kept when lines are built and the margin used in several box tests.
        /// </summary>
        private const double TOLERANCE = 0.01;
        /// <summary>
        /// Widest gap, in feet, that CreateCurveLoopFromCurves will bridge with a short straight
        /// segment when curve ends do not quite meet.
        /// </summary>
        private const double VERTEX_TOLERANCE = 0.05;
        /// <summary>
        /// Half-window, in feet, around the level elevation that the top of an element's bounding
        /// box must fall in for IsAtLevel to accept it when the level parameter gives no answer.
        /// </summary>
        private const double LEVEL_BBOX_TOLERANCE_FT = 1.0;
        /// <summary>
        /// In face mode a beam or column is collected only if one of its bounding box corners lies
        /// closer than this to the picked face plane.
        /// </summary>
        private const double FACE_PLANE_TOLERANCE_FT = 1.5;
        /// <summary>
        /// Smallest unsigned area, in square feet, that CreateFloorFromLoops accepts for the
        /// largest loop before it gives up.
        /// </summary>
        private const double MIN_SLAB_AREA = 1.0;
        /// <summary>
        /// Margin added on each side of a column's bounding box when the opening profile has to
        /// fall back to a rectangle.
        /// </summary>
        private const double OPENING_BUFFER = 0.05;
        /// <summary>
        /// Vertical padding of the box used to find columns around a floor, so columns that only
        /// touch the slab top or bottom are still found.
        /// </summary>
        private const double OPENING_Z_BUFFER_FT = 0.5;
        /// <summary>
        /// Smallest vertex offset worth applying in ModifyAllVertices; also the least union volume
        /// accepted and the least normal Z for which a plane height is solved.
        /// </summary>
        private const double TOLERANCE_PENDIENTE = 0.001;
        /// <summary>
        /// Component of a unit diagonal vector; GetSlopeVector uses it so diagonal slopes fall by
        /// the same ratio per foot as the four main directions.
        /// </summary>
        private const double INV_SQRT2 = 0.7071067811865476;
        /// <summary>
        /// Number of floors created in this run whose slope or face projection was rolled back;
        /// reset in Execute and appended to the success message, while the floors themselves stay
        /// flat.
        /// </summary>
        private int _pendientesFallidas = 0;

        // Caja común de pendiente cuando se crean varias losas a la vez
        private BoundingBoxXYZ _globalSlopeBBox = null;

        /// <summary>
        /// Raised once at the end of every path through Execute: true with a summary when at least
        /// one floor was made, otherwise false with a localized reason.
        /// </summary>
        public event Action<bool, string> OnOperationComplete;
        /// <summary>
        /// Reports a percentage from 0 to 100 and a localized step text; each creation method sends
        /// its own checkpoints, ending at 100.
        /// </summary>
        public event Action<int, string> OnProgressUpdate;

        /// <summary>
        /// A null UIDocument leaves doc null; nothing here checks for that later.
        /// </summary>
        public SlabCreationHandler(UIDocument uidoc)
        {
            doc = uidoc?.Document;
        }

        /// <summary>
        /// Stores the reference as given; it must be called before the external event is raised,
        /// otherwise Execute reports that there are no parameters.
        /// </summary>
        public void SetParameters(SlabParameters parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Fixed name that Revit uses to identify this handler.
        /// </summary>
        public string GetName() => "Evvilin_CrearLosa";

        /// <summary>
        /// Every call ends by raising OnOperationComplete exactly once. Exceptions from the
        /// creation methods are caught here; a Revit cancel exception is reported as a cancel and
        /// anything else as an unexpected error with its message.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // The settings are logged with null-conditional access before the null check, so a
            // missing parameters object still leaves a readable log entry.
            Logger.LogInfo(Lang.Get("slab.log.sep"), null);
            Logger.LogInfo(Lang.Get("slab.log.op_start"), null);
            Logger.LogInfo(string.Format(Lang.Get("slab.log.mode"), parameters?.CreationMode), null);
            Logger.LogInfo(Lang.Get("slab.log.type") + (parameters?.FloorType?.Name ?? Lang.Get("slab.log.none")), null);
            Logger.LogInfo(Lang.Get("slab.log.level") + (parameters?.Level?.Name ?? Lang.Get("slab.log.none")), null);
            Logger.LogInfo(string.Format(Lang.Get("slab.log.geometry"), parameters?.GeometryType), null);
            Logger.LogInfo(string.Format(Lang.Get("slab.log.slope"), parameters?.SlopePercent, parameters?.SlopeDir), null);
            Logger.LogInfo(string.Format(Lang.Get("slab.log.structural"), parameters?.StructuralType), null);
            Logger.LogInfo(string.Format(Lang.Get("slab.log.use_face"), parameters?.UseElementFace), null);
            Logger.LogInfo(string.Format(Lang.Get("slab.log.selected"), parameters?.SelectedElements?.Count ?? 0), null);
            Logger.LogInfo(Lang.Get("slab.log.sep"), null);

            // Checked only after logging; without parameters nothing else in the class can run.
            if (parameters == null)
            {
                OnOperationComplete?.Invoke(false, Lang.Get("slab.err.no_params"));
                return;
            }

            try
            {
                // Both fields live on the instance, so they must be cleared here or values from
                // the previous run would leak into this one.
                _globalSlopeBBox = null;
                _pendientesFallidas = 0; // Se resetea en cada ejecución
                // Fails early with a localized reason when the mode's required input is missing,
                // before any transaction is opened.
                var validation = ValidateOperation();
                if (!validation.Success)
                {
                    OnOperationComplete?.Invoke(false, validation.Error);
                    return;
                }

                List<Floor> createdFloors = new List<Floor>();

                // Each branch returns the floors it managed to create; an empty list means it
                // logged its own reason and the generic no-floors message is sent.
                switch (parameters.CreationMode)
                {
                    case SlabCreationMode.ManualPoints:
                        Logger.LogInfo(Lang.Get("slab.log.mode_manual"), null);
                        createdFloors = CreateFromManualPoints();
                        break;

                    case SlabCreationMode.FromWalls:
                        Logger.LogInfo(Lang.Get("slab.log.mode_walls"), null);
                        createdFloors = CreateFromWalls();
                        break;

                    case SlabCreationMode.FromRoom:
                        Logger.LogInfo(Lang.Get("slab.log.mode_room"), null);
                        createdFloors = CreateFromRoom();
                        break;

                    // Sketch mode has no path of its own: it reads SelectedModelLines exactly like
                    // model-line mode.
                    case SlabCreationMode.FromModelLines:
                    case SlabCreationMode.FromSketch:
                        Logger.LogInfo(Lang.Get("slab.log.mode_lines"), null);
                        createdFloors = CreateFromModelLines();
                        break;

                    // Copies an existing floor's top outline, holes included, into a new floor.
                    case SlabCreationMode.FromExistingFloor:
                        Logger.LogInfo(Lang.Get("slab.log.mode_existing"), null);
                        createdFloors = CreateFromExistingFloor();
                        break;

                    case SlabCreationMode.TwoPointRectangle:
                        Logger.LogInfo(Lang.Get("slab.log.mode_rect2"), null);
                        createdFloors = CreateTwoPointRectangle();
                        break;

                    case SlabCreationMode.FromBeams:
                        Logger.LogInfo(Lang.Get("slab.log.mode_beams"), null);
                        createdFloors = CreateFromBeams();
                        break;
                        
                    // Any mode not listed above, FromBeams excluded, ends up here together with
                    // AutoFromStructure.
                    case SlabCreationMode.AutoFromStructure:
                    default:
                        // Si el usuario seleccionó elementos específicamente, respetar su selección.
                        // De lo contrario, escanear automáticamente vigas/columnas del nivel.
                        if (parameters.SelectedElements?.Count > 0)
                        {
                            // A non-empty selection wins over both face mode and scanning;
                            // CreateFromBeams then sorts it into beams, columns and walls.
                            Logger.LogInfo(Lang.Get("slab.log.mode_sel_struct"), null);
                            createdFloors = CreateFromBeams();
                        }
                        else if (parameters.UseElementFace && parameters.FacePlane != null)
                        {
                            // Reached only with no selection; the picked plane decides which beams
                            // and columns are used.
                            Logger.LogInfo(Lang.Get("slab.log.mode_face"), null);
                            createdFloors = CreateFromFace();
                        }
                        else
                        {
                            // Validation guarantees a level on this path, because face mode
                            // without a plane is rejected and face mode with a plane goes to the
                            // branch above.
                            Logger.LogInfo(Lang.Get("slab.log.mode_scan"), null);
                            createdFloors = CreateFromScale();
                        }
                        break;
                }

                // Stopped before the message is built so the elapsed time covers only the work,
                // not the event handlers.
                sw.Stop();
                if (createdFloors.Count > 0)
                {
                    string logMsg = string.Format(Lang.Get("slab.log.created"), createdFloors.Count, sw.ElapsedMilliseconds);
                    // Floors whose slope failed are still counted as created; the message only
                    // adds how many of them stayed flat.
                    if (_pendientesFallidas > 0)
                        logMsg += Lang.Get("slab.log.slope_pending") + string.Format(Lang.Get("slab.log.slope_pending_summary"), _pendientesFallidas);
                    Logger.LogInfo(logMsg, null);
                    OnOperationComplete?.Invoke(true, logMsg);
                }
                else
                {
                    // Covers both geometry that produced no loop and errors the creation methods
                    // caught and logged themselves.
                    OnOperationComplete?.Invoke(false, Lang.Get("slab.err.no_floors"));
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit throws this when the user cancels; it is reported as a cancel and not
                // logged as a failure.
                Logger.LogInfo(Lang.Get("slab.log.cancelled"), null);
                OnOperationComplete?.Invoke(false, Lang.Get("slab.err.cancelled"));
            }
            catch (Exception ex)
            {
                // Critical log with the exception so the stack trace is kept; the user only gets
                // the message text.
                Logger.LogCritical(Lang.Get("slab.log.unexpected") + ex.Message, ex);
                OnOperationComplete?.Invoke(false, Lang.Format("slab.log.unexpected_fmt",ex.Message));
            }
        }

        /// <summary>
        /// Checks only what the chosen mode needs before any transaction runs. A floor type is
        /// always required, and each outline mode needs at least three points, walls or lines,
        /// since fewer cannot enclose an area.
        /// </summary>
        private OperationResult ValidateOperation()
        {
            // Every creation path passes FloorType.Id to the floor factory, so without it no mode
            // can succeed.
            if (parameters.FloorType == null)
                return OperationResult.Fail(Lang.Get("slab.err.no_floor_type"));

            switch (parameters.CreationMode)
            {
                case SlabCreationMode.ManualPoints:
                    if (parameters.ManualPoints == null || parameters.ManualPoints.Count < 3)
                        return OperationResult.Fail(Lang.Get("slab.err.too_few_pts_error"));
                    break;

                case SlabCreationMode.FromWalls:
                    if (parameters.SelectedWalls == null || parameters.SelectedWalls.Count < 3)
                        return OperationResult.Fail(Lang.Get("slab.err.too_few_walls"));
                    break;

                case SlabCreationMode.FromRoom:
                    if (parameters.SelectedRoom == null)
                        return OperationResult.Fail(Lang.Get("slab.err.no_room"));
                    break;

                case SlabCreationMode.FromModelLines:
                case SlabCreationMode.FromSketch:
                    if (parameters.SelectedModelLines == null || parameters.SelectedModelLines.Count < 3)
                        return OperationResult.Fail(Lang.Get("slab.err.too_few_lines"));
                    break;

                case SlabCreationMode.FromExistingFloor:
                    if (parameters.ExistingFloor == null)
                        return OperationResult.Fail(Lang.Get("slab.err.no_existing_floor"));
                    break;

                // Both corners must be set; equal or collinear corners pass here and are rejected
                // later by the size check.
                case SlabCreationMode.TwoPointRectangle:
                    if (parameters.RectanglePoint1 == null || parameters.RectanglePoint2 == null)
                        return OperationResult.Fail(Lang.Get("slab.err.rect2"));
                    break;

                // FromBeams is not listed, so it is validated here too: a level is needed unless
                // face mode is on.
                case SlabCreationMode.AutoFromStructure:
                default:
                    if (parameters.Level == null && !parameters.UseElementFace)
                        return OperationResult.Fail(Lang.Get("slab.err.no_level"));
                    // Face mode with no plane cannot choose elements or a height, so it is refused
                    // here.
                    if (parameters.UseElementFace && parameters.FacePlane == null)
                        return OperationResult.Fail(Lang.Get("slab.err.no_face"));
                    break;
            }

            return OperationResult.Ok(null);
        }

        #region Métodos de Creación

        /// <summary>
        /// Builds one polygon from the picked points in pick order, flattened to one height, and
        /// joins the last point back to the first.
        /// </summary>
        private List<Floor> CreateFromManualPoints()
        {
            List<Floor> floors = new List<Floor>();
            
            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.manual_pts"));

            try
            {
                // The same list object the UI supplied; it is only read, new points are made
                // below.
                var loopCoordinates = parameters.ManualPoints;
                if (loopCoordinates.Count < 3) return floors;

                // Level elevation wins; otherwise the first point's Z. Example: no level and
                // points at Z 3.0 and 3.2 puts every vertex at 3.0.
                double elevation = parameters.Level?.Elevation ?? loopCoordinates[0].Z;

                // Crear nuevos XYZ con elevación uniforme para no modificar los originales
                var flatCoords = loopCoordinates.Select(pt => new XYZ(pt.X, pt.Y, elevation)).ToList();

                // Appended edges must join end to start, which the consecutive points guarantee.
                CurveLoop curveLoop = new CurveLoop();
                for (int i = 0; i < flatCoords.Count; i++)
                {
                    XYZ start = flatCoords[i];
                    // The modulo makes the last edge run from the final point back to the first,
                    // so the user need not click the start again.
                    XYZ end = flatCoords[(i + 1) % flatCoords.Count];
                    // Skips zero-length edges, such as a point clicked twice or a final point
                    // equal to the first; the edge before it already ends where the next one
                    // starts.
                    if (start.DistanceTo(end) > TOLERANCE)
                    {
                        curveLoop.Append(Line.CreateBound(start, end));
                    }
                }

                // Guards against a chain that still fails to close after edges were skipped;
                // nothing is created in that case.
                if (curveLoop.IsOpen())
                {
                    Logger.LogWarning("Los puntos no forman un contorno cerrado. Verifique los puntos seleccionados.", null);
                    return floors;
                }

                OnProgressUpdate?.Invoke(50, Lang.Get("slab.prog.creating_floor"));
                
                // CreateFloorFromLoops checks the area, adds any opening profiles, chooses the
                // level and applies the slope.
                Floor floor = CreateFloorFromLoops(new List<CurveLoop> { curveLoop }, elevation);
                if (floor != null)
                {
                    floors.Add(floor);
                    // The count logged is the number of points given, including any that were
                    // dropped as duplicates.
                    Logger.LogInfo($"Losa creada exitosamente con {loopCoordinates.Count} puntos", null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error creando losa desde puntos: " + ex.Message, null);
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }

        /// <summary>
        /// Uses the wall location lines as the outline, tries a half-width offset if they do not
        /// chain, and can join the new floor to the same walls.
        /// </summary>
        private List<Floor> CreateFromWalls()
        {
            List<Floor> floors = new List<Floor>();

            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.reading_outlines"));

            try
            {
                var walls = parameters.SelectedWalls;
                // Repeats the validation guard in case the list changed after validation.
                if (walls.Count < 3) return floors;

                // Extraer líneas centrales de los muros
                List<Curve> wallCurves = new List<Curve>();
                foreach (var wall in walls)
                {
                    // Walls without a location curve add nothing, so three walls may still leave
                    // fewer than three curves.
                    var locCurve = wall.Location as LocationCurve;
                    if (locCurve?.Curve != null)
                    {
                        wallCurves.Add(locCurve.Curve);
                    }
                }

                // Checked again after filtering because some walls may have had no curve.
                if (wallCurves.Count < 3)
                {
                    Logger.LogWarning("No se pudieron leer las líneas centrales de los muros seleccionados.", null);
                    return floors;
                }

                OnProgressUpdate?.Invoke(40, Lang.Get("slab.prog.building_outline"));

                // Unir curvas para formar contorno cerrado
                var curveLoop = CreateCurveLoopFromCurves(wallCurves);
                // Either the curves did not chain end to end within tolerance, or the chained
                // result stayed open.
                if (curveLoop == null || curveLoop.IsOpen())
                {
                    Logger.LogWarning("Intentando cerrar contorno forzadamente...", null);
                    // Receives the walls, not the curves, because it also needs each wall's width.
                    curveLoop = ForceCloseCurveLoop(walls);
                }

                // Both attempts failed; the user gets a warning and no floor.
                if (curveLoop == null || curveLoop.IsOpen())
                {
                    Logger.LogWarning("No se pudo formar un contorno cerrado con los muros seleccionados.", null);
                    return floors;
                }

                // Here the elevation only matters when no level is set; CreateFloorFromLoops then
                // picks the level closest to it, which with 0 means the one nearest project zero.
                double elevation = parameters.Level?.Elevation ?? 0;
                
                OnProgressUpdate?.Invoke(70, Lang.Get("slab.prog.creating_floor"));
                
                Floor floor = CreateFloorFromLoops(new List<CurveLoop> { curveLoop }, elevation);
                if (floor != null)
                {
                    floors.Add(floor);

                    // Joining happens in a separate transaction after the floor exists, so a join
                    // failure does not undo the floor.
                    if (parameters.JoinWithWalls)
                    {
                        JoinFloorWithWalls(floor, walls);
                    }

                    Logger.LogInfo($"Losa creada exitosamente con perímetro de {walls.Count} muros", null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error creando losa desde muros: " + ex.Message, null);
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }

        /// <summary>
        /// Desplaza el eje de cada muro medio ancho hacia el interior del grupo de muros
        /// y vuelve a encadenar las curvas resultantes.
        /// </summary>
        private CurveLoop ForceCloseCurveLoop(List<Wall> muros)
        {
            // Any exception while building the offset lines returns null, and the caller then
            // reports that no closed outline was found.
            try
            {
                // The two lists stay index-aligned: a width is added only when its wall's curve is
                // added.
                var curvas = new List<Curve>();
                var anchos = new List<double>();
                foreach (Wall muro in muros)
                {
                    var lc = muro.Location as LocationCurve;
                    if (lc?.Curve != null)
                    {
                        curvas.Add(lc.Curve);
                        anchos.Add(muro.Width);
                    }
                }

                // Calcular centro del grupo de muros a partir de los puntos medios
                var puntosMedios = curvas.Select(c => (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2.0).ToList();
                // Plain average of the curve midpoints, not an area centroid; it only has to lie
                // on the inner side of each wall for the direction test below.
                XYZ centro = new XYZ(
                    puntosMedios.Average(p => p.X),
                    puntosMedios.Average(p => p.Y),
                    puntosMedios.Average(p => p.Z));

                var curvasExpandidas = new List<Curve>();

                // Each wall is replaced by a straight line between its end points, so an arc wall
                // becomes its chord.
                for (int i = 0; i < curvas.Count; i++)
                {
                    Curve curva = curvas[i];
                    double semiAncho = anchos[i] / 2.0;
                    XYZ mid = (curva.GetEndPoint(0) + curva.GetEndPoint(1)) / 2.0;
                    XYZ dir = (curva.GetEndPoint(1) - curva.GetEndPoint(0)).Normalize();
                    // Horizontal perpendicular of the chord; its sign is chosen next.
                    XYZ perp = new XYZ(-dir.Y, dir.X, 0);

                    // Orientar hacia el interior del edificio
                    XYZ versoCentro = (centro - mid).Normalize();
                    // Example: a wall along +X at y=0 with the centre at y=10 gives perp (0,1),
                    // whose dot product with the direction to the centre is positive, so it is
                    // kept pointing inward.
                    if (perp.DotProduct(versoCentro) < 0)
                        perp = perp.Negate();

                    // Shifting both ends by half the wall width puts the line on the wall's inner
                    // face.
                    XYZ s2 = curva.GetEndPoint(0) + perp * semiAncho;
                    XYZ e2 = curva.GetEndPoint(1) + perp * semiAncho;
                    // Very short offset lines are dropped, as elsewhere.
                    if (s2.DistanceTo(e2) > TOLERANCE)
                        curvasExpandidas.Add(Line.CreateBound(s2, e2));
                }

                // The shifted lines are chained with the same rules as the first attempt,
                // including the small-gap bridging.
                return CreateCurveLoopFromCurves(curvasExpandidas);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("ExpandirContornoParaPendiente error: " + ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// Copies the top outline of an existing floor into a new floor of the chosen type, with
        /// the inner loops becoming holes.
        /// </summary>
        private List<Floor> CreateFromExistingFloor()
        {
            List<Floor> floors = new List<Floor>();

            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.reading_floor"));

            try
            {
                // Repeats the validation guard so the method can be called on its own.
                var floor = parameters.ExistingFloor;
                if (floor == null) return floors;

                // Obtener curvas del floor (perímetro externo)
                List<CurveLoop> loops = GetFloorEdgeLoops(floor);
                // Null means no solid with an upward planar face was found, or reading the
                // geometry threw.
                if (loops == null || loops.Count == 0)
                {
                    Logger.LogWarning("No se pudieron obtener los bordes del floor seleccionado.", null);
                    return floors;
                }

                // Usar elevación del nivel o del floor original
                double elevation = parameters.Level?.Elevation ?? floor.get_BoundingBox(null)?.Min.Z ?? 0;

                OnProgressUpdate?.Invoke(60, Lang.Get("slab.prog.creating_copy"));

                // The loops are taken from the source top face, so the new sketch sits at that
                // face's height and keeps its holes; CreateFloorFromLoops decides which loop is
                // the outer one.
                Floor newFloor = CreateFloorFromLoops(loops, elevation);
                if (newFloor != null)
                {
                    floors.Add(newFloor);
                    Logger.LogInfo(Lang.Format("slab.log.floor_created",ModelExtensions.ElementIdToLong(floor.Id)), null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error creando losa desde floor existente: " + ex.Message, null);
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }

        /// <summary>
        /// Obtiene las curvas de borde exterior de un floor existente.
        /// </summary>
        private List<CurveLoop> GetFloorEdgeLoops(Floor floor)
        {
            // Any exception is logged at debug level and ends as a null result.
            try
            {
                // References are not needed because only edge curves are read.
                Options opt = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                };

                // A null geometry means the floor has nothing to read.
                GeometryElement geom = floor.get_Geometry(opt);
                if (geom == null) return null;

                // The first solid that has an upward planar face decides the result; later solids
                // are not looked at.
                foreach (GeometryObject geometryObject in geom)
                {
                    Solid sol = null;
                    // Zero-volume solids are skipped; a GeometryInstance contributes its first
                    // solid with volume, in model coordinates.
                    if (geometryObject is Solid s && s.Volume > 0)
                        sol = s;
                    else if (geometryObject is GeometryInstance inst)
                    {
                        foreach (GeometryObject go in inst.GetInstanceGeometry())
                        {
                            if (go is Solid s2 && s2.Volume > 0)
                            {
                                sol = s2;
                                break;
                            }
                        }
                    }

                    if (sol == null) continue;

                    // Buscar la cara superior (normal Z más positiva)
                    PlanarFace bestFace = null;
                    // Starts below any real normal so the first planar face is always taken as the
                    // best so far.
                    double maxZ = double.MinValue;

                    // Keeps the planar face whose normal points most steeply up; for a flat floor
                    // that is the top face with normal Z of 1.
                    foreach (Face face in sol.Faces)
                    {
                        if (face is PlanarFace pf && pf.FaceNormal.Z > maxZ)
                        {
                            maxZ = pf.FaceNormal.Z;
                            bestFace = pf;
                        }
                    }

                    // A positive Z is required so a solid with only vertical or downward planar
                    // faces gives no outline.
                    if (bestFace != null && maxZ > 0)
                    {
                        // Returns the outer loop and any hole loops of that face, in the order
                        // Revit gives them.
                        var loops = bestFace.GetEdgesAsCurveLoops();
                        if (loops != null && loops.Count > 0)
                            return loops.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Error obteniendo bordes de floor: " + ex.Message, null);
            }

            return null;
        }

        /// <summary>
        /// Builds an axis-aligned rectangle whose opposite corners are the two picked points.
        /// </summary>
        private List<Floor> CreateTwoPointRectangle()
        {
            List<Floor> floors = new List<Floor>();

            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.creating_rect"));

            try
            {
                XYZ p1 = parameters.RectanglePoint1;
                XYZ p2 = parameters.RectanglePoint2;

                // Repeats the validation guard for direct calls.
                if (p1 == null || p2 == null) return floors;

                // Crear rectángulo usando esquina y opuesta
                double elevation = parameters.Level?.Elevation ?? Math.Min(p1.Z, p2.Z);
                // Corners run p1, (p2.X, p1.Y), p2, (p1.X, p2.Y). Example: p1 (0,0) and p2 (10,5)
                // give a counterclockwise loop, while p1 (10,0) and p2 (0,5) give a clockwise one,
                // which EnsureClosedLoops later reverses.
                var corner1 = new XYZ(p1.X, p1.Y, elevation);
                var corner2 = new XYZ(p2.X, p1.Y, elevation);
                var corner3 = new XYZ(p2.X, p2.Y, elevation);
                var corner4 = new XYZ(p1.X, p2.Y, elevation);

                // Sides measured in feet along X and Y, whatever direction the corners were picked
                // in.
                double width = Math.Abs(p2.X - p1.X);
                double height = Math.Abs(p2.Y - p1.Y);

                // A side shorter than TOLERANCE would create degenerate lines, so the rectangle is
                // refused.
                if (width < TOLERANCE || height < TOLERANCE)
                {
                    Logger.LogWarning("El rectángulo no tiene dimensiones válidas (mínimo ~3cm).", null);
                    return floors;
                }

                // Four edges appended in order, so the loop is closed by construction.
                CurveLoop rect = new CurveLoop();
                rect.Append(Line.CreateBound(corner1, corner2));
                rect.Append(Line.CreateBound(corner2, corner3));
                rect.Append(Line.CreateBound(corner3, corner4));
                rect.Append(Line.CreateBound(corner4, corner1));

                OnProgressUpdate?.Invoke(50, Lang.Get("slab.prog.creating_floor"));
                
                Floor floor = CreateFloorFromLoops(new List<CurveLoop> { rect }, elevation);
                if (floor != null)
                {
                    floors.Add(floor);
                    // Multiplying by 0.3048 turns feet into metres for the log only.
                    Logger.LogInfo($"Losa rectangular creada: {width * 0.3048:F2}m × {height * 0.3048:F2}m", null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error creando losa rectangular: " + ex.Message, null);
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }

        /// <summary>
        /// Turns the selected room's boundary into one loop per boundary list, so rooms with
        /// islands give an outer loop plus holes.
        /// </summary>
        private List<Floor> CreateFromRoom()
        {
            List<Floor> floors = new List<Floor>();

            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.reading_room"));

            try
            {
                // Repeats the validation guard.
                var room = parameters.SelectedRoom;
                if (room == null) return floors;

                // Finish boundaries follow the inner faces of the bounding walls instead of their
                // centre lines.
                var boundaryOptions = new SpatialElementBoundaryOptions();
                boundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                
                // Returns one list of segments per closed boundary of the room.
                var boundaries = room.GetBoundarySegments(boundaryOptions);
                if (boundaries == null || boundaries.Count == 0)
                {
                    Logger.LogWarning("No se encontraron boundaries para la habitación seleccionada.", null);
                    return floors;
                }

                OnProgressUpdate?.Invoke(40, Lang.Get("slab.prog.extracting"));

                // Collects only the boundaries that close; one broken boundary does not stop the
                // others.
                List<CurveLoop> loops = new List<CurveLoop>();
                foreach (var boundarySegments in boundaries)
                {
                    // Segments are appended in the order Revit returns them; an append that does
                    // not join throws and ends the whole mode through the outer catch.
                    CurveLoop loop = new CurveLoop();
                    foreach (var segment in boundarySegments)
                    {
                        Curve curve = segment.GetCurve();
                        if (curve != null)
                            loop.Append(curve);
                    }
                    if (!loop.IsOpen())
                    {
                        loops.Add(loop);
                    }
                }

                // Reached when every boundary stayed open.
                if (loops.Count == 0)
                {
                    Logger.LogWarning("No se pudieron extraer contornos cerrados de la habitación.", null);
                    return floors;
                }

                // As in the wall mode, the elevation only picks a level when none is set.
                double elevation = parameters.Level?.Elevation ?? 0;

                OnProgressUpdate?.Invoke(70, Lang.Get("slab.prog.creating_floor"));
                
                Floor floor = CreateFloorFromLoops(loops, elevation);
                if (floor != null)
                {
                    floors.Add(floor);
                    Logger.LogInfo($"Losa creada desde habitación '{room.Name}' con {loops.Count} contorno(s)", null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error creando losa desde habitación: " + ex.Message, null);
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }

        /// <summary>
        /// Chains the selected model or sketch lines into one or more closed loops and makes a
        /// single floor from all of them.
        /// </summary>
        private List<Floor> CreateFromModelLines()
        {
            List<Floor> floors = new List<Floor>();

            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.reading_lines"));

            try
            {
                // Repeats the validation guard.
                var lines = parameters.SelectedModelLines;
                if (lines.Count < 3) return floors;

                // Extraer curvas de las líneas de modelo
                List<Curve> curves = new List<Curve>();
                foreach (var line in lines)
                {
                    // Each CurveElement gives its curve; elements without one are skipped.
                    Curve curve = line.GeometryCurve;
                    if (curve != null)
                        curves.Add(curve);
                }

                // Checked again because some elements may have had no curve.
                if (curves.Count < 3)
                {
                    Logger.LogWarning("No se pudieron leer las curvas de las líneas seleccionadas.", null);
                    return floors;
                }

                OnProgressUpdate?.Invoke(40, Lang.Get("slab.prog.building_outline"));

                // Intentar formar CurveLoop(s)
                var loops = FormCurveLoops(curves);
                // FormCurveLoops stops at the first failed chain, so an empty result means not
                // even the first loop closed.
                if (loops.Count == 0)
                {
                    Logger.LogWarning("No se pudo formar un contorno cerrado. La losa creada será abierta.", null);
                    return floors;
                }

                // Elevation only decides the level when none is set.
                double elevation = parameters.Level?.Elevation ?? 0;

                OnProgressUpdate?.Invoke(70, Lang.Get("slab.prog.creating_floor"));
                
                Floor floor = CreateFloorFromLoops(loops, elevation);
                if (floor != null)
                {
                    floors.Add(floor);
                    Logger.LogInfo($"Losa creada desde {curves.Count} líneas de modelo", null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error creando losa desde líneas de modelo: " + ex.Message, null);
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }

        /// <summary>
        /// Encadena las curvas por sus extremos. Si no hay coincidencia exacta, admite
        /// pequeños huecos y los cierra con un tramo recto.
        /// </summary>
        private CurveLoop CreateCurveLoopFromCurves(List<Curve> curves)
        {
            // An empty list cannot form a loop.
            if (curves.Count == 0) return null;

            // Greedy chaining that always starts from the first curve in the list; the working
            // copy leaves the caller's list untouched.
            var ordenadas = new List<Curve>();
            var restantes = new List<Curve>(curves);
            ordenadas.Add(restantes[0]);
            restantes.RemoveAt(0);

            // Every successful pass removes one curve, so the loop ends once all curves are used;
            // the cap only limits the number of passes.
            int maxIteraciones = curves.Count * 2;
            int iteracion = 0;

            while (restantes.Count > 0 && iteracion < maxIteraciones)
            {
                iteracion++;
                // Current open end of the chain; the next curve must start or end near it.
                XYZ fin = ordenadas.Last().GetEndPoint(1);
                bool encontrada = false;

                // First pass: endpoints must meet within TOLERANCE.
                for (int i = 0; i < restantes.Count; i++)
                {
                    Curve candidata = restantes[i];
                    // Candidate already runs the right way and is appended as it is.
                    if (fin.DistanceTo(candidata.GetEndPoint(0)) < TOLERANCE)
                    {
                        ordenadas.Add(candidata);
                        restantes.RemoveAt(i);
                        encontrada = true;
                        break;
                    }
                    // Candidate meets with its far end, so a reversed copy is appended to keep the
                    // chain running end to start.
                    if (fin.DistanceTo(candidata.GetEndPoint(1)) < TOLERANCE)
                    {
                        ordenadas.Add(candidata.CreateReversed());
                        restantes.RemoveAt(i);
                        encontrada = true;
                        break;
                    }
                }

                // Second pass with the wider VERTEX_TOLERANCE, entered only when no exact match
                // was found.
                if (!encontrada)
                {
                    // Admitir huecos pequeños y cerrarlos con una línea
                    double toleranciaHueco = VERTEX_TOLERANCE;
                    for (int i = 0; i < restantes.Count; i++)
                    {
                        Curve candidata = restantes[i];
                        if (fin.DistanceTo(candidata.GetEndPoint(0)) < toleranciaHueco)
                        {
                            XYZ inicioCandidata = candidata.GetEndPoint(0);
                            // Gaps between TOLERANCE and VERTEX_TOLERANCE get a short bridging
                            // line. Example: chain end (10,0) and candidate start (10.03,0) add a
                            // 0.03 ft segment before the candidate.
                            if (fin.DistanceTo(inicioCandidata) > TOLERANCE)
                                ordenadas.Add(Line.CreateBound(fin, inicioCandidata));
                            ordenadas.Add(candidata);
                            restantes.RemoveAt(i);
                            encontrada = true;
                            break;
                        }
                        if (fin.DistanceTo(candidata.GetEndPoint(1)) < toleranciaHueco)
                        {
                            XYZ finCandidata = candidata.GetEndPoint(1);
                            // Same bridging when the candidate must be reversed.
                            if (fin.DistanceTo(finCandidata) > TOLERANCE)
                                ordenadas.Add(Line.CreateBound(fin, finCandidata));
                            ordenadas.Add(candidata.CreateReversed());
                            restantes.RemoveAt(i);
                            encontrada = true;
                            break;
                        }
                    }

                    // No curve within the wider tolerance: chaining stops and any remaining curves
                    // are ignored.
                    if (!encontrada) break;
                }
            }

            // Fewer than three pieces cannot enclose an area, so no loop is returned.
            if (ordenadas.Count < 3) return null;

            // Closing check between the very first start and the last end.
            XYZ primero = ordenadas.First().GetEndPoint(0);
            XYZ ultimo = ordenadas.Last().GetEndPoint(1);
            // Only a small gap is bridged; a gap under TOLERANCE is left as is, and a larger one
            // leaves the loop open so null is returned.
            if (primero.DistanceTo(ultimo) > TOLERANCE && primero.DistanceTo(ultimo) < VERTEX_TOLERANCE)
            {
                ordenadas.Add(Line.CreateBound(ultimo, primero));
            }

            // CurveLoop.Append throws when pieces do not connect; that is caught and treated as no
            // loop.
            try
            {
                CurveLoop loop = new CurveLoop();
                foreach (var curve in ordenadas) loop.Append(curve);
                // An open result is reported as null, so callers need only one check.
                return loop.IsOpen() ? null : loop;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pulls out closed loops one after another from the same set of curves, for outlines with
        /// holes or several separate areas.
        /// </summary>
        private List<CurveLoop> FormCurveLoops(List<Curve> curves)
        {
            List<CurveLoop> loops = new List<CurveLoop>();
            List<Curve> remainingCurves = new List<Curve>(curves);

            // Stops once fewer than three curves remain, since they cannot close.
            while (remainingCurves.Count >= 3)
            {
                // Each attempt starts from the first curve still in the list.
                CurveLoop loop = CreateCurveLoopFromCurves(remainingCurves);
                if (loop != null && !loop.IsOpen())
                {
                    loops.Add(loop);

                    // Remover curvas usadas
                    var usedCurves = new HashSet<int>();
                    // Each loop curve is matched to a remaining curve with the same end points, in
                    // either order, within TOLERANCE; an index is used once at most, and a curve
                    // added as a bridge has no such twin.
                    foreach (var curve in loop)
                    {
                        for (int i = 0; i < remainingCurves.Count; i++)
                        {
                            if (!usedCurves.Contains(i) &&
                                ((remainingCurves[i].GetEndPoint(0).DistanceTo(curve.GetEndPoint(0)) < TOLERANCE &&
                                  remainingCurves[i].GetEndPoint(1).DistanceTo(curve.GetEndPoint(1)) < TOLERANCE) ||
                                 (remainingCurves[i].GetEndPoint(0).DistanceTo(curve.GetEndPoint(1)) < TOLERANCE &&
                                  remainingCurves[i].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) < TOLERANCE)))
                            {
                                usedCurves.Add(i);
                                break;
                            }
                        }
                    }

                    // Filtering by index keeps every curve that was not matched for the next loop.
                    remainingCurves = remainingCurves.Where((c, i) => !usedCurves.Contains(i)).ToList();
                }
                else
                {
                    // Stops at the first chain that fails to close; loops already found are still
                    // returned.
                    break;
                }
            }

            return loops;
        }

        #endregion

        #region Creación desde Vigas y Columnas

        /// <summary>
        /// Main structural path: it sorts the selection, finds the bays between beams, makes one
        /// floor per bay inside one transaction group, then joins the floors to nearby structure
        /// and cuts column openings.
        /// </summary>
        private List<Floor> CreateFromBeams()
        {
            List<Floor> floors = new List<Floor>();
            
            OnProgressUpdate?.Invoke(5, Lang.Get("slab.prog.detecting_bracket"));

            // Separar elementos seleccionados en vigas, columnas y muros
            List<FamilyInstance> beams = new List<FamilyInstance>();
            List<Element> columns = new List<Element>();
            List<Wall> walls = new List<Wall>();
            
            // SelectedElements was filled by the UI, by CreateFromScale or by CreateFromFace.
            foreach (var elem in parameters.SelectedElements)
            {
                // Elements without a category cannot be sorted and are skipped.
                if (elem.Category == null) continue;
                
                long catId = ModelExtensions.ElementIdToLong(elem.Category.Id);
                
                // Category ids are compared as long values; framing that is not a FamilyInstance
                // is dropped.
                if (catId == (long)BuiltInCategory.OST_StructuralFraming)
                {
                    var fi = elem as FamilyInstance;
                    if (fi != null) beams.Add(fi);
                }
                else if (catId == (long)BuiltInCategory.OST_StructuralColumns || 
                         catId == (long)BuiltInCategory.OST_Columns)
                {
                    columns.Add(elem);
                }
                else if (elem is Wall wall)
                {
                    walls.Add(wall);
                }
            }
            
            Logger.LogInfo(string.Format("Elementos: {0} vigas, {1} columnas, {2} muros", beams.Count, columns.Count, walls.Count), null);

            // Fewer than three beams cannot enclose a bay.
            if (beams.Count < 3)
            {
                Logger.LogWarning("Se necesitan al menos 3 vigas.", null);
                return floors;
            }

            // PASO 1: Detectar elevación de horquilla
            OnProgressUpdate?.Invoke(15, Lang.Get("slab.prog.detecting_bracket"));
            // Taken from the face plane origin, then the level elevation, and only without both
            // from the highest beam bounding box top.
            double horquillaElevation = GetElementMaxElevation(beams);
            Logger.LogInfo(string.Format("Elevación de horquilla detectada: {0:F3} ft", horquillaElevation), null);

            // PASO 2: Extraer geometría de cada viga
            List<BeamData> beamData = ExtractBeamData(beams, horquillaElevation);
            // Beams whose geometry could not be read are missing from this count.
            Logger.LogInfo(string.Format(StringTable.GetString5075(), beamData.Count), null);

            // PASO 3: Detectar los contornos libres entre vigas
            OnProgressUpdate?.Invoke(30, StringTable.GetString5076());
            // Contours come from the union of solid tops, or from the beam graph when that fails;
            // the second step drops near-identical contours, keeping the larger.
            List<SlabContour> contours = DetectContoursFromSolids(beamData, horquillaElevation);
            contours = RemoveDuplicateContours(contours);
            Logger.LogInfo(string.Format(StringTable.GetString5077(), contours.Count), null);

            // Last resort when neither method found a bay.
            if (contours.Count == 0)
            {
                // Respaldo: envolvente recortada por las caras interiores de las vigas
                CurveLoop envelope = BuildEnvelopeLoop(beamData, horquillaElevation);
                // Null when clipping left fewer than three points or the loop did not close.
                if (envelope != null)
                {
                    // Areas are in square feet; multiplying by 0.0929 converts to square metres
                    // for the log.
                    double area = Math.Abs(CalculateLoopArea(envelope));
                    if (area >= 1.0)
                    {
                        contours.Add(new SlabContour { Contorno = envelope, Area = area, Centroide = GetLoopCentroid(envelope) });
                        Logger.LogWarning(StringTable.GetString5078() + string.Format(StringTable.GetString5079(), area, area * 0.0929) + StringTable.GetString5080(), null);
                    }
                    else
                    {
                        Logger.LogWarning(string.Format(StringTable.GetString5081(), area), null);
                    }
                }
            }

            // All three methods failed, so nothing is created.
            if (contours.Count == 0)
            {
                Logger.LogWarning(string.Format(StringTable.GetString5082(), beamData.Count) + StringTable.GetString5083(), null);
                return floors;
            }

            // PASO 4: Crear una losa por cada contorno
            OnProgressUpdate?.Invoke(50, string.Format(StringTable.GetString5084(), contours.Count));
            // Cleared again so a box from an earlier call in the same run does not carry over.
            _globalSlopeBBox = null;

            // Con varias losas en pendiente se usa una caja común para que la pendiente sea continua
            if (parameters.GeometryType != SlabGeometryType.Flat && parameters.SlopePercent > 0 && contours.Count > 1)
            {
                // Box over the start point of every curve of every contour, in plan only. Example:
                // bays spanning X 0..20 and 22..40 give one box from 0 to 40, so the slope
                // continues across both slabs.
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (var contour in contours)
                {
                    foreach (Curve c in contour.Contorno)
                    {
                        XYZ pt = c.GetEndPoint(0);
                        if (pt.X < minX) minX = pt.X;
                        if (pt.Y < minY) minY = pt.Y;
                        if (pt.X > maxX) maxX = pt.X;
                        if (pt.Y > maxY) maxY = pt.Y;
                    }
                }
                // The Z values are set to the bracket elevation, but the slope routines read only
                // X and Y.
                _globalSlopeBBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(minX, minY, horquillaElevation),
                    Max = new XYZ(maxX, maxY, horquillaElevation)
                };
                Logger.LogInfo(string.Format(StringTable.GetString5085(), minX, minY, maxX, maxY), null);
            }

            // Each floor still uses its own transactions; Assimilate merges them into a single
            // undo step.
            using (TransactionGroup tg = new TransactionGroup(doc, StringTable.GetString5086()))
            {
                tg.Start();

                int islaIdx = 0;
                foreach (var contour in contours)
                {
                    islaIdx++;
                    // Integer arithmetic spreads progress from 50 to 85. Example: three contours
                    // report 61, 73 and 85.
                    OnProgressUpdate?.Invoke(50 + 35 * islaIdx / contours.Count, 
                        string.Format(Lang.Get("slab.prog.creating_island"), islaIdx, contours.Count));

                    try
                    {
                        // A failure on one bay is logged and the loop moves on to the next.
                        Floor floor = CreateFloorFromContour(contour, horquillaElevation);
                        if (floor != null)
                        {
                            floors.Add(floor);
                            Logger.LogInfo(string.Format(StringTable.GetString5088(), islaIdx, ModelExtensions.ElementIdToLong(floor.Id), contour.Area), null);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(string.Format("Isla {0}: {1}", islaIdx, ex.Message), null);
                    }
                }

                // Joining and openings run only when at least one floor exists.
                if (floors.Count > 0)
                {
                    // PASO 5: Unir losas con la estructura y crear aberturas
                    OnProgressUpdate?.Invoke(90, StringTable.GetString5090());
                    JoinFloorsWithStructure(floors, beams, columns, walls);

                    // Both flags must be on; either one alone skips the openings.
                    if (parameters.AutoDetectOpenings && parameters.CreateColumnOpenings)
                    {
                        OnProgressUpdate?.Invoke(95, Lang.Get("slab.prog.creating_openings"));
                        CreateBeamsAndColumnsOpenings(floors);
                    }
                }

                // Called even when no floor was created, which leaves an empty group.
                tg.Assimilate();
            }

            OnProgressUpdate?.Invoke(100, Lang.Get("slab.prog.finishing"));
            return floors;
        }
        
        /// <summary>
        /// Scans the chosen level for beams and structural columns, stores them as the selection
        /// and hands over to CreateFromBeams.
        /// </summary>
        private List<Floor> CreateFromScale()
        {
            // Escanear vigas y columnas del nivel seleccionado
            OnProgressUpdate?.Invoke(5, StringTable.GetString5092());

            // Level cannot be null here; see the routing and validation in Execute.
            double levelElevation = parameters.Level.Elevation;
            Logger.LogInfo(string.Format(StringTable.GetString5093(), parameters.Level.Name, levelElevation), null);

            // Every framing instance in the document is collected first and then filtered by
            // level.
            var allBeams = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();
            // IsAtLevel uses the element's level parameter first and the height of its bounding
            // box second.
            var beams = allBeams.Where(b => IsAtLevel(b, levelElevation)).ToList();
            Logger.LogInfo(string.Format(StringTable.GetString5094(), beams.Count, allBeams.Count), null);

            // Beams are counted after level filtering; fewer than three cannot form a bay.
            if (beams.Count < 3)
            {
                Logger.LogWarning(string.Format(StringTable.GetString5095(), beams.Count), null);
                return new List<Floor>();
            }

            // Only structural columns are gathered here, while the opening step later also
            // searches architectural columns.
            var columns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Where(c => IsAtLevel(c, levelElevation))
                .ToList();

            // Overwrites any previous selection on the shared parameters object, because
            // CreateFromBeams and CollectStructuralSolids read it from there.
            parameters.SelectedElements = new List<Element>();
            parameters.SelectedElements.AddRange(beams);
            parameters.SelectedElements.AddRange(columns);

            return CreateFromBeams();
        }
        
        /// <summary>
        /// Uses a picked face: elements near its plane become the selection, and its height sets
        /// the bracket elevation inside CreateFromBeams.
        /// </summary>
        private List<Floor> CreateFromFace()
        {
            OnProgressUpdate?.Invoke(10, Lang.Get("slab.prog.detecting_face"));
            
            // Both values are needed; without them no element can be chosen.
            if (parameters.FaceElement == null || parameters.FacePlane == null)
            {
                return new List<Floor>();
            }
            
            // For an inclined face the plane is also used later to project each slab onto it.
            Plane plano = parameters.FacePlane;
            // The origin height of the plane stands for the face height when picking the nearest
            // level.
            double planeZ = plano.Origin.Z;
            
            // Si el nivel no está asignado, usar el más cercano a la cara
            if (parameters.Level == null)
            {
                // The level is written back into the parameters, so it stays set for later runs
                // that reuse the object.
                parameters.Level = GetLevelByElevation(planeZ);
            }
            
            // Recolectar vigas y columnas cuya caja toque el plano dentro de la tolerancia
            var beams = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(beam => GetMinDistanceToPlane(beam, plano) < FACE_PLANE_TOLERANCE_FT)
                .ToList();
            
            // Columns use the same corner-to-plane test as the beams above.
            var columns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Where(col => GetMinDistanceToPlane(col, plano) < FACE_PLANE_TOLERANCE_FT)
                .ToList();
            
            // The inclined or flat label comes from IsFaceInclined, which the UI set.
            Logger.LogInfo(StringTable.GetString5097() + (parameters.IsFaceInclined ? "CARA INCLINADA" : "CARA PLANA") + " - " +
                string.Format("Elementos detectados: {0} vigas, {1} columnas en/cerca del plano", beams.Count, columns.Count), null);
            
            // Returns with no warning of its own; Execute then reports that no floors were made.
            if (beams.Count < 3)
            {
                return new List<Floor>();
            }

            // Agregar los encontrados a la selección para crear
            parameters.SelectedElements = new List<Element>();
            parameters.SelectedElements.AddRange(beams);
            parameters.SelectedElements.AddRange(columns);
            
            return CreateFromBeams();
        }

        /// <summary>
        /// Distancia mínima de las 8 esquinas de la caja del elemento al plano.
        /// </summary>
        private static double GetMinDistanceToPlane(Element element, Plane plano)
        {
            // A missing bounding box returns MaxValue, so the element never passes the tolerance
            // test.
            BoundingBoxXYZ bbox = element.get_BoundingBox(null);
            if (bbox == null) return double.MaxValue;

            double minDist = double.MaxValue;
            // The three low bits of i pick Min or Max for X, Y and Z. Example: i = 5, binary 101,
            // gives (Max.X, Min.Y, Max.Z).
            for (int i = 0; i < 8; i++)
            {
                XYZ esquina = new XYZ(
                    (i & 1) == 0 ? bbox.Min.X : bbox.Max.X,
                    (i & 2) == 0 ? bbox.Min.Y : bbox.Max.Y,
                    (i & 4) == 0 ? bbox.Min.Z : bbox.Max.Z);
                // Plane.Normal is a unit vector, so the absolute dot product is the perpendicular
                // distance from the corner to the plane.
                double dist = Math.Abs(plano.Normal.DotProduct(esquina - plano.Origin));
                if (dist < minDist) minDist = dist;
            }
            return minDist;
        }

        #endregion

        #region MÉTODOS AUXILIARES - VIGAS

        /// <summary>
        /// Converts each beam into a BeamData with its axis flattened to the bracket elevation;
        /// beams that fail are logged and left out.
        /// </summary>
        private List<BeamData> ExtractBeamData(List<FamilyInstance> beams, double elevation)
        {
            var result = new List<BeamData>();
            // Fine detail so the section faces measured later match the modelled shape.
            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            // An exception on one beam does not stop the others.
            foreach (var beam in beams)
            {
                try
                {
                    BeamData data = BuildBeamData(beam, elevation, options);
                    // BuildBeamData returns null for beams with no location curve, no bounding box
                    // or a very short axis.
                    if (data != null && data.GeometriaValida)
                    {
                        result.Add(data);
                        Logger.LogDebug(string.Format(StringTable.GetString5101(),
                            ModelExtensions.ElementIdToLong(beam.Id), data.Ancho, data.Alto, data.EsCurva), null);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(string.Format(StringTable.GetString5102(), ModelExtensions.ElementIdToLong(beam.Id), ex.Message), null);
                }
            }

            return result;
        }

        /// <summary>
        /// Measures a beam's section in three steps (solid faces, type parameters, bounding box)
        /// and applies a minimum size, so every beam that passes gets a usable width.
        /// </summary>
        private BeamData BuildBeamData(FamilyInstance beam, double elevation, Options options)
        {
            var lc = beam.Location as LocationCurve;
            // Beams without a location curve cannot be placed in plan.
            if (lc?.Curve == null) return null;

            Curve curve = lc.Curve;
            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            // EsCurva only records the curve kind; everything below uses the straight chord
            // between the end points.
            bool esCurva = !(curve is Line);
            // Chord direction and length; a sloped beam keeps a Z part in dir, which later dot
            // products include.
            XYZ dir = (p1 - p0).Normalize();
            double longitud = p0.DistanceTo(p1);
            // A beam shorter than TOLERANCE would give a meaningless direction.
            if (longitud < TOLERANCE) return null;

            // Horizontal perpendicular to the axis. Example: dir (1,0,0) gives normal (0,1,0), so
            // the left face lies on the +Y side.
            XYZ normal = new XYZ(-dir.Y, dir.X, 0).Normalize();
            XYZ up = XYZ.BasisZ;

            // Needed both as the last size fallback and as the default top height.
            BoundingBoxXYZ bbox = beam.get_BoundingBox(null);
            if (bbox == null) return null;

            double ancho = 0;
            double alto = 0;
            // Default top height in case no horizontal face is measured.
            double zSuperior = bbox.Max.Z;

            // 1) Medir la sección desde la geometría real
            try
            {
                GeometryElement geom = beam.get_Geometry(options);
                if (geom != null)
                {
                    // Item1 is width, Item2 height and Item3 top Z; a width of 0 means nothing was
                    // measured.
                    var seccion = MeasureBeamSection(geom, dir);
                    if (seccion.Item1 > 0)
                    {
                        ancho = seccion.Item1;
                        alto = seccion.Item2;
                        zSuperior = seccion.Item3;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString260(), StringTable.GetString5103(), ex);
            }

            // 2) Leer parámetros del tipo de familia
            if (ancho < 0.05)
            {
                // Reached when the solid gave a width under 0.05 ft; type parameters are tried by
                // several names taken from the string table.
                try
                {
                    FamilySymbol symbol = beam.Symbol;
                    if (symbol != null)
                    {
                        // The first name that exists on the type wins; the value is read in
                        // internal units.
                        Parameter pAncho = symbol.LookupParameter(StringTable.GetStringSlot2815())
                            ?? symbol.LookupParameter(StringTable.GetString5104())
                            ?? symbol.LookupParameter(StringTable.GetString5105())
                            ?? symbol.LookupParameter(StringTable.GetString5106())
                            ?? symbol.LookupParameter(StringTable.GetString5107());
                        // A parameter that exists but has no value leaves the width unchanged.
                        if (pAncho != null && pAncho.HasValue) ancho = pAncho.AsDouble();

                        Parameter pAlto = symbol.LookupParameter(StringTable.GetCachedString974())
                            ?? symbol.LookupParameter(StringTable.GetString5108())
                            ?? symbol.LookupParameter(StringTable.GetString5109())
                            ?? symbol.LookupParameter(StringTable.GetString1509())
                            ?? symbol.LookupParameter(StringTable.GetString5110());
                        if (pAlto != null && pAlto.HasValue) alto = pAlto.AsDouble();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(StringTable.GetString5111(), ex);
                }
            }

            // 3) Último recurso: caja envolvente
            if (ancho < 0.05)
            {
                // Last fallback: the box extent across the dominant axis direction is taken as the
                // width and the full box height as the depth, which fits the section only for
                // beams running along X or Y.
                double dx = Math.Abs(bbox.Max.X - bbox.Min.X);
                double dy = Math.Abs(bbox.Max.Y - bbox.Min.Y);
                // Example: dir (0.9,0.44) has |X| greater than |Y|, so the width is the Y extent
                // dy.
                ancho = Math.Abs(dir.X) > Math.Abs(dir.Y) ? dy : dx;
                alto = Math.Abs(bbox.Max.Z - bbox.Min.Z);
            }

            // Floors of 0.1 ft width and 0.15 ft depth, so later offsets never collapse to
            // nothing.
            ancho = Math.Max(ancho, 0.1);
            alto = Math.Max(alto, 0.15);

            // End points are placed at the bracket elevation, dropping the beam's own Z.
            XYZ start = new XYZ(p0.X, p0.Y, elevation);
            XYZ end = new XYZ(p1.X, p1.Y, elevation);
            double semiAncho = ancho / 2.0;
            // Left is the +normal side and right the opposite; both face lines sit half a width
            // from the axis.
            XYZ izquierda = normal * semiAncho;
            XYZ derecha = normal * -semiAncho;

            // GeometriaValida is always true for a returned object; failed beams return null
            // instead.
            return new BeamData
            {
                Viga = beam,
                VigaId = beam.Id,
                StartPoint = start,
                EndPoint = end,
                Ancho = ancho,
                Alto = alto,
                Longitud = longitud,
                Direccion = dir,
                Normal = normal,
                UpVector = up,
                CaraIzquierda = Line.CreateBound(start + izquierda, end + izquierda),
                CaraDerecha = Line.CreateBound(start + derecha, end + derecha),
                CaraSuperior = Line.CreateBound(new XYZ(start.X, start.Y, zSuperior), new XYZ(end.X, end.Y, zSuperior)),
                BBox = bbox,
                ElevacionSuperior = zSuperior,
                GeometriaValida = true,
                EsCurva = esCurva,
                CurvaOriginal = curve
            };
        }

        /// <summary>
        /// Devuelve (ancho, alto, Z superior) medidos en las caras planas del sólido de la viga.
        /// </summary>
        private Tuple<double, double, double> MeasureBeamSection(GeometryElement geom, XYZ dir)
        {
            // zSuperior starts at MinValue but is set whenever a horizontal face gives a width,
            // which is the only case in which the caller reads it.
            double ancho = 0;
            double alto = 0;
            double zSuperior = double.MinValue;

            // Solids from instance geometry are read in model coordinates.
            foreach (GeometryObject geometryObject in geom)
            {
                Solid sol = null;
                // The first solid with volume per geometry object, as elsewhere in the class.
                if (geometryObject is Solid s && s.Volume > 0)
                    sol = s;
                else if (geometryObject is GeometryInstance inst)
                {
                    foreach (GeometryObject go in inst.GetInstanceGeometry())
                    {
                        if (go is Solid s2 && s2.Volume > 0)
                        {
                            sol = s2;
                            break;
                        }
                    }
                }

                // Objects without a usable solid are skipped.
                if (sol == null) continue;

                // Only planar faces are measured; curved faces are ignored.
                foreach (Face face in sol.Faces)
                {
                    if (!(face is PlanarFace pf)) continue;

                    XYZ faceNormal = pf.FaceNormal;
                    BoundingBoxUV uv = face.GetBoundingBox();

                    // Mostly horizontal faces (normal Z above 0.9) give the top height and the
                    // width as their smaller UV extent. Example: a top face 20 ft by 1 ft yields a
                    // width of 1.
                    if (Math.Abs(faceNormal.Z) > 0.9)
                    {
                        // Cara horizontal: su menor dimensión es el ancho
                        if (pf.Origin.Z > zSuperior) zSuperior = pf.Origin.Z;
                        // The UV box of a planar face is used as its two side lengths.
                        double du = Math.Abs(uv.Max.U - uv.Min.U);
                        double dv = Math.Abs(uv.Max.V - uv.Min.V);
                        if (du > 0 && dv > 0) ancho = Math.Max(ancho, Math.Min(du, dv));
                    }
                    else if (Math.Abs(faceNormal.Z) < 0.1)
                    {
                        // Cara lateral paralela al eje de la viga
                        double paralelismo = Math.Abs(faceNormal.DotProduct(dir));
                        // Mostly vertical faces whose normal is nearly at right angles to the
                        // axis, that is, faces running along the beam.
                        if (paralelismo < 0.3)
                        {
                            double du = Math.Abs(uv.Max.U - uv.Min.U);
                            double dv = Math.Abs(uv.Max.V - uv.Min.V);
                            // The larger UV extent of those faces is kept.
                            alto = Math.Max(alto, Math.Max(du, dv));
                        }
                    }
                }

                // Stops at the first solid that gave both values.
                if (ancho > 0 && alto > 0) break;
            }

            return Tuple.Create(ancho, alto, zSuperior);
        }

        #endregion

        #region MÉTODOS AUXILIARES - CONTORNOS POR SÓLIDOS

        /// <summary>
        /// Une los sólidos estructurales extruidos y toma los huecos interiores de sus caras
        /// superiores como contornos de losa. Si falla, recurre al grafo de vigas.
        /// </summary>
        private List<SlabContour> DetectContoursFromSolids(List<BeamData> beams, double elevation)
        {
            // The returned loops are counterclockwise holes taken from the merged tops; on any
            // failure the beam graph is used instead.
            var contours = new List<SlabContour>();
            Logger.LogInfo(StringTable.GetString5112(), null);
            Logger.LogInfo(string.Format(StringTable.GetString5113(), beams.Count), null);

            // Fewer than two beams return an empty list directly, without trying the graph.
            if (beams.Count < 2) return contours;

            try
            {
                // Uses the whole selection (beams, columns, walls) when there is one, otherwise
                // the beams and columns of the level.
                List<Solid> solids = CollectStructuralSolids(elevation);
                Logger.LogInfo(string.Format(StringTable.GetString5114(), solids.Count), null);
                // Union needs at least two solids; otherwise the graph is used.
                if (solids.Count < 2) return DetectContoursFromGraph(beams, elevation);

                // Each upward face is extruded downward into a thin plate, so the union below
                // becomes one flat sheet with holes where the bays are.
                List<Solid> extruded = ExtrudeTopFaces(solids);
                Logger.LogInfo(string.Format(StringTable.GetString5115(), extruded.Count), null);
                // Too few plates to unite.
                if (extruded.Count < 2) return DetectContoursFromGraph(beams, elevation);

                Solid union = UnionSolids(extruded);
                // A missing or near-zero union means the booleans failed.
                if (union == null || union.Volume < TOLERANCE_PENDIENTE) return DetectContoursFromGraph(beams, elevation);
                Logger.LogInfo(string.Format(StringTable.GetString5116(), union.Volume), null);

                // Upward faces of the union are the sheets whose holes are the bays.
                List<PlanarFace> faces = GetUpwardFaces(union);
                Logger.LogInfo(string.Format(StringTable.GetString5117(), faces.Count), null);

                foreach (PlanarFace face in faces)
                {
                    try
                    {
                        // Each face gives its outer loop and one loop per hole.
                        IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
                        if (loops.Count == 0) continue;

                        Logger.LogDebug(string.Format(StringTable.GetString5118(), loops.Count) +
                            string.Format(StringTable.GetString5119(), loops.Count > 1 ? loops.Count - 1 : 0), null);

                        // El contorno más largo es el exterior; el resto son huecos entre vigas
                        var ordered = loops.OrderByDescending(l => l.GetExactLength()).ToList();
                        // Index 0 is skipped: the longest loop is taken as the outer edge of the
                        // whole sheet.
                        for (int i = 1; i < ordered.Count; i++)
                        {
                            CurveLoop hueco = ordered[i];
                            // Hole loops are flipped to counterclockwise so each can be the outer
                            // boundary of a new floor.
                            if (!hueco.IsCounterclockwise(XYZ.BasisZ)) hueco.Flip();

                            double area = Math.Abs(CalculateLoopArea(hueco));
                            // Holes under 1 ft² are left out.
                            if (area >= 1.0)
                            {
                                contours.Add(new SlabContour { Contorno = hueco, Area = area, Centroide = GetLoopCentroid(hueco) });
                                Logger.LogInfo(string.Format(StringTable.GetString5120(), area, area * 0.0929), null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug(StringTable.GetString5121() + ex.Message, null);
                    }
                }

                Logger.LogInfo(string.Format(StringTable.GetString5122(), contours.Count), null);
                // No hole big enough on any face: the graph method is tried.
                if (contours.Count == 0) return DetectContoursFromGraph(beams, elevation);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(StringTable.GetString5123() + ex.Message + StringTable.GetString5124(), null);
                // Any exception in the solid path also falls back to the graph.
                return DetectContoursFromGraph(beams, elevation);
            }

            return contours;
        }

        /// <summary>
        /// Gathers the first solid of each structural element for the top-face union.
        /// </summary>
        private List<Solid> CollectStructuralSolids(double elevation)
        {
            var solids = new List<Solid>();
            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            // With a selection, every selected element contributes, walls included.
            if (parameters.SelectedElements != null && parameters.SelectedElements.Count > 0)
            {
                foreach (Element element in parameters.SelectedElements)
                {
                    Solid solid = GetFirstSolid(element, options);
                    // Only the first solid of each element is used, and empty solids are skipped.
                    if (solid != null && solid.Volume > 0) solids.Add(solid);
                }
                Logger.LogInfo(string.Format(StringTable.GetString5125(), solids.Count, parameters.SelectedElements.Count), null);
            }
            else
            {
                // Without a selection, beams and structural columns are found by level.
                var beams = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .Where(e => IsAtLevel(e, elevation))
                    .ToList();
                foreach (Element beam in beams)
                {
                    Solid solid = GetFirstSolid(beam, options);
                    if (solid != null && solid.Volume > 0) solids.Add(solid);
                }

                var columns = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .Where(e => IsAtLevel(e, elevation))
                    .ToList();
                foreach (Element column in columns)
                {
                    Solid solid = GetFirstSolid(column, options);
                    if (solid != null && solid.Volume > 0) solids.Add(solid);
                }
                Logger.LogInfo(string.Format(StringTable.GetString5126(), solids.Count), null);
            }

            return solids;
        }

        /// <summary>
        /// Returns the first solid that has volume and faces, looking inside instances; null when
        /// there is none or reading fails.
        /// </summary>
        private Solid GetFirstSolid(Element element, Options options)
        {
            try
            {
                GeometryElement geom = element.get_Geometry(options);
                if (geom == null) return null;

                foreach (GeometryObject geometryObject in geom)
                {
                    // Direct solids are checked before the contents of an instance.
                    if (geometryObject is Solid s && s.Volume > 0 && s.Faces.Size > 0) return s;

                    if (geometryObject is GeometryInstance inst)
                    {
                        foreach (GeometryObject go in inst.GetInstanceGeometry())
                        {
                            if (go is Solid s2 && s2.Volume > 0 && s2.Faces.Size > 0) return s2;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString260(), StringTable.GetString5127(), ex);
            }
            return null;
        }

        /// <summary>
        /// Extruye hacia abajo (20 cm) las caras superiores de cada sólido.
        /// </summary>
        private List<Solid> ExtrudeTopFaces(List<Solid> solids)
        {
            var result = new List<Solid>();
            // Depth of the plate extruded under each top face.
            double profundidad = 0.6561679790026247;

            // A failure on one solid or face is logged and the rest continue.
            foreach (Solid solid in solids)
            {
                try
                {
                    // Every upward face is extruded on its own, so a beam top made of several
                    // faces becomes several plates.
                    List<PlanarFace> faces = GetUpwardFaces(solid);
                    foreach (PlanarFace face in faces)
                    {
                        try
                        {
                            IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
                            if (loops.Count > 0)
                            {
                                // The loops keep the height of their face and are pushed straight
                                // down.
                                Solid extrusion = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ.Negate(), profundidad);
                                if (extrusion != null && extrusion.Volume > 0) result.Add(extrusion);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogDebug(StringTable.GetString5128(), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString260(), StringTable.GetString5129(), ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the planar faces whose normal Z exceeds 0.3, which includes faces tilted up to
        /// about 72 degrees from horizontal.
        /// </summary>
        private List<PlanarFace> GetUpwardFaces(Solid solid)
        {
            var faces = new List<PlanarFace>();
            foreach (Face face in solid.Faces)
            {
                // Curved faces never count.
                if (face is PlanarFace pf && pf.FaceNormal.Z > 0.3) faces.Add(pf);
            }
            return faces;
        }

        /// <summary>
        /// Unites the solids one after another and returns the last good result.
        /// </summary>
        private Solid UnionSolids(List<Solid> solids)
        {
            // An empty list yields null, and a single solid is returned as it is.
            if (solids.Count == 0) return null;
            if (solids.Count == 1) return solids[0];

            // Smallest solids first; the running union is the left operand each time.
            var ordered = solids.OrderBy(s => s.Volume).ToList();
            Solid union = ordered[0];

            for (int i = 1; i < ordered.Count; i++)
            {
                try
                {
                    Solid result = BooleanOperationsUtils.ExecuteBooleanOperation(union, ordered[i], BooleanOperationsType.Union);
                    // A failed or empty union leaves the previous result, so that solid is simply
                    // missing from the sheet.
                    if (result != null && result.Volume > 0) union = result;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(string.Format(StringTable.GetString5130(), i, ex.Message), null);
                }
            }

            return union;
        }

        /// <summary>
        /// Recorta un rectángulo envolvente con el semiplano interior de cada viga.
        /// </summary>
        private CurveLoop BuildEnvelopeLoop(List<BeamData> beams, double z)
        {
            // Any exception gives null, which leaves the contour list empty.
            try
            {
                // Beams that collapse to a point in plan would divide by zero below.
                var validas = beams.Where(b => b.StartPoint.DistanceTo(b.EndPoint) > TOLERANCE).ToList();
                if (validas.Count < 3) return null;

                // Average of the beam midpoints, used only to know which side of each beam is
                // inside.
                double cx = validas.Average(b => (b.StartPoint.X + b.EndPoint.X) / 2.0);
                double cy = validas.Average(b => (b.StartPoint.Y + b.EndPoint.Y) / 2.0);
                double minX = validas.Min(b => Math.Min(b.StartPoint.X, b.EndPoint.X));
                double maxX = validas.Max(b => Math.Max(b.StartPoint.X, b.EndPoint.X));
                double minY = validas.Min(b => Math.Min(b.StartPoint.Y, b.EndPoint.Y));
                double maxY = validas.Max(b => Math.Max(b.StartPoint.Y, b.EndPoint.Y));

                // Starts from a box 1 ft larger on every side than all beam end points.
                var poligono = new List<XYZ>
                {
                    new XYZ(minX - 1.0, minY - 1.0, z),
                    new XYZ(maxX + 1.0, minY - 1.0, z),
                    new XYZ(maxX + 1.0, maxY + 1.0, z),
                    new XYZ(minX - 1.0, maxY + 1.0, z)
                };

                // Each beam cuts with the infinite line through its inner face, so an interior
                // beam removes everything beyond it as well. Example: four 1 ft beams on the edges
                // of a 20 ft square leave the square 0.5..19.5.
                foreach (var beam in validas)
                {
                    double dx = beam.EndPoint.X - beam.StartPoint.X;
                    double dy = beam.EndPoint.Y - beam.StartPoint.Y;
                    double largo = Math.Sqrt(dx * dx + dy * dy);
                    // Division is fine because the filter above kept only beams longer than
                    // TOLERANCE.
                    double ux = dx / largo;
                    double uy = dy / largo;
                    double midX = (beam.StartPoint.X + beam.EndPoint.X) / 2.0;
                    double midY = (beam.StartPoint.Y + beam.EndPoint.Y) / 2.0;

                    // Normal apuntando hacia el centro del grupo
                    double nx = -uy;
                    double ny = ux;
                    // The normal is flipped so it points from the beam toward the centre.
                    if ((cx - midX) * nx + (cy - midY) * ny < 0)
                    {
                        nx = -nx;
                        ny = -ny;
                    }

                    // Half the measured width moves the cut line from the axis to the inner face.
                    double semiAncho = beam.Ancho / 2.0;
                    XYZ caraInterior = new XYZ(midX + nx * semiAncho, midY + ny * semiAncho, z);
                    // Fewer than three points means the cuts removed the whole area.
                    poligono = ClipPolygon(poligono, caraInterior, nx, ny, z);
                    if (poligono.Count < 3)
                    {
                        Logger.LogWarning(StringTable.GetString5131(), null);
                        return null;
                    }
                }

                // Clipping can repeat a vertex where it lies on a cut line.
                poligono = RemoveDuplicatePoints(poligono);
                if (poligono.Count < 3) return null;

                CurveLoop loop = new CurveLoop();
                for (int i = 0; i < poligono.Count; i++)
                {
                    XYZ a = poligono[i];
                    XYZ b = poligono[(i + 1) % poligono.Count];
                    // Short edges are dropped, so the result may still be open and then gives
                    // null.
                    if (a.DistanceTo(b) > TOLERANCE) loop.Append(Line.CreateBound(a, b));
                }
                return loop.IsOpen() ? null : loop;
            }
            catch (Exception ex)
            {
                Logger.LogDebug(StringTable.GetString5132() + ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// Conserva la parte del polígono en el lado positivo del semiplano (punto, normal).
        /// </summary>
        private static List<XYZ> ClipPolygon(List<XYZ> poligono, XYZ punto, double nx, double ny, double z)
        {
            // One pass of Sutherland–Hodgman polygon clipping against a single line; a 1e-9 band
            // counts points on the line as inside.
            var result = new List<XYZ>();
            int n = poligono.Count;
            for (int i = 0; i < n; i++)
            {
                XYZ a = poligono[i];
                XYZ b = poligono[(i + 1) % n];
                // Signed distances from the line along (nx, ny), which is a unit vector for every
                // caller here.
                double da = (a.X - punto.X) * nx + (a.Y - punto.Y) * ny;
                double db = (b.X - punto.X) * nx + (b.Y - punto.Y) * ny;

                // Points inside or on the line are kept.
                if (da >= -1e-9) result.Add(a);

                // The edge crosses the line strictly, so the crossing point is added.
                if ((da > 1e-9 && db < -1e-9) || (da < -1e-9 && db > 1e-9))
                {
                    // Linear interpolation. Example: da = 2 and db = -1 give t = 2/3, two thirds
                    // of the way from a to b.
                    double t = da / (da - db);
                    result.Add(new XYZ(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, z));
                }
            }
            return result;
        }

        /// <summary>
        /// Drops consecutive points closer than TOLERANCE, then trailing points that repeat the
        /// first.
        /// </summary>
        private static List<XYZ> RemoveDuplicatePoints(List<XYZ> puntos)
        {
            var result = new List<XYZ>(puntos.Count);
            foreach (XYZ p in puntos)
            {
                // Only neighbours are compared; equal points further apart in the list both stay.
                if (result.Count > 0 && result[result.Count - 1].DistanceTo(p) < TOLERANCE) continue;
                result.Add(p);
            }
            // Removes the closing repeat so the loop builder does not add a zero-length last edge.
            while (result.Count > 1 && result[0].DistanceTo(result[result.Count - 1]) < TOLERANCE)
                result.RemoveAt(result.Count - 1);
            return result;
        }

        /// <summary>
        /// Average of curve start points, not the area centroid; an empty loop gives the origin.
        /// </summary>
        private XYZ GetLoopCentroid(CurveLoop loop)
        {
            double sx = 0, sy = 0, sz = 0;
            int count = 0;
            foreach (Curve c in loop)
            {
                XYZ p = c.GetEndPoint(0);
                sx += p.X;
                sy += p.Y;
                sz += p.Z;
                count++;
            }
            return count > 0 ? new XYZ(sx / count, sy / count, sz / count) : XYZ.Zero;
        }

        #endregion

        #region MÉTODOS AUXILIARES - CONTORNOS POR GRAFO DE VIGAS

        /// <summary>
        /// Construye un grafo con los extremos y cruces de vigas y busca los ciclos cerrados.
        /// </summary>
        private List<SlabContour> DetectContoursFromGraph(List<BeamData> beams, double z)
        {
            // Fallback that finds bays by walking the plan graph of beam ends and crossings.
            var contours = new List<SlabContour>();
            Logger.LogInfo(StringTable.GetString5133(), null);

            List<XYZ> nodes = CollectNodes(beams, z);
            Logger.LogInfo(string.Format(StringTable.GetString5134(), nodes.Count), null);
            // Fewer than four nodes cannot make a bay with separate corners.
            if (nodes.Count < 4) return contours;

            // Edges link nodes that follow each other along the same beam.
            var adjacency = BuildAdjacency(beams, nodes, z);
            // Each cycle is a shortest ring through one node and two of its neighbours.
            var cycles = FindCycles(adjacency, nodes, z);
            Logger.LogInfo(string.Format(StringTable.GetString5135(), cycles.Count), null);

            // Cycles with the same vertex average, as formatted into the key, are kept once.
            var vistos = new HashSet<string>();
            foreach (var cycle in cycles)
            {
                if (cycle.Count < 3) continue;

                // Vertex average of the ring, used for the key and saved as the contour centroid.
                XYZ centro = GetPointsCentroid(cycle);
                string key = string.Format(StringTable.GetString5136(), centro.X, centro.Y);
                if (vistos.Contains(key)) continue;
                vistos.Add(key);

                try
                {
                    // The ring is moved inward by half the beam widths, or replaced by a rectangle
                    // for four nodes.
                    CurveLoop loop = BuildCycleLoop(cycle, beams, z);
                    if (loop == null || loop.IsOpen())
                    {
                        Logger.LogDebug(string.Format(StringTable.GetString5137(), cycle.Count), null);
                    }
                    else
                    {
                        double area = Math.Abs(CalculateLoopArea(loop));
                        // Bays under 1 ft² are dropped.
                        if (area < 1.0)
                        {
                            Logger.LogDebug(string.Format(StringTable.GetString5138(), area), null);
                        }
                        else
                        {
                            contours.Add(new SlabContour { Contorno = loop, Area = area, Centroide = centro });
                            Logger.LogInfo(string.Format(StringTable.GetString5139(), area), null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(StringTable.GetString5140() + ex.GetType().Name + StringTable.DecodedString180() + ex.Message, null);
                }
            }

            Logger.LogInfo(string.Format(StringTable.GetString5141(), contours.Count), null);
            return contours;
        }

        /// <summary>
        /// Nodes are all beam end points plus every crossing between two beams, snapped by key and
        /// flattened to z.
        /// </summary>
        private List<XYZ> CollectNodes(List<BeamData> beams, double z)
        {
            var nodos = new Dictionary<string, XYZ>();
            foreach (var beam in beams)
            {
                AddNode(nodos, beam.StartPoint, z);
                AddNode(nodos, beam.EndPoint, z);
            }

            // Every pair of beams is tested, so the cost grows with the square of the beam count.
            for (int i = 0; i < beams.Count; i++)
            {
                for (int j = i + 1; j < beams.Count; j++)
                {
                    XYZ cruce = GetBeamIntersection(beams[i], beams[j], z);
                    if (cruce != null) AddNode(nodos, cruce, z);
                }
            }

            // One point per snapped key, in dictionary order.
            return nodos.Values.ToList();
        }

        /// <summary>
        /// Returns a shared end point when two ends are within 0.05 ft, else the crossing of the
        /// two axes, else null.
        /// </summary>
        private XYZ GetBeamIntersection(BeamData a, BeamData b, double z)
        {
            // End points this close count as a shared joint, checked before any line intersection.
            double tol = 0.05;
            if (a.StartPoint.DistanceTo(b.StartPoint) < tol) return new XYZ(a.StartPoint.X, a.StartPoint.Y, z);
            if (a.StartPoint.DistanceTo(b.EndPoint) < tol) return new XYZ(a.StartPoint.X, a.StartPoint.Y, z);
            if (a.EndPoint.DistanceTo(b.StartPoint) < tol) return new XYZ(a.EndPoint.X, a.EndPoint.Y, z);
            if (a.EndPoint.DistanceTo(b.EndPoint) < tol) return new XYZ(a.EndPoint.X, a.EndPoint.Y, z);

            try
            {
                // Built from the flattened points, so beams at different heights can still cross
                // in plan.
                Line lineA = Line.CreateBound(a.StartPoint, a.EndPoint);
                Line lineB = Line.CreateBound(b.StartPoint, b.EndPoint);
                SetComparisonResult result = ModelExtensions.IntersectCurves(lineA, lineB, out List<XYZ> puntos);
                // Only an Overlap result with at least one point gives a node; its first point is
                // used at height z.
                if (result == SetComparisonResult.Overlap && puntos.Count > 0)
                {
                    XYZ pt = puntos[0];
                    return new XYZ(pt.X, pt.Y, z);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug(StringTable.GetString5142(), ex);
            }
            return null;
        }

        /// <summary>
        /// The first point stored under a key stays; later points that round to the same key are
        /// ignored.
        /// </summary>
        private void AddNode(Dictionary<string, XYZ> nodos, XYZ punto, double z)
        {
            XYZ p = new XYZ(punto.X, punto.Y, z);
            string key = GetNodeKey(p);
            // Points are flattened to z before keying, so height never splits a node.
            if (!nodos.ContainsKey(key)) nodos[key] = p;
        }

        /// <summary>
        /// Snaps X and Y to the nearest multiple of 0.05 ft. Example: X 3.024 gives 3.00 and X
        /// 3.026 gives 3.05.
        /// </summary>
        private string GetNodeKey(XYZ p)
        {
            return string.Format(StringTable.GetString5143(), Math.Round(p.X / 0.05) * 0.05) +
                   string.Format(StringTable.CachedText3185(), Math.Round(p.Y / 0.05) * 0.05);
        }

        /// <summary>
        /// Builds an undirected graph keyed by node key: every node gets an entry, even without
        /// edges.
        /// </summary>
        private Dictionary<string, List<string>> BuildAdjacency(List<BeamData> beams, List<XYZ> nodes, double z)
        {
            var adjacency = new Dictionary<string, List<string>>();
            foreach (XYZ node in nodes)
            {
                string key = GetNodeKey(node);
                if (!adjacency.ContainsKey(key)) adjacency[key] = new List<string>();
            }

            // Nodes found on a beam are sorted by distance from its start so only neighbours along
            // the beam are linked.
            foreach (var beam in beams)
            {
                // Nodos que caen sobre la viga, ordenados desde su inicio
                var enViga = nodes
                    .Where(p => IsPointOnSegment(p, beam.StartPoint, beam.EndPoint))
                    .OrderBy(p => beam.StartPoint.DistanceTo(p))
                    .ToList();

                // Consecutive nodes on the same beam become an edge in both directions, once only.
                for (int i = 0; i < enViga.Count - 1; i++)
                {
                    string k1 = GetNodeKey(enViga[i]);
                    string k2 = GetNodeKey(enViga[i + 1]);
                    // Two nodes with the same key never form a self-loop.
                    if (k1 != k2)
                    {
                        if (!adjacency[k1].Contains(k2)) adjacency[k1].Add(k2);
                        if (!adjacency[k2].Contains(k1)) adjacency[k2].Add(k1);
                    }
                }
            }

            return adjacency;
        }

        /// <summary>
        /// For each node with at least two neighbours, every pair of neighbours is joined by a
        /// shortest path that avoids the node, which closes one ring.
        /// </summary>
        private List<List<XYZ>> FindCycles(Dictionary<string, List<string>> adjacency, List<XYZ> nodes, double z)
        {
            var cycles = new List<List<XYZ>>();
            var vistos = new HashSet<string>();

            foreach (XYZ node in nodes)
            {
                string key = GetNodeKey(node);
                // Nodes with fewer than two edges cannot be part of a ring.
                if (!adjacency.ContainsKey(key) || adjacency[key].Count < 2) continue;

                var vecinos = adjacency[key];
                for (int i = 0; i < vecinos.Count; i++)
                {
                    for (int j = i + 1; j < vecinos.Count; j++)
                    {
                        // The path starts at the node, then runs from the first neighbour to the
                        // second.
                        var path = FindPath(adjacency, nodes, key, vecinos[i], vecinos[j], z);
                        if (path != null && path.Count >= 3)
                        {
                            // The same ring found from another node or direction has the same
                            // sorted key and is kept once.
                            string cycleKey = GetCycleKey(path);
                            if (!vistos.Contains(cycleKey))
                            {
                                vistos.Add(cycleKey);
                                cycles.Add(path);
                            }
                        }
                    }
                }
            }

            return cycles;
        }

        /// <summary>
        /// Búsqueda en anchura del camino más corto entre dos vecinos del nodo inicial
        /// sin pasar por él; el ciclo resultante empieza en el nodo inicial.
        /// </summary>
        private List<XYZ> FindPath(Dictionary<string, List<string>> adjacency, List<XYZ> nodes,
            string startKey, string fromKey, string toKey, double z)
        {
            // parent records how each node was reached; fromKey is the root.
            var parent = new Dictionary<string, string>();
            var queue = new Queue<string>();
            parent[fromKey] = null;
            queue.Enqueue(fromKey);

            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                // Target reached: the path is rebuilt by walking the parent links back to fromKey.
                if (current == toKey)
                {
                    var path = new List<XYZ>();
                    string curr = toKey;
                    while (curr != null)
                    {
                        // Looks up the point for each key in the node list.
                        XYZ punto = nodes.FirstOrDefault(p => GetNodeKey(p) == curr);
                        if (punto != null) path.Add(punto);
                        curr = parent.ContainsKey(curr) ? parent[curr] : null;
                    }

                    // The start node is added last and the list reversed, giving start, fromKey,
                    // ..., toKey; the ring closes from toKey back to start.
                    XYZ inicio = nodes.FirstOrDefault(p => GetNodeKey(p) == startKey);
                    if (inicio != null) path.Add(inicio);
                    path.Reverse();
                    return path;
                }

                if (!adjacency.ContainsKey(current)) continue;

                foreach (string vecino in adjacency[current])
                {
                    // The start node is never entered, so the path cannot go around through it.
                    if (vecino == startKey) continue;
                    if (parent.ContainsKey(vecino)) continue;
                    parent[vecino] = current;
                    queue.Enqueue(vecino);
                }
            }

            return null;
        }

        /// <summary>
        /// Sorted keys make the same ring give one key whatever node it starts at or direction it
        /// runs.
        /// </summary>
        private string GetCycleKey(List<XYZ> puntos)
        {
            var keys = puntos.Select(p => GetNodeKey(p)).OrderBy(k => k).ToList();
            return string.Join(StringTable.GetString547(), keys);
        }

        /// <summary>
        /// Tries the inward offset ring first; the rectangle is used only if that throws and the
        /// ring has four nodes.
        /// </summary>
        private CurveLoop BuildCycleLoop(List<XYZ> puntos, List<BeamData> beams, double z)
        {
            if (puntos.Count < 3) return null;

            try
            {
                // A null from the offset builder is passed on without the rectangle fallback.
                return BuildOffsetLoop(puntos, beams, z);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(StringTable.GetString5144() + ex.Message, null);
                // Other ring sizes have no fallback.
                if (puntos.Count == 4) return BuildRectangleLoop(puntos, beams, z);
                return null;
            }
        }

        /// <summary>
        /// Rectángulo del ciclo reducido en cada lado por el medio ancho de la viga de ese borde.
        /// </summary>
        private CurveLoop BuildRectangleLoop(List<XYZ> puntos, List<BeamData> beams, double z)
        {
            // Uses the axis-aligned box of the ring, so it matches only rectangular, axis-aligned
            // bays.
            double minX = puntos.Min(p => p.X);
            double maxX = puntos.Max(p => p.X);
            double minY = puntos.Min(p => p.Y);
            double maxY = puntos.Max(p => p.Y);
            double midX = (minX + maxX) / 2.0;
            double midY = (minY + maxY) / 2.0;

            // Each side gets half the width of a beam lying along it, or the default when none is
            // found.
            double offInferior = GetEdgeOffset(minX, minY, maxX, minY, beams, z, midY);
            double offSuperior = GetEdgeOffset(minX, maxY, maxX, maxY, beams, z, midY);
            double offIzquierdo = GetEdgeOffset(minX, minY, minX, maxY, beams, z, midX);
            double offDerecho = GetEdgeOffset(maxX, minY, maxX, maxY, beams, z, midX);

            // Sides move inward. Example: a 0..20 box with 1 ft beams on every side becomes
            // 0.5..19.5.
            double x0 = minX + offIzquierdo;
            double x1 = maxX - offDerecho;
            double y0 = minY + offInferior;
            double y1 = maxY - offSuperior;

            // Offsets that cross each other leave no area, so null is returned.
            if (x1 <= x0 || y1 <= y0) return null;

            XYZ a = new XYZ(x0, y0, z);
            XYZ b = new XYZ(x1, y0, z);
            XYZ c = new XYZ(x1, y1, z);
            XYZ d = new XYZ(x0, y1, z);

            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(a, b));
            loop.Append(Line.CreateBound(b, c));
            loop.Append(Line.CreateBound(c, d));
            loop.Append(Line.CreateBound(d, a));
            return loop;
        }

        /// <summary>
        /// Finds a beam lying along the edge and returns its half width, at least 0.05, otherwise a
        /// default of 0.15.
        /// </summary>
        private double GetEdgeOffset(double x1, double y1, double x2, double y2, List<BeamData> beams, double z, double medio)
        {
            // Default half width when no beam fits the edge.
            double offsetDefecto = 0.15;
            // Slack, in feet, for both the sideways distance and the overlap along the beam.
            double tol = 0.5;

            XYZ dir = new XYZ(x2 - x1, y2 - y1, 0);
            double largoBorde = dir.GetLength();
            // A degenerate edge keeps its zero vector, so every dot product is 0 and no beam
            // matches.
            if (largoBorde > TOLERANCE) dir = dir.Normalize();

            XYZ mid = new XYZ((x1 + x2) / 2.0, (y1 + y2) / 2.0, z);

            foreach (var beam in beams)
            {
                XYZ beamDir = beam.Direccion;
                double paralelismo = Math.Abs(dir.DotProduct(beamDir));
                // The beam must be within about 46 degrees of the edge direction.
                if (paralelismo < 0.7) continue;

                XYZ centroViga = (beam.StartPoint + beam.EndPoint) / 2.0;
                XYZ delta = mid - centroViga;
                // Sideways distance from the edge midpoint to the line through the beam.
                double distPerp = Math.Abs(delta.X * -beamDir.Y + delta.Y * beamDir.X);
                if (distPerp < tol)
                {
                    double t1 = (new XYZ(x1, y1, z) - beam.StartPoint).DotProduct(beamDir);
                    double t2 = (new XYZ(x2, y2, z) - beam.StartPoint).DotProduct(beamDir);
                    double largoViga = beam.StartPoint.DistanceTo(beam.EndPoint);
                    double tMin = Math.Min(t1, t2);
                    double tMax = Math.Max(t1, t2);
                    // The edge's span, projected on the beam, must overlap the beam within the
                    // slack.
                    if (tMin < largoViga + tol && tMax > -tol)
                    {
                        double semiAncho = beam.GeometriaValida ? beam.Ancho / 2.0 : offsetDefecto;
                        // The first beam that matches decides the offset.
                        return Math.Max(semiAncho, 0.05);
                    }
                }
            }

            // No beam found along the edge.
            return offsetDefecto;
        }

        /// <summary>
        /// Desplaza cada lado del ciclo hacia el interior por el medio ancho de su viga
        /// y recalcula los vértices como intersección de lados consecutivos.
        /// </summary>
        private CurveLoop BuildOffsetLoop(List<XYZ> puntos, List<BeamData> beams, double z)
        {
            // Vertex average of the ring, used to tell which side is inside.
            XYZ centro = GetPointsCentroid(puntos);
            var lados = new List<Line>();

            for (int i = 0; i < puntos.Count; i++)
            {
                XYZ a = puntos[i];
                XYZ b = puntos[(i + 1) % puntos.Count];
                BeamData viga = FindBeamForEdge(a, b, beams);
                // Edges without a covering beam use 0.3 ft, that is, a 0.15 ft offset as in
                // GetEdgeOffset.
                double ancho = (viga != null && viga.GeometriaValida) ? viga.Ancho : 0.3;
                double semiAncho = ancho / 2.0;

                XYZ dir = (b - a).Normalize();
                XYZ perp = new XYZ(-dir.Y, dir.X, 0);
                XYZ mid = (a + b) / 2.0;
                XYZ haciaCentro = (centro - mid).Normalize();
                // The perpendicular is turned toward the ring centre.
                if (perp.DotProduct(haciaCentro) < 0) perp = perp.Negate();

                // Both ends move by the half width, keeping the side parallel to the original
                // edge.
                XYZ s = new XYZ(a.X + perp.X * semiAncho, a.Y + perp.Y * semiAncho, z);
                XYZ e = new XYZ(b.X + perp.X * semiAncho, b.Y + perp.Y * semiAncho, z);
                // Very short sides are dropped, which shortens the side list.
                if (s.DistanceTo(e) > TOLERANCE) lados.Add(Line.CreateBound(s, e));
            }

            if (lados.Count < 3) return null;

            var vertices = new List<XYZ>();
            for (int i = 0; i < lados.Count; i++)
            {
                // Each vertex is where side i meets side i+1 when both are extended, so corners
                // stay sharp after the offset.
                XYZ v = IntersectExtendedLines(lados[i], lados[(i + 1) % lados.Count], z);
                if (v != null) vertices.Add(v);
            }

            if (vertices.Count < 3) return null;

            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < vertices.Count; i++)
            {
                XYZ a = vertices[i];
                XYZ b = vertices[(i + 1) % vertices.Count];
                if (a.DistanceTo(b) > TOLERANCE) loop.Append(Line.CreateBound(a, b));
            }

            // A negative signed area means clockwise, so the loop is flipped to counterclockwise.
            if (CalculateLoopArea(loop) < 0) loop.Flip();
            return loop.IsOpen() ? null : loop;
        }

        /// <summary>
        /// First beam whose axis contains both edge end points within the 0.05 ft slack, or null.
        /// </summary>
        private BeamData FindBeamForEdge(XYZ a, XYZ b, List<BeamData> beams)
        {
            foreach (var beam in beams)
            {
                if (IsPointOnSegment(a, beam.StartPoint, beam.EndPoint) && IsPointOnSegment(b, beam.StartPoint, beam.EndPoint))
                    return beam;
            }
            return null;
        }

        private XYZ IntersectExtendedLines(Line a, Line b, double z)
        {
            try
            {
                XYZ dirA = (a.GetEndPoint(1) - a.GetEndPoint(0)).Normalize();
                XYZ dirB = (b.GetEndPoint(1) - b.GetEndPoint(0)).Normalize();
                // Sides whose crossing lies farther than this beyond their ends will not meet.
                double extension = 100.0;
                Line largaA = Line.CreateBound(a.GetEndPoint(0) - dirA * extension, a.GetEndPoint(1) + dirA * extension);
                Line largaB = Line.CreateBound(b.GetEndPoint(0) - dirB * extension, b.GetEndPoint(1) + dirB * extension);

                SetComparisonResult result = ModelExtensions.IntersectCurves(largaA, largaB, out List<XYZ> puntos);
                if (result == SetComparisonResult.Overlap && puntos.Count > 0)
                {
                    XYZ pt = puntos[0];
                    return new XYZ(pt.X, pt.Y, z);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug(StringTable.GetString5142(), ex);
            }
            // Parallel sides or a failed intersection fall back to the end of the first side.
            return a.GetEndPoint(1);
        }

        /// <summary>
        /// Plain average of the points; every caller passes at least three.
        /// </summary>
        private XYZ GetPointsCentroid(List<XYZ> puntos)
        {
            double sx = 0, sy = 0, sz = 0;
            foreach (XYZ p in puntos)
            {
                sx += p.X;
                sy += p.Y;
                sz += p.Z;
            }
            return new XYZ(sx / puntos.Count, sy / puntos.Count, sz / puntos.Count);
        }

        /// <summary>
        /// Largest contours come first; a smaller one is dropped when it nearly repeats a contour
        /// already kept.
        /// </summary>
        private List<SlabContour> RemoveDuplicateContours(List<SlabContour> contours)
        {
            var result = new List<SlabContour>();
            // Ordering by area makes sure the larger of two near-copies is kept.
            foreach (var contour in contours.OrderByDescending(c => c.Area))
            {
                bool duplicado = false;
                foreach (var existente in result)
                {
                    if (contour.Centroide == null || existente.Centroide == null) continue;

                    double dist = Math.Sqrt(
                        Math.Pow(contour.Centroide.X - existente.Centroide.X, 2) +
                        Math.Pow(contour.Centroide.Y - existente.Centroide.Y, 2));
                    // Area ratio from 0 to 1; a zero area gives 0 and never counts as a duplicate.
                    double ratio = (contour.Area > 0 && existente.Area > 0)
                        ? Math.Min(contour.Area, existente.Area) / Math.Max(contour.Area, existente.Area)
                        : 0;

                    // Example: areas 100 and 95 ft² with centroids 0.3 ft apart give a ratio of
                    // 0.95, so the 95 ft² contour is dropped.
                    if (dist < 0.5 && ratio > 0.9)
                    {
                        duplicado = true;
                        break;
                    }
                    if (dist < 0.3 && ratio > 0.98)
                    {
                        duplicado = true;
                        break;
                    }
                }
                if (!duplicado) result.Add(contour);
            }
            return result;
        }

        /// <summary>
        /// Creates one bay floor in its own transaction and then applies the face projection or
        /// slope in a second one, so a failed slope leaves a flat floor instead of none.
        /// </summary>
        private Floor CreateFloorFromContour(SlabContour contour, double elevation)
        {
            Floor floor = null;
            // The inclined-face path is used only when face mode is on, a plane exists and the
            // face was marked inclined.
            bool esCaraInclinada = parameters.UseElementFace && parameters.FacePlane != null && parameters.IsFaceInclined;
            Plane planoInclinado = esCaraInclinada ? parameters.FacePlane : null;

            using (Transaction t = new Transaction(doc, StringTable.GetString5145()))
            {
                // Every transaction in the class installs the same preprocessor, and failures are
                // cleared after a rollback.
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new FailuresPreprocessor());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                t.Start();

                try
                {
                    CurveLoop loop = contour.Contorno;
                    // For an inclined face the contour is flattened first and later projected onto
                    // the plane.
                    if (esCaraInclinada)
                    {
                        // Crear la losa plana a la altura media de la cara; luego se proyecta sobre ella
                        double altura = GetAveragePlaneHeight(contour.Contorno, planoInclinado);
                        loop = FlattenLoop(contour.Contorno, altura);
                        if (loop == null)
                        {
                            t.RollBack();
                            return null;
                        }
                    }

                    // The contour goes to the factory as its only loop; no holes are added on this
                    // path.
                    Level nivel = parameters.Level ?? GetLevelByElevation(elevation);
                    floor = FloorFactory.CreateFloor(doc, new List<CurveLoop> { loop }, parameters.FloorType.Id, nivel.Id);
                    if (floor != null)
                    {
                        ConfigureSlabProperties(floor);
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    Logger.LogWarning(Lang.Get("slab.tx_create_floor") + ex.Message, null);
                    return null;
                }
            }

            // A commit without a floor ends here.
            if (floor == null) return null;

            if (esCaraInclinada)
            {
                // The projection counts as done only if at least one vertex moved.
                if (!AplicarPendienteAFloor(floor, Lang.Get("slab.tx_pend_local"), f => ProjectFloorToPlane(f, planoInclinado) > 0))
                    _pendientesFallidas++;
            }
            else if (parameters.GeometryType != SlabGeometryType.Flat && parameters.SlopePercent > 0)
            {
                // Runs only when a non-flat geometry type and a positive slope percent were
                // chosen.
                if (!AplicarPendienteAFloor(floor, Lang.Get("slab.tx_pend_floor"), ConfigurarPendiente))
                    _pendientesFallidas++;
            }

            return floor;
        }

        #endregion

        #region MÉTODOS AUXILIARES - GEOMETRÍA

        /// <summary>
        /// Shared end of the outline modes: it keeps the closed loops, orients them, adds opening
        /// profiles, creates the floor, then applies the slope and column openings inside one
        /// transaction group.
        /// </summary>
        private Floor CreateFloorFromLoops(List<CurveLoop> loops, double elevation)
        {
            Floor floor = null;

            // Nothing to build from.
            if (loops == null || loops.Count == 0) return null;

            // Descartar contornos abiertos y orientar exterior/interiores
            loops = EnsureClosedLoops(loops);
            
            // Every loop was null or open.
            if (loops.Count == 0)
            {
                Logger.LogWarning("No se pudieron crear contornos válidos para la losa.", null);
                return null;
            }

            // loops[0] is the largest loop after EnsureClosedLoops. Example: a 0.8 ft² outline is
            // refused.
            double area = Math.Abs(CalculateLoopArea(loops[0]));
            if (area < MIN_SLAB_AREA)
            {
                Logger.LogWarning($"La losa a crear es demasiado pequeña (Área: {area:F4} ft²), cancelando.", null);
                return null;
            }

            // Procesar aberturas si existen
            if (parameters.OpeningProfiles != null && parameters.OpeningProfiles.Count > 0)
            {
                // Each closed profile becomes a hole; open or null ones are skipped.
                foreach (var opening in parameters.OpeningProfiles)
                {
                    if (opening != null && !opening.IsOpen())
                    {
                        // Los contornos interiores van en sentido horario
                        var loopOpening = opening;
                        // The stored profile is flipped in place to clockwise, so it stays flipped
                        // in the parameters afterwards.
                        if (loopOpening.IsCounterclockwise(XYZ.BasisZ))
                        {
                            loopOpening.Flip();
                        }
                        loops.Add(loopOpening);
                    }
                }
            }

            // Crear dentro de una transacción principal y un transactionGroup externo
            // para manejar la pendiente antes de aceptar los cambios definitivos
            using (TransactionGroup tg = new TransactionGroup(doc, Lang.Get("slab.tx_create_group")))
            {
                // Groups creation, slope and openings so a failed creation rolls back the whole
                // group.
                tg.Start();

                // Creation runs in an inner transaction that must commit before the floor can be
                // reshaped.
                using (Transaction t = new Transaction(doc, Lang.Get("slab.tx_create_floor")))
                {
                    FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new FailuresPreprocessor());
                    fho.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(fho);
                    t.Start();

                    try
                    {
                        // Without a level, the level nearest the given elevation is used; a
                        // document with no levels ends both transactions.
                        Level level = parameters.Level ?? GetLevelByElevation(elevation);
                        if (level == null)
                        {
                            t.RollBack();
                            tg.RollBack();
                            return null;
                        }

                        // The first loop is the outer boundary and the rest are holes, as set by
                        // EnsureClosedLoops and the opening step.
                        floor = FloorFactory.CreateFloor(doc, loops, parameters.FloorType.Id, level.Id);

                        if (floor != null)
                        {
                            ConfigureSlabProperties(floor);
                        }

                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(Lang.Get("slab.tx_create_floor") + ex.Message, null);
                        // The transaction is rolled back only if it had started, and the group is
                        // always rolled back.
                        if (t.HasStarted()) t.RollBack();
                        tg.RollBack();
                        return null;
                    }
                }
                
                // Slope and openings run after the floor is committed, each in its own transaction
                // inside the group.
                if (floor != null)
                {
                    // Same inclined-face test as in CreateFloorFromContour.
                    bool esCaraInclinadaTg = parameters.UseElementFace && parameters.FacePlane != null && parameters.IsFaceInclined;
                    if (esCaraInclinadaTg)
                    {
                        // Proyectar los vértices de la losa sobre la cara inclinada
                        Plane caraPlano = parameters.FacePlane;
                        if (!AplicarPendienteAFloor(floor, 
                            Lang.Get("slab.tx_pend_local"), f => ProjectFloorToPlane(f, caraPlano) > 0))
                            _pendientesFallidas++;
                    }
                    // Aplicar pendiente si se configuró
                    else if (parameters.GeometryType != SlabGeometryType.Flat && parameters.SlopePercent > 0)
                    {
                        if (!AplicarPendienteAFloor(floor, 
                            Lang.Get("slab.tx_pend_floor"), ConfigurarPendiente))
                            _pendientesFallidas++;
                    }

                    // Openings here cover every outline mode, not only the beam modes.
                    if (parameters.AutoDetectOpenings && parameters.CreateColumnOpenings)
                    {
                        CreateBeamsAndColumnsOpenings(new List<Floor> { floor });
                    }
                }
                
                // Merges the inner transactions into one undo step.
                tg.Assimilate();
            }

            return floor;
        }

        /// <summary>
        /// Conserva solo los contornos cerrados; el de mayor área queda antihorario
        /// (exterior) y el resto horario (huecos).
        /// </summary>
        private List<CurveLoop> EnsureClosedLoops(List<CurveLoop> loops)
        {
            // Null and open loops are dropped first.
            var cerrados = new List<CurveLoop>();
            
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                if (loop.IsOpen()) continue;
                cerrados.Add(loop);
            }

            // An empty list is returned as it is.
            if (cerrados.Count == 0) return cerrados;

            // LoopArea pairs each loop with its unsigned area so the largest can be found.
            var ordenados = cerrados
                .Select(l => new LoopArea<CurveLoop, double>(l, Math.Abs(CalculateLoopArea(l))))
                .OrderByDescending(x => x.Area)
                .ToList();

            var repaired = new List<CurveLoop>();
            for (int i = 0; i < ordenados.Count; i++)
            {
                CurveLoop loop = ordenados[i].Loop;
                bool esAntihorario;
                // IsCounterclockwise can throw on odd loops; the sign of the shoelace area is used
                // then.
                try
                {
                    esAntihorario = loop.IsCounterclockwise(XYZ.BasisZ);
                }
                catch
                {
                    esAntihorario = CalculateLoopArea(loop) > 0;
                }

                // The largest loop becomes counterclockwise, the outer boundary.
                if (i == 0)
                {
                    if (!esAntihorario)
                    {
                        try { loop.Flip(); }
                        catch (Exception ex) { Logger.LogDebug(StringTable.GetString5161(), ex); }
                    }
                }
                else
                {
                    // All others become clockwise holes.
                    if (esAntihorario)
                    {
                        try { loop.Flip(); }
                        catch (Exception ex) { Logger.LogDebug(StringTable.GetString5161(), ex); }
                    }
                }

                // A loop whose flip threw is still added as it is.
                repaired.Add(loop);
            }
            
            return repaired;
        }

        /// <summary>
        /// Projects every curve to height z as a straight line between its end points, so arcs
        /// become chords; an open result is null.
        /// </summary>
        private CurveLoop FlattenLoop(CurveLoop loop, double z)
        {
            try
            {
                CurveLoop plano = new CurveLoop();
                foreach (Curve curve in loop)
                {
                    XYZ p0 = curve.GetEndPoint(0);
                    XYZ p1 = curve.GetEndPoint(1);
                    XYZ a = new XYZ(p0.X, p0.Y, z);
                    XYZ b = new XYZ(p1.X, p1.Y, z);
                    // Edges that shrink below TOLERANCE are dropped.
                    if (a.DistanceTo(b) > TOLERANCE) plano.Append(Line.CreateBound(a, b));
                }
                return plano.IsOpen() ? null : plano;
            }
            catch (Exception ex)
            {
                Logger.LogDebug(StringTable.GetString5162() + ex.Message, null);
                return null;
            }
        }

        /// <summary>
        /// Averages the plane height at each curve start. Example: the plane z = 0.1·x over
        /// vertices at x 0, 10, 10, 0 gives 0.25·(0+1+1+0) = 0.5.
        /// </summary>
        private double GetAveragePlaneHeight(CurveLoop loop, Plane plano)
        {
            double suma = 0;
            int count = 0;
            foreach (Curve curve in loop)
            {
                suma += GetPlaneHeightAt(curve.GetEndPoint(0), plano);
                count++;
            }
            // An empty loop falls back to the plane origin height.
            return count > 0 ? suma / count : plano.Origin.Z;
        }

        /// <summary>
        /// Solves n·p = d for Z at the point's X and Y.
        /// </summary>
        private double GetPlaneHeightAt(XYZ punto, Plane plano)
        {
            // d is the plane's constant. Example: normal (0,0,1) and origin at Z 3 give d = 3, so
            // every point gets Z 3.
            double d = plano.Normal.DotProduct(plano.Origin);
            if (Math.Abs(plano.Normal.Z) > TOLERANCE_PENDIENTE)
                return (d - plano.Normal.X * punto.X - plano.Normal.Y * punto.Y) / plano.Normal.Z;
            // A nearly vertical plane has no unique height, so the point keeps its own Z.
            return punto.Z;
        }

        /// <summary>
        /// Sets the structural flag and the comment on a new floor; read-only or missing parameters
        /// are skipped.
        /// </summary>
        private void ConfigureSlabProperties(Floor floor)
        {
            try
            {
                // Configurar parámetro estructural
                Parameter structuralParam = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                // Stored as 1 or 0 because the parameter is an integer flag.
                if (structuralParam != null && !structuralParam.IsReadOnly)
                {
                    structuralParam.Set(parameters.IsStructural ? 1 : 0);
                }

                // Configurar comentarios
                Parameter commentsParam = floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (commentsParam != null && !commentsParam.IsReadOnly)
                {
                    // The structural type name is added only when it is not None.
                    string structuralTypeComment = parameters.StructuralType != SlabStructuralType.None 
                        ? " | " + parameters.StructuralType.ToString() 
                        : "";
                    commentsParam.Set(Lang.Get("slab.tx_created_by") + structuralTypeComment);
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and the floor is kept.
                ErrorLogger.LogException(StringTable.DecodedString260(), "Advertencia configurando propiedades de losa", ex);
            }
        }

        /// <summary>
        /// Plan-only test using the triangle inequality: the point counts as on the segment when
        /// the detour through it adds less than 0.05 ft.
        /// </summary>
        private bool IsPointOnSegment(XYZ point, XYZ segStart, XYZ segEnd)
        {
            double d1 = Math.Sqrt(Math.Pow(segEnd.X - segStart.X, 2) + Math.Pow(segEnd.Y - segStart.Y, 2));
            // A segment shorter than TOLERANCE never contains a point.
            if (d1 < TOLERANCE) return false;
            
            double d2 = Math.Sqrt(Math.Pow(point.X - segStart.X, 2) + Math.Pow(point.Y - segStart.Y, 2));
            double d3 = Math.Sqrt(Math.Pow(point.X - segEnd.X, 2) + Math.Pow(point.Y - segEnd.Y, 2));
            
            // Example: for a segment from (0,0) to (10,0), the point (5,0.5) gives 2·√25.25 ≈
            // 10.0499, only 0.0499 longer, so it counts as on the segment.
            return Math.Abs(d2 + d3 - d1) < 0.05;
        }

        /// <summary>
        /// Indica si el elemento pertenece al nivel activo (por parámetro de nivel)
        /// o si su cara superior está a ±1 pie de la elevación dada.
        /// </summary>
        private bool IsAtLevel(Element element, double elevation)
        {
            // Any exception counts as not at the level.
            try
            {
                // The parameter test runs only when a level is set; it reads the first level
                // parameter the element has.
                if (parameters?.Level != null)
                {
                    Parameter levelParam = element.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)
                        ?? element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                        ?? element.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)
                        ?? element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);

                    // Only ElementId parameters with a value are used.
                    if (levelParam != null && levelParam.HasValue && levelParam.StorageType == StorageType.ElementId)
                    {
                        ElementId levelId = levelParam.AsElementId();
                        if (levelId == parameters.Level.Id) return true;
                        // A parameter pointing at another level rejects the element without a
                        // height test; an invalid id falls through.
                        if (levelId != ElementId.InvalidElementId) return false;
                    }
                }

                // Fallback by height for elements without a usable level parameter.
                BoundingBoxXYZ bbox = element.get_BoundingBox(null);
                if (bbox == null) return false;
                // The top of the box must lie within LEVEL_BBOX_TOLERANCE_FT of the elevation.
                return bbox.Max.Z >= elevation - LEVEL_BBOX_TOLERANCE_FT && bbox.Max.Z <= elevation + LEVEL_BBOX_TOLERANCE_FT;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the face plane origin Z, else the level elevation, and only without both the
        /// highest top among the given elements.
        /// </summary>
        private double GetElementMaxElevation(List<FamilyInstance> openings)
        {
            if (parameters.UseElementFace && parameters.FacePlane != null)
            {
                return parameters.FacePlane.Origin.Z;
            }
            else if (parameters.Level != null)
            {
                return parameters.Level.Elevation;
            }
            
            // Calcular elevación máxima de los elementos seleccionados
            double maxZ = double.MinValue;
            
            // Elements without a bounding box are skipped.
            foreach (var element in openings)
            {
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb != null && bb.Max.Z > maxZ)
                {
                    maxZ = bb.Max.Z;
                }
            }
            
            // With no box at all the result is 0.
            return maxZ != double.MinValue ? maxZ : 0;
        }

        /// <summary>
        /// Level with the smallest elevation difference; null when the document has no levels.
        /// </summary>
        private Level GetLevelByElevation(double elevation)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation - elevation))
                .FirstOrDefault();
        }

        /// <summary>
        /// Área con signo (fórmula del polígono) usando el inicio de cada curva.
        /// </summary>
        private double CalculateLoopArea(CurveLoop loop)
        {
            // Positive for counterclockwise loops in plan; arcs count as their chords.
            double area = 0;
            var puntos = new List<XYZ>();
            // Only the start of each curve is used, so each vertex appears once.
            foreach (Curve curve in loop) puntos.Add(curve.GetEndPoint(0));

            for (int i = 0; i < puntos.Count; i++)
            {
                int j = (i + 1) % puntos.Count;
                area += puntos[i].X * puntos[j].Y;
                area -= puntos[j].X * puntos[i].Y;
            }
            // Example: the square (0,0), (10,0), (10,10), (0,10) sums to 200, giving +100.
            return area / 2.0;
        }

        #endregion

        #region MÉTODOS AUXILIARES - PENDIENTES

        /// <summary>
        /// Runs a reshaping function in its own transaction: a false result or an exception rolls
        /// it back and returns false, which the caller counts as a failed slope.
        /// </summary>
        private bool AplicarPendienteAFloor(Floor floor, string txName, Func<Floor, bool> pendienteFunc)
        {
            using (Transaction t = new Transaction(doc, txName))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new FailuresPreprocessor());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                
                // Started before Regenerate because document changes need an open transaction.
                t.Start();
                try
                {
                    // Regenerating first makes the floor's geometry current before the shape
                    // editor reads it.
                    doc.Regenerate();
                    bool resultado = pendienteFunc(floor);
                    
                    // False means the function moved nothing or could not edit the floor.
                    if (!resultado)
                    {
                        t.RollBack();
                        return false;
                    }
                    
                    t.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    Logger.LogWarning(txName + StringTable.DecodedString180() + ex.Message, null);
                    return false;
                }
            }
        }

        /// <summary>
        /// Lleva cada vértice de la losa a la altura del plano en su posición XY.
        /// </summary>
        private int ProjectFloorToPlane(Floor floor, Plane plano)
        {
            // Null means the floor's shape cannot be edited.
            SlabShapeEditor editor = SlabShapeExtensions.GetSlabShapeEditor(floor);
            if (editor == null)
            {
                Logger.LogWarning(StringTable.GetString5163(), null);
                return 0;
            }

            int desplazados = 0;
            try
            {
                // Enabling shape editing and regenerating fills the vertex list.
                editor.Enable();
                doc.Regenerate();

                SlabShapeVertexArray vertices = editor.SlabShapeVertices;
                int vertCount = vertices != null ? vertices.Size : 0;
                if (vertCount == 0)
                {
                    Logger.LogWarning(StringTable.GetString5164(), null);
                    return 0;
                }

                // Each vertex is offset by plane height minus its current Z. Example: a vertex at
                // Z 3.0 under a plane at 3.4 moves up 0.4.
                desplazados = ModifyAllVertices(editor, v => GetPlaneHeightAt(v, plano) - v.Z);
                Logger.LogInfo(string.Format(Lang.Get("slab.tx_pend_done"), desplazados, vertCount), null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(StringTable.GetString5166() + ex.Message, null);
            }
            // Zero after an error or when no vertex needed to move.
            return desplazados;
        }

        /// <summary>
        /// Picks the slope shape from GeometryType and applies it to all vertices; false when the
        /// floor cannot be edited, the type is not sloped, or no vertex moved.
        /// </summary>
        private bool ConfigurarPendiente(Floor floor)
        {
            try
            {
                // Null means the floor's shape cannot be edited.
                SlabShapeEditor editor = SlabShapeExtensions.GetSlabShapeEditor(floor);
                if (editor == null)
                {
                    Logger.LogWarning(Lang.Get("slab.tx_pend_no_edit"), null);
                    return false;
                }

                // Editing must be enabled and the document regenerated before vertices can be
                // read.
                editor.Enable();
                doc.Regenerate();

                // The floor's own box is needed even when a shared box exists, as a check that the
                // floor has geometry.
                var boundingBox = floor.get_BoundingBox(null);
                if (boundingBox == null) return false;

                // Con varias losas se usa la caja común para que la pendiente sea continua
                BoundingBoxXYZ areaConfig = _globalSlopeBBox ?? boundingBox;
                // Percent becomes a rise per foot. Example: 2 becomes 0.02, that is, 0.2 ft over
                // 10 ft.
                var slopePercent = parameters.SlopePercent / 100.0;

                int desplazarados = 0;
                // Each shape returns how many vertices it moved.
                switch (parameters.GeometryType)
                {
                    case SlabGeometryType.SingleSlope:
                        desplazarados = ConfigurarPendienteInclinada(editor, areaConfig, slopePercent);
                        break;

                    case SlabGeometryType.DualSlope:
                        desplazarados = ConfigurarPendienteCaballete(editor, areaConfig, slopePercent);
                        break;

                    case SlabGeometryType.MultiSlope:
                        desplazarados = ConfigurarPendienteHaciaCentro(editor, areaConfig, slopePercent);
                        break;

                    // Flat or any other type applies no slope and reports failure.
                    default:
                        return false;
                }

                Logger.LogInfo(string.Format(
                    "Pendiente aplicada: tipo={0}, TG={1}%, direccion={2}, trans={3}",
                    parameters.GeometryType,
                    parameters.SlopePercent,
                    parameters.SlopeDir,
                    desplazarados), null);

                // A slope that moved no vertex counts as failed and is rolled back.
                return desplazarados > 0;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(Lang.Get("slab.tx_create_floor") + ": " + ex.Message, null);
                return false;
            }
        }

        // Mapea cada dirección de pendiente a su vector XY de avance.
        private static void GetSlopeVector(SlopeDirection dir, out double dx, out double dy)
        {
            // None, ToCenter and any other value fall to the default vector (0,1), the same as
            // North.
            switch (dir)
            {
                case SlopeDirection.North:     dx = 0;       dy = 1;  break;
                case SlopeDirection.South:     dx = 0;       dy = -1; break;
                case SlopeDirection.East:      dx = 1;       dy = 0;  break;
                case SlopeDirection.West:      dx = -1;      dy = 0;  break;
                case SlopeDirection.NorthEast: dx = INV_SQRT2;  dy = INV_SQRT2;  break;
                case SlopeDirection.NorthWest: dx = -0.7071067811865476; dy = INV_SQRT2;  break;
                case SlopeDirection.SouthEast: dx = INV_SQRT2;  dy = -0.7071067811865476; break;
                case SlopeDirection.SouthWest: dx = -0.7071067811865476; dy = -0.7071067811865476; break;
                default:                       dx = 0;       dy = 1;  break;
            }
        }

        /// <summary>
        /// One plane sloping down along the chosen direction, anchored at the box corner the
        /// direction starts from.
        /// </summary>
        private int ConfigurarPendienteInclinada(SlabShapeEditor editor, BoundingBoxXYZ bbox, double slopePercent)
        {
            double slopeRise = slopePercent;
            // Unit vector in plan for the chosen direction.
            GetSlopeVector(parameters.SlopeDir, out double dx, out double dy);

            // Punto de referencia para anclar (esquina del lado opuesto a la pendiente)
            double x0 = dx >= 0 ? bbox.Min.X : bbox.Max.X;
            // For a direction with positive components the anchor is the minimum side; otherwise
            // the maximum side.
            double y0 = dy >= 0 ? bbox.Min.Y : bbox.Max.Y;

            // The anchor corner keeps offset 0 and is not counted as moved.
            return ModifyAllVertices(editor, v =>
            {
                // Distance along the direction from the anchor. Example: East at 2% with box Min.X
                // 0 moves a vertex at X 15 by −0.3 ft.
                double distAlongVec = (v.X - x0) * dx + (v.Y - y0) * dy;
                return -distAlongVec * slopeRise;
            });
        }

        /// <summary>
        /// Gable shape: highest along the middle line of the box and 0 at its two edges on the
        /// chosen axis.
        /// </summary>
        private int ConfigurarPendienteCaballete(SlabShapeEditor editor, BoundingBoxXYZ bbox, double slopePercent)
        {
            // North, South and None vary along Y; every other direction varies along X.
            bool variesInY = parameters.SlopeDir == SlopeDirection.North || 
                            parameters.SlopeDir == SlopeDirection.South ||
                            parameters.SlopeDir == SlopeDirection.None;
            
            // The ridge position is the middle of the box on that axis.
            double medio = variesInY ? 
                (bbox.Min.Y + bbox.Max.Y) / 2 : 
                (bbox.Min.X + bbox.Max.X) / 2;
            
            double semiSpan = variesInY ? 
                (bbox.Max.Y - bbox.Min.Y) / 2 : 
                (bbox.Max.X - bbox.Min.X) / 2;
            
            // A box with almost no extent on that axis cannot hold a gable.
            if (semiSpan <= TOLERANCE)
            {
                Logger.LogWarning(Lang.Get("slab.tx_pend_no_span"), null);
                return 0;
            }
            
            double slopeRise = slopePercent;
            
            return ModifyAllVertices(editor, v => {
                double varShape = variesInY ? v.Y : v.X;
                // Example: Y from 0 to 20 at 1% gives a middle of 10 and a half span of 10, so a
                // vertex at Y 10 rises 0.1 ft and one at Y 0 stays put.
                return (semiSpan - Math.Abs(varShape - medio)) * slopeRise;
            });
        }

        /// <summary>
        /// Cone-shaped slope around the box centre, either low in the middle (ToCenter) or high in
        /// the middle for any other direction.
        /// </summary>
        private int ConfigurarPendienteHaciaCentro(SlabShapeEditor editor, BoundingBoxXYZ bbox, double slopePercent)
        {
            // Centre of the box in plan.
            double xMedio = (bbox.Min.X + bbox.Max.X) / 2;
            double yMedio = (bbox.Min.Y + bbox.Max.Y) / 2;
            
            // Half the box diagonal, the largest distance a vertex can have from the centre.
            double maxDist = Math.Sqrt(
                Math.Pow(bbox.Max.X - xMedio, 2) + 
                Math.Pow(bbox.Max.Y - yMedio, 2));
            
            if (maxDist <= TOLERANCE)
            {
                Logger.LogWarning("No se puede calcular distancia al centro.", null);
                return 0;
            }
            
            // Only ToCenter lowers the middle; every other value raises it.
            bool haciaElCentro = parameters.SlopeDir == SlopeDirection.ToCenter;
            double slopeRise = slopePercent;
            
            return ModifyAllVertices(editor, v => {
                double distToCenter = Math.Sqrt(
                    Math.Pow(v.X - xMedio, 2) + 
                    Math.Pow(v.Y - yMedio, 2));
                
                // ToCenter raises a vertex by its distance times the rise; otherwise by the
                // distance remaining to the half diagonal. Example: half diagonal 14.1 ft at 1%
                // puts a centre vertex 0.141 ft up.
                return haciaElCentro ? distToCenter * slopeRise : (maxDist - distToCenter) * slopeRise;
            });
        }

        /// <summary>
        /// Applies an offset to every slab shape vertex from its current position and returns how
        /// many vertices actually moved.
        /// </summary>
        private static int ModifyAllVertices(
            SlabShapeEditor editor,
            Func<XYZ, double> getElevation)
        {
            // Offsets are collected first and applied afterwards, so the vertex list is not
            // changed while it is being read.
            var modifications = new List<KeyValuePair<SlabShapeVertex, double>>();

            // Each offset is computed from the vertex position before any change.
            foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
            {
                double newElevation = getElevation(vertex.Position);
                // Se omiten los vértices cuyo desplazamiento es despreciable
                if (Math.Abs(newElevation) > TOLERANCE_PENDIENTE)
                    modifications.Add(new KeyValuePair<SlabShapeVertex, double>(vertex, newElevation));
            }

            // The value passed is an offset relative to the unshaped slab, not an absolute height.
            foreach (var mod in modifications)
            {
                editor.ModifySubElement(mod.Key, mod.Value);
            }

            // Vertices with tiny offsets are not counted, so a result of 0 means nothing moved.
            return modifications.Count;
        }

        #endregion

        #region MÉTODOS AUXILIARES - ABERTURAS

        /// <summary>
        /// Cuts an opening in each floor for every column that meets it, all in one transaction; an
        /// error on one column is skipped, while an error outside the loop rolls back every
        /// opening.
        /// </summary>
        private void CreateBeamsAndColumnsOpenings(List<Floor> floors)
        {
            if (floors.Count == 0) return;

            int openingsCreados = 0;

            // One transaction for all floors, so openings succeed or roll back together.
            using (Transaction t = new Transaction(doc, Lang.Get("slab.tx_create_openings")))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new FailuresPreprocessor());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                
                t.Start();

                try
                {
                    // Floors without a bounding box are skipped.
                    foreach (var floor in floors)
                    {
                        BoundingBoxXYZ floorBBox = floor.get_BoundingBox(null);
                        if (floorBBox == null) continue;

                        // Buscar columnas que atraviesen el suelo
                        var outline = new Outline(
                            floorBBox.Min - new XYZ(0.5, 0.5, OPENING_Z_BUFFER_FT),
                            floorBBox.Max + new XYZ(0.5, 0.5, OPENING_Z_BUFFER_FT));

                        // The search box is the floor box grown by 0.5 ft in plan and
                        // OPENING_Z_BUFFER_FT in height.
                        var bbFilter = new BoundingBoxIntersectsFilter(outline);
                        
                        // Structural and architectural columns are both searched; the two lists
                        // are then merged.
                        var structuralElements = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralColumns)
                            .WherePasses(bbFilter)
                            .WhereElementIsNotElementType()
                            .ToList();

                        var architecturalElements = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Columns)
                            .WherePasses(bbFilter)
                            .WhereElementIsNotElementType()
                            .ToList();

                        structuralElements.AddRange(architecturalElements);

                        // Ids already handled are skipped, so a column found twice gets one
                        // opening.
                        var procesados = new HashSet<long>();
                        foreach (var element in structuralElements)
                        {
                            try
                            {
                                long id = ModelExtensions.ElementIdToLong(element.Id);
                                if (!procesados.Add(id)) continue;
                                // A tighter box check so that only columns that truly meet the
                                // floor are cut.
                                if (!CoordinatesOverlap(element, floor)) continue;

                                // Profile from the column's first horizontal face, else its padded
                                // box at the floor bottom.
                                var openingProfile = GetOpeningProfile(element, floorBBox.Min.Z);
                                if (openingProfile != null && openingProfile.Size >= 3)
                                {
                                    // Profiles with fewer than three curves are not used.
                                    doc.Create.NewOpening(floor, openingProfile, false);
                                    openingsCreados++;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogDebug(string.Format("Advertencia procesando abertura {0}: {1}",
                                    ModelExtensions.ElementIdToLong(element.Id), ex.Message), null);
                            }
                        }
                    }

                    // Committed even when no opening was made.
                    t.Commit();
                    
                    if (openingsCreados > 0)
                    {
                        Logger.LogInfo($"Se crearon {openingsCreados} aberturas en la losa", null);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Error creando aberturas: " + ex.Message, null);
                    if (t.HasStarted()) t.RollBack();
                }
            }
        }

        /// <summary>
        /// Box overlap test, with 0.05 ft vertical and TOLERANCE horizontal slack; any error counts
        /// as no overlap.
        /// </summary>
        private bool CoordinatesOverlap(Element element, Floor floor)
        {
            try
            {
                var bbE = element.get_BoundingBox(null);
                var bbF = floor.get_BoundingBox(null);
                if (bbE == null || bbF == null) return false;

                // The column must reach the floor's height range.
                if (bbE.Max.Z < bbF.Min.Z - 0.05) return false;
                if (bbE.Min.Z > bbF.Max.Z + 0.05) return false;

                // And overlap it in X and Y.
                if (bbE.Max.X < bbF.Min.X - TOLERANCE || bbE.Min.X > bbF.Max.X + TOLERANCE)
                    return false;
                if (bbE.Max.Y < bbF.Min.Y - TOLERANCE || bbE.Min.Y > bbF.Max.Y + TOLERANCE)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the first loop of the column's first mostly horizontal face; the elevation is used
        /// only by the padded-box fallback.
        /// </summary>
        private CurveArray GetOpeningProfile(Element element, double elevation)
        {
            try
            {
                Options opt = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine
                };

                // No references are needed, only curves.
                GeometryElement geom = element.get_Geometry(opt);
                if (geom == null) return null;

                foreach (GeometryObject geometryObject in geom)
                {
                    Solid sol = null;
                    if (geometryObject is Solid s && s.Volume > 0)
                        sol = s;
                    else if (geometryObject is GeometryInstance inst)
                    {
                        foreach (GeometryObject go in inst.GetInstanceGeometry())
                        {
                            if (go is Solid s2 && s2.Volume > 0)
                            {
                                sol = s2;
                                break;
                            }
                        }
                    }

                    if (sol == null) continue;

                    foreach (Face face in sol.Faces)
                    {
                        if (!(face is PlanarFace pf)) continue;
                        // The first horizontal face may be the top or the bottom, so the profile
                        // sits at that face's height.
                        if (Math.Abs(pf.FaceNormal.Z) > 0.9)
                        {
                            // loops[0] is used as the outline; other loops of that face are
                            // ignored.
                            var loops = face.GetEdgesAsCurveLoops();
                            if (loops.Count > 0)
                            {
                                CurveArray curveArray = new CurveArray();
                                // CurveLoop curves are copied into the CurveArray the opening call
                                // needs.
                                foreach (Curve curve in loops[0])
                                {
                                    curveArray.Append(curve);
                                }
                                return curveArray;
                            }
                        }
                    }
                }

                // Fallback when no horizontal planar face was found: the padded bounding box as a
                // rectangle.
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    double minX = bb.Min.X - OPENING_BUFFER, minY = bb.Min.Y - OPENING_BUFFER;
                    double maxX = bb.Max.X + OPENING_BUFFER, maxY = bb.Max.Y + OPENING_BUFFER;
                    CurveArray curveArray = new CurveArray();
                    curveArray.Append(Line.CreateBound(new XYZ(minX, minY, elevation), new XYZ(maxX, minY, elevation)));
                    curveArray.Append(Line.CreateBound(new XYZ(maxX, minY, elevation), new XYZ(maxX, maxY, elevation)));
                    curveArray.Append(Line.CreateBound(new XYZ(maxX, maxY, elevation), new XYZ(minX, maxY, elevation)));
                    curveArray.Append(Line.CreateBound(new XYZ(minX, maxY, elevation), new XYZ(minX, minY, elevation)));
                    return curveArray;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Error obteniendo perfil de abertura: {ex.Message}", null);
            }
            return null;
        }

        #endregion

        #region MÉTODOS AUXILIARES - OPERACIONES

        /// <summary>
        /// Joins the new floor to each selected wall whose box touches it; a failure on one wall is
        /// logged and the rest continue.
        /// </summary>
        private void JoinFloorWithWalls(Floor floor, List<Wall> walls)
        {
            using (Transaction t = new Transaction(doc, Lang.Get("slab.tx_join_walls")))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new FailuresPreprocessor());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                t.Start();

                try
                {
                    // A failure on one wall does not stop the others.
                    foreach (var wall in walls)
                    {
                        try
                        {
                            // Pairs already joined are left alone.
                            if (JoinGeometryUtils.AreElementsJoined(doc, floor, wall)) continue;
                            // The wall is passed first in the join call.
                            if (ElementsTouch(floor, wall))
                                JoinGeometryUtils.JoinGeometry(doc, wall, floor);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogDebug("Error uniendo muro con losa", ex);
                        }
                    }

                    // An error outside the loop rolls back every join.
                    t.Commit();
                }
                catch 
                {
                    t.RollBack();
                }
            }
        }

        /// <summary>
        /// Une las losas creadas con vigas, columnas y (opcionalmente) muros cercanos,
        /// dejando que la estructura corte a la losa.
        /// </summary>
        private void JoinFloorsWithStructure(List<Floor> floors, List<FamilyInstance> beams, List<Element> columns, List<Wall> walls)
        {
            // No floors, no work.
            if (floors.Count == 0) return;

            // One transaction for every join of every floor.
            using (Transaction t = new Transaction(doc, StringTable.GetString5157()))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new FailuresPreprocessor());
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                t.Start();

                try
                {
                    int uniones = 0;
                    foreach (var floor in floors)
                    {
                        BoundingBoxXYZ bbox = floor.get_BoundingBox(null);
                        if (bbox == null) continue;

                        // The search box grows 2 ft in plan and 3 ft in height, so beams above or
                        // below the slab are still found.
                        var outline = new Outline(bbox.Min - new XYZ(2.0, 2.0, 3.0), bbox.Max + new XYZ(2.0, 2.0, 3.0));
                        var filtro = new BoundingBoxIntersectsFilter(outline);

                        // Beams, structural columns, architectural columns and, if enabled, walls
                        // are gathered around each floor.
                        var vigas = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralFraming)
                            .WherePasses(filtro)
                            .WhereElementIsNotElementType()
                            .ToList();
                        foreach (var viga in vigas)
                        {
                            if (JoinElementWithFloor(floor, viga)) uniones++;
                        }

                        var columnas = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralColumns)
                            .WherePasses(filtro)
                            .WhereElementIsNotElementType()
                            .ToList();
                        foreach (var columna in columnas)
                        {
                            if (JoinElementWithFloor(floor, columna)) uniones++;
                        }

                        var columnasArq = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Columns)
                            .WherePasses(filtro)
                            .WhereElementIsNotElementType()
                            .ToList();
                        foreach (var columna in columnasArq)
                        {
                            if (JoinElementWithFloor(floor, columna)) uniones++;
                        }

                        // Walls are joined only when the option is on.
                        if (parameters.JoinWithWalls)
                        {
                            var muros = new FilteredElementCollector(doc)
                                .OfClass(typeof(Wall))
                                .WherePasses(filtro)
                                .Cast<Wall>()
                                .ToList();
                            foreach (var muro in muros)
                            {
                                if (JoinElementWithFloor(floor, muro)) uniones++;
                            }
                        }
                    }

                    t.Commit();
                    Logger.LogInfo(string.Format(StringTable.GetString5158(), uniones), null);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(StringTable.GetString5159() + ex.Message, null);
                    if (t.HasStarted()) t.RollBack();
                }
            }
        }

        /// <summary>
        /// Joins an element to the floor so that the element cuts the floor; returns true only when
        /// a new join was made.
        /// </summary>
        private bool JoinElementWithFloor(Floor floor, Element element)
        {
            try
            {
                // An existing join only has its order checked, so the element is the cutting one.
                if (JoinGeometryUtils.AreElementsJoined(doc, floor, element))
                {
                    // Ya unidos: asegurar que el elemento corta a la losa
                    if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, element, floor))
                    {
                        try
                        {
                            JoinGeometryUtils.SwitchJoinOrder(doc, element, floor);
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException(StringTable.DecodedString260(), StringTable.GetString5160(), ex);
                        }
                    }
                    // Existing joins do not count toward the total.
                    return false;
                }

                // Bounding boxes must touch before a join is attempted.
                if (!ElementsTouch(floor, element)) return false;

                // A new join, then the cut order is checked as above.
                JoinGeometryUtils.JoinGeometry(doc, element, floor);
                if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, element, floor))
                {
                    try
                    {
                        JoinGeometryUtils.SwitchJoinOrder(doc, element, floor);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString260(), StringTable.GetString5160(), ex);
                    }
                }
                // Counted even if switching the order failed; that failure is only logged.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bounding box overlap on all three axes with 0.05 ft slack; a missing box or an error
        /// means not touching.
        /// </summary>
        private bool ElementsTouch(Element a, Element b)
        {
            try
            {
                BoundingBoxXYZ bbA = a.get_BoundingBox(null);
                BoundingBoxXYZ bbB = b.get_BoundingBox(null);
                if (bbA == null || bbB == null) return false;

                // Slack so that boxes that just touch still count.
                double margen = 0.05;
                return bbA.Min.X - margen <= bbB.Max.X && bbA.Max.X + margen >= bbB.Min.X &&
                       bbA.Min.Y - margen <= bbB.Max.Y && bbA.Max.Y + margen >= bbB.Min.Y &&
                       bbA.Min.Z - margen <= bbB.Max.Z && bbA.Max.Z + margen >= bbB.Min.Z;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Tipos de datos

        /// <summary>
        /// Settings the UI fills before raising the event; the defaults describe a flat,
        /// structural, solid slab made from structure, with openings and wall joins on.
        /// </summary>
        public class SlabParameters
        {
            public FloorType FloorType { get; set; }
            public Level Level { get; set; }
            /// <summary>
            /// Written to the floor's structural parameter as 1 or 0.
            /// </summary>
            public bool IsStructural { get; set; } = true;
            public SlabCreationMode CreationMode { get; set; } = SlabCreationMode.AutoFromStructure;
            /// <summary>
            /// Read by CreateFromBeams and CollectStructuralSolids; CreateFromScale and
            /// CreateFromFace replace it.
            /// </summary>
            public List<Element> SelectedElements { get; set; } = new List<Element>();
            public bool CreateColumnOpenings { get; set; } = true;
            public bool JoinWithWalls { get; set; } = true;
            /// <summary>
            /// Closed profiles added as holes by CreateFloorFromLoops; they are flipped in place to
            /// clockwise.
            /// </summary>
            public List<CurveLoop> OpeningProfiles { get; set; } = new List<CurveLoop>();
            /// <summary>
            /// Together with FacePlane, sends the structural mode to CreateFromFace and sets the
            /// bracket elevation.
            /// </summary>
            public bool UseElementFace { get; set; } = false;
            public Element FaceElement { get; set; }
            public Reference FaceReference { get; set; }
            public Plane FacePlane { get; set; }
            /// <summary>
            /// Chooses projection onto the plane instead of the slope settings.
            /// </summary>
            public bool IsFaceInclined { get; set; } = false;
            public List<XYZ> ManualPoints { get; set; } = new List<XYZ>();
            public List<Wall> SelectedWalls { get; set; } = new List<Wall>();
            public SpatialElement SelectedRoom { get; set; }
            public List<CurveElement> SelectedModelLines { get; set; } = new List<CurveElement>();
            public Floor ExistingFloor { get; set; }
            public XYZ RectanglePoint1 { get; set; }
            public XYZ RectanglePoint2 { get; set; }
            /// <summary>
            /// Flat disables slope; the other shapes choose the reshaping routine.
            /// </summary>
            public SlabGeometryType GeometryType { get; set; } = SlabGeometryType.Flat;
            public SlopeDirection SlopeDir { get; set; } = SlopeDirection.None;
            /// <summary>
            /// A value in percent; 0 disables slope even when a sloped shape is chosen.
            /// </summary>
            public double SlopePercent { get; set; } = 0;
            public SlabStructuralType StructuralType { get; set; } = SlabStructuralType.Solid;
            /// <summary>
            /// Openings are cut only when this and CreateColumnOpenings are both true.
            /// </summary>
            public bool AutoDetectOpenings { get; set; } = true;
        }

        /// <summary>
        /// Per-beam data from BuildBeamData: axis and face lines at the bracket elevation plus the
        /// measured section.
        /// </summary>
        private class BeamData
        {
            public FamilyInstance Viga { get; set; }
            public ElementId VigaId { get; set; }
            /// <summary>
            /// Start and end points are flattened to the bracket elevation; all plan tests use
            /// these.
            /// </summary>
            public XYZ StartPoint { get; set; }
            public XYZ EndPoint { get; set; }
            /// <summary>
            /// Width and height in feet after the minimums of 0.1 and 0.15.
            /// </summary>
            public double Ancho { get; set; }
            public double Alto { get; set; }
            public double Longitud { get; set; }
            public XYZ Direccion { get; set; }
            public XYZ Normal { get; set; }
            public XYZ UpVector { get; set; }
            /// <summary>
            /// Lines half a width to each side of the axis and at the top height.
            /// </summary>
            public Line CaraIzquierda { get; set; }
            public Line CaraDerecha { get; set; }
            public Line CaraSuperior { get; set; }
            public BoundingBoxXYZ BBox { get; set; }
            public double ElevacionSuperior { get; set; }
            /// <summary>
            /// Always true for objects BuildBeamData returns.
            /// </summary>
            public bool GeometriaValida { get; set; }
            public bool EsCurva { get; set; } = false;
            public Curve CurvaOriginal { get; set; }
        }

        /// <summary>
        /// One bay found between beams, ready to become a floor.
        /// </summary>
        private class SlabContour
        {
            /// <summary>
            /// Closed loop in plan; counterclockwise when it comes from the solid path.
            /// </summary>
            public CurveLoop Contorno { get; set; }
            /// <summary>
            /// Unsigned area in square feet.
            /// </summary>
            public double Area { get; set; }
            /// <summary>
            /// Vertex average, used to recognise duplicates.
            /// </summary>
            public XYZ Centroide { get; set; }
        }

        #endregion
    }
}
