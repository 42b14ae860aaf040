/*
 * Generates timber stair formwork from a Revit external event in two phases. EjecutarEncofrado
 * stores the document, the stairs (as LinkedElementContext entries paired by index with their
 * ids), the parsed ParametrosEscalera and the complete-mode flag, then raises the event. Revit
 * later calls Execute, which opens one transaction and creates an EncofradoWriter. Each run and
 * landing is passed through the per-piece builders, and every solid reaches the writer through DS.
 * The writer then trims against the model, resolves collisions, replaces earlier pieces and
 * commits. The fields set per run are shared by every builder, and _ocupado blocks a second
 * request until Execute finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ElementIdLib = Autodesk.Revit.DB.ElementId;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Implements IExternalEventHandler, so the modelling in Execute runs in a context where Revit
    /// allows transactions. One instance keeps its fields between requests, and each request
    /// overwrites them.
    /// </summary>
    public class ApplyEncofradoEscaleraEventHandler : IExternalEventHandler
    {
        private const string LOG_PREFIX = "[Encofra - Escalera Handler]";
        private const string TRANSACTION_NAME = "Encofrado Escaleras Enterprise";

        /// <summary>
        /// Conversion factors and tolerances. Every length in this class is in Revit internal feet,
        /// so TOLERANCE is 0.0001 ft.
        /// </summary>
        private const double INCH_TO_FEET = 1.0 / 12.0;
        private const double METER_TO_FEET = 3.280839895013123;
        private const double TOLERANCE = 0.0001;
        /// <summary>
        /// A face counts as facing down only when its unit normal has Z below -0.05, which is
        /// roughly more than 2.9° below horizontal. Vertical side faces (Z near 0) are therefore
        /// never taken for soffits.
        /// </summary>
        private const double DOWN_NORMAL_Z_THRESHOLD = -0.05;

        /// <summary>
        /// Must be set through SetExternalEvent before EjecutarEncofrado. Without it, no event is
        /// raised and the busy flag is released at once, so the request has no effect.
        /// </summary>
        private ExternalEvent _externalEvent = null;
        private Document _document = null;
        /// <summary>
        /// _selectedIds and _stairContexts are built from the same filtered list, so index i of one
        /// matches index i of the other; Execute relies on this pairing.
        /// </summary>
        private List<ElementIdLib> _selectedIds = new List<ElementIdLib>();
        private List<LinkedElementContext> _stairContexts = new List<LinkedElementContext>();
        /// <summary>
        /// Options for the current request, already converted to feet. Every builder reads it, so
        /// it must be set before Execute runs.
        /// </summary>
        private ParametrosEscalera _params = null;
        /// <summary>
        /// Timber material, looked up again at the start of every transaction and passed into each
        /// solid created here.
        /// </summary>
        private ElementIdLib _materialId = ElementIdLib.InvalidElementId;
        private ElementIdLib _categoryId = ElementIdLib.InvalidElementId;
        /// <summary>
        /// Bounding boxes of floors and foundations, used by DetectarPisoRealDebajo. ExecuteInterno
        /// sets it to null at the start of each run, so the first lookup in a run rebuilds it from
        /// the current document.
        /// </summary>
        private List<BoundingBoxXYZ> _pisosCache = new List<BoundingBoxXYZ>();
        /// <summary>
        /// Request option read by EncofradoOpciones.Completo. It is stored inverted into the
        /// writer's RespetarModelo.
        /// </summary>
        private bool _completo;
        /// <summary>
        /// Writer for the current transaction. It collects every piece, count, warning and report.
        /// A new one is made per run, and DS returns null while it is null.
        /// </summary>
        private EncofradoWriter _writer;

        private ElementIdLib _materialAceroId = ElementIdLib.InvalidElementId;

        // Material del acero (clavos): el de acero si existe; si no, el de la madera
        private ElementIdLib MaterialAcero => _materialAceroId != ElementIdLib.InvalidElementId ? _materialAceroId : _materialId;

        // Solo se generan conectores de acero si hay un diámetro de clavo real
        private bool HayClavos => _params != null && _params.ClavoDiam > TOLERANCE && _params.ClavoLargo > TOLERANCE;

        /// <summary>
        /// Busy flag: 0 is idle and 1 is busy. EjecutarEncofrado claims it with
        /// Interlocked.CompareExchange. Execute's finally, the no-event path and the setup catch
        /// are the only places that release it.
        /// </summary>
        private int _ocupado;

        /// <summary>
        /// Number of runs or elements that went through ProcesarFallbackPorSolido in this run. It
        /// is reset in ExecuteInterno and reported by MostrarResumen as a warning.
        /// </summary>
        private int _tramosFallback;

        /// <summary>
        /// Single exit for all solids built here. The tipo and nombre strings and the optional
        /// dimensions are forwarded, but the piece kind passed is always PiezaEncofrado.Tablon.
        /// Callers that then add nails check the result for null first.
        /// </summary>
        private DirectShape DS(Solid s, string tipo, string nombre, DimensionesPieza? dims = null)
        {
            return _writer?.CrearLegacy(s, tipo, nombre, dims, PiezaEncofrado.Tablon);
        }

        public void SetExternalEvent(ExternalEvent externalEvent) => _externalEvent = externalEvent;

        public void EjecutarEncofrado(Document document, List<Element> selectedStairs, Dictionary<string, object> parametros)
        {
            // Overload for host-model elements: null entries are dropped and each remaining
            // element is wrapped with LinkedElementContext.FromHost before the main overload runs.
            EjecutarEncofrado(document, selectedStairs?.Where(s => s != null).Select(LinkedElementContext.FromHost).ToList() ?? new List<LinkedElementContext>(), parametros);
        }

        public void EjecutarEncofrado(Document document, List<LinkedElementContext> stairContexts, Dictionary<string, object> parametros)
        {
            // Only one request may be pending or running. If the flag is already 1, the user gets
            // a busy warning and nothing is stored, so the request in progress keeps its fields.
            if (System.Threading.Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Warning"), Localization.Lang.Get("Encofra_Busy"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }
            try
            {
                // A null document throws here. The catch below turns that into an error dialog and
                // releases the flag.
                _document = document ?? throw new ArgumentNullException(nameof(document));
                _stairContexts = stairContexts?.Where(c => c != null).ToList() ?? new List<LinkedElementContext>();
                _selectedIds = _stairContexts.Select(c => c.Element.Id).ToList();
                // A dictionary value that cannot be converted to the target type throws inside
                // FromDictionary, and that error ends in the same catch.
                _params = ParametrosEscalera.FromDictionary(parametros);
                _completo = EncofradoOpciones.Completo(parametros);
                _categoryId = new ElementIdLib((int)BuiltInCategory.OST_GenericModel);
                // Raising only queues the work. The flag stays at 1 until Revit calls Execute,
                // whose finally releases it.
                if (_externalEvent != null) _externalEvent.Raise(); else _ocupado = 0;
            }
            catch (Exception ex)
            {
                _ocupado = 0;
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        public void Execute(UIApplication app)
        {
            // Every outcome of ExecuteInterno, including an exception, releases the busy flag in
            // the finally block, so a failed run never blocks later requests.
            using (Diagnostics2.ExecutionScope.Acquire(null, false, 250, false, false))
            {
                try { ExecuteInterno(app); }
                finally { _ocupado = 0; }
            }
        }

        private void ExecuteInterno(UIApplication app)
        {
            // With no document or no selection there is nothing to do. No transaction is opened
            // and no summary is shown.
            if (_document == null || _selectedIds == null || _selectedIds.Count == 0) return;

            // EncofradoParameters.Asegurar runs before the transaction. When it returns false,
            // modelling still goes ahead and the writer only adds a not-quantifiable warning.
            bool cuantificable = EncofradoParameters.Asegurar(_document, app);
            try
            {
                _tramosFallback = 0;
                // Setting the cache to null, rather than clearing it, is what makes
                // DetectarPisoRealDebajo collect floors again from the current _document on its
                // first call.
                _pisosCache = null; // cache de pisos por ejecución (no reutilizar entre documentos abiertos)

                using (Transaction trans = new Transaction(_document, TRANSACTION_NAME))
                {
                    trans.Start();
                    try
                    {
                        // Materials, writer and RespetarModelo must be ready before any builder
                        // runs, because DS and every solid creation read them.
                        _materialId = MaterialesEncofrado.DeMadera(_document);
                        _materialAceroId = MaterialesEncofrado.DeAcero(_document);
                        _writer = new EncofradoWriter(_document, ElementoEncofrado.Escalera, _categoryId, _materialId);
                        _writer.RespetarModelo = !_completo;
                        _writer.Blindar(trans);
                        if (!cuantificable) _writer.Advertir(Localization.Lang.Get("Encofra_NotQuantifiable"));

                        // Builds the full list of stair contexts used for trimming and for finding
                        // earlier pieces. It prefers the context at the same index, falls back to
                        // a host context for the id, and drops entries whose element no longer
                        // exists.
                        var stairs = _selectedIds.Select((id, i) => (_stairContexts != null && i < _stairContexts.Count && _stairContexts[i] != null) ? _stairContexts[i] : LinkedElementContext.FromHost(_document.GetElement(id))).Where(c => c?.Element != null).ToList();
                        // Earlier pieces are gathered before anything is created in this run, so
                        // the new pieces are not among them when SustituirPrevias replaces them.
                        var previas = EncofradoWriter.PiezasPrevias(_document, ElementoEncofrado.Escalera, stairs);
                        int procesadas = 0;
                        // Walks the selection by index so each id stays paired with its context.
                        // Every stair is given to the writer through ParaAnfitrion before its
                        // pieces are built.
                        for (int stairIndex = 0; stairIndex < (_selectedIds?.Count ?? 0); stairIndex++)
                        {
                            var context = (_stairContexts != null && stairIndex < _stairContexts.Count) ? _stairContexts[stairIndex] : null;
                            Element elem = context?.Element ?? _document.GetElement(_selectedIds[stairIndex]);
                            if (elem == null) continue;
                            _writer.ParaAnfitrion(context ?? LinkedElementContext.FromHost(elem));
                            // A linked stair whose link transform is not the identity is skipped
                            // with a warning, because its geometry would be placed in link
                            // coordinates rather than host coordinates.
                            if (context != null && context.IsLinked && context.LinkTransform != null && !context.LinkTransform.IsIdentity)
                            {
                                _writer.Advertir(Localization.Lang.Get("Encofra_Esc_VinculoMovido"));
                                EncofradoUtils.Log(LOG_PREFIX, $"Escalera {elem.Id}: el vinculo esta movido o girado; se omite para no modelar fuera de sitio.", EncofradoUtils.LogLevel.Warning);
                            }
                            else if (ProcesarEscalera(elem)) procesadas++;
                        }
                        // Se recorta contra el modelo ANTES de resolver colisiones entre las piezas creadas.
                        _writer.RecortarContraModelo(stairs);
                        // Runs after trimming, as the comment above requires, and before the
                        // earlier pieces are swapped out.
                        _writer.ResolverColisiones();
                        int reemplazadas = _writer.SustituirPrevias(previas);
                        // When Confirmar returns false the method returns without a summary; the
                        // using block then disposes the transaction.
                        if (!_writer.Confirmar(trans)) return;
                        MostrarResumen(procesadas, reemplazadas);
                    }
                    catch { if (trans.HasStarted()) trans.RollBack(); throw; }
                }
            }
            catch (Exception ex)
            {
                // Anything thrown inside the transaction has already been rolled back and rethrown
                // by the inner catch, so here it is only logged and shown.
                EncofradoUtils.Log(LOG_PREFIX, $"Error: {ex.Message}\n{ex.StackTrace}", EncofradoUtils.LogLevel.Error);
                Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        public string GetName() => "ApplyEncofradoEscaleraEventHandler";

        /// <summary>
        /// Builds all formwork for one element and returns true if any run or landing produced
        /// pieces. Each run tries ProcesarTramoReal first and falls back to the solid-based path,
        /// counting the fallback. Landings are done only when ModelarDescansos is on. An element
        /// that is not Stairs goes straight to the fallback.
        /// </summary>
        private bool ProcesarEscalera(Element elem)
        {
            try
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Procesando escalera Id={elem.Id} '{elem.Name}'", EncofradoUtils.LogLevel.Info);

                if (elem is Autodesk.Revit.DB.Architecture.Stairs stairs)
                {
                    bool anyCreated = false;
                    // Base level elevation, computed once per stair. It is the fallback support
                    // height for every run and landing of that stair.
                    double floorZBase = ObtenerFloorZBase(stairs);
                    foreach (ElementIdLib runId in stairs.GetStairsRuns())
                    {
                        if (elem.Document.GetElement(runId) is not Autodesk.Revit.DB.Architecture.StairsRun run) continue;
                        double runFloorZ = ObtenerFloorZParaTramo(stairs, run, floorZBase);
                        // A run that yields any piece on the real path never reaches the fallback,
                        // even if some of its parts failed on their own.
                        if (ProcesarTramoReal(run, runFloorZ)) { anyCreated = true; continue; }
                        _tramosFallback++;
                        if (ProcesarFallbackPorSolido(run)) anyCreated = true;
                    }
                    if (_params.ModelarDescansos)
                    {
                        foreach (ElementIdLib landId in stairs.GetStairsLandings())
                        {
                            if (elem.Document.GetElement(landId) is not Autodesk.Revit.DB.Architecture.StairsLanding landing) continue;
                            double landingFloorZ = ObtenerFloorZParaDescanso(landing, floorZBase);
                            if (ProcesarDescansoReal(landing, landingFloorZ)) anyCreated = true;
                        }
                    }
                    return anyCreated;
                }
                _tramosFallback++;
                return ProcesarFallbackPorSolido(elem);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Error: {ex.Message}", EncofradoUtils.LogLevel.Error);
                return false;
            }
        }

        // Suelo real bajo el tramo: se busca un piso por debajo del centro XY del tramo; si no
        // se encuentra, se usa el BaseElevation del tramo cuando queda por encima del suelo base.
        private double ObtenerFloorZParaTramo(Autodesk.Revit.DB.Architecture.Stairs stairs,
                                              Autodesk.Revit.DB.Architecture.StairsRun run,
                                              double fallback)
        {
            try
            {
                // The search ceiling is 0.2 ft above the run's lowest point, so a slab whose top
                // sits just above the run's bottom is still accepted. Example: run bounding box
                // Min.Z = 10 gives searchTop = 10.2, and a floor topped at 10.1 is chosen.
                BoundingBoxXYZ bb = run.get_BoundingBox(null);
                if (bb != null)
                {
                    double cx = (bb.Min.X + bb.Max.X) * 0.5;
                    double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
                    double searchTop = bb.Min.Z + 0.2;
                    double? detectado = DetectarPisoRealDebajo(cx, cy, searchTop);
                    if (detectado.HasValue)
                        return detectado.Value;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ObtenerFloorZParaTramo", ex);
            }
            // Fallback a BaseElevation si falla la detección.
            try
            {
                // The run's BaseElevation is relative to the stair's base, so it is added to it.
                // It wins only when it is more than 0.01 ft above the stair's base level. Example:
                // level at 0 and BaseElevation 5 gives 5. A run starting at the base level keeps
                // the level height.
                double be = stairs.BaseElevation + run.BaseElevation;
                return be > fallback + 0.01 ? be : fallback;
            }
            catch { return fallback; }
        }

        // Suelo bajo el descanso: mismo criterio que en el tramo, buscando un piso real por
        // debajo del XY del descanso.
        private double ObtenerFloorZParaDescanso(Autodesk.Revit.DB.Architecture.StairsLanding landing, double fallback)
        {
            try
            {
                BoundingBoxXYZ bb = landing.get_BoundingBox(null);
                if (bb != null)
                {
                    double cx = (bb.Min.X + bb.Max.X) * 0.5;
                    double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
                    // El techo de búsqueda es el fondo del descanso menos un pequeño margen.
                    double searchTop = bb.Min.Z - 0.1;
                    double? detectado = DetectarPisoRealDebajo(cx, cy, searchTop);
                    if (detectado.HasValue)
                        return detectado.Value;
                    // Sin piso detectado: el fondo del descanso, sin superar el suelo base.
                    return Math.Min(bb.Min.Z, fallback);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ObtenerFloorZParaDescanso", ex);
            }
            return fallback;
        }

        // Busca la cota superior más alta de un suelo (o cimentación estructural) cuya caja XY
        // incluye (x, y) y cuyo techo no supera zMax. Cachea las cajas la primera vez.
        private double? DetectarPisoRealDebajo(double x, double y, double zMax)
        {
            try
            {
                // The cache holds bounding boxes only, not exact geometry. A sloped or irregular
                // slab counts with its highest point anywhere in its box.
                if (_pisosCache == null)
                {
                    _pisosCache = new List<BoundingBoxXYZ>();
                    var categorias = new[] { BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation };
                    foreach (var cat in categorias)
                    {
                        var coll = new FilteredElementCollector(_document).OfCategory(cat).WhereElementIsNotElementType();
                        foreach (var e in coll)
                        {
                            BoundingBoxXYZ b = e.get_BoundingBox(null);
                            if (b != null) _pisosCache.Add(b);
                        }
                    }
                }
                double? mejor = null;
                foreach (BoundingBoxXYZ b in _pisosCache)
                {
                    // The XY test widens each box by 0.5 ft on every side, so a point just past a
                    // slab edge still finds it.
                    if (x < b.Min.X - 0.5 || x > b.Max.X + 0.5) continue;
                    if (y < b.Min.Y - 0.5 || y > b.Max.Y + 0.5) continue;
                    if (b.Max.Z > zMax) continue;
                    // Keeps the highest qualifying top, so the nearest slab below the ceiling wins
                    // over deeper ones. Returns null when no box passes, or on any exception.
                    if (!mejor.HasValue || b.Max.Z > mejor.Value)
                        mejor = b.Max.Z;
                }
                return mejor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Base height of a stair. It uses the elevation of the level in STAIRS_BASE_LEVEL_PARAM,
        /// otherwise the bottom of the stair's bounding box, otherwise 0.
        /// </summary>
        private double ObtenerFloorZBase(Autodesk.Revit.DB.Architecture.Stairs stairs)
        {
            try
            {
                Parameter baseLevelParam = stairs.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM);
                ElementIdLib levelId = baseLevelParam != null ? baseLevelParam.AsElementId() : ElementIdLib.InvalidElementId;
                if (levelId != ElementIdLib.InvalidElementId && stairs.Document.GetElement(levelId) is Level level)
                    return level.Elevation;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ObtenerFloorZBase", ex);
            }
            try
            {
                BoundingBoxXYZ bb = stairs.get_BoundingBox(null);
                if (bb != null)
                    return bb.Min.Z;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Warn("MelmeBex", "ApplyEncofradoEscaleraEventHandler.ObtenerFloorZBase", "[EncofradoEscalera] No se pudo obtener la elevación base de la escalera; se usa fallback: " + ex.Message, ex);
            }
            return 0.0;
        }

        /// <summary>
        /// Real-geometry path for a run. For each solid of the run it takes the downward faces
        /// (largest first) and requires the largest to point down. It then builds soffit, sides,
        /// risers and nosing, runs the design check, and places sole plates and shores. Returns
        /// true if any solid got that far.
        /// </summary>
        private bool ProcesarTramoReal(StairsRun run, double floorZ)
        {
            try
            {
                List<Solid> solids = ObtenerSolidsValidos(run);
                if (solids.Count == 0) return false;

                bool anyCreated = false;
                foreach (Solid solid in solids)
                {
                    // Only the largest downward face drives the run frame, sole plates and shores.
                    // All the downward faces, sloped or flat, get soffit boards.
                    List<Face> bottomFaces = ExtraerCarasInferiores(solid);
                    Face bottomFace = bottomFaces.Count > 0 ? bottomFaces[0] : null;
                    if (bottomFace == null) continue;
                    XYZ downDir0 = NormalCentroide(bottomFace);
                    if (downDir0 == null || downDir0.Z > DOWN_NORMAL_Z_THRESHOLD) continue;

                    if (_params.ModelarFondo)
                    {
                        foreach (Face planarBottom in bottomFaces)
                        {
                            XYZ downDir = NormalCentroide(planarBottom);
                            if (downDir == null || downDir.Z > DOWN_NORMAL_Z_THRESHOLD) continue;
                            CrearFondoDesdeFace(planarBottom, downDir, "ESCALERA_Fondo", "Fondo Tramo");
                        }
                    }

                    // The run frame comes from the run's own parameters and stairs path. A run
                    // with zero width, no risers or a zero-length horizontal chord returns null,
                    // and the solid is skipped.
                    InfoTramo info = CalcularInfoTramo(run, bottomFace);
                    if (info == null) continue;

                    ClasificarCarasEscalera(solid, info, out List<Face> risers, out List<Face> sides, out _);

                    if (_params.ModelarLaterales)
                    {
                        // Side forms come from the solid's classified side faces. Only when none
                        // were found are they built from the soffit edges. The lateral-to-soffit
                        // nails are added in both cases.
                        if (sides.Count > 0) CrearLateralesDesdeFaces(sides);
                        else CrearLateralesEnterprise(bottomFace, info);
                        ClavarLateralesAlFondo(info, bottomFace);
                    }

                    if (_params.ModelarContrahuellas)
                    {
                        // Likewise, real riser faces are preferred, and risers are spread along
                        // the path by riser count only when the solid has none. CrearBarba then
                        // receives the real faces, and an empty list makes it interpolate.
                        if (risers.Count > 0) CrearContrahuellasDesdeFaces(risers, info);
                        else CrearContrahuellasEnterprise(run, info);
                        CrearBarba(info, risers);
                    }

                    // The design check runs before the shores are modelled and only adds warnings
                    // and a report. The full solid volume is passed in to estimate the equivalent
                    // slab thickness.
                    AplicarDisenoACI(info, solid.Volume, floorZ);

                    if (_params.ModelarSoleras) CrearSolerasExtremos(bottomFace, info);

                    if (_params.ModelarPuntales)
                        CrearPuntalesEnterprise(bottomFace, info, floorZ);

                    anyCreated = true;
                }
                return anyCreated;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"ProcesarTramoReal error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Landing path: every solid needs a downward largest face. It then gets a soffit, vertical
        /// side forms and a shore grid placed from its bottom face.
        /// </summary>
        private bool ProcesarDescansoReal(Autodesk.Revit.DB.Architecture.StairsLanding landing, double floorZ)
        {
            try
            {
                List<Solid> solids = ObtenerSolidsValidos(landing);
                if (solids.Count == 0) return false;

                bool anyCreated = false;
                foreach (Solid solid in solids)
                {
                    Face bottomFace = ExtraerBottomFace(solid);
                    if (bottomFace == null) continue;

                    XYZ downDir = NormalCentroide(bottomFace);
                    if (downDir == null || downDir.Z > DOWN_NORMAL_Z_THRESHOLD) continue;

                    if (_params.ModelarFondo)
                    {
                        CrearFondoDesdeFace(bottomFace, downDir, "ESCALERA_FondoDescanso", "Fondo Descanso");
                    }

                    if (_params.ModelarLaterales) CrearLateralesDescanso(solid);
                    if (_params.ModelarPuntales) CrearPuntalesDescansoEnterprise(bottomFace, floorZ);

                    anyCreated = true;
                }
                return anyCreated;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"ProcesarDescansoReal error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        // Laterales del descanso: uno por cada cara vertical del sólido. Las caras inclinadas
        // y horizontales se excluyen por su normal.
        private void CrearLateralesDescanso(Solid solid)
        {
            try
            {
                // The 0.005 ft minimum keeps a zero or negative thickness option from producing
                // empty extrusions.
                double espesor = Math.Max(_params.EspesorLateral, 0.005);
                foreach (Face f in solid.Faces)
                {
                    try
                    {
                        XYZ n = NormalCentroide(f);
                        // Faces with |normal.Z| above 0.3 (more than about 17° from vertical) are
                        // not sides. This leaves out the top, the soffit and sloped faces.
                        if (n == null || Math.Abs(n.Z) > 0.3) continue;
                        if (!(f is PlanarFace))
                        {
                            // Red por franjas: cilindrico / poligonal.
                            if (CrearPanelCurvoPorFranjas(f, espesor, "ESCALERA_Lateral", "Lateral Descanso Curvo")) continue;
                        }
                        IList<CurveLoop> loops = f.GetEdgesAsCurveLoops();
                        if (loops == null || loops.Count == 0) continue;
                        // Each vertical face is extruded outward along its own normal by the side
                        // thickness, so the board sits against the concrete face.
                        Solid ext = EncofradoUtils.CrearExtrusionConMaterial(loops, n, espesor, _materialId);
                        if (ext == null || ext.Volume <= TOLERANCE) continue;
                        DS(ext, "ESCALERA_Lateral", "Lateral Descanso");
                    }
                    catch (Exception exCara)
                    {
                        Diagnostics2.ErrorLogger.Warn("MelmeBex", "ApplyEncofradoEscaleraEventHandler.CrearLateralesDescanso", "[EncofradoEscalera] No se pudo crear un lateral de descanso; se omite: " + exCara.Message, exCara);
                    }
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearLateralesDescanso error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        private List<Solid> ObtenerSolidsValidos(Element elem)
        {
            List<Solid> result = new List<Solid>();
            try
            {
                // Fine detail level gives the full run or landing solid. References are not
                // computed because only geometry is read.
                Options opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                GeometryElement geom = elem.get_Geometry(opts);
                if (geom == null) return result;
                CollectSolidsRecursive(geom, result);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"ObtenerSolidsValidos error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
            return result;
        }

        private static void CollectSolidsRecursive(GeometryElement geom, List<Solid> result)
        {
            foreach (GeometryObject obj in geom)
            {
                // Solids with volume at or below TOLERANCE, or without faces, are dropped. Nested
                // instances are expanded with their instance transform, so the collected solids
                // are in the element's coordinates.
                if (obj is Solid s && s.Volume > TOLERANCE && s.Faces.Size > 0) { result.Add(s); continue; }
                if (obj is GeometryInstance gi) CollectSolidsRecursive(gi.GetInstanceGeometry(), result);
            }
        }

        private static Face ExtraerBottomFace(Solid solid)
        {
            List<Face> faces = ExtraerCarasInferiores(solid);
            return faces.Count > 0 ? faces[0] : null;
        }

        // Todas las caras con normal hacia abajo, ordenadas por area de mayor a menor. Se
        // descartan las diminutas (menores que 0.3 y que el 4% de la mayor).
        private static List<Face> ExtraerCarasInferiores(Solid solid)
        {
            List<Face> candidatas = new List<Face>();
            if (solid == null) return candidatas;
            double mayor = 0;
            foreach (Face face in solid.Faces)
            {
                try
                {
                    XYZ n = NormalCentroide(face);
                    if (n == null || n.Z > DOWN_NORMAL_Z_THRESHOLD) continue;
                    if (face.Area <= TOLERANCE) continue;
                    candidatas.Add(face);
                    if (face.Area > mayor) mayor = face.Area;
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ExtraerCarasInferiores", ex);
                }
            }
            // Example: the largest downward face is 50 ft², so the cut-off is max(0.3, 2) = 2 ft².
            // With a 5 ft² largest face the 0.3 ft² floor applies. If even the largest face is
            // below 0.3 ft², the list is empty.
            double minArea = Math.Max(0.3, mayor * 0.04);
            return candidatas.Where(f => f.Area >= minArea).OrderByDescending(f => f.Area).ToList();
        }
        /// <summary>
        /// Normal at the midpoint of the face's UV bounding box, normalized. Any failure gives
        /// null, and every caller treats null as "skip this face".
        /// </summary>
        private static XYZ NormalCentroide(Face f)
        {
            try
            {
                var bb = f.GetBoundingBox();
                UV mid = (bb.Min + bb.Max) * 0.5;
                XYZ n = f.ComputeNormal(mid);
                return n?.Normalize();
            }
            catch { return null; }
        }

        // Centro en 3D de una cara (evalúa el centro UV).
        private static XYZ CentroideFace(Face f)
        {
            try
            {
                var bb = f.GetBoundingBox();
                UV mid = (bb.Min + bb.Max) * 0.5;
                return f.Evaluate(mid);
            }
            catch { return null; }
        }

        /// <summary>
        /// Soffit for one downward face. A planar face becomes sloped boards and any other face
        /// becomes a strip mesh. If neither creates anything, the whole outline is extruded along
        /// the down normal as one piece.
        /// </summary>
        private void CrearFondoDesdeFace(Face bottomFace, XYZ faceNormalDown, string tipo, string nombre)
        {
            try
            {
                XYZ downDir = faceNormalDown.Normalize();
                // The thickness has a floor of 0.005 ft and the board width a floor of 0.05 ft, so
                // zero options cannot divide by zero or make degenerate pieces.
                double espesor = Math.Max(_params.EspesorFondo, 0.005);
                double anchoTab = Math.Max(_params.AnchoTabloncillo, 0.05);

                // Cara plana: tablones paralelos a la pendiente. Cara curva: red por franjas.
                // Si ninguno crea piezas, se extruye el contorno de la cara.
                bool ok = false;
                if (bottomFace is PlanarFace pf)
                    ok = CrearTablonesInclinados(pf, downDir, espesor, anchoTab, tipo, nombre);
                else // cilindrico / poligonal: red por franjas (no un prisma recto)
                    ok = CrearPanelCurvoPorFranjas(bottomFace, espesor, tipo, nombre + " Curvo");

                if (!ok)
                {
                    IList<CurveLoop> loops = bottomFace.GetEdgesAsCurveLoops();
                    if (loops == null || loops.Count == 0) return;
                    Solid fondo = EncofradoUtils.CrearExtrusionConMaterial(loops, downDir, espesor, _materialId);
                    if (fondo == null || fondo.Volume <= TOLERANCE) return;
                    DS(fondo, tipo, nombre);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearFondoDesdeFace error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Reparte el fondo de la rampa en tablones a lo largo de la pendiente: cada franja
        // transversal se recorre sobre la cara y se extruye el intervalo interior continuo
        // más largo. Devuelve true si llegó a crear piezas.
        private bool CrearTablonesInclinados(PlanarFace pf, XYZ dirDown, double thickness,
                                             double anchoTab, string tipo, string nombre)
        {
            try
            {
                XYZ dir = dirDown; // empuje del fondo, perpendicular a la cara inclinada

                // U = a lo largo de la pendiente; V = transversal (ortogonal a U y a la normal).
                XYZ alongProj = XYZ.BasisZ - dir * XYZ.BasisZ.DotProduct(dir);
                // u is world Z projected onto the face plane, which is the up-slope direction. For
                // a face that is almost level the projection is shorter than 0.01 and the face's
                // XVector is used instead.
                XYZ u = alongProj.GetLength() > 0.01 ? alongProj.Normalize() : pf.XVector.Normalize();
                // v runs across the slope. It is zero only if u is parallel to the push direction,
                // which cannot happen for a projected vector, but the test returns false instead
                // of dividing by zero.
                XYZ v0 = dir.CrossProduct(u);
                if (v0.GetLength() <= TOLERANCE) return false;
                XYZ v = v0.Normalize();

                XYZ o = pf.Origin;
                // Extremos del contorno en (u, v) para acotar el intervalo real de la cara.
                double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
                IList<CurveLoop> loops = pf.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0) return false;
                // The outline is tessellated and each point is expressed in (u, v) from the face
                // origin. This gives the real extent of the face in both directions, including
                // curved or irregular edges.
                foreach (CurveLoop loop in loops) foreach (Curve c in loop)
                    foreach (XYZ tc in c.Tessellate())
                    {
                        XYZ rel = tc - o;
                        double a = rel.DotProduct(u), b = rel.DotProduct(v);
                        if (a < uMin) uMin = a;
                        if (a > uMax) uMax = a;
                        if (b < vMin) vMin = b;
                        if (b > vMax) vMax = b;
                    }

                double len = uMax - uMin;          // longitud a lo largo de la pendiente
                double vSpan = vMax - vMin;        // ancho transversal de la rampa
                if (len < 0.1 || vSpan < 0.05) return false;

                // Example: vSpan 4 ft with 10 in boards (0.833 ft) gives ceil(4.8) = 5 strips of
                // 0.8 ft each. The count is capped at 60, so very wide faces get wider strips
                // instead of more.
                int n = Math.Max(1, (int)Math.Ceiling(vSpan / anchoTab)); // tablones transversales
                if (n > 60) n = 60;
                double dv = vSpan / n;
                const double pasoAlong = 0.8;
                // Number of sampling intervals along the slope: one per 0.8 ft, clamped to 8..48.
                // Example: len 12 ft gives 15 intervals, so 16 sample points per strip.
                int fr = Math.Max(8, Math.Min(48, (int)Math.Ceiling(len / pasoAlong)));

                int piezas = 0;

                for (int i = 0; i < n; i++)
                {
                    double pv = vMin + i * dv;
                    double pvFin = pv + dv;
                    double pvMid = (pv + pvFin) * 0.5;
                    double segLo = 0, segHi = -1, segIn = 0;
                    bool inside = false;
                    // Each strip is sampled along its centre line. A sample counts as inside when
                    // the face projection is closer than 0.05 ft, and the longest continuous
                    // inside run is kept. segHi starts at -1, so the first run found always
                    // replaces it.
                    for (int k = 0; k <= fr; k++)
                    {
                        double pu = uMin + (uMax - uMin) * k / fr;
                        XYZ pNorm = o + u * pu + v * pvMid;
                        IntersectionResult ir;
                        try { ir = pf.Project(pNorm); }
                        catch { ir = null; }
                        bool dentro = ir != null && ir.Distance < 0.05;
                        if (dentro && !inside) segLo = pu;     // entrada en la cara
                        if ((!dentro || k == fr) && inside) // salida o cierre del segmento
                        {
                            // When the run closes because a sample fell outside, the last inside
                            // sample (k-1) is the end. When it closes at the last sample, that
                            // sample is the end.
                            double segHi2 = dentro ? pu : uMin + (uMax - uMin) * (k - 1) / fr;
                            if (segHi2 - segLo > segHi - segIn)
                            { segHi = segHi2; segIn = segLo; }  // segmento más largo
                        }
                        inside = dentro;
                    }
                    // Strips whose inside run is shorter than 0.15 ft make no board. This drops
                    // slivers at pointed or notched corners.
                    if (segHi - segIn < 0.15) continue; // segmento despreciable

                    // The board is the rectangle between the run's start and end across the full
                    // strip width, passed with the push direction and thickness to
                    // CrearPrismaOblicuo. A strip that is only partly inside the face at its edges
                    // still gets a full-width board.
                    XYZ pA = o + u * segIn + v * pv;
                    XYZ pB = o + u * segHi + v * pv;
                    XYZ pC = o + u * segHi + v * pvFin;
                    XYZ pD = o + u * segIn + v * pvFin;
                    Solid segma = EncofradoUtils.CrearPrismaOblicuo(pA, pB, pC, pD, dir, thickness, _materialId);
                    if (segma == null || segma.Volume <= TOLERANCE) continue;
                    DS(segma, tipo, $"{nombre}_T{i + 1}");
                    piezas++;
                }
                return piezas > 0;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearTablonesInclinados error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Builds the run frame that later steps rely on. The ends come from the stairs path, or
        /// from the largest downward face's UV extremes when the path is unavailable. The ends are
        /// placed at the run's base and top elevations, and the horizontal direction, the left-hand
        /// lateral and the sizes are derived from them.
        /// </summary>
        private InfoTramo CalcularInfoTramo(StairsRun run, Face bottomFace)
        {
            try
            {
                double stairsBaseZ = run.GetStairs().BaseElevation;
                double baseZ = stairsBaseZ + run.BaseElevation;
                double topZ = stairsBaseZ + run.TopElevation;
                double width = run.ActualRunWidth;
                int risers = run.ActualRisersNumber;
                if (width <= TOLERANCE || risers <= 0) return null;

                IList<Curve> pathCurves = new List<Curve>();
                try { foreach (Curve c in run.GetStairsPath()) pathCurves.Add(c); }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.CalcularInfoTramo", ex);
                }

                XYZ startPt, endPt;
                if (pathCurves.Count > 0)
                {
                    startPt = pathCurves.First().GetEndPoint(0);
                    endPt = pathCurves.Last().GetEndPoint(1);
                }
                else
                {
                    var bb = bottomFace.GetBoundingBox();
                    startPt = bottomFace.Evaluate(bb.Min);
                    endPt = bottomFace.Evaluate(bb.Max);
                }

                XYZ botStart = new XYZ(startPt.X, startPt.Y, baseZ);
                XYZ topEnd = new XYZ(endPt.X, endPt.Y, topZ);

                // HorizLen is the straight chord between path ends, not the path length. Example:
                // ends (0,0) and (10,0) give HorizLen 10, DirHoriz (1,0,0) and Lateral = Z ×
                // DirHoriz = (0,1,0).
                XYZ dirH = new XYZ(endPt.X - startPt.X, endPt.Y - startPt.Y, 0);
                double len = dirH.GetLength();
                if (len <= TOLERANCE) return null;
                XYZ dirHoriz = dirH.Normalize();
                XYZ lateral = XYZ.BasisZ.CrossProduct(dirHoriz).Normalize();

                return new InfoTramo { BotStartCenter = botStart, TopEndCenter = topEnd, DirHoriz = dirHoriz, Lateral = lateral, Width = width, HorizLen = len, Height = topZ - baseZ, BaseZ = baseZ, TopZ = topZ, Risers = risers, PathCurves = pathCurves };
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CalcularInfoTramo error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Splits the solid's faces by their centre normal. Tops point up (Z &gt; 0.7), downward
        /// faces are ignored, faces tilted more than 0.3 in Z are dropped, and the near-vertical
        /// rest are tested against the run direction at their own position.
        /// </summary>
        private static void ClasificarCarasEscalera(Solid solid, InfoTramo info, out List<Face> risers, out List<Face> sides, out List<Face> treadTops)
        {
            risers = new List<Face>();
            sides = new List<Face>();
            treadTops = new List<Face>();
            if (solid == null) return;

            // Dirección local de la curva del path más cercana a cada cara.
            bool usarPath = info.PathCurves != null && info.PathCurves.Count > 0;

            foreach (Face f in solid.Faces)
            {
                try
                {
                    XYZ n = NormalCentroide(f);
                    if (n == null) continue;

                    if (n.Z > 0.7) { treadTops.Add(f); continue; }
                    if (n.Z < -0.7) continue;
                    if (Math.Abs(n.Z) > 0.3) continue;

                    // Dirección local del path en el centro de la cara.
                    XYZ dirHLocal = info.DirHoriz;
                    XYZ latLocal = info.Lateral;
                    if (usarPath)
                    {
                        XYZ cen = CentroideFace(f);
                        if (cen != null && EvalPathAtNearestPoint(info.PathCurves, cen, out XYZ tLocal, out _))
                        {
                            dirHLocal = tLocal;
                            latLocal = XYZ.BasisZ.CrossProduct(tLocal).Normalize();
                        }
                    }

                    double dotH = n.DotProduct(dirHLocal);
                    double dotL = n.DotProduct(latLocal);

                    // Contrahuellas: normal a lo largo del tramo.
                    if (Math.Abs(dotH) > 0.5 && Math.Abs(dotL) < 0.5) { risers.Add(f); continue; }

                    // Laterales: normal transversal al tramo.
                    if (Math.Abs(dotL) > 0.5 && Math.Abs(dotH) < 0.5) { sides.Add(f); continue; }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ClasificarCarasEscalera", ex);
                }
            }
        }

        // Evalúa la tangente de la curva del path más cercana al punto dado y devuelve
        // también el punto más cercano de esa curva (nearestPt).
        private static bool EvalPathAtNearestPoint(IList<Curve> path, XYZ point, out XYZ tangent, out XYZ nearestPt)
        {
            tangent = null;
            nearestPt = null;
            if (path == null || path.Count == 0) return false;

            double bestDist = double.MaxValue;
            XYZ bestTan = null;
            XYZ bestPt = null;

            foreach (Curve c in path)
            {
                try
                {
                    IntersectionResult ir = c.Project(point);
                    if (ir == null) continue;
                    double dist = ir.Distance;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestPt = ir.XYZPoint;
                        Transform t = c.ComputeDerivatives(ir.Parameter, normalized: false);
                        XYZ tan = t?.BasisX;
                        if (tan != null)
                        {
                            // Normalizamos a horizontal (Z=0) para mantener la semántica del Lateral basado en XY.
                            var tanH = new XYZ(tan.X, tan.Y, 0);
                            bestTan = tanH.GetLength() > TOLERANCE ? tanH.Normalize() : tan.Normalize();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.EvalPathAtNearestPoint", ex);
                }
            }
            tangent = bestTan;
            nearestPt = bestPt;
            return bestTan != null;
        }

        /// <summary>
        /// Side forms on real side faces. Curved faces try the strip mesh first. Planar faces, and
        /// curved faces whose mesh created nothing, are extruded along their centre normal by the
        /// side thickness.
        /// </summary>
        private void CrearLateralesDesdeFaces(List<Face> sideFaces)
        {
            if (sideFaces == null || sideFaces.Count == 0) return;
            double espesor = Math.Max(_params.EspesorLateral, 0.005);

            foreach (Face f in sideFaces)
            {
                try
                {
                    // Contorno vertical curvo: red por franjas (no un prisma facetado).
                    if (!(f is PlanarFace) && CrearPanelCurvoPorFranjas(f, espesor, "ESCALERA_Lateral", "Lateral Curvo"))
                        continue;
                    IList<CurveLoop> loops = f.GetEdgesAsCurveLoops();
                    if (loops == null || loops.Count == 0) continue;
                    XYZ n = NormalCentroide(f);
                    if (n == null) continue;
                    Solid lat = EncofradoUtils.CrearExtrusionConMaterial(loops, n, espesor, _materialId);
                    if (lat == null || lat.Volume <= TOLERANCE) continue;
                    DS(lat, "ESCALERA_Lateral", "Lateral Tramo");
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, $"CrearLateralesDesdeFaces error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                }
            }
        }

        // Panel sobre una cara curva por franjas: la cara se parte en celdas UV y cada celda
        // se extruye según la normal de la superficie en su centro, de modo que el panel sigue
        // la curva. Devuelve false si no llega a crear piezas.
        private bool CrearPanelCurvoPorFranjas(Face f, double t, string tipo, string nombre)
        {
            try
            {
                var bb = f.GetBoundingBox();
                // The mesh works in the face's UV box, so cells are chosen by fractions of the UV
                // ranges rather than by distance.
                double u0 = bb.Min.U, u1 = bb.Max.U, v0 = bb.Min.V, v1 = bb.Max.V;
                // Longitudes reales a lo largo de cada eje UV (no el rango UV).
                double LongitudEje(bool axisU)
                {
                    double len = 0; XYZ prev = null;
                    // 13 samples along the UV mid-line, summing the distances between them. A
                    // sample that fails to evaluate breaks the chain, so the gap is not counted.
                    for (int k = 0; k <= 12; k++)
                    {
                        double frac = k / 12.0;
                        UV param = axisU ? new UV(u0 + (u1 - u0) * frac, (v0 + v1) * 0.5)
                                         : new UV((u0 + u1) * 0.5, v0 + (v1 - v0) * frac);
                        XYZ pt = null;
                        try { pt = f.Evaluate(param); } catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.CrearPanelCurvoPorFranjas", ex);
                        }
                        if (pt == null) { prev = null; continue; }
                        if (prev != null) len += pt.DistanceTo(prev);
                        prev = pt;
                    }
                    return len;
                }
                double lenU = LongitudEje(true), lenV = LongitudEje(false);
                // The longer real direction becomes "along". Example: lenU 7.5 ft and lenV 3 ft
                // give along = U.
                bool alongU = lenU >= lenV;
                double along = alongU ? lenU : lenV, across = alongU ? lenV : lenU;
                if (along < 0.1) return false;

                // UV de una coordenada fraccional: alongU -> (na, nb) = along / across; si no, invertido.
                double u0c = u0, dU = u1 - u0, v0c = v0, dV = v1 - v0;
                UV UVde(double na, double nb) => alongU
                    ? new UV(u0c + dU * na, v0c + dV * nb)
                    : new UV(u0c + dU * nb, v0c + dV * na);
                XYZ Pt(double na, double nb)
                {
                    UV uv = UVde(na, nb);
                    try { return f.IsInside(uv) ? f.Evaluate(uv) : null; } catch { return null; }
                }

                // One cell per foot along (1..48) and one per 1.2 ft across (1..10). Example: 7.5
                // × 3 ft gives 8 × 3 = 24 cells.
                int fAlong = Math.Max(1, Math.Min(48, (int)Math.Ceiling(along / 1.0)));
                int fAcross = Math.Max(1, Math.Min(10, (int)Math.Ceiling(across / 1.2)));
                int piezas = 0;
                for (int i = 0; i < fAlong; i++)
                {
                    double a = (double)i / fAlong, a1 = (double)(i + 1) / fAlong;
                    for (int j = 0; j < fAcross; j++)
                    {
                        double b = (double)j / fAcross, b1 = (double)(j + 1) / fAcross;
                        XYZ p00 = Pt(a, b), p10 = Pt(a1, b), p11 = Pt(a1, b1), p01 = Pt(a, b1);
                        // A cell is built only when all four corners are inside the face, so cells
                        // crossing a trimmed edge are left out. Each cell is pushed along the
                        // surface normal at its centre, so the panel follows the curve.
                        if (p00 == null || p10 == null || p11 == null || p01 == null) continue;
                        XYZ n;
                        try { n = f.ComputeNormal(UVde((a + a1) * 0.5, (b + b1) * 0.5)).Normalize(); }
                        catch { continue; }
                        Solid ext = EncofradoUtils.CrearPrismaOblicuo(p00, p10, p11, p01, n, t, _materialId);
                        if (ext == null || ext.Volume <= TOLERANCE) continue;
                        DS(ext, tipo, $"{nombre}_S{i + 1}_{j + 1}");
                        piezas++;
                    }
                }
                return piezas > 0;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearPanelCurvoPorFranjas error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Riser forms on real riser faces. Each is extruded outward by the riser thickness,
        /// widened by one side thickness on each side so its ends cover the side forms, and nailed
        /// to both sides when it was created.
        /// </summary>
        private void CrearContrahuellasDesdeFaces(List<Face> riserFaces, InfoTramo info)
        {
            if (riserFaces == null || riserFaces.Count == 0) return;
            double espesor = Math.Max(_params.EspesorContrahuella, 0.005);
            int idx = 0;
            foreach (Face f in riserFaces)
            {
                try
                {
                    if (!(f is PlanarFace))
                    {
                        ++idx;
                        // Contrahuella curva (cilindrica/poligonal): red por franjas.
                        if (CrearPanelCurvoPorFranjas(f, espesor, "ESCALERA_Contrahuella",
                                $"Contrahuella_{idx}")) continue;
                    }
                    IList<CurveLoop> loops = f.GetEdgesAsCurveLoops();
                    if (loops == null || loops.Count == 0) continue;
                    XYZ n = NormalCentroide(f);
                    if (n == null) continue;

                    Solid riser = EncofradoUtils.CrearExtrusionConMaterial(loops, n, espesor, _materialId);
                    if (riser == null || riser.Volume <= TOLERANCE) continue;

                    // La contrahuella se prolonga lateralmente el espesor del lateral a cada lado.
                    XYZ latLocal = XYZ.BasisZ.CrossProduct(n);
                    // Example: a 4 ft wide riser face with 1 in side boards (0.083 ft) becomes a
                    // board about 4.17 ft wide.
                    riser = ExtenderLateralmente(riser, latLocal, _params.EspesorLateral);
                    idx++;
                    DirectShape creada = DS(riser, "ESCALERA_Contrahuella", $"Contrahuella_{idx}");

                    // Los extremos de la contrahuella se clavan a ambos laterales.
                    if (creada != null) ClavarContrahuellaALaterales(f, n, latLocal, info);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, $"CrearContrahuellasDesdeFaces error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Fallback side forms built from the outer loop of the largest downward face. Curved edges
        /// are always used. Straight edges are kept only when they run more along the run than
        /// across it, which drops the bottom and top end edges.
        /// </summary>
        private void CrearLateralesEnterprise(Face bottomFace, InfoTramo info)
        {
            try
            {
                IList<CurveLoop> loops = bottomFace.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0) return;
                CurveLoop profile = loops[0];
                foreach (Curve curve in profile)
                {
                    XYZ a = curve.GetEndPoint(0);
                    XYZ b = curve.GetEndPoint(1);
                    XYZ edgeDir = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                    if (edgeDir.GetLength() <= TOLERANCE) continue;
                    edgeDir = edgeDir.Normalize();

                    // Example: edge direction (0.9, 0.1) normalized against DirHoriz (1,0) gives
                    // along ≈ 0.99 > lat ≈ 0.11, so the edge is a side edge.
                    double along = Math.Abs(edgeDir.DotProduct(info.DirHoriz));
                    double lat = Math.Abs(edgeDir.DotProduct(info.Lateral));

                    if (!(curve is Autodesk.Revit.DB.Line)) { CrearLateralPorCurva(curve, info); continue; }
                    if (along > lat) CrearLateralPorCurva(curve, info);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearLateralesEnterprise error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Vertical plank standing on one soffit edge. Only the edge's endpoints are used, so a
        /// curved edge gives one straight plank between its ends.
        /// </summary>
        private void CrearLateralPorCurva(Curve sideCurve, InfoTramo info)
        {
            try
            {
                XYZ start = sideCurve.GetEndPoint(0);
                XYZ end = sideCurve.GetEndPoint(1);
                XYZ dirH = new XYZ(end.X - start.X, end.Y - start.Y, 0);
                if (dirH.GetLength() <= TOLERANCE) return;
                XYZ dir = dirH.Normalize();
                XYZ lat = XYZ.BasisZ.CrossProduct(dir).Normalize();

                XYZ curveMid = sideCurve.Evaluate(0.5, normalized: true);
                XYZ runMid = (info.BotStartCenter + info.TopEndCenter) * 0.5;
                XYZ toMid = new XYZ(curveMid.X - runMid.X, curveMid.Y - runMid.Y, 0);
                XYZ crossDir = lat;
                // The thickness direction is flipped to point away from the run's mid-point. This
                // puts the plank outside the concrete on both sides of the run.
                if (toMid.DotProduct(lat) < 0) crossDir = -lat;

                double espesor = Math.Max(_params.EspesorLateral, 0.005);
                double alto = Math.Max(_params.AlturaLateral, 0.05);

                // Lateral = plancha plana de canto (espesor x alto) sobre la arista del fondo.
                XYZ pA = start, pB = end;
                // The plank rises AlturaLateral above each end of the edge, so it follows the
                // slope of the edge.
                XYZ pC = new XYZ(end.X, end.Y, end.Z + alto);
                XYZ pD = new XYZ(start.X, start.Y, start.Z + alto);
                Solid lateral = EncofradoUtils.CrearPrismaOblicuo(pA, pB, pC, pD, crossDir, espesor, _materialId);
                if (lateral != null && lateral.Volume > TOLERANCE) DS(lateral, "ESCALERA_Lateral", "Lateral Tramo (fallback)");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearLateralPorCurva error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Fallback risers, one per riser count, spread along the path. Riser i stands at path
        /// fraction (i+1)/n and rises one riser height from BaseZ + i·riserH. Example: Height 7 ft
        /// with 14 risers gives 0.5 ft risers, the first at 1/14 of the path covering BaseZ to
        /// BaseZ+0.5.
        /// </summary>
        private void CrearContrahuellasEnterprise(StairsRun run, InfoTramo info)
        {
            try
            {
                int n = Math.Max(1, info.Risers);
                double riserH = info.Height / n;
                double espesor = Math.Max(_params.EspesorContrahuella, 0.005);
                double totalPathLen = info.PathCurves.Sum(c => c.Length);
                if (totalPathLen <= TOLERANCE) totalPathLen = info.HorizLen;

                for (int i = 0; i < n; i++)
                {
                    double frac = (i + 1.0) / n;
                    XYZ pathPt, pathTan;
                    // If the path cannot be evaluated, the position follows the straight chord
                    // from BotStartCenter along DirHoriz.
                    if (!EvalPathByFraction(info.PathCurves, frac, out pathPt, out pathTan))
                    {
                        pathPt = info.BotStartCenter + info.DirHoriz * (frac * info.HorizLen);
                        pathTan = info.DirHoriz;
                    }
                    XYZ lat = XYZ.BasisZ.CrossProduct(pathTan).Normalize();
                    if (lat.GetLength() <= TOLERANCE) lat = info.Lateral;

                    double zStart = info.BaseZ + i * riserH;
                    double zEnd = zStart + riserH;

                    // Contrahuella = plancha plana de lateral a lateral, incluido su espesor.
                    XYZ lg = lat * (info.Width / 2.0 + _params.EspesorLateral);
                    XYZ p0 = new XYZ(pathPt.X, pathPt.Y, zStart) - lg;
                    XYZ p1 = new XYZ(pathPt.X, pathPt.Y, zStart) + lg;
                    XYZ p2 = new XYZ(pathPt.X, pathPt.Y, zEnd) + lg;
                    XYZ p3 = new XYZ(pathPt.X, pathPt.Y, zEnd) - lg;
                    // The board spans the run width plus one side thickness on each side, and its
                    // thickness is pushed against the path tangent.
                    Solid step = EncofradoUtils.CrearPrismaOblicuo(p0, p1, p2, p3, -pathTan, espesor, _materialId);
                    if (step != null && step.Volume > TOLERANCE)
                    {
                        DS(step, "ESCALERA_Contrahuella", $"Contrahuella_{i + 1}");
                    }
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearContrahuellasEnterprise error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // BARBA CENTRAL — tramos que unen las narices reales de las contrahuellas y un taco
        // orientado en cada nariz. Si faltan narices, barba interpolada por el path.
        private void CrearBarba(InfoTramo info, List<Face> riserFaces)
        {
            try
            {
                // Example with defaults: 10 in boards (0.833 ft) give a nosing strip width of
                // max(0.25, 0.15) = 0.25 ft. A 0.75 in riser (0.0625 ft) gives a thickness of
                // 0.0625 ft, just above the 0.05 ft floor.
                double anchoBarba = Math.Max(_params.AnchoTabloncillo * 0.3, 0.15);
                double espesor = Math.Max(_params.EspesorContrahuella, 0.05);

                // Narices reales de las contrahuellas clasificadas del propio tramo.
                var noses = new List<(XYZ nariz, XYZ normal, double zMin, double zMax)>();
                if (riserFaces != null)
                    foreach (Face rf in riserFaces)
                    {
                        XYZ n = NormalCentroide(rf);
                        if (n == null || n.GetLength() <= TOLERANCE) continue;
                        if (!NarizDeCara(rf, out XYZ nariz, out double zMin, out double zMax)) continue;
                        noses.Add((nariz, n.Normalize(), zMin, zMax));
                    }

                // Segments need at least two real noses. With fewer, the whole nosing strip is
                // built by interpolation along the path.
                if (noses.Count < 2)
                {
                    // Sin narices reales suficientes: barba interpolada.
                    CrearBarbaInterpolada(info);
                    return;
                }
                // Orden a lo largo de la dirección del tramo.
                noses.Sort((a, b) => a.nariz.DotProduct(info.DirHoriz).CompareTo(b.nariz.DotProduct(info.DirHoriz)));

                // Tramo entre cada par de narices consecutivas.
                for (int i = 1; i < noses.Count; i++)
                    CrearTramoBarba(noses[i - 1].nariz, noses[i].nariz, anchoBarba, espesor);

                // Un taco orientado en cada nariz real, desde el pie de la contrahuella hasta
                // la huella más la holgura y el espesor.
                int idx = 0;
                foreach (var np in noses)
                {
                    idx++;
                    double alto = np.zMax - np.zMin;
                    if (alto <= TOLERANCE) continue;
                    // Each block is moved out from the nose along the riser normal, past the riser
                    // board and by half its own thickness, so it stands in front of the riser
                    // form.
                    XYZ pos = np.nariz + np.normal * (_params.EspesorContrahuella + espesor * 0.5);
                    // Block height runs from the bottom of the riser face to its top plus the
                    // nosing clearance and one thickness. It reaches the height at which
                    // CrearTramoBarba raises its segments above the noses.
                    double hHaz = np.zMax + Math.Max(_params.HolguraBarba, 0) + espesor - np.zMin;
                    CrearTacoBarba(new XYZ(pos.X, pos.Y, np.zMin), np.normal,
                                   espesor, anchoBarba * 0.6, hHaz, idx);
                }

                EncofradoUtils.Log(LOG_PREFIX,
                    $"Barba: {noses.Count} narices reales, {noses.Count - 1} tramo(s)",
                    EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearBarba error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Nariz de una cara de contrahuella: el centro de los extremos de arista situados en
        // la banda más alta de la cara, y la extensión vertical de la cara.
        private static bool NarizDeCara(Face f, out XYZ nariz, out double zMin, out double zMax)
        {
            nariz = null; zMin = 0; zMax = 0;
            try
            {
                IList<CurveLoop> loops = f.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0) return false;
                double hi = double.MinValue, lo = double.MaxValue;
                foreach (CurveLoop loop in loops)
                    foreach (Curve c in loop)
                        foreach (XYZ p in new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                        { if (p.Z > hi) hi = p.Z; if (p.Z < lo) lo = p.Z; }
                if (hi <= double.MinValue || hi - lo <= TOLERANCE) return false;
                double band = Math.Max((hi - lo) * 0.05, 0.005);
                double sx = 0, sy = 0; int n = 0;
                foreach (CurveLoop loop in loops)
                    foreach (Curve c in loop)
                        foreach (XYZ p in new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                            if (Math.Abs(p.Z - hi) < band) { sx += p.X; sy += p.Y; n++; }
                if (n == 0) return false;
                nariz = new XYZ(sx / n, sy / n, hi);
                zMin = lo; zMax = hi;
                return true;
            }
            catch { return false; }
        }

        // Taco prismatico de la barba, centrado en la nariz y girado con la contrahuella,
        // con el canto superior biselado.
        private void CrearTacoBarba(XYZ basePt, XYZ along, double esp, double anchoLat, double alto, int idx)
        {
            try
            {
                // Zero or negative sizes return without a piece, because the profile would
                // collapse.
                if (esp <= TOLERANCE || anchoLat <= TOLERANCE || alto <= TOLERANCE) return;

                XYZ u = EjeHorizontal(along);
                XYZ v = XYZ.BasisZ.CrossProduct(u);
                if (v.GetLength() <= TOLERANCE) return;
                v = v.Normalize();

                // recorte superior en diagonal: el taco va biselado.
                double d = Math.Min(esp, alto * 0.5);
                // Origin is moved back half the thickness along u and half the width along v, so
                // the block is centred on basePt. The profile lies in the vertical u-Z plane and
                // is extruded along v by the width.
                XYZ origen = basePt - u * (esp * 0.5) - v * (anchoLat * 0.5);
                XYZ P(double du, double dz) => new XYZ(origen.X + u.X * du, origen.Y + u.Y * du, origen.Z + dz);
                var uv = new List<XYZ> { P(0, 0), P(esp, 0), P(esp, alto - d), P(0, alto) };
                var curvas = new List<Curve>();
                for (int k = 0; k < uv.Count; k++) curvas.Add(Line.CreateBound(uv[k], uv[(k + 1) % uv.Count]));
                CurveLoop cl = CurveLoop.Create(curvas);
                var opts = new SolidOptions(_materialId, ElementIdLib.InvalidElementId);
                Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { cl }, v, anchoLat, opts);
                if (s != null && s.Volume > TOLERANCE)
                    DS(s, "ESCALERA_Barba", $"TacoBarba_{idx}",
                       DimensionesPieza.De(esp, anchoLat, alto)); // ft
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Taco de barba: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Flat board between two consecutive noses. The width is centred on the line between them,
        /// the board is lifted by the nosing clearance, and its thickness is pushed along the
        /// upward normal of the sloped plane.
        /// </summary>
        private void CrearTramoBarba(XYZ a, XYZ b, double ancho, double esp)
        {
            try
            {
                if (a == null || b == null || a.DistanceTo(b) <= TOLERANCE) return;

                XYZ dir = (b - a).Normalize();
                XYZ lat = XYZ.BasisZ.CrossProduct(dir);
                if (lat.GetLength() <= TOLERANCE) return;
                lat = lat.Normalize();

                // Normal del plano del tramo, siempre hacia arriba.
                XYZ normal = dir.CrossProduct(lat);
                normal = normal.GetLength() > TOLERANCE ? normal.Normalize() : XYZ.BasisZ;
                // dir × lat is perpendicular to the rising chord. Flipping it to positive Z makes
                // both the clearance and the thickness go upward whichever way the pair is
                // ordered.
                if (normal.Z < 0) normal = normal.Negate();

                // Prisma entre las dos narices, separado la holgura de la barba.
                XYZ semiAncho = lat * (ancho / 2.0);
                XYZ holgura = normal * Math.Max(_params.HolguraBarba, 0);
                Solid runBarba = EncofradoUtils.CrearPrismaOblicuo(
                    a + semiAncho + holgura, a - semiAncho + holgura, b - semiAncho + holgura, b + semiAncho + holgura,
                    normal, esp, _materialId);
                if (runBarba != null && runBarba.Volume > TOLERANCE) DS(runBarba, "ESCALERA_Barba", "Barba Central");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Tramo de barba: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Red de seguridad: prismas entre narices interpoladas a lo largo del path y un taco
        // orientado por contrahuella.
        private void CrearBarbaInterpolada(InfoTramo info)
        {
            try
            {
                int risers = Math.Max(1, info.Risers);
                double riserHTotal = info.Height / risers;
                double anchoBarba = Math.Max(_params.AnchoTabloncillo * 0.3, 0.15);
                double espesor = Math.Max(_params.EspesorContrahuella, 0.05);

                // Number of segments: the riser count clamped to 2..24. Interpolated noses lie on
                // a straight slope in Z (BaseZ + f·Height), while XY follows the path.
                int steps = Math.Max(2, Math.Min(24, risers));
                XYZ prevNariz = null;
                XYZ prevLat = null;

                for (int k = 0; k <= steps; k++)
                {
                    double f = (double)k / steps;
                    XYZ pathPt, pathTan;
                    if (!EvalPathByFraction(info.PathCurves, f, out pathPt, out pathTan))
                    {
                        pathPt = info.BotStartCenter + info.DirHoriz * (f * info.HorizLen);
                        pathTan = info.DirHoriz;
                    }
                    XYZ lat = XYZ.BasisZ.CrossProduct(pathTan);
                    lat = lat.GetLength() > TOLERANCE ? lat.Normalize() : info.Lateral;

                    double z = info.BaseZ + f * info.Height;
                    XYZ nariz = new XYZ(pathPt.X, pathPt.Y, z);

                    // Prisma oblicuo entre narices consecutivas; sigue el arco.
                    if (prevNariz != null && nariz.DistanceTo(prevNariz) > TOLERANCE)
                    {
                        double halfW = anchoBarba / 2.0;
                        XYZ lQ = prevLat * halfW;
                        XYZ lC = lat * halfW;
                        XYZ chord = (nariz - prevNariz).Normalize();
                        XYZ xn = chord.CrossProduct(lat);
                        xn = xn.GetLength() > TOLERANCE ? xn.Normalize() : XYZ.BasisZ;
                        if (xn.Z < 0) xn = xn.Negate();
                        // Shifting the prism half a thickness below the nose line centres the
                        // board on it.
                        XYZ off = xn * (espesor * 0.5); // centra el prisma en la línea de narices
                        Solid seg = EncofradoUtils.CrearPrismaOblicuo(
                            prevNariz - lQ - off, prevNariz + lQ - off, nariz + lC - off, nariz - lC - off,
                            xn, espesor, _materialId);
                        if (seg != null && seg.Volume > TOLERANCE) DS(seg, "ESCALERA_Barba", "Barba Central");
                    }

                    prevNariz = nariz;
                    prevLat = lat;
                }

                // Un taco orientado por contrahuella, a lo largo del path.
                for (int i = 1; i <= risers; i++)
                {
                    double f = (double)i / risers;
                    XYZ pathPt, pathTan;
                    if (!EvalPathByFraction(info.PathCurves, f, out pathPt, out pathTan))
                    {
                        pathPt = info.BotStartCenter + info.DirHoriz * (f * info.HorizLen);
                        pathTan = info.DirHoriz;
                    }
                    XYZ xn = pathTan.Normalize();
                    XYZ narice = pathPt - xn * (_params.EspesorContrahuella + espesor * 0.5 + 0.01);
                    double zw = info.BaseZ + (i - 0.5) * riserHTotal;
                    XYZ tacoCentro = new XYZ(narice.X, narice.Y, zw);
                    Solid taco = CrearBloqueOrientado(tacoCentro, xn, espesor, anchoBarba * 0.6, riserHTotal);
                    if (taco != null && taco.Volume > TOLERANCE) DS(taco, "ESCALERA_Barba", $"TacoBarba_{i}");
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearBarba error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Evalúa el punto y la tangente en una fraccion [0..1] del largo acumulado del path.
        // Devuelve false si el path esta vacio.
        private static bool EvalPathByFraction(IList<Curve> path, double frac, out XYZ pt, out XYZ tan)
        {
            pt = null; tan = null;
            if (path == null || path.Count == 0) return false;

            double totalLen = path.Sum(c => c.Length);
            if (totalLen <= TOLERANCE) return false;

            double target = frac * totalLen;
            double acc = 0;
            foreach (Curve c in path)
            {
                double l = c.Length;
                // The −TOLERANCE lets a target equal to a curve's end select that curve rather
                // than fall through to the next one.
                if (acc + l >= target - TOLERANCE)
                {
                    double subParam = (target - acc) / l;
                    subParam = Math.Max(0, Math.Min(1.0, subParam));
                    pt = c.Evaluate(subParam, normalized: true);
                    Transform t = c.ComputeDerivatives(subParam, normalized: true);
                    tan = t.BasisX;
                    if (tan != null)
                    {
                        // Normalizamos a horizontal (Z=0) para mantener la semantica del Lateral basado en XY.
                        var tanH = new XYZ(tan.X, tan.Y, 0);
                        // The tangent is flattened to XY so that Z × tangent stays a horizontal
                        // lateral. A vertical tangent keeps its 3D direction.
                        tan = tanH.GetLength() > TOLERANCE ? tanH.Normalize() : tan.Normalize();
                    }
                    return true;
                }
                acc += l;
            }
            return false;
        }

        // Soleras en ambos extremos del tramo, apoyadas bajo el fondo y clavadas a él.
        private void CrearSolerasExtremos(Face bottomFace, InfoTramo info)
        {
            if (info == null || bottomFace == null) return;

            double espesor = _params.EspesorSolera;
            double ancho = _params.AnchoSolera;
            if (espesor < TOLERANCE || ancho < TOLERANCE) return;

            // Overhang is added on both sides. Example: a 4 ft run with the default 0.1 m (0.328
            // ft) gives a plate about 4.66 ft long across the run.
            double sobreancho = info.Width + 2.0 * Math.Max(_params.SobreanchoSolera, 0);
            if (sobreancho < TOLERANCE) return;

            double totalLen = Math.Max(info.HorizLen, TOLERANCE);
            // Solera inferior en (ancho/2)/totalLen; superior simetrica. Clamp para rampas cortas.
            double anchoFrac = Math.Min(0.45, (ancho * 0.5) / totalLen);

            var ends = new[]
            {
                (f: anchoFrac,   nom: "Solera Inferior"),
                (f: 1.0 - anchoFrac, nom: "Solera Superior")
            };
            int creadas = 0;

            foreach (var end in ends)
            {
                string nombre = end.nom;
                try
                {
                    XYZ pathPt, pathTan;
                    if (!EvalPathByFraction(info.PathCurves, end.f, out pathPt, out pathTan))
                    {
                        pathPt = info.BotStartCenter + info.DirHoriz * (end.f * info.HorizLen);
                        pathTan = info.DirHoriz;
                    }

                    XYZ u = EjeHorizontal(pathTan);
                    XYZ v = XYZ.BasisZ.CrossProduct(u);
                    if (v.IsZeroLength()) continue;
                    v = v.Normalize();

                    // Cota de la cara inferior del hormigón en (x, y).
                    double? floorZ = ProyectarZSobreFace(bottomFace, new XYZ(pathPt.X, pathPt.Y, 0));
                    if (floorZ == null) continue;
                    double topSosten = floorZ.Value - _params.EspesorFondo;

                    // La solera se apoya bajo el fondo.
                    XYZ extremoRamaCentro = new XYZ(pathPt.X, pathPt.Y, topSosten);
                    XYZ pA = extremoRamaCentro - u * (ancho / 2.0) - v * (sobreancho / 2.0);
                    XYZ pB = extremoRamaCentro + u * (ancho / 2.0) - v * (sobreancho / 2.0);
                    XYZ pC = pB + v * sobreancho;
                    XYZ pD = pA + v * sobreancho;
                    // The top is at topSosten and a negative thickness is passed, so that, as the
                    // comment above says, the plate hangs below the soffit boards.
                    Solid solera = EncofradoUtils.CrearSolidoRectangular(pA, pB, pC, pD, -espesor, _materialId);
                    if (DS(solera, "ESCALERA_Solera", nombre, DimensionesPieza.De(espesor, ancho, sobreancho)) != null)
                    {
                        creadas++;
                        // Clavos fondo-solera a lo largo de su franja.
                        XYZ j0 = new XYZ(extremoRamaCentro.X - v.X * (sobreancho / 2.0), extremoRamaCentro.Y - v.Y * (sobreancho / 2.0), floorZ.Value);
                        XYZ j1 = new XYZ(extremoRamaCentro.X + v.X * (sobreancho / 2.0), extremoRamaCentro.Y + v.Y * (sobreancho / 2.0), floorZ.Value);
                        ClavarJunta(RepartirSobre(j0, j1, PasoClavos), XYZ.BasisZ.Negate(), _params.EspesorFondo, espesor, "Clavo Fondo-Solera");
                    }
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, $"{nombre}: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                }
            }
            EncofradoUtils.Log(LOG_PREFIX, $"Soleras de extremo: {creadas}/2 (ancho={sobreancho / METER_TO_FEET:F2}m, " +
                                  $"sobreancho={_params.SobreanchoSolera / METER_TO_FEET:F2}m/lado)",
                                  EncofradoUtils.LogLevel.Info);
        }

        // ───────────────────────────────────────────────────────────────
        // DISEÑO ESTRUCTURAL — puente con el motor normativo (ACI).
        // Calcula el espesor equivalente del tramo (volumen/planta x coseno de la pendiente) y
        // la altura del puntal, adjunta la memoria y advierte si puntal, cabezal o separación
        // no cumplen. El resultado no cambia la geometria.
        // ───────────────────────────────────────────────────────────────
        private void AplicarDisenoACI(InfoTramo info, double volumenSolido, double floorZ)
        {
            // The design check needs a run frame with length and width, and a solid with volume.
            // Otherwise it returns without warnings.
            if ((info == null || info.HorizLen < TOLERANCE) || info.Width < TOLERANCE) return;
            if (volumenSolido <= TOLERANCE) return;

            try
            {
                double areaPlanaFt2 = info.HorizLen * info.Width;
                if (areaPlanaFt2 <= TOLERANCE) return;

                double longAceroFt = Math.Sqrt(info.HorizLen * info.HorizLen + info.Height * info.Height);
                // cos of the run slope from the chord and rise. Example: HorizLen 10 and Height 6
                // give a length of about 11.66 and cos ≈ 0.857. It is clamped at 0.2 so very steep
                // runs do not blow up the thickness and spacing below.
                double cosTheta = longAceroFt > TOLERANCE ? info.HorizLen / longAceroFt : 1.0;
                if (cosTheta < 0.2) cosTheta = 0.2;

                // Example: volume 30 ft³ over a 10 × 4 ft plan gives 0.75 ft, and × 0.857 gives
                // about 0.64 ft of slab measured across the slope.
                double espesorEquivFt = (volumenSolido / areaPlanaFt2) * cosTheta;
                // Shore height is measured from the support height to the middle of the run's
                // rise, never less than AlturaPuntal.
                double hPuntalFt = Math.Max(info.BaseZ + info.Height * 0.5 - floorZ, _params.AlturaPuntal);

                var params_ = new MelmeBex.Models.Encofra.Diseno.EntradaDisenoFondo
                {
                    AnchoVigaFt = info.Width,
                    PeraltVigaFt = espesorEquivFt,
                    EspesorFondoFt = _params.EspesorFondo,
                    CabezalDim1Ft = _params.EspesorCabezal,
                    CabezalDim2Ft = _params.LargoCabezal,
                    PuntalDim1Ft = _params.LargoPuntal,
                    PuntalDim2Ft = _params.AlturaPuntal,
                    AlturaPuntalFt = hPuntalFt,
                    RelacionDeflexion = 360.0,
                };

                var salida = MelmeBex.Models.Encofra.Diseno.PuenteDisenoEncofrado.Fondo(params_);
                _writer.AdjuntarMemoria(salida.Memoria);

                if (!salida.PuntalCumple)
                    _writer.Advertir(Localization.Lang.Get(
                        salida.GobiernaPandeo ? "Encofra_Esc_PuntalPandeo" : "Encofra_Esc_PuntalAplastamiento"));
                if (!salida.CabezalCumple)
                    _writer.Advertir(Localization.Lang.Get("Encofra_Esc_CabezalFlexion"));
                // Shore spacing is set in plan, so dividing by cos turns it into spacing along the
                // slope before it is compared with the admissible head spacing. Example: 2.625 ft
                // / 0.857 ≈ 3.06 ft.
                double separacion = (_params.DistanciaPuntales / cosTheta);
                if (salida.SepCabezalesFt > TOLERANCE
                    && separacion > salida.SepCabezalesFt + TOLERANCE)
                {
                    _writer.Advertir(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Localization.Lang.Get("Encofra_Esc_SepPendienteFmt"),
                        separacion / METER_TO_FEET,
                        salida.SepCabezalesFt / METER_TO_FEET,
                        espesorEquivFt / METER_TO_FEET * 100.0));
                }

                EncofradoUtils.Log(LOG_PREFIX,
                    $"ACI escalera: θ={Math.Acos(cosTheta) * 180 / Math.PI:F1}°, " +
                    $"espesor equivalente={espesorEquivFt / METER_TO_FEET * 100:F1}cm, " +
                    $"q={salida.CargaKPa:F1}kPa, sep. admisible={salida.SepCabezalesFt / METER_TO_FEET:F2}m",
                    EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Diseño ACI omitido: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
            }
        }

        // Clava una junta con conectores de acero: un clavo por cada punto de la cara exterior
        // de la pieza sujeta, entrando "haciaDentro" a través de su espesor y empotrado en la
        // pieza de apoyo.
        private void ClavarJunta(IEnumerable<XYZ> puntosEnCaraExterior, XYZ haciaDentro,
                                 double espesorSujeta, double espesorApoyo, string subtipo)
        {
            if (!HayClavos || puntosEnCaraExterior == null || haciaDentro == null) return;
            if (haciaDentro.GetLength() <= TOLERANCE) return;
            try
            {
                double largo = Math.Min(_params.ClavoLargo, espesorSujeta + espesorApoyo * 0.85);
                if (largo <= TOLERANCE) return;
                EncofradoUtils.AgregarClavos(_writer, puntosEnCaraExterior, haciaDentro.Normalize(),
                    largo, _params.ClavoVuelo, _params.ClavoDiam, MaterialAcero, subtipo);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Clavos {subtipo}: {ex.Message}",
                    EncofradoUtils.LogLevel.Warning);
            }
        }

        // Reparte puntos a lo largo del segmento a un paso maximo: uno en el centro de cada
        // intervalo, con un maximo de puntos.
        private static List<XYZ> RepartirSobre(XYZ a, XYZ b, double paso, int maximo = 40)
        {
            var puntos = new List<XYZ>();
            if (a == null || b == null) return puntos;
            double largo = a.DistanceTo(b);
            if (largo <= TOLERANCE || paso <= TOLERANCE) return puntos;
            // Points sit at the centres of equal intervals. Example: 10 ft with a 1.667 ft step
            // gives 6 points at 0.833, 2.5, … 9.167. A segment shorter than one step still gets
            // one point at its midpoint, and there are never more than maximo points.
            int conteo = Math.Max(1, Math.Min((int)Math.Floor(largo / paso), maximo));
            XYZ dir = (b - a).Normalize();
            for (int i = 0; i < conteo; i++) puntos.Add(a + dir * ((i + 0.5) * (largo / conteo)));
            return puntos;
        }

        // Paso de clavado: el doble del tabloncillo, como mínimo 0,30 m.
        private double PasoClavos => Math.Max(_params.AnchoTabloncillo * 2, 0.9842519685039368);

        // Extremos de una contrahuella contra ambos laterales: a cada lado entra un clavo
        // atravesando la contrahuella hacia el lateral.
        private void ClavarContrahuellaALaterales(Face riser, XYZ normal, XYZ lateral, InfoTramo info)
        {
            if (!HayClavos || info == null || riser == null) return;
            if (lateral == null || lateral.GetLength() <= TOLERANCE) return;
            if (normal == null || normal.GetLength() <= TOLERANCE) return;
            try
            {
                XYZ centro = CentroideFace(riser);
                if (centro == null) return;
                XYZ towards = normal.Normalize();
                XYZ latDir = lateral.Normalize();
                // Half the run width plus half a side thickness puts each nail on the centre line
                // of the side board.
                double sep = info.Width / 2 + _params.EspesorLateral * 0.5;
                // Cara exterior de la contrahuella: su espesor por delante de la cara del hormigón.
                XYZ caraC = centro + towards * _params.EspesorContrahuella;
                foreach (double sg in new[] { 1.0, -1.0 })
                {
                    XYZ extremo = caraC + latDir * (sg * sep);
                    // Each nail starts on the outer face of the riser board and goes back toward
                    // the concrete, through the riser thickness and into the side board's end.
                    ClavarJunta(new[] { extremo }, towards.Negate(),
                        _params.EspesorContrahuella, _params.EspesorLateral, "Clavo Contrahuella-Lateral");
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Clavos contrahuella-lateral: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Clavos lateral-fondo a lo largo de cada lateral, a media altura del fondo proyectado
        // en Z. Donde no hay fondo bajo el punto, no se clava.
        private void ClavarLateralesAlFondo(InfoTramo info, Face bottomFace)
        {
            if (!HayClavos || info == null || bottomFace == null) return;
            try
            {
                XYZ latDir = info.Lateral;
                if (latDir == null || latDir.GetLength() <= TOLERANCE) return;
                latDir = latDir.Normalize();
                // Lines at half width plus one side thickness lie on the outer face of each side
                // board. They run from the bottom to the top of the run, so their length and nail
                // step follow the slope.
                double sc = info.Width / 2 + _params.EspesorLateral;
                foreach (double lado in new[] { 1.0, -1.0 })
                {
                    XYZ ini = info.BotStartCenter + latDir * (lado * sc);
                    XYZ fin = info.TopEndCenter + latDir * (lado * sc);
                    var puntos = new List<XYZ>();
                    foreach (XYZ p in RepartirSobre(ini, fin, PasoClavos))
                    {
                        var zc = ProyectarZSobreFace(bottomFace, new XYZ(p.X, p.Y, 0));
                        if (zc == null) continue;
                        // Z is set halfway into the soffit thickness below the concrete underside,
                        // so each nail goes sideways from the side board into the edge of the
                        // soffit boards.
                        puntos.Add(new XYZ(p.X, p.Y, zc.Value - _params.EspesorFondo * 0.5));
                    }
                    // latDir·−lado points inward from each side, so both lines nail toward the
                    // run's centre.
                    ClavarJunta(puntos, latDir * -lado, _params.EspesorLateral,
                        _params.EspesorFondo, "Clavo Lateral-Fondo");
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Clavos lateral-fondo: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // ── PUNTAL CON PIE: durmiente, cuñas y cuerpo del puntal ───────────────
        // El reparto de la altura entre durmiente, cuñas y puntal lo da
        // EncofradoApuntalamiento.RepartirPie; zPieDelPuntal es la cota inferior del cuerpo.
        private bool CrearPuntalConPie(XYZ xy, double zPiso, double zTop, XYZ along, string tipo, string nombre, out double zPieDelPuntal)
        {
            zPieDelPuntal = zPiso;
            double alturaTotal = zTop - zPiso;
            if (alturaTotal < TOLERANCE) return false;

            EncofradoApuntalamiento.RepartoPie reparto = EncofradoApuntalamiento.RepartirPie(alturaTotal,
                _params.ModelarDurmientes ? _params.DurmienteEspesor : 0,
                _params.ModelarCunas ? _params.CunaAlto : 0);
            // When the height split leaves no post height (very short supports), nothing is built,
            // not even the sill or wedges.
            if (reparto.AlturaPuntal < TOLERANCE) return false;

            double lPost = _params.LargoPuntal;
            double aPost = _params.AlturaPuntal;
            // zPieDelPuntal is the post's lower end. Shore grids store it so braces can be placed
            // relative to it.
            zPieDelPuntal = zTop - reparto.AlturaPuntal;
            XYZ centro = new XYZ(xy.X, xy.Y, zTop - reparto.AlturaPuntal * 0.5);
            Solid poste = CrearBloqueOrientado(centro, along, lPost, aPost, reparto.AlturaPuntal);
            if (poste == null || poste.Volume <= TOLERANCE) return false;
            // The sill, wedges and foot nails are added only once the post itself exists.
            if (DS(poste, tipo, nombre, DimensionesPieza.De(lPost, aPost, reparto.AlturaPuntal)) == null) return false;

            CrearPieDePuntal(xy, zPiso, along, reparto);
            return true;
        }

        private void CrearPieDePuntal(XYZ xy, double zPiso, XYZ along, EncofradoApuntalamiento.RepartoPie reparto)
        {
            XYZ u = EjeHorizontal(along);
            double lPost = _params.LargoPuntal;
            double aPost = _params.AlturaPuntal;

            if (reparto.HayDurmiente)
            {
                try
                {
                    XYZ v = XYZ.BasisZ.CrossProduct(u).Normalize();
                    double espD = reparto.EspesorDurmiente;
                    // Example with defaults: 20 cm wedges (0.656 ft) give 0.984 ft, and a 3 in
                    // post (0.25 ft) gives 0.75 ft, so the sill is 0.984 ft long. It is at least
                    // as wide as the post.
                    double largoD = Math.Max(_params.CunaLargo * 1.5, lPost * 3);
                    double anchoD = Math.Max(_params.DurmienteAncho, aPost);
                    // topD is the sill's top. The negative thickness hangs the sill down to zPiso,
                    // so it starts on the floor.
                    double topD = zPiso + espD;
                    XYZ c = new XYZ(xy.X, xy.Y, topD);
                    XYZ pA = c - u * (largoD / 2.0) - v * (anchoD / 2.0);
                    XYZ pB = c + u * (largoD / 2.0) - v * (anchoD / 2.0);
                    XYZ pC = pB + v * anchoD;
                    XYZ pD = pA + v * anchoD;
                    Solid durmiente = EncofradoUtils.CrearSolidoRectangular(pA, pB, pC, pD, -espD, _materialId);
                    DS(durmiente, "ESCALERA_Solera", "Durmiente", DimensionesPieza.De(espD, anchoD, largoD));
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, $"Durmiente: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                }
            }

            if (reparto.HayCunas)
            {
                // Wedges start on top of the sill (or on the floor when EspesorDurmiente is 0) and
                // are as wide as the larger post dimension.
                CrearCunaDoble(new XYZ(xy.X, xy.Y, zPiso + reparto.EspesorDurmiente), u,
                               Math.Max(lPost, aPost), reparto.AlturaCunas);
            }

            ClavarPieDePuntal(xy, zPiso, u, reparto);
        }

        // Clavos inclinados del pie del puntal al durmiente, uno por cada cara del puntal.
        private void ClavarPieDePuntal(XYZ xy, double zPiso, XYZ nT, EncofradoApuntalamiento.RepartoPie reparto)
        {
            if (!HayClavos || !reparto.HayDurmiente) return;
            double lPost = _params.LargoPuntal;
            // Foot of the post, above the sill and wedges. Nails start at half the post's
            // LargoPuntal above it, on the two post faces across nT.
            double zPie = zPiso + reparto.EspesorDurmiente + reparto.AlturaCunas;
            double alturaClavo = lPost * 0.5;
            foreach (double lado in new[] { 1.0, -1.0 })
            {
                XYZ p = new XYZ(xy.X + nT.X * (lado * lPost * 0.5), xy.Y + nT.Y * (lado * lPost * 0.5), zPie + alturaClavo);
                // Each nail points inward and down at 45° (equal horizontal and vertical parts),
                // toe-nailing the post into the sill.
                XYZ dir = (nT * -lado - XYZ.BasisZ).Normalize();
                ClavarJunta(new[] { p }, dir, lPost * 0.7, reparto.EspesorDurmiente, "Clavo Puntal-Durmiente");
            }
        }

        // Par de cuñas opuestas (prismas triangulares) que forman un bloque de altura "alto".
        private void CrearCunaDoble(XYZ centro, XYZ along, double ancho, double alto)
        {
            try
            {
                double largo = _params.CunaLargo;
                if (largo <= TOLERANCE || ancho <= TOLERANCE || alto <= TOLERANCE) return;

                // lat lies across the wedge. The two triangles are drawn in the vertical plane
                // through one side edge and extruded across the full width.
                XYZ lat = along.CrossProduct(XYZ.BasisZ);
                if (lat.IsZeroLength()) return;
                lat = lat.Normalize();

                XYZ semiAncho = lat * (ancho * 0.5);
                XYZ p0 = centro - along * (largo * 0.5) - semiAncho;
                XYZ p1 = centro + along * (largo * 0.5) - semiAncho;
                XYZ p0Alto = new XYZ(p0.X, p0.Y, p0.Z + alto);
                XYZ p1Alto = new XYZ(p1.X, p1.Y, p1.Z + alto);
                DimensionesPieza dims = DimensionesPieza.De(alto, ancho, largo);
                // Together the lower (p0, p1, p1Alto) and upper (p0, p1Alto, p0Alto) triangles
                // fill the largo × alto rectangle, split along its diagonal.
                CrearPrismaTriangular(p0, p1, p1Alto, lat, ancho, dims, "Cuña Inferior");
                CrearPrismaTriangular(p0, p1Alto, p0Alto, lat, ancho, dims, "Cuña Superior");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Cuña: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        private void CrearPrismaTriangular(XYZ v1, XYZ v2, XYZ v3, XYZ dir, double distancia, DimensionesPieza dims, string subtipo)
        {
            try
            {
                CurveLoop loop = CurveLoop.Create(new Curve[] { Line.CreateBound(v1, v2), Line.CreateBound(v2, v3), Line.CreateBound(v3, v1) });
                var opts = new SolidOptions(_materialId, ElementIdLib.InvalidElementId);
                Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, dir, distancia, opts);
                DS(s, "ESCALERA_Cuna", subtipo, dims);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Cuña ({subtipo}): {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Une al sólido copias desplazadas +delta y -delta en la dirección lateral.
        private static Solid ExtenderLateralmente(Solid solido, XYZ lateral, double delta)
        {
            // Returns the solid unchanged for a missing solid or direction, or a delta at or below
            // tolerance.
            if (solido == null || lateral == null || delta <= TOLERANCE) return solido;
            if (lateral.GetLength() <= TOLERANCE) return solido;

            XYZ dir = lateral.Normalize();
            Solid resultado = solido;
            foreach (double lado in new[] { 1.0, -1.0 })
            {
                try
                {
                    Solid copia = SolidUtils.CreateTransformed(solido, Transform.CreateTranslation(dir * (lado * delta)));
                    Solid union = BooleanOperationsUtils.ExecuteBooleanOperation(resultado, copia, BooleanOperationsType.Union);
                    // A union is kept only if it grew the volume. A failed or shrinking boolean
                    // leaves that side as it was and is logged, so the piece is never lost.
                    if (union != null && union.Volume > resultado.Volume) resultado = union;
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ExtenderLateralmente", ex);
                }
            }
            return resultado;
        }

        // Bloque rectangular orientado en planta: "centro" es el centro del bloque y la
        // extrusión va de centro.Z - alto/2 hacia arriba.
        private Solid CrearBloqueOrientado(XYZ centro, XYZ along, double dimAlong, double dimLat, double alto)
        {
            // Returns null for any zero size, and callers check for null before creating a piece.
            if (alto <= TOLERANCE || dimAlong <= TOLERANCE || dimLat <= TOLERANCE) return null;

            XYZ u = EjeHorizontal(along);
            XYZ v = XYZ.BasisZ.CrossProduct(u);
            if (v.GetLength() <= TOLERANCE) return null;
            v = v.Normalize();

            XYZ baseCentro = new XYZ(centro.X, centro.Y, centro.Z - alto * 0.5);
            XYZ pA = baseCentro - u * (dimAlong / 2.0) - v * (dimLat / 2.0);
            XYZ pB = baseCentro + u * (dimAlong / 2.0) - v * (dimLat / 2.0);
            XYZ pC = pB + v * dimLat;
            XYZ pD = pA + v * dimLat;
            return EncofradoUtils.CrearSolidoRectangular(pA, pB, pC, pD, alto, _materialId);
        }

        // Direccion horizontal a lo largo del tramo. Tolera un dir nulo o sin componente
        // horizontal, devolviendo BasisX.
        private static XYZ EjeHorizontal(XYZ dir)
        {
            if (dir == null) return XYZ.BasisX;
            XYZ u = new XYZ(dir.X, dir.Y, 0);
            return u.GetLength() > TOLERANCE ? u.Normalize() : XYZ.BasisX;
        }

        // APUNTALAMIENTO DEL TRAMO. Rejilla (longitudinal x transversal) a lo largo del path;
        // en cada nodo se proyecta el fondo en Z. Con cabezales, todos los puntales de una fila
        // llegan a la cota del cabezal transversal, que se clava a cada puntal.
        private void CrearPuntalesEnterprise(Face bottomFace, InfoTramo info, double floorZ)
        {
            try
            {
                // Shore grid for a run. Rows are spread along the path and nodes across the width.
                // Each node gets its height from the soffit face. With heads on, every post of a
                // row stops under one cross head that clears the soffit at its lowest point.
                // Braces are added at the end.
                if (info == null || info.HorizLen < TOLERANCE || info.Width < TOLERANCE) return;

                double distLong = Math.Max(_params.DistanciaPuntales, 0.3);
                double distTrans = Math.Max(_params.DistanciaTransversal, 0.3);

                // Example: HorizLen 10 ft with 0.8 m spacing (2.625 ft) gives ceil(3.81) = 4 rows
                // at path fractions 0.125, 0.375, 0.625 and 0.875. The −1e-9 stops an exact
                // multiple from adding a row. There are always at least two nodes across.
                int nLong = Math.Max(1, (int)Math.Ceiling(info.HorizLen / distLong - 1e-9));
                int nTrans = Math.Max(2, (int)Math.Ceiling(info.Width / distTrans - 1e-9));

                double minFloorZ = floorZ;
                int created = 0;
                var puntalesGrid = new Dictionary<(int, int), XYZ>();
                var puntalAlturas = new Dictionary<(int, int), double>();

                for (int i = 0; i < nLong; i++)
                {
                    double frac = (i + 0.5) / nLong;
                    XYZ pathPt, pathTan;
                    if (!EvalPathByFraction(info.PathCurves, frac, out pathPt, out pathTan))
                    {
                        pathPt = info.BotStartCenter + info.DirHoriz * (frac * info.HorizLen);
                        pathTan = info.DirHoriz;
                    }
                    XYZ lat = XYZ.BasisZ.CrossProduct(pathTan);
                    lat = lat.GetLength() > TOLERANCE ? lat.Normalize() : info.Lateral;

                    // Cota bajo el fondo en cada nodo transversal; huecos = sin valor.
                    var topsNodo = new double?[nTrans];
                    double topMin = double.MaxValue;
                    for (int j = 0; j < nTrans; j++)
                    {
                        // Nodes sit at the centres of equal slices of the width. Example: width 4
                        // ft with 2 nodes gives offsets −0.25 and +0.25 × 4, that is ±1 ft from
                        // the path.
                        double offsetRatio = (j + 0.5) / nTrans - 0.5;
                        XYZ nodo = pathPt + lat * (offsetRatio * info.Width);
                        double? zCara = ProyectarZSobreFace(bottomFace, nodo);
                        if (!zCara.HasValue) continue;
                        // A post top is one soffit thickness below the concrete underside, where
                        // the soffit boards end.
                        double top = zCara.Value - _params.EspesorFondo;
                        topsNodo[j] = top;
                        if (top < topMin) topMin = top;
                    }
                    if (topMin == double.MaxValue) continue; // fila sin fondo -> sin puntales

                    bool conCabezal = _params.ModelarCabezales;
                    if (conCabezal)
                    {
                        // El cabezal no debe atravesar el fondo en ninguno de sus extremos.
                        double halfLargoCab = Math.Max(_params.LargoCabezal, 0.05) * 0.5;
                        foreach (double sideC in new[] { 1.0, -1.0 })
                        {
                            // The head runs along the path tangent, so both of its ends are also
                            // checked against the sloping soffit. The lowest of all these points
                            // fixes the row height.
                            XYZ pC = pathPt + pathTan * (sideC * halfLargoCab);
                            double? zLado = ProyectarZSobreFace(bottomFace, new XYZ(pC.X, pC.Y, 0));
                            if (zLado.HasValue) topMin = Math.Min(topMin, zLado.Value - _params.EspesorFondo);
                        }
                    }
                    // The head's top is at topMin and its bottom at topCabezal, which is where the
                    // posts stop.
                    double topCabezal = topMin - _params.EspesorCabezal;

                    for (int j = 0; j < nTrans; j++)
                    {
                        if (!topsNodo[j].HasValue) continue;
                        double offsetRatio = (j + 0.5) / nTrans - 0.5;
                        XYZ nodo = pathPt + lat * (offsetRatio * info.Width);
                        double topPuntal = conCabezal ? topCabezal : topsNodo[j].Value;
                        // Posts shorter than 0.2 ft above the support are skipped, as are nodes
                        // with no soffit above them.
                        if (topPuntal - minFloorZ < 0.2) continue;
                        if (!CrearPuntalConPie(nodo, minFloorZ, topPuntal, pathTan, "ESCALERA_Puntal",
                                               $"Puntal_{i}_{j}", out double zPie)) continue;
                        created++;
                        // The grid records each created post's foot and its height. Braces connect
                        // only posts that exist.
                        puntalesGrid[(i, j)] = new XYZ(nodo.X, nodo.Y, zPie);
                        puntalAlturas[(i, j)] = topPuntal - zPie;
                    }

                    if (conCabezal)
                    {
                        CrearCabezalTransversal(new XYZ(pathPt.X, pathPt.Y, topCabezal), pathTan, lat, info);
                        // Clavo cabezal-puntal sobre cada puntal creado en la fila.
                        for (int j = 0; j < nTrans; j++)
                        {
                            if (!puntalesGrid.TryGetValue((i, j), out _)) continue;
                            double offsetRatio = (j + 0.5) / nTrans - 0.5;
                            XYZ nodo = pathPt + lat * (offsetRatio * info.Width);
                            // One nail per post, from the top of the head straight down through it
                            // into the post.
                            ClavarJunta(new[] { new XYZ(nodo.X, nodo.Y, topCabezal + _params.EspesorCabezal) },
                                XYZ.BasisZ.Negate(), _params.EspesorCabezal, _params.AlturaPuntal, "Clavo Cabezal-Puntal");
                        }
                    }
                }

                if (_params.ModelarTornapuntas && puntalesGrid.Count >= 2)
                    CrearTornapuntasArriostre(puntalesGrid, puntalAlturas, info, nLong, nTrans);

                EncofradoUtils.Log(LOG_PREFIX, $"Puntales: grid {nLong}×{nTrans}, creados={created}, " +
                             $"durmientes={_writer.Cuenta(PiezaEncofrado.Solera)}, " +
                             $"cuñas={_writer.Cuenta(PiezaEncofrado.Cuna)}, " +
                             $"tornapuntas={_writer.Cuenta(PiezaEncofrado.Tornapunta)}",
                             EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearPuntalesEnterprise error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        private void CrearPuntalesDescansoEnterprise(Face bottomFace, double floorZ)
        {
            try
            {
                // Landing shores: the face is sampled on a 6 × 6 grid to find its plan extent.
                // Posts go at evenly spaced interior grid points, one soffit thickness below the
                // face, on floorZ. Landings get no heads or braces.
                List<XYZ> samples = SamplePointsOnFace(bottomFace, 5, 5);
                if (samples.Count == 0) return;

                // BoundingBox XY del face.
                double minX = samples.Min(p => p.X), maxX = samples.Max(p => p.X);
                double minY = samples.Min(p => p.Y), maxY = samples.Max(p => p.Y);
                double width = maxX - minX, length = maxY - minY;

                double dist = Math.Max(_params.DistanciaPuntales, 0.3);
                // Example: a 6 ft extent with 2.625 ft spacing gives floor(2.29) = 2 posts at
                // steps of 6/3 = 2 ft, at min+2 and min+4. A narrow landing still gets one post in
                // its middle.
                int nX = Math.Max(1, (int)Math.Floor(width / dist));
                int nY = Math.Max(1, (int)Math.Floor(length / dist));
                double stepX = width / (nX + 1), stepY = length / (nY + 1);

                // Posts are turned to face along the landing's longer plan side.
                XYZ posteAlong = width >= length ? XYZ.BasisX : XYZ.BasisY;

                for (int i = 1; i <= nX; i++)
                    for (int j = 1; j <= nY; j++)
                    {
                        double cx = minX + i * stepX, cy = minY + j * stepY;
                        double? topSup = ProyectarZSobreFace(bottomFace, new XYZ(cx, cy, 0));
                        if (topSup == null) continue;
                        double topWithoutBeam = topSup.Value - _params.EspesorFondo;

                        // Landing posts need at least 0.3 ft of height, more than the 0.2 ft used
                        // for run shores.
                        if (topWithoutBeam - floorZ < 0.3) continue;

                        CrearPuntalConPie(new XYZ(cx, cy, floorZ), floorZ, topWithoutBeam,
                                          posteAlong, "ESCALERA_PuntalDescanso", $"PuntalLand_{i}_{j}",
                                          out _);
                    }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearPuntalesDescansoEnterprise error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Apuntalamiento sobre una cara inferior cualquiera (fallback): rejilla UV sobre la
        // superficie de la cara y un puntal en cada punto que cae dentro de ella.
        private void CrearApuntalamientoSobreCara(Face bf, double floorZ)
        {
            try
            {
                var bb = bf.GetBoundingBox();
                double u0 = bb.Min.U, u1 = bb.Max.U, v0 = bb.Min.V, v1 = bb.Max.V;
                // Largo real y desnivel a lo largo de cada eje UV.
                (double len, double dz) Medir(bool axisU)
                {
                    double len = 0; XYZ prev = null; double zMin = double.MaxValue, zMax = double.MinValue; bool valido = false;
                    for (int k = 0; k <= 12; k++)
                    {
                        double frac = k / 12.0;
                        UV param = axisU ? new UV(u0 + (u1 - u0) * frac, (v0 + v1) * 0.5)
                                         : new UV((u0 + u1) * 0.5, v0 + (v1 - v0) * frac);
                        XYZ pt = null;
                        try { pt = bf.Evaluate(param); } catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.CrearApuntalamientoSobreCara", ex);
                        }
                        if (pt == null) { prev = null; continue; }
                        valido = true;
                        if (prev != null) len += pt.DistanceTo(prev);
                        prev = pt;
                        if (pt.Z < zMin) zMin = pt.Z;
                        if (pt.Z > zMax) zMax = pt.Z;
                    }
                    return (len, valido && zMax > zMin ? zMax - zMin : 0);
                }
                var (lenU, dzU) = Medir(true);
                var (lenV, dzV) = Medir(false);
                // El eje con más desnivel es el longitudinal (la pendiente); si el desnivel es
                // parecido, manda el más largo.
                bool alongU = Math.Abs(dzU - dzV) > 0.05 ? dzU > dzV : lenU >= lenV;
                double along = alongU ? lenU : lenV, across = alongU ? lenV : lenU;
                if (along < 0.4 || across < 0.2) return;

                double t = _params.EspesorFondo;
                double distT = Math.Max(_params.DistanciaTransversal, 0.3);
                double distL = Math.Max(_params.DistanciaPuntales, 0.3);
                // Grid counts use the same ceil rule as the run shores: across by
                // DistanciaTransversal and along by DistanciaPuntales. Faces under 0.4 ft along or
                // 0.2 ft across get no shores.
                int nL = Math.Max(1, (int)Math.Ceiling(across / distT - 1e-9));
                int nLong = Math.Max(1, (int)Math.Ceiling(along / distL - 1e-9));
                double minFloorZ = floorZ;

                var puntalesGrid = new Dictionary<(int, int), XYZ>();
                var puntalAlturas = new Dictionary<(int, int), double>();

                // Coordenada fraccional (along, across) -> UV de la cara.
                double u0c = u0, dU = u1 - u0, v0c = v0, dV = v1 - v0;
                UV UVde(double na, double nb) => alongU
                    ? new UV(u0c + dU * na, v0c + dV * nb)
                    : new UV(u0c + dU * nb, v0c + dV * na);
                // Punto sobre la superficie de la cara, o null si cae fuera.
                XYZ Pt(double na, double nb)
                {
                    UV uv = UVde(na, nb);
                    try { return bf.IsInside(uv) ? bf.Evaluate(uv) : null; } catch { return null; }
                }

                for (int j = 0; j < nL; j++)
                {
                    double b = (j + 0.5) / nL;

                    if (!_params.ModelarPuntales) continue;
                    for (int i = 0; i < nLong; i++)
                    {
                        // Post positions are cell centres in fractions of the UV box. Points that
                        // fall outside a trimmed face give no post.
                        double a = (i + 0.5) / nLong;
                        XYZ p0 = Pt(a, b);
                        if (p0 == null) continue;

                        double alturaMaxima = p0.Z - t;
                        if (alturaMaxima - minFloorZ < 0.2) continue;

                        // Orientación del puntal según la dirección de la pendiente en el punto.
                        XYZ vecino = Pt(Math.Min(1.0, a + 0.02), b) ?? Pt(Math.Max(0.0, a - 0.02), b);
                        XYZ posteAlong = vecino != null ? new XYZ(vecino.X - p0.X, vecino.Y - p0.Y, 0) : XYZ.BasisX;

                        if (!CrearPuntalConPie(p0, minFloorZ, alturaMaxima, posteAlong,
                                               "ESCALERA_Puntal", $"PuntalCara_{i}_{j}", out double zPie)) continue;
                        // Keys are (along index, across index), matching the (i, j) order
                        // CrearTornapuntasArriostre expects with nLong and nL.
                        puntalesGrid[(i, j)] = new XYZ(p0.X, p0.Y, zPie);
                        puntalAlturas[(i, j)] = alturaMaxima - zPie;
                    }
                }

                if (_params.ModelarTornapuntas && puntalesGrid.Count >= 2)
                    CrearTornapuntasArriostre(puntalesGrid, puntalAlturas, null, nLong, nL);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearApuntalamientoSobreCara error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Muestrea una grilla uniforme de puntos (u, v) sobre la cara y conserva los que caen
        // dentro según face.IsInside. Si no queda ninguno, usa los extremos del primer contorno.
        private static List<XYZ> SamplePointsOnFace(Face face, int nu, int nv)
        {
            List<XYZ> pts = new List<XYZ>();
            try
            {
                var bb = face.GetBoundingBox();
                for (int i = 0; i <= nu; i++)
                    for (int j = 0; j <= nv; j++)
                    {
                        // The grid has nu+1 by nv+1 samples including the box edges. Example: 5, 5
                        // gives 36 candidates.
                        double uu = bb.Min.U + (bb.Max.U - bb.Min.U) * i / nu;
                        double vv = bb.Min.V + (bb.Max.V - bb.Min.V) * j / nv;
                        UV uv = new UV(uu, vv);
                        try
                        {
                            if (face.IsInside(uv)) pts.Add(face.Evaluate(uv));
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.SamplePointsOnFace", ex);
                        }
                    }
                if (pts.Count == 0)
                {
                    IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
                    foreach (Curve c in loops[0])
                    {
                        pts.Add(c.GetEndPoint(0));
                        pts.Add(c.GetEndPoint(1));
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.SamplePointsOnFace", ex);
            }
            return pts;
        }

        // Cota Z de la cara en la vertical del punto (x, y): intersección de una recta vertical
        // larga con la cara; devuelve el primer punto de intersección o null.
        private static double? ProyectarZSobreFace(Face face, XYZ xyAtZ0)
        {
            try
            {
                // The line spans ±10000 ft, which covers any model height. Only the first point in
                // the results is returned, so a face crossed more than once gives one of its
                // heights.
                XYZ origen = new XYZ(xyAtZ0.X, xyAtZ0.Y, -10000);
                Line linea = Line.CreateBound(origen, new XYZ(xyAtZ0.X, xyAtZ0.Y, 10000));
                SetComparisonResult cmp = face.Intersect(linea, out IntersectionResultArray results);
                if (cmp == SetComparisonResult.Overlap && results != null && results.Size > 0)
                {
                    foreach (IntersectionResult r in results)
                    {
                        return r.XYZPoint.Z;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ProyectarZSobreFace", ex);
            }
            return null;
        }

        // Arriostres horizontales entre puntales consecutivos de la misma fila transversal.
        private void CrearTornapuntasArriostre(Dictionary<(int, int), XYZ> puntalesGrid, Dictionary<(int, int), double> puntalAlturas, InfoTramo info, int nLong, int nTrans)
        {
            try
            {
                if (puntalesGrid == null || puntalesGrid.Count < 2) return;

                // Braces lie in a vertical plane along the row. Their width axis is the run
                // lateral, or the horizontal perpendicular to each brace when no run frame is
                // given (the face-based grid).
                XYZ wAxis = (info != null ? info.Lateral : null) ?? XYZ.BasisY;
                double grosor = Math.Max(_params.GrosorTornapunta, 0.05);
                // An AlturaTornapunta of zero means automatic height. A set value is raised to at
                // least 0.3 ft.
                bool alturaAuto = _params.AlturaTornapunta <= TOLERANCE;
                double alturaFija = alturaAuto ? 0 : Math.Max(_params.AlturaTornapunta, 0.3);
                int creados = 0;

                for (int j = 0; j < nTrans; j++)
                {
                    // Only neighbours along the same transversal column j are linked, post i to
                    // post i+1. A missing post breaks the chain at that spot.
                    for (int i = 0; i < nLong - 1; i++)
                    {
                        if (!puntalesGrid.TryGetValue((i, j), out XYZ pieA)) continue;
                        if (!puntalesGrid.TryGetValue((i + 1, j), out XYZ pieB)) continue;
                        if (!puntalAlturas.TryGetValue((i, j), out double altA)) continue;
                        if (!puntalAlturas.TryGetValue((i + 1, j), out double altB)) continue;

                        double altMin = Math.Min(altA, altB);
                        // Height above the lower foot. Example: posts 6 and 7 ft tall in auto mode
                        // give 0.6 × 6 = 3.6 ft. With the default 0.8 m (2.625 ft) it is
                        // min(2.625, 5.4) = 2.625 ft.
                        double z = Math.Min(pieA.Z, pieB.Z) + (alturaAuto ? altMin * 0.6 : Math.Min(alturaFija, altMin * 0.9));
                        XYZ p1 = new XYZ(pieA.X, pieA.Y, z);
                        XYZ p2 = new XYZ(pieB.X, pieB.Y, z);
                        XYZ wBrace = info != null ? wAxis : XYZ.BasisZ.CrossProduct(p2 - p1);
                        if (CrearDiagonalEntrePuntos(p1, p2, wBrace, grosor, $"Arriostre_{i}_{j}", "ESCALERA_Arriostre")) creados++;
                    }
                }
                EncofradoUtils.Log(LOG_PREFIX, $"Arriostres horizontales: {creados}", EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearTornapuntasArriostre error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        // Pieza de sección cuadrada entre dos puntos, clavada en ambos extremos.
        private bool CrearDiagonalEntrePuntos(XYZ topPt, XYZ botPt, XYZ wAxisRef, double thick, string nombre, string tipo = "ESCALERA_Tornapunta")
        {
            try
            {
                XYZ delta = botPt - topPt;
                double largo = delta.GetLength();
                // Members shorter than 0.3 ft are not made, and neither is a member whose width
                // axis is parallel to its own direction.
                if (largo < 0.3) return false;
                XYZ dir = delta / largo;

                XYZ w;
                try { w = wAxisRef.Normalize(); }
                catch { w = XYZ.BasisY; }
                XYZ cruz = w.CrossProduct(dir);
                if (cruz.GetLength() < TOLERANCE) return false;
                XYZ n = cruz.Normalize();
                // w is rebuilt from n and dir, so the square section is exactly perpendicular to
                // the member even when the reference axis is not.
                w = n.CrossProduct(dir).Normalize();

                double hw = thick * 0.5;
                double hn = thick * 0.5;
                XYZ pA = topPt + w * hw + n * hn;
                XYZ pB = topPt - w * hw + n * hn;
                XYZ pC = topPt - w * hw - n * hn;
                XYZ pD = topPt + w * hw - n * hn;
                Solid pieza = EncofradoUtils.CrearPrismaOblicuo(pA, pB, pC, pD, dir, largo, _materialId);
                if (pieza != null && pieza.Volume > TOLERANCE)
                {
                    DS(pieza, tipo, nombre, DimensionesPieza.De(thick, thick, largo));
                    foreach (var (punto, haciaDentro) in new[] { (topPt, dir), (botPt, -dir) })
                    {
                        // Each end is nailed along the member's axis, starting half a thickness
                        // outside the end point. LargoPuntal is used as the depth of the post it
                        // enters.
                        ClavarJunta(new[] { punto - haciaDentro * (thick * 0.5) }, haciaDentro,
                            thick, _params.LargoPuntal, "Clavo Arriostre-Puntal");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearDiagonalEntrePuntos error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
            return false;
        }

        // ── FALLBACK: encofrado a partir de la geometría del sólido ─────────────
        private bool ProcesarFallbackPorSolido(Element elem)
        {
            // Solid-only fallback. The support height is the element's bounding box bottom, or the
            // base level for a stair. Every downward face of each solid gets a soffit and a face
            // shore grid, and every near-vertical face gets a closing board. When none of that
            // creates anything, a plain board is laid under the element's bounding box.
            try
            {
                List<Solid> solids = ObtenerSolidsValidos(elem);
                if (solids.Count > 0)
                {
                    bool anyCreated = false;
                    double floorZ = elem.get_BoundingBox(null)?.Min.Z ?? 0;
                    if (elem is Autodesk.Revit.DB.Architecture.Stairs scStr) floorZ = ObtenerFloorZBase(scStr);

                    foreach (Solid sol in solids)
                    {
                        List<Face> bottomFaces = ExtraerCarasInferiores(sol);
                        Face bottomFace = bottomFaces.Count > 0 ? bottomFaces[0] : null;
                        if (bottomFace == null) continue;
                        XYZ downDir = NormalCentroide(bottomFace);
                        if (downDir == null) continue;

                        if (_params.ModelarFondo)
                        {
                            foreach (Face planarBottom in bottomFaces)
                            {
                                XYZ planarDown = NormalCentroide(planarBottom);
                                if (planarDown == null) continue;
                                CrearFondoDesdeFace(planarBottom, planarDown, "ESCALERA_FondoFallback", "Fondo Escalera");
                            }
                            // The solid counts as done whenever soffits are on, even if no
                            // downward face produced a board.
                            anyCreated = true;
                        }
                        if (_params.ModelarPuntales)
                        {
                            foreach (Face bf in bottomFaces)
                                CrearApuntalamientoSobreCara(bf, floorZ);
                        }
                        // Sides and risers are not told apart here. Every face within 0.3 of
                        // vertical gets the same side-thickness board.
                        if (_params.ModelarLaterales || _params.ModelarContrahuellas)
                        {
                            double esp = Math.Max(_params.EspesorLateral, 0.005);
                            foreach (Face f in sol.Faces)
                            {
                                try
                                {
                                    XYZ n = NormalCentroide(f);
                                    if (n == null || Math.Abs(n.Z) > 0.3) continue;
                                    if (f is PlanarFace)
                                    {
                                        IList<CurveLoop> loops = f.GetEdgesAsCurveLoops();
                                        if (loops == null || loops.Count == 0) continue;
                                        Solid ext = EncofradoUtils.CrearExtrusionConMaterial(loops, n, esp, _materialId);
                                        if (ext == null || ext.Volume <= TOLERANCE) continue;
                                        DS(ext, "ESCALERA_Lateral", "Cierre Vertical");
                                        anyCreated = true;
                                    }
                                    else
                                        // Red por franjas: cilindrico / poligonal.
                                        if (CrearPanelCurvoPorFranjas(f, esp, "ESCALERA_Lateral", "Cierre Curvo"))
                                            anyCreated = true;
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoEscaleraEventHandler.ProcesarFallbackPorSolido", ex);
                                }
                            }
                        }
                    }
                    if (anyCreated) return true;
                }

                BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                if (bb == null) return false;
                // Last resort: a board with the element's plan bounding box, at its lowest Z,
                // given EspesorFondo and a downward direction.
                double xMin = bb.Min.X, xMax = bb.Max.X, yMin = bb.Min.Y, yMax = bb.Max.Y, zFloor = bb.Min.Z;
                XYZ p1 = new XYZ(xMin, yMin, zFloor), p2 = new XYZ(xMax, yMin, zFloor), p3 = new XYZ(xMax, yMax, zFloor), p4 = new XYZ(xMin, yMax, zFloor);
                Solid extFallback = EncofradoUtils.CrearPrismaOblicuo(p1, p2, p3, p4, -XYZ.BasisZ, _params.EspesorFondo, _materialId);
                if (extFallback != null && extFallback.Volume > TOLERANCE) { DS(extFallback, "ESCALERA_FondoBBox", "Fondo BoundingBox"); return true; }
                return false;
            }
            catch (Exception ex) { EncofradoUtils.Log(LOG_PREFIX, $"Fallback error: {ex.Message}", EncofradoUtils.LogLevel.Warning); return false; }
        }

        /// <summary>
        /// The fallback count becomes a writer warning before the final report, so it is included
        /// in what Informar shows.
        /// </summary>
        private void MostrarResumen(int procesadas, int reemplazadas)
        {
            if (_tramosFallback > 0)
                _writer.Advertir(string.Format(Localization.Lang.Get("Encofra_FallbackSpans"), _tramosFallback));
            EncofradoUtils.Log(LOG_PREFIX, $"Completado: {_writer.Total} piezas", EncofradoUtils.LogLevel.Info);
            _writer.Informar(LOG_PREFIX, procesadas, _selectedIds.Count, reemplazadas);
        }

        // Cabezal transversal bajo el fondo, centrado en topCenter y extruido hacia arriba.
        private void CrearCabezalTransversal(XYZ topCenter, XYZ dirLocal, XYZ latLocal, InfoTramo info)
        {
            try
            {
                XYZ dir = dirLocal ?? (info != null ? info.DirHoriz : null) ?? XYZ.BasisX;
                XYZ lat = latLocal ?? (info != null ? info.Lateral : null) ?? XYZ.BasisY;

                double largo = Math.Max(_params.LargoCabezal, 0.05);
                // The head spans the run width plus OffsetCabezal on each side. Example: 4 ft with
                // the default 0.05 m (0.164 ft) gives about 4.33 ft.
                double ancho = info.Width + 2.0 * Math.Max(_params.OffsetCabezal, 0);
                double espesor = Math.Max(_params.EspesorCabezal, 0.05);

                XYZ semiLargo = dir * (largo / 2.0);
                XYZ semiAncho = lat * (ancho / 2.0);
                XYZ pA = topCenter - semiLargo - semiAncho;
                XYZ pB = topCenter + semiLargo - semiAncho;
                XYZ pC = topCenter + semiLargo + semiAncho;
                XYZ pD = topCenter - semiLargo + semiAncho;
                // All four corners are set to topCenter.Z and the head is extruded up by its
                // thickness. It therefore fills the space from the post tops to the lowest soffit
                // point of the row.
                Solid cabezal = EncofradoUtils.CrearPrismaOblicuo(
                    new XYZ(pA.X, pA.Y, topCenter.Z), new XYZ(pB.X, pB.Y, topCenter.Z),
                    new XYZ(pC.X, pC.Y, topCenter.Z), new XYZ(pD.X, pD.Y, topCenter.Z),
                    XYZ.BasisZ, espesor, _materialId);
                if (cabezal != null && cabezal.Volume > TOLERANCE)
                {
                    DS(cabezal, "ESCALERA_Cabezal", "Cabezal Transversal", DimensionesPieza.De(largo, ancho, espesor));
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"CrearCabezalTransversal error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Parsed request options in feet. The bool switches default to true, but the lengths are
        /// only filled in by FromDictionary; a directly constructed instance has them all at 0.
        /// </summary>
        public class ParametrosEscalera
        {
            public double EspesorFondo { get; set; }
            public double AnchoTabloncillo { get; set; }
            public double EspesorContrahuella { get; set; }
            public double EspesorLateral { get; set; }
            public double AlturaLateral { get; set; }
            public double EspesorSolera { get; set; }
            public double AnchoSolera { get; set; }
            public double SobreanchoSolera { get; set; }
            public double LargoPuntal { get; set; }
            public double AlturaPuntal { get; set; }
            public double DistanciaPuntales { get; set; }
            public double DistanciaTransversal { get; set; }
            public double LargoCabezal { get; set; }
            public double EspesorCabezal { get; set; }
            public double OffsetCabezal { get; set; }
            public double GrosorTornapunta { get; set; }
            public double AlturaTornapunta { get; set; }
            public double DurmienteEspesor { get; set; }
            public double DurmienteAncho { get; set; }
            public double CunaAlto { get; set; }
            public double CunaLargo { get; set; }
            public double ClavoDiam { get; set; }
            public double ClavoLargo { get; set; }
            public double ClavoVuelo { get; set; }
            public double HolguraBarba { get; set; }

            public bool ModelarFondo { get; set; } = true;
            public bool ModelarContrahuellas { get; set; } = true;
            public bool ModelarLaterales { get; set; } = true;
            public bool ModelarSoleras { get; set; } = true;
            public bool ModelarPuntales { get; set; } = true;
            public bool ModelarDescansos { get; set; } = true;
            public bool ModelarCabezales { get; set; } = true;
            public bool ModelarTornapuntas { get; set; } = true;
            public bool ModelarDurmientes { get; set; } = true;
            public bool ModelarCunas { get; set; } = true;

            // Valores en pulgadas, metros o centímetros según la clave; se guardan en pies.
            public static ParametrosEscalera FromDictionary(Dictionary<string, object> dict)
            {
                // A missing key or a null value gives the default. Any other value is converted
                // with the invariant culture, and a value that cannot be converted throws out of
                // FromDictionary.
                T GetConfigValue<T>(string key, T def) =>
                    dict.TryGetValue(key, out object valor) && valor != null
                        ? (T)Convert.ChangeType(valor, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                        : def;
                double GetConfigDouble(string k, double def) => GetConfigValue(k, def);
                bool GetConfigBool(string k, bool def) => GetConfigValue(k, def);

                return new ParametrosEscalera
                {
                    ModelarFondo = GetConfigBool("ModelarFondo", true),
                    ModelarContrahuellas = GetConfigBool("ModelarContrahuellas", true),
                    ModelarLaterales = GetConfigBool("ModelarLaterales", true),
                    ModelarSoleras = GetConfigBool("ModelarSoleras", true),
                    ModelarPuntales = GetConfigBool("ModelarPuntales", true),
                    ModelarDescansos = GetConfigBool("ModelarDescansos", true),
                    ModelarCabezales = GetConfigBool("ModelarCabezales", true),
                    ModelarTornapuntas = GetConfigBool("ModelarTornapuntas", true),
                    EspesorFondo = GetConfigDouble("EspesorFondo", 0.75) * INCH_TO_FEET,
                    AnchoTabloncillo = GetConfigDouble("AnchoTabloncillo", 10.0) * INCH_TO_FEET,
                    EspesorContrahuella = GetConfigDouble("EspesorContrahuella", 0.75) * INCH_TO_FEET,
                    EspesorLateral = GetConfigDouble("EspesorLateral", 1.0) * INCH_TO_FEET,
                    AlturaLateral = GetConfigDouble("AlturaLateral", 4.0) * INCH_TO_FEET,
                    EspesorSolera = GetConfigDouble("EspesorSolera", 2.0) * INCH_TO_FEET,
                    AnchoSolera = GetConfigDouble("AnchoSolera", 4.0) * INCH_TO_FEET,
                    SobreanchoSolera = GetConfigDouble("SobreanchoSolera", 0.1) * METER_TO_FEET,
                    LargoPuntal = GetConfigDouble("LargoPuntal", 3.0) * INCH_TO_FEET,
                    AlturaPuntal = GetConfigDouble("AlturaPuntal", 3.0) * INCH_TO_FEET,
                    DistanciaPuntales = GetConfigDouble("DistanciaPuntales", 0.8) * METER_TO_FEET,
                    DistanciaTransversal = GetConfigDouble("DistanciaTransversal", 0.8) * METER_TO_FEET,
                    LargoCabezal = GetConfigDouble("LargoCabezal", 4.0) * INCH_TO_FEET,
                    EspesorCabezal = GetConfigDouble("EspesorCabezal", 3.0) * INCH_TO_FEET,
                    OffsetCabezal = GetConfigDouble("OffsetCabezal", 0.05) * METER_TO_FEET,
                    GrosorTornapunta = GetConfigDouble("GrosorTornapunta", 2.0) * INCH_TO_FEET,
                    AlturaTornapunta = GetConfigDouble("AlturaTornapunta", 0.8) * METER_TO_FEET,
                    ModelarDurmientes = GetConfigBool("ModelarDurmientes", true),
                    ModelarCunas = GetConfigBool("ModelarCunas", true),
                    DurmienteEspesor = GetConfigDouble("DurmienteEspesorIn", 2.0) * INCH_TO_FEET,
                    DurmienteAncho = GetConfigDouble("DurmienteAnchoIn", 8.0) * INCH_TO_FEET,
                    CunaAlto = GetConfigDouble("CunaAltoCm", 4.0) / 100.0 * METER_TO_FEET,
                    CunaLargo = GetConfigDouble("CunaLargoCm", 20.0) / 100.0 * METER_TO_FEET,
                    ClavoDiam = GetConfigDouble("ClavoDiam", 0.135) * INCH_TO_FEET,
                    ClavoLargo = GetConfigDouble("ClavoLargo", 3.0) * INCH_TO_FEET,
                    ClavoVuelo = GetConfigDouble("ClavoVueloCm", 1.0) / 100.0 * METER_TO_FEET,
                    HolguraBarba = GetConfigDouble("HolguraBarbaCm", 2.0) / 100.0 * METER_TO_FEET,
                };
            }
        }

        /// <summary>
        /// Run frame filled by CalcularInfoTramo. BotStartCenter and TopEndCenter are the path ends
        /// at the base and top elevations. DirHoriz and Lateral are horizontal unit vectors, with
        /// Lateral on the left of DirHoriz. HorizLen is the chord length in plan.
        /// </summary>
        private class InfoTramo
        {
            public double Width;
            public double HorizLen;
            public double Height;
            public double BaseZ;
            public double TopZ;
            public int Risers;
            public XYZ BotStartCenter = null;
            public XYZ TopEndCenter = null;
            public XYZ DirHoriz = null;
            public XYZ Lateral = null;
            public IList<Curve> PathCurves = new List<Curve>();
        }
    }
}
