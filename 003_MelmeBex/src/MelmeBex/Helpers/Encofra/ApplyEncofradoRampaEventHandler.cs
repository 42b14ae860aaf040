/*
 * Turns each selected ramp element into a set of timber formwork solids inside one Revit
 * transaction. EjecutarEncofrado only stores the document, the host or linked element contexts and
 * the parsed parameters, then raises the external event. Revit later calls Execute, which finds
 * each ramp's largest downward face and derives a slope frame (InfoRampa) from it. From that frame
 * it builds bottom planks, side boards, runners, posts with sills and wedges, headers, braces and
 * nails, all through one shared EncofradoWriter. The writer is created fresh inside the
 * transaction, and after all ramps it trims the pieces, resolves collisions and replaces earlier
 * pieces before committing. A busy flag stops a second request from overwriting the stored state
 * until Execute has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;
using Diagnostics2;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Generador de encofrado LOD 400 para rampas inclinadas.
    /// </summary>
    public class ApplyEncofradoRampaEventHandler : IExternalEventHandler
    {
        private const string LOG_PREFIX = "[Encofra - Rampa Handler]";
        private const string TX_NAME = "Encofrado Rampa LOD 400";
        /// <summary>
        /// Geometric tolerance in Revit internal feet, used for zero-length and zero-area checks
        /// and as the minimum volume of a collected solid.
        /// </summary>
        private const double TOL = 0.0001;
        /// <summary>
        /// Feet per inch (1/12): inputs read in inches are multiplied by it, so 0.75 becomes 0.0625
        /// ft.
        /// </summary>
        private const double INCH = 0.08333333333333333;
        /// <summary>
        /// Feet per meter; used to read meter and centimeter inputs and, dividing, to turn feet
        /// back into meters for warning messages.
        /// </summary>
        private const double METER = 3.280839895013123;

        /// <summary>
        /// Set once through SetExternalEvent; when it is missing, EjecutarEncofrado releases the
        /// busy flag and nothing is generated.
        /// </summary>
        private ExternalEvent _externalEvent;
        /// <summary>
        /// _document, _elementContexts, _params and _completo are written by EjecutarEncofrado and
        /// read later by Execute, so together they hold the one pending request.
        /// </summary>
        private Document _document;
        private List<LinkedElementContext> _elementContexts;
        private ParametrosRampa _params;
        private ElementId _categoryId;
        /// <summary>
        /// Created fresh inside each transaction; every piece and warning of the run goes through
        /// it, so the piece-building helpers may only run after ExecuteInterno has set it.
        /// </summary>
        private EncofradoWriter _writer;
        private bool _completo;
        /// <summary>
        /// 0 when idle, 1 while a request is pending or running; claimed with Interlocked in
        /// EjecutarEncofrado and cleared in Execute's finally block.
        /// </summary>
        private int _ocupado;
        /// <summary>
        /// Both material ids are resolved again at the start of every transaction and reused by all
        /// pieces of that run.
        /// </summary>
        private ElementId _materialId = ElementId.InvalidElementId;
        private ElementId _materialAceroId = ElementId.InvalidElementId;

        /// <summary>
        /// Nails use the steel material when one was resolved, otherwise they fall back to the wood
        /// material.
        /// </summary>
        private ElementId MaterialAcero =>
            _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;

        /// <summary>
        /// Nails are modeled only when both diameter and length are positive; every nailing helper
        /// checks this first, so a zero in either input turns off all nails.
        /// </summary>
        private bool HayClavos =>
            _params != null && _params.ClavoDiam > TOL && _params.ClavoLargo > TOL;

        /// <summary>
        /// Shorthand for creating one DirectShape piece through the writer; callers treat a null
        /// result as a failed piece and then skip the nails that would attach to it.
        /// </summary>
        private DirectShape DS(Solid s, PiezaEncofrado pieza, string subtipo = null, DimensionesPieza? dims = null)
            => _writer.Crear(s, pieza, subtipo, dims, null, null);

        public void SetExternalEvent(ExternalEvent externalEvent) => _externalEvent = externalEvent;

        /// <summary>
        /// Runs on the caller's thread: claims the busy flag, captures the request and raises the
        /// external event. Null elements are dropped, a null list becomes empty, and a null
        /// dictionary yields default parameters.
        /// </summary>
        public void EjecutarEncofrado(Document doc, List<Element> elements, Dictionary<string, object> parametros)
        {
            // CompareExchange swaps 0 for 1 in one atomic step, so a second call made while the
            // first is still pending gets the warning instead of replacing the stored state.
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Encofra_Busy"), Dialogs.MessageIcon.Warning);
                return;
            }

            try
            {
                _document = doc;
                _elementContexts = elements?
                    .Where(e => e != null)
                    .Select(e => LinkedElementContext.FromHost(e))
                    .ToList()
                    ?? new List<LinkedElementContext>();
                _params = ParametrosRampa.FromDictionary(parametros ?? new Dictionary<string, object>());
                _completo = EncofradoOpciones.Completo(parametros);

                // Without an external event nothing will ever call Execute, so the flag is
                // released at once.
                if (_externalEvent != null) _externalEvent.Raise();
                else _ocupado = 0;
            }
            catch
            {
                _ocupado = 0;
                throw;
            }
        }

        /// <summary>
        /// Called by Revit on its API thread after the event is raised; the finally block always
        /// clears the busy flag, even when generation throws.
        /// </summary>
        public void Execute(UIApplication app)
        {
            using (ExecutionScope.Begin(null, false, 250, false, false))
            {
                try
                {
                    ExecuteInterno(app);
                }
                finally
                {
                    _ocupado = 0;
                }
            }
        }

        /// <summary>
        /// Builds all formwork for the stored request in a single transaction. Any exception rolls
        /// it back, logs the error and shows it, so the model receives either the whole run or
        /// nothing from it.
        /// </summary>
        private void ExecuteInterno(UIApplication app)
        {
            if (_document == null || _elementContexts == null || !_elementContexts.Any()) return;

            // Asegurar runs before the transaction starts; its result only decides whether a
            // not-quantifiable warning is added.
            bool cuantificable = EncofradoParameters.Asegurar(_document, app);
            // Every piece of the run is created in the Generic Model category.
            _categoryId = new ElementId(BuiltInCategory.OST_GenericModel);

            using (var tx = new Transaction(_document, TX_NAME))
            {
                try
                {
                    tx.Start();
                    _materialId = MaterialesEncofrado.DeMadera(_document);
                    _materialAceroId = MaterialesEncofrado.DeAcero(_document);
                    _writer = new EncofradoWriter(_document, ElementoEncofrado.Rampa, _categoryId, _materialId);
                    _writer.RespetarModelo = !_completo;
                    _writer.Blindar(tx);
                    if (!cuantificable) _writer.Advertir(Lang.Get("Encofra_NotQuantifiable"));

                    // Earlier pieces for these hosts are collected before any new piece exists, so
                    // that the later SustituirPrevias call can tell old pieces from the ones made
                    // in this run.
                    Dictionary<string, List<ElementId>> previas =
                        EncofradoWriter.PiezasPrevias(_document, ElementoEncofrado.Rampa, _elementContexts);

                    // Counts host elements that received formwork, not pieces; the summary reports
                    // it against the total number of contexts.
                    int procesadas = 0;
                    foreach (LinkedElementContext ctx in _elementContexts)
                    {
                        if (ctx?.Element == null) continue;
                        // The writer must be told the current host before ProcesarRampa creates
                        // any piece for it.
                        _writer.ParaAnfitrion(ctx);
                        if (ProcesarRampa(ctx)) procesadas++;
                    }

                    // Trimming, collision solving and replacement run once after all ramps, in
                    // this order and before Confirmar commits; when Confirmar reports failure no
                    // summary is shown.
                    _writer.RecortarContraModelo(_elementContexts);
                    _writer.ResolverColisiones();
                    int reemplazadas = _writer.SustituirPrevias(previas);
                    if (!_writer.Confirmar(tx)) return;

                    MostrarResumen(procesadas, reemplazadas);
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted()) tx.RollBack();
                    EncofradoUtils.Log(LOG_PREFIX, string.Format("Error: {0}", ex), EncofradoUtils.LogLevel.Error);
                    Dialogs.Show(Lang.Get("Common_Error"),
                        string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                        Dialogs.MessageIcon.Error);
                }
            }
        }

        public string GetName() => "ApplyEncofradoRampaEventHandler";

        /// <summary>
        /// Returns true when at least one underside of the element received formwork. Linked
        /// geometry is first moved into host coordinates, and each solid then gives at most one
        /// candidate underside. Candidates are taken largest first, and any whose plan footprint
        /// overlaps an accepted one is skipped, so stacked or repeated solids of the same ramp are
        /// formed only once. Errors are logged and the element counts as not processed.
        /// </summary>
        private bool ProcesarRampa(LinkedElementContext ctx)
        {
            try
            {
                Element elem = ctx.Element;
                // Fine detail level asks Revit for the full geometry; references are not needed
                // because the faces are only sampled.
                var opciones = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                GeometryElement geom = elem.get_Geometry(opciones);
                if (geom == null) return false;

                var solidos = new List<Solid>();
                ColectarSolidsRecursivo(geom, solidos);
                if (solidos.Count == 0) return false;

                bool vinculada = ctx.IsLinked && ctx.LinkTransform != null;
                // An identity transform needs no copy, so the original solids are kept. Solids
                // that fail to transform are dropped, and the ramp is skipped only when none of
                // them survive.
                if (vinculada && !ctx.LinkTransform.IsIdentity)
                {
                    var transformados = new List<Solid>(solidos.Count);
                    foreach (Solid s in solidos)
                    {
                        try
                        {
                            transformados.Add(SolidUtils.CreateTransformed(s, ctx.LinkTransform));
                        }
                        catch (Exception ex)
                        {
                            EncofradoUtils.Log(LOG_PREFIX,
                                string.Format("No se pudo transformar la rampa vinculada {0}: {1}", elem.Id, ex.Message),
                                EncofradoUtils.LogLevel.Warning);
                        }
                    }
                    if (transformados.Count == 0) return false;
                    solidos = transformados;
                }

                var candidatas = new List<(Face Cara, InfoRampa Info, double Area, double Volumen)>();
                foreach (Solid s in solidos)
                {
                    Face cara = ExtraerCaraInferiorInclinada(s);
                    if (cara == null) continue;

                    InfoRampa info = CalcularInfoRampa(cara, s);
                    if (info == null) continue;

                    // FloorZ starts as the bottom of the solid's bounding box and is replaced here
                    // by a level elevation, which is where the posts will stand.
                    info.FloorZ = ObtenerNivelBaseZ(elem, info.FloorZ, vinculada);
                    candidatas.Add((cara, info, SafeArea(cara), s.Volume));
                }

                var aceptadas = new List<InfoRampa>();
                // Largest face area first, so the main underside wins over any smaller one that
                // overlaps it in plan.
                foreach (var c in candidatas.OrderByDescending(x => x.Area))
                {
                    if (aceptadas.Any(a => HuellasSolapan(a, c.Info))) continue;

                    aceptadas.Add(c.Info);
                    // The design check only adds notes and warnings; the builders that follow all
                    // read the same InfoRampa and do not change it.
                    AplicarDisenoACI(c.Info, c.Volumen);
                    CrearTablonesFondo(c.Cara, c.Info);
                    CrearTablerosLaterales(c.Cara, c.Info);
                    CrearSolerasLongitudinales(c.Info);
                    CrearPiesDerechos(c.Info);
                }

                return aceptadas.Count > 0;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Returns the elevation the posts stand on. Host elements try the level parameters in a
        /// fixed order, then the element's LevelId, then the nearest level by elevation. Linked
        /// elements go straight to the elevation lookup among the host document's levels. A failing
        /// parameter read is logged and the next source is tried.
        /// </summary>
        private double ObtenerNivelBaseZ(Element elem, double fallbackZ, bool vinculada)
        {
            if (vinculada) return NivelMasCercano(fallbackZ);

            var parametrosNivel = new[]
            {
                BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
                BuiltInParameter.LEVEL_PARAM,
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.FAMILY_LEVEL_PARAM
            };

            foreach (BuiltInParameter bip in parametrosNivel)
            {
                try
                {
                    Parameter p = elem.get_Parameter(bip);
                    if (p != null && p.StorageType == StorageType.ElementId
                        && _document.GetElement(p.AsElementId()) is Level nivel)
                    {
                        return nivel.Elevation;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.ObtenerNivelBaseZ", ex);
                }
            }

            try
            {
                if (elem.LevelId != null && elem.LevelId != ElementId.InvalidElementId
                    && _document.GetElement(elem.LevelId) is Level nivel)
                {
                    return nivel.Elevation;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.ObtenerNivelBaseZ", ex);
            }

            return NivelMasCercano(fallbackZ);
        }

        /// <summary>
        /// Picks the highest level at or below fallbackZ plus 0.01 ft. If every level is above
        /// that, it takes the level closest in elevation, and with no levels or on error it returns
        /// fallbackZ itself. Example: with levels at 0, 10 and 20 and fallbackZ 9.995, the result
        /// is 10, because 10 lies within the 0.01 allowance.
        /// </summary>
        private double NivelMasCercano(double fallbackZ)
        {
            try
            {
                List<Level> niveles = new FilteredElementCollector(_document)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .ToList();

                if (niveles.Count > 0)
                {
                    Level debajo = niveles
                        .Where(l => l.Elevation <= fallbackZ + 0.01)
                        .OrderByDescending(l => l.Elevation)
                        .FirstOrDefault();
                    if (debajo != null) return debajo.Elevation;

                    return niveles.OrderBy(l => Math.Abs(l.Elevation - fallbackZ)).First().Elevation;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.NivelMasCercano", ex);
            }
            return fallbackZ;
        }

        /// <summary>
        /// Depth-first walk that collects solids with positive volume and at least one face, and
        /// descends into family instances through their instance geometry; curves and other objects
        /// are ignored.
        /// </summary>
        private static void ColectarSolidsRecursivo(GeometryElement geom, List<Solid> result)
        {
            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid solido && solido.Volume > TOL && solido.Faces.Size > 0)
                {
                    result.Add(solido);
                }
                else if (obj is GeometryInstance instancia)
                {
                    ColectarSolidsRecursivo(instancia.GetInstanceGeometry(), result);
                }
            }
        }

        /// <summary>
        /// A face whose area cannot be read counts as 0, so it sorts last among candidates.
        /// </summary>
        private static double SafeArea(Face f)
        {
            try
            {
                return f.Area;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Two plan boxes overlap only if they overlap on both X and Y by more than 0.05 ft.
        /// Example: if A spans X 0 to 10 and B spans 9.97 to 20, then minB minus maxA is -0.03,
        /// which is greater than -0.05, so they count as separate even though they touch.
        /// </summary>
        private static bool HuellasSolapan(InfoRampa a, InfoRampa b)
        {
            var (minA, maxA) = HuellaXY(a);
            var (minB, maxB) = HuellaXY(b);
            bool separadasX = minA.X - maxB.X > -0.05 || minB.X - maxA.X > -0.05;
            bool separadasY = minA.Y - maxB.Y > -0.05 || minB.Y - maxA.Y > -0.05;
            return !(separadasX || separadasY);
        }

        /// <summary>
        /// Plan bounding box of the four corners of the ramp strip, which are the low and high
        /// center points pushed half the width to each side; Z is set to zero.
        /// </summary>
        private static (XYZ Min, XYZ Max) HuellaXY(InfoRampa i)
        {
            double mitad = i.Width / 2.0;
            XYZ[] esquinas =
            {
                i.CenterLow + i.DirLateral * mitad,
                i.CenterLow - i.DirLateral * mitad,
                i.CenterHigh + i.DirLateral * mitad,
                i.CenterHigh - i.DirLateral * mitad
            };
            double xMin = esquinas.Min(p => p.X);
            double xMax = esquinas.Max(p => p.X);
            double yMin = esquinas.Min(p => p.Y);
            double yMax = esquinas.Max(p => p.Y);
            return (new XYZ(xMin, yMin, 0.0), new XYZ(xMax, yMax, 0.0));
        }

        /// <summary>
        /// Derives the slope frame from up to 36 samples of the underside: the rise, the plan
        /// extents, the uphill and lateral directions, the slope angle, the low and high
        /// center-line points and a first floor elevation. Returns null for fewer than 4 samples,
        /// for a rise under 0.05 ft (not treated as a ramp), when no direction can be found, or on
        /// any exception.
        /// </summary>
        private InfoRampa CalcularInfoRampa(Face bottomFace, Solid solid)
        {
            try
            {
                // 5 by 5 divisions give a 6 by 6 grid of UV positions; only those inside the
                // trimmed face are kept.
                List<XYZ> puntos = SampleFacePoints(bottomFace, 5, 5);
                if (puntos.Count < 4) return null;

                double zMin = puntos.Min(p => p.Z);
                double zMax = puntos.Max(p => p.Z);
                if (zMax - zMin < 0.05) return null;

                double xMin = puntos.Min(p => p.X);
                double xMax = puntos.Max(p => p.X);
                double yMin = puntos.Min(p => p.Y);
                double yMax = puntos.Max(p => p.Y);
                double dx = xMax - xMin;
                double dy = yMax - yMin;

                // First guess from the longer plan side. The direction is always replaced below;
                // these length and width values survive only when the projected spreads come out
                // as zero.
                XYZ dirHoriz;
                double largo, ancho;
                if (dx >= dy)
                {
                    dirHoriz = XYZ.BasisX;
                    largo = dx;
                    ancho = dy;
                }
                else
                {
                    dirHoriz = XYZ.BasisY;
                    largo = dy;
                    ancho = dx;
                }

                // Averages of the four lowest and four highest samples; they are used only when
                // the face normal has no horizontal part.
                List<XYZ> bajos = puntos.OrderBy(p => p.Z).Take(4).ToList();
                List<XYZ> altos = puntos.OrderByDescending(p => p.Z).Take(4).ToList();
                XYZ centroBajo = new XYZ(bajos.Average(p => p.X), bajos.Average(p => p.Y), bajos.Average(p => p.Z));
                XYZ centroAlto = new XYZ(altos.Average(p => p.X), altos.Average(p => p.Y), altos.Average(p => p.Z));

                XYZ normal = NormalCaraDescendente(bottomFace);
                XYZ normalHoriz = normal != null ? new XYZ(normal.X, normal.Y, 0.0) : XYZ.Zero;
                // The horizontal part of a downward normal points uphill: for an underside rising
                // along +X with slope k, the downward normal is proportional to (k, 0, -1), whose
                // plan part is +X.
                if (normalHoriz.GetLength() > TOL)
                {
                    dirHoriz = normalHoriz.Normalize();
                }
                else
                {
                    XYZ delta = centroAlto - centroBajo;
                    XYZ deltaHoriz = new XYZ(delta.X, delta.Y, 0.0);
                    if (deltaHoriz.GetLength() < TOL) return null;
                    dirHoriz = deltaHoriz.Normalize();
                }

                // Z crossed with the uphill direction gives the plan perpendicular turned 90
                // degrees counterclockwise; for example +X gives +Y.
                XYZ lateral = XYZ.BasisZ.CrossProduct(dirHoriz);
                if (lateral.GetLength() < TOL) lateral = XYZ.BasisX.CrossProduct(dirHoriz);
                lateral = lateral.Normalize();

                // Width and length are measured as the spread of the samples along the lateral and
                // uphill axes, which also fits ramps that do not run along X or Y.
                double latMin = puntos.Min(p => p.X * lateral.X + p.Y * lateral.Y);
                double latMax = puntos.Max(p => p.X * lateral.X + p.Y * lateral.Y);
                if (latMax - latMin > TOL) ancho = latMax - latMin;

                double lonMin = puntos.Min(p => p.X * dirHoriz.X + p.Y * dirHoriz.Y);
                double lonMax = puntos.Max(p => p.X * dirHoriz.X + p.Y * dirHoriz.Y);
                if (lonMax - lonMin > TOL) largo = lonMax - lonMin;

                double desnivel = zMax - zMin;
                // Example: a rise of 3 ft over a plan length of 12 ft gives atan2(3, 12), about
                // 14.04 degrees.
                double angulo = Math.Atan2(desnivel, largo);
                double latCentro = (latMin + latMax) / 2.0;

                // Both end points lie on the lateral center line, at the two ends of the
                // longitudinal range, at the lowest and highest sampled heights.
                XYZ centerLow = new XYZ(
                    dirHoriz.X * lonMin + lateral.X * latCentro,
                    dirHoriz.Y * lonMin + lateral.Y * latCentro,
                    zMin);
                XYZ centerHigh = new XYZ(
                    dirHoriz.X * lonMax + lateral.X * latCentro,
                    dirHoriz.Y * lonMax + lateral.Y * latCentro,
                    zMax);

                double floorZ = zMin;
                BoundingBoxXYZ bb = solid.GetBoundingBox();
                if (bb != null) floorZ = bb.Min.Z;

                // Width gets a fixed lower bound, so very narrow samples still give a strip that
                // planks, runners and posts can be laid on.
                return new InfoRampa
                {
                    BottomFace = bottomFace,
                    DownNormal = normal,
                    DirUpHoriz = dirHoriz,
                    DirLateral = lateral,
                    SlopeAngle = angulo,
                    HorizLen = largo,
                    Width = Math.Max(ancho, 0.9842519685039368),
                    ZLow = zMin,
                    ZHigh = zMax,
                    CenterLow = centerLow,
                    CenterHigh = centerHigh,
                    FloorZ = floorZ
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses the largest face whose normal at the center of its UV box has Z at or below
        /// -0.05, which also accepts a flat horizontal bottom. If no face points down, it uses the
        /// face whose center is lowest. Faces that throw are logged and skipped; null comes back
        /// only when every face fails.
        /// </summary>
        private Face ExtraerCaraInferiorInclinada(Solid solid)
        {
            Face mejor = null;
            double mejorArea = 0.0;

            foreach (Face cara in solid.Faces)
            {
                try
                {
                    BoundingBoxUV bb = cara.GetBoundingBox();
                    UV centro = (bb.Min + bb.Max) * 0.5;
                    XYZ normal = cara.ComputeNormal(centro)?.Normalize();
                    if (normal == null) continue;
                    if (normal.Z > -0.05) continue;
                    if (cara.Area > mejorArea)
                    {
                        mejor = cara;
                        mejorArea = cara.Area;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.ExtraerCaraInferiorInclinada", ex);
                }
            }

            if (mejor == null)
            {
                double zMin = double.MaxValue;
                foreach (Face cara in solid.Faces)
                {
                    try
                    {
                        BoundingBoxUV bb = cara.GetBoundingBox();
                        UV centro = (bb.Min + bb.Max) * 0.5;
                        XYZ punto = cara.Evaluate(centro);
                        if (punto != null && punto.Z < zMin)
                        {
                            zMin = punto.Z;
                            mejor = cara;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.ExtraerCaraInferiorInclinada", ex);
                    }
                }
            }

            return mejor;
        }

        /// <summary>
        /// Samples an (nu+1) by (nv+1) grid of UV points and keeps those inside the face. When none
        /// fall inside, it uses the edge endpoints instead, so points shared by adjacent edges
        /// appear twice. Returns whatever was gathered before an error, possibly an empty list.
        /// </summary>
        private static List<XYZ> SampleFacePoints(Face f, int nu, int nv)
        {
            var puntos = new List<XYZ>();
            try
            {
                BoundingBoxUV bb = f.GetBoundingBox();
                for (int i = 0; i <= nu; i++)
                {
                    for (int j = 0; j <= nv; j++)
                    {
                        double u = bb.Min.U + (bb.Max.U - bb.Min.U) * i / nu;
                        double v = bb.Min.V + (bb.Max.V - bb.Min.V) * j / nv;
                        try
                        {
                            UV uv = new UV(u, v);
                            if (f.IsInside(uv)) puntos.Add(f.Evaluate(uv));
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.SampleFacePoints", ex);
                        }
                    }
                }

                if (puntos.Count == 0)
                {
                    foreach (CurveLoop loop in f.GetEdgesAsCurveLoops())
                    {
                        foreach (Curve curva in loop)
                        {
                            puntos.Add(curva.GetEndPoint(0));
                            puntos.Add(curva.GetEndPoint(1));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.SampleFacePoints", ex);
            }
            return puntos;
        }

        /// <summary>
        /// Normal at the center of the UV box, flipped when it points up so callers always get Z at
        /// or below zero; null when it cannot be computed.
        /// </summary>
        private static XYZ NormalCaraDescendente(Face f)
        {
            try
            {
                BoundingBoxUV bb = f.GetBoundingBox();
                UV centro = (bb.Min + bb.Max) * 0.5;
                XYZ normal = f.ComputeNormal(centro);
                if (normal == null || normal.GetLength() < TOL) return null;
                normal = normal.Normalize();
                return normal.Z > 0.0 ? normal.Negate() : normal;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the stored face normal. Otherwise it builds the slope vector from run and rise
        /// and crosses it with the lateral axis: with uphill +X and lateral +Y, the slope (cos, 0,
        /// sin) crossed with +Y gives (-sin, 0, cos), which is flipped to (sin, 0, -cos). Straight
        /// down is the last fallback.
        /// </summary>
        private static XYZ NormalDescendente(InfoRampa info)
        {
            if (info.DownNormal != null && info.DownNormal.GetLength() > TOL) return info.DownNormal;

            double desnivel = info.ZHigh - info.ZLow;
            XYZ pendiente = info.DirUpHoriz * info.HorizLen + XYZ.BasisZ * desnivel;
            if (pendiente.GetLength() < TOL) return new XYZ(0.0, 0.0, -1.0);

            pendiente = pendiente.Normalize();
            XYZ normal = pendiente.CrossProduct(info.DirLateral);
            if (normal.GetLength() < TOL) return new XYZ(0.0, 0.0, -1.0);

            normal = normal.Normalize();
            return normal.Z > 0.0 ? normal.Negate() : normal;
        }

        /// <summary>
        /// Vertical box used as a cutting tool. It is ancho wide across the ramp and centered
        /// desplazamientoLat off the center line. It runs 1 ft past both ends along the slope, and
        /// from 1 ft below the lower of ZLow and FloorZ up to 1 ft above ZHigh, so it fully crosses
        /// the lining wherever it sits. Returns null on zero width or on error.
        /// </summary>
        private Solid BandaVertical(InfoRampa info, double desplazamientoLat, double ancho)
        {
            try
            {
                if (ancho <= TOL) return null;

                double margen = 1.0;
                double zBase = Math.Min(info.ZLow, info.FloorZ) - margen;
                double alto = info.ZHigh + margen - zBase;
                if (alto <= TOL) return null;

                XYZ desplazamiento = info.DirLateral * desplazamientoLat;
                XYZ mitad = info.DirLateral * (ancho / 2.0);
                XYZ extension = info.DirUpHoriz * margen;
                XYZ bajo = info.CenterLow + desplazamiento - extension;
                XYZ alto2 = info.CenterHigh + desplazamiento + extension;

                XYZ p1 = new XYZ(bajo.X - mitad.X, bajo.Y - mitad.Y, zBase);
                XYZ p2 = new XYZ(alto2.X - mitad.X, alto2.Y - mitad.Y, zBase);
                XYZ p3 = new XYZ(alto2.X + mitad.X, alto2.Y + mitad.Y, zBase);
                XYZ p4 = new XYZ(bajo.X + mitad.X, bajo.Y + mitad.Y, zBase);
                return EncofradoUtils.CrearSolidoRectangular(p1, p2, p3, p4, alto, _materialId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extrudes the whole underside outline downward by the bottom thickness to form the
        /// lining, then cuts it into equal strips by intersecting it with vertical boxes. Example:
        /// a 5 ft wide ramp with 0.75 ft planks needs ceil(6.67) = 7 strips of 0.714 ft, the first
        /// centered (0.5/7 - 0.5) times 5, about -2.14 ft, from the center line. If no strip
        /// survives, the uncut lining is written as one plank.
        /// </summary>
        private void CrearTablonesFondo(Face cara, InfoRampa info)
        {
            try
            {
                double anchoTablon = Math.Max(_params.AnchoTablon, 0.01);
                double espesor = Math.Max(_params.EspesorFondo, 0.005);

                IList<CurveLoop> loops = cara.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0) return;

                XYZ normal = NormalDescendente(info);
                Solid forro = EncofradoUtils.CrearExtrusionConMaterial(loops, normal, espesor, _materialId);
                if (forro == null || forro.Volume <= TOL) return;

                int n = Math.Max(1, (int)Math.Ceiling(info.Width / anchoTablon));
                double anchoBanda = info.Width / n;
                int creados = 0;

                for (int k = 0; k < n; k++)
                {
                    double frac = (k + 0.5) / n - 0.5;
                    Solid banda = BandaVertical(info, frac * info.Width, anchoBanda);
                    if (banda == null) continue;

                    Solid tablon = null;
                    try
                    {
                        tablon = BooleanOperationsUtils.ExecuteBooleanOperation(forro, banda, BooleanOperationsType.Intersect);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.CrearTablonesFondo", ex);
                    }
                    // Failed or near-empty intersections, such as a band that misses the face
                    // outline, are skipped rather than written.
                    if (tablon == null || tablon.Volume <= 1e-09) continue;

                    if (DS(tablon, PiezaEncofrado.Tablon, "Fondo", DimensionesPieza.De(espesor, anchoBanda, info.HorizLen)) != null)
                        creados++;
                }

                if (creados == 0)
                    DS(forro, PiezaEncofrado.Tablon, "Fondo", DimensionesPieza.De(espesor, info.Width, info.HorizLen));
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "CrearTablonesFondo error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Side boards follow the actual underside outline where possible. Each edge of the first
        /// loop that runs more along the slope than across it, and is at least 30% of the plan
        /// length, gets a board. With no outline or no qualifying edge, two straight boards are
        /// placed at the strip edges instead.
        /// </summary>
        private void CrearTablerosLaterales(Face cara, InfoRampa info)
        {
            try
            {
                IList<CurveLoop> loops = cara?.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0)
                {
                    CrearTablerosLateralesRect(info);
                    return;
                }

                XYZ centro = (info.CenterLow + info.CenterHigh) * 0.5;
                int creados = 0;

                foreach (Curve arista in loops[0])
                {
                    XYZ a = arista.GetEndPoint(0);
                    XYZ b = arista.GetEndPoint(1);
                    XYZ dir = new XYZ(b.X - a.X, b.Y - a.Y, 0.0);
                    double largo = dir.GetLength();
                    if (largo <= TOL) continue;

                    dir = dir.Normalize();
                    if (Math.Abs(dir.DotProduct(info.DirUpHoriz)) <= Math.Abs(dir.DotProduct(info.DirLateral))) continue;
                    if (largo < info.HorizLen * 0.3) continue;

                    if (CrearFrisoPorArista(a, b, centro, info)) creados++;
                }

                if (creados == 0) CrearTablerosLateralesRect(info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "CrearTablerosLaterales error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Vertical depth a side board must reach below the underside. Lining and runner
        /// thicknesses are measured perpendicular to the slope, so they are divided by cos to get a
        /// vertical depth, and the header thickness is added. With the defaults at 14 degrees,
        /// (0.0625 + 0.125) / 0.970 + 0.125 is about 0.318 ft. cos is held at 0.2 or more so steep
        /// slopes cannot inflate the value.
        /// </summary>
        private double CantoBajoElForro(InfoRampa info)
        {
            double cos = Math.Cos(info.SlopeAngle);
            if (cos < 0.2) cos = 0.2;
            return (_params.EspesorFondo + _params.EspesorSolera) / cos + _params.EspesorCabezal;
        }

        /// <summary>
        /// Builds one vertical board under an underside edge, from canto below the edge to
        /// AlturaLateral above it, thickened outward, then nails it to the lining. Returns false
        /// when the board cannot be written.
        /// </summary>
        private bool CrearFrisoPorArista(XYZ a, XYZ b, XYZ centro, InfoRampa info)
        {
            try
            {
                double espesor = Math.Max(_params.EspesorLateral, 0.005);
                double altura = Math.Max(_params.AlturaLateral, 0.1);
                double canto = CantoBajoElForro(info);

                XYZ dir = new XYZ(b.X - a.X, b.Y - a.Y, 0.0);
                if (dir.GetLength() <= TOL) return false;

                // Z crossed with the edge direction is one plan perpendicular; it is flipped when
                // it points toward the ramp center, so the board always thickens away from the
                // concrete.
                XYZ haciaFuera = XYZ.BasisZ.CrossProduct(dir.Normalize()).Normalize();
                XYZ medio = (a + b) * 0.5;
                XYZ desdeCentro = new XYZ(medio.X - centro.X, medio.Y - centro.Y, 0.0);
                if (desdeCentro.DotProduct(haciaFuera) < 0.0) haciaFuera = haciaFuera.Negate();

                XYZ p1 = new XYZ(a.X, a.Y, a.Z - canto);
                XYZ p2 = new XYZ(b.X, b.Y, b.Z - canto);
                XYZ p3 = new XYZ(b.X, b.Y, b.Z + altura);
                XYZ p4 = new XYZ(a.X, a.Y, a.Z + altura);
                Solid friso = EncofradoUtils.CrearSolidoDesde4Puntos(p1, p2, p3, p4, haciaFuera, espesor, _materialId);
                if (DS(friso, PiezaEncofrado.Tablon, "Friso",
                        DimensionesPieza.De(espesor, p1.DistanceTo(p2), p1.DistanceTo(p4))) == null)
                    return false;

                // Nails start on the board's outer face at mid-lining depth and point back inward,
                // through the board into the lining. Spacing is twice the plank width, with a
                // fixed minimum.
                XYZ offset = haciaFuera * espesor;
                XYZ clavoA = new XYZ(a.X, a.Y, a.Z - _params.EspesorFondo * 0.5) + offset;
                XYZ clavoB = new XYZ(b.X, b.Y, b.Z - _params.EspesorFondo * 0.5) + offset;
                double paso = Math.Max(_params.AnchoTablon * 2.0, 0.9842519685039368);
                ClavarJunta(RepartirSobre(clavoA, clavoB, paso, 40), haciaFuera.Negate(), espesor, _params.EspesorFondo, "Clavo Lateral-Fondo");
                return true;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Friso: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Fallback side boards at plus and minus half the width from the center line, following
        /// the straight low-to-high line. Lado -1 gives the L board and +1 the R board; each is
        /// thickened outward along lado times the lateral axis and nailed back inward.
        /// </summary>
        private void CrearTablerosLateralesRect(InfoRampa info)
        {
            try
            {
                double espesor = Math.Max(_params.EspesorLateral, 0.005);
                double altura = Math.Max(_params.AlturaLateral, 0.1);
                double mitad = info.Width / 2.0;
                double canto = CantoBajoElForro(info);

                foreach (int lado in new[] { -1, 1 })
                {
                    XYZ desplazamiento = info.DirLateral * (lado * mitad);
                    XYZ bajo = info.CenterLow + desplazamiento;
                    XYZ alto = info.CenterHigh + desplazamiento;
                    XYZ p1 = new XYZ(bajo.X, bajo.Y, info.ZLow - canto);
                    XYZ p2 = new XYZ(alto.X, alto.Y, info.ZHigh - canto);
                    XYZ p3 = new XYZ(alto.X, alto.Y, info.ZHigh + altura);
                    XYZ p4 = new XYZ(bajo.X, bajo.Y, info.ZLow + altura);
                    XYZ haciaFuera = info.DirLateral * (double)lado;

                    Solid tablero = EncofradoUtils.CrearSolidoDesde4Puntos(p1, p2, p3, p4, haciaFuera, espesor, _materialId);
                    if (DS(tablero, PiezaEncofrado.Tablon, "Lateral_" + (lado > 0 ? "R" : "L"),
                            DimensionesPieza.De(espesor, p1.DistanceTo(p2), p2.DistanceTo(p3))) == null)
                        continue;

                    XYZ offset = info.DirLateral * (lado * (mitad + espesor));
                    XYZ clavoA = new XYZ(info.CenterLow.X, info.CenterLow.Y, info.ZLow) + offset;
                    XYZ clavoB = new XYZ(info.CenterHigh.X, info.CenterHigh.Y, info.ZHigh) + offset;
                    double paso = Math.Max(_params.AnchoTablon * 2.0, 0.9842519685039368);
                    ClavarJunta(RepartirSobre(clavoA, clavoB, paso, 40), info.DirLateral * (double)(-lado), espesor, _params.EspesorFondo, "Clavo Lateral-Fondo");
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "CrearTablerosLaterales error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Places NumSoleras runners along the slope directly below the lining, spread evenly
        /// across the width minus one runner width. With 3 runners the lateral fractions are -0.5,
        /// 0 and 0.5, so the outer runners sit flush with the strip edges; a single runner is
        /// centered. Each runner is an oblique prism extruded along the downward normal by its
        /// thickness.
        /// </summary>
        private void CrearSolerasLongitudinales(InfoRampa info)
        {
            try
            {
                int numSoleras = Math.Max(1, _params.NumSoleras);
                double espesor = Math.Max(_params.EspesorSolera, 0.005);
                double ancho = Math.Max(_params.AnchoSolera, 0.005);
                double desnivel = info.ZHigh - info.ZLow;

                XYZ pendiente = (info.DirUpHoriz * info.HorizLen + XYZ.BasisZ * desnivel).Normalize();
                XYZ normal = pendiente.CrossProduct(info.DirLateral);
                normal = normal.GetLength() < TOL ? new XYZ(0.0, 0.0, -1.0) : normal.Normalize();
                if (normal.Z > 0.0) normal = -normal;
                // Offset from the concrete underside to the lining's lower face, measured along
                // the downward normal.
                XYZ bajoForro = normal * _params.EspesorFondo;

                for (int i = 0; i < numSoleras; i++)
                {
                    double frac = numSoleras <= 1 ? 0.0 : (double)i / (numSoleras - 1) - 0.5;
                    XYZ desplazamiento = info.DirLateral * (frac * Math.Max(0.0, info.Width - ancho));
                    XYZ inicio = info.CenterLow + desplazamiento + bajoForro;
                    XYZ fin = info.CenterHigh + desplazamiento + bajoForro;
                    if (inicio.DistanceTo(fin) < TOL) continue;

                    XYZ mitad = info.DirLateral * (ancho / 2.0);
                    XYZ p1 = inicio - mitad;
                    XYZ p2 = inicio + mitad;
                    XYZ p3 = fin + mitad;
                    XYZ p4 = fin - mitad;
                    Solid solera = EncofradoUtils.CrearPrismaOblicuo(p1, p2, p3, p4, normal, espesor, _materialId);

                    if (DS(solera, PiezaEncofrado.Solera, string.Format("Longitudinal_{0}", i + 1),
                            DimensionesPieza.De(espesor, p1.DistanceTo(p4), p1.DistanceTo(p2))) != null)
                    {
                        // Nail points are pulled back onto the underside line, so each nail
                        // crosses the lining first and then enters the runner.
                        XYZ clavoA = inicio - bajoForro;
                        XYZ clavoB = fin - bajoForro;
                        double paso = Math.Max(_params.AnchoTablon * 2.0, 0.9842519685039368);
                        ClavarJunta(RepartirSobre(clavoA, clavoB, paso, 40), normal, _params.EspesorFondo, espesor, "Clavo Fondo-Solera");
                    }
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "CrearSolerasLongitudinales error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Checks the formwork with the design routine, using an equivalent slab. Its perpendicular
        /// thickness is volume over sloped area, that is volume divided by plan area times cos; for
        /// example 120 ft³ over 12 by 5 ft at 14 degrees gives 2 times 0.970, about 1.94 ft. The
        /// results only add notes and warnings to the writer and never change the geometry. Any
        /// exception skips the check with a logged warning.
        /// </summary>
        private void AplicarDisenoACI(InfoRampa info, double volumenSolido)
        {
            if (info == null || info.HorizLen < TOL || info.Width < TOL) return;
            if (volumenSolido <= TOL) return;

            try
            {
                double areaPlanta = info.HorizLen * info.Width;
                if (areaPlanta <= TOL) return;

                double cos = Math.Cos(info.SlopeAngle);
                if (cos < 0.2) cos = 0.2;

                double espesorEquivalente = volumenSolido / areaPlanta * cos;
                // Post height is taken at mid-ramp, from the floor up to the average underside
                // height, with a fixed minimum.
                double alturaPuntal = Math.Max((info.ZLow + info.ZHigh) * 0.5 - info.FloorZ, 0.9842519685039368);

                SalidaDisenoFondo diseno = PuenteDisenoEncofrado.Fondo(new EntradaDisenoFondo
                {
                    AnchoVigaFt = info.Width,
                    PeraltVigaFt = espesorEquivalente,
                    EspesorFondoFt = _params.EspesorFondo,
                    CabezalDim1Ft = _params.EspesorCabezal,
                    CabezalDim2Ft = _params.AnchoCabezal,
                    PuntalDim1Ft = _params.SeccionPieLargo,
                    PuntalDim2Ft = _params.SeccionPieAncho,
                    AlturaPuntalFt = alturaPuntal,
                    RelacionDeflexion = 360.0
                });

                _writer.AdjuntarMemoria(diseno.Memoria);
                if (!diseno.PuntalCumple)
                    _writer.Advertir(Lang.Get(diseno.GobiernaPandeo ? "Encofra_Rampa_PiePandeo" : "Encofra_Rampa_PieAplastamiento"));
                if (!diseno.CabezalCumple)
                    _writer.Advertir(Lang.Get("Encofra_Rampa_CabezalFlexion"));

                // Post spacing is entered in plan, but headers are spaced along the slope, so the
                // spacing along the slope is plan spacing divided by cos; for example 2.95 ft at
                // 14 degrees is about 3.04 ft. It is compared with the allowable header spacing,
                // and the warning reports both in meters plus the equivalent thickness in
                // centimeters.
                double sepPendiente = _params.SeparacionPies / cos;
                if (diseno.SepCabezalesFt > TOL && sepPendiente > diseno.SepCabezalesFt + TOL)
                {
                    _writer.Advertir(string.Format(CultureInfo.CurrentCulture,
                        Lang.Get("Encofra_Rampa_SepPendienteFmt"),
                        sepPendiente / METER,
                        diseno.SepCabezalesFt / METER,
                        espesorEquivalente / METER * 100.0));
                }

                EncofradoUtils.Log(LOG_PREFIX,
                    string.Format("ACI rampa: θ={0:F1}°, ", info.SlopeAngle * 180.0 / Math.PI)
                    + string.Format("espesor equivalente={0:F1}cm, ", espesorEquivalente / METER * 100.0)
                    + string.Format("q={0:F1}kPa, sep. admisible={1:F2}m", diseno.CargaKPa, diseno.SepCabezalesFt / METER),
                    EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Diseño ACI omitido: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Height of a runner's lower face at a fraction along the ramp. The lining height is
        /// interpolated linearly from ZLow to ZHigh, then lining and runner thicknesses are turned
        /// into vertical depth by dividing by cos, held at 0.2 or more. Example: at fraction 0.5 of
        /// a ramp from 0 to 3 ft at 14 degrees, 1.5 - 0.1875 / 0.970 is about 1.307 ft.
        /// </summary>
        private double CaraInferiorSolera(InfoRampa info, double longFrac)
        {
            double zForro = info.ZLow + (info.ZHigh - info.ZLow) * longFrac;
            double cos = Math.Cos(info.SlopeAngle);
            if (cos < 0.2) cos = 0.2;
            return zForro - (_params.EspesorFondo + _params.EspesorSolera) / cos;
        }

        /// <summary>
        /// Horizontal header across the ramp at one post row. It is 0.2 ft longer than the strip
        /// width and AnchoCabezal wide along the slope, extruded upward by its thickness from
        /// zCabBase. When it is created, the runners are nailed onto its top.
        /// </summary>
        private void CrearCabezalTransversal(InfoRampa info, XYZ centerAlong, double zCabBase, int i)
        {
            try
            {
                double largo = info.Width + 0.2;
                XYZ mitadLat = info.DirLateral * (largo / 2.0);
                XYZ mitadLong = info.DirUpHoriz * (Math.Max(_params.AnchoCabezal, 0.05) / 2.0);
                XYZ centro = new XYZ(centerAlong.X, centerAlong.Y, zCabBase);
                XYZ p1 = centro - mitadLong - mitadLat;
                XYZ p2 = centro + mitadLong - mitadLat;
                XYZ p3 = centro + mitadLong + mitadLat;
                XYZ p4 = centro - mitadLong + mitadLat;

                Solid cabezal = EncofradoUtils.CrearPrismaOblicuo(
                    new XYZ(p1.X, p1.Y, zCabBase),
                    new XYZ(p2.X, p2.Y, zCabBase),
                    new XYZ(p3.X, p3.Y, zCabBase),
                    new XYZ(p4.X, p4.Y, zCabBase),
                    XYZ.BasisZ, _params.EspesorCabezal, _materialId);

                if (DS(cabezal, PiezaEncofrado.Cabezal, string.Format("Cabezal_{0}", i),
                        DimensionesPieza.De(_params.EspesorCabezal, _params.AnchoCabezal, largo)) != null)
                {
                    ClavarSoleraSobreCabezal(info, centerAlong, zCabBase + _params.EspesorCabezal);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Cabezal: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Uses the same lateral spread as CrearSolerasLongitudinales, so each nail lands on a
        /// runner. Points start one runner thickness above the header top and point straight down.
        /// </summary>
        private void ClavarSoleraSobreCabezal(InfoRampa info, XYZ centerAlong, double zTopCab)
        {
            if (!HayClavos) return;

            int numSoleras = Math.Max(1, _params.NumSoleras);
            var puntos = new List<XYZ>();
            for (int i = 0; i < numSoleras; i++)
            {
                double frac = numSoleras <= 1 ? 0.0 : (double)i / (numSoleras - 1) - 0.5;
                XYZ p = centerAlong + info.DirLateral * (frac * Math.Max(0.0, info.Width - _params.AnchoSolera));
                puntos.Add(new XYZ(p.X, p.Y, zTopCab + _params.EspesorSolera));
            }
            ClavarJunta(puntos, XYZ.BasisZ.Negate(), _params.EspesorSolera, _params.EspesorCabezal, "Clavo Solera-Cabezal");
        }

        /// <summary>
        /// Nail length is the smaller of the set length and the fastened thickness plus 85% of the
        /// receiving thickness, so nails stop inside the second piece. Example: a 0.25 ft nail
        /// through a 0.125 ft runner into a 0.125 ft header becomes 0.125 + 0.106, about 0.231 ft.
        /// Failures are logged and the joint is left without nails.
        /// </summary>
        private void ClavarJunta(IEnumerable<XYZ> puntos, XYZ haciaDentro, double espesorSujeta, double espesorApoyo, string subtipo)
        {
            if (!HayClavos || puntos == null || haciaDentro == null) return;
            if (haciaDentro.GetLength() <= TOL) return;

            try
            {
                double largo = Math.Min(_params.ClavoLargo, espesorSujeta + espesorApoyo * 0.85);
                if (largo <= TOL) return;
                EncofradoUtils.AgregarClavos(_writer, puntos, haciaDentro.Normalize(), largo,
                    _params.ClavoVuelo, _params.ClavoDiam, MaterialAcero, subtipo);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos " + subtipo + ": " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Returns n points at the centers of n equal segments from a to b, where n is the number
        /// of whole steps that fit, at least 1 and at most maximo. Example: 10 ft with step 1.5
        /// gives 6 points 1.667 ft apart, the first at 0.833 ft; a span shorter than one step still
        /// gets its midpoint. Returns empty for a null end, zero length or zero step.
        /// </summary>
        private static List<XYZ> RepartirSobre(XYZ a, XYZ b, double paso, int maximo = 40)
        {
            var puntos = new List<XYZ>();
            if (a == null || b == null) return puntos;

            double distancia = a.DistanceTo(b);
            if (distancia <= TOL || paso <= TOL) return puntos;

            int n = Math.Max(1, Math.Min((int)Math.Floor(distancia / paso), maximo));
            XYZ dir = (b - a).Normalize();
            for (int i = 0; i < n; i++)
                puntos.Add(a + dir * ((i + 0.5) * (distancia / n)));
            return puntos;
        }

        /// <summary>
        /// Box of dimAlong by dimLat by alto centered on centro, with its long axis on the plan
        /// part of along, or on X when along is vertical; returns null for any zero dimension.
        /// </summary>
        private Solid CrearBloqueOrientado(XYZ centro, XYZ along, double dimAlong, double dimLat, double alto)
        {
            if (alto <= TOL || dimAlong <= TOL || dimLat <= TOL) return null;

            XYZ eje = new XYZ(along.X, along.Y, 0.0);
            eje = eje.GetLength() <= TOL ? XYZ.BasisX : eje.Normalize();

            XYZ lateral = XYZ.BasisZ.CrossProduct(eje);
            if (lateral.GetLength() <= TOL) return null;
            lateral = lateral.Normalize();

            XYZ baseCentro = new XYZ(centro.X, centro.Y, centro.Z - alto * 0.5);
            XYZ p1 = baseCentro - eje * (dimAlong / 2.0) - lateral * (dimLat / 2.0);
            XYZ p2 = baseCentro + eje * (dimAlong / 2.0) - lateral * (dimLat / 2.0);
            XYZ p3 = p2 + lateral * dimLat;
            XYZ p4 = p1 + lateral * dimLat;
            return EncofradoUtils.CrearSolidoRectangular(p1, p2, p3, p4, alto, _materialId);
        }

        /// <summary>
        /// Places one post whose top is at zTop. The total height from floor to zTop is split by
        /// RepartirPie between post, sill and wedges, and the sill or wedge height is passed as
        /// zero when that part is not modeled. zPieDelPie returns the post's bottom, or zPiso when
        /// nothing is made, and the sill and wedges are added only after the post itself was
        /// written.
        /// </summary>
        private bool CrearPieConApoyo(XYZ xy, double zPiso, double zTop, InfoRampa info, int i, int j, out double zPieDelPie)
        {
            zPieDelPie = zPiso;
            double altura = zTop - zPiso;
            if (altura < TOL) return false;

            EncofradoApuntalamiento.RepartoPie reparto = EncofradoApuntalamiento.RepartirPie(
                altura,
                _params.ModelarDurmientes ? _params.DurmienteEspesor : 0.0,
                _params.ModelarCunas ? _params.CunaAlto : 0.0);
            if (reparto.AlturaPuntal < TOL) return false;

            double secX = Math.Max(_params.SeccionPieLargo, 0.005);
            double secY = Math.Max(_params.SeccionPieAncho, 0.005);
            zPieDelPie = zTop - reparto.AlturaPuntal;

            XYZ centro = new XYZ(xy.X, xy.Y, zTop - reparto.AlturaPuntal * 0.5);
            Solid pie = CrearBloqueOrientado(centro, info.DirUpHoriz, secX, secY, reparto.AlturaPuntal);
            if (pie == null) return false;
            if (DS(pie, PiezaEncofrado.PieDerecho, string.Format("PieDerecho_{0}_{1}", i, j),
                    DimensionesPieza.De(secX, secY, reparto.AlturaPuntal)) == null)
                return false;

            CrearApoyoDePie(xy, zPiso, info.DirUpHoriz, reparto, secX, secY);
            return true;
        }

        /// <summary>
        /// Stacks the support under a post: the sill on the floor, the wedges on the sill, then the
        /// toe nails. The sill is at least three post sections and 1.5 wedge lengths long and at
        /// least the post width wide, aligned with the slope direction.
        /// </summary>
        private void CrearApoyoDePie(XYZ xy, double zPiso, XYZ along, EncofradoApuntalamiento.RepartoPie reparto, double secX, double secY)
        {
            XYZ eje = new XYZ(along.X, along.Y, 0.0);
            eje = eje.GetLength() > TOL ? eje.Normalize() : XYZ.BasisX;

            if (reparto.HayDurmiente)
            {
                try
                {
                    double espesor = reparto.EspesorDurmiente;
                    double largo = Math.Max(_params.CunaLargo * 1.5, secX * 3.0);
                    double ancho = Math.Max(_params.DurmienteAncho, secY);
                    XYZ centro = new XYZ(xy.X, xy.Y, zPiso + espesor * 0.5);
                    Solid durmiente = CrearBloqueOrientado(centro, eje, largo, ancho, espesor);
                    DS(durmiente, PiezaEncofrado.Solera, "Durmiente", DimensionesPieza.De(espesor, ancho, largo));
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Durmiente: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }

            if (reparto.HayCunas)
                CrearCunaDoble(new XYZ(xy.X, xy.Y, zPiso + reparto.EspesorDurmiente), eje, Math.Max(secX, secY), reparto.AlturaCunas);

            ClavarPieAlDurmiente(xy, zPiso, eje, reparto, secX);
        }

        /// <summary>
        /// Two toe nails on opposite faces of the post along the slope, half a section above the
        /// post's base, each aimed inward and down at 45 degrees into the sill; skipped when no
        /// sill is modeled.
        /// </summary>
        private void ClavarPieAlDurmiente(XYZ xy, double zPiso, XYZ nT, EncofradoApuntalamiento.RepartoPie reparto, double secX)
        {
            if (!HayClavos || !reparto.HayDurmiente) return;

            double zBasePie = zPiso + reparto.EspesorDurmiente + reparto.AlturaCunas;
            double alturaClavo = secX * 0.5;
            foreach (double lado in new[] { 1.0, -1.0 })
            {
                XYZ punto = new XYZ(
                    xy.X + nT.X * (lado * secX * 0.5),
                    xy.Y + nT.Y * (lado * secX * 0.5),
                    zBasePie + alturaClavo);
                ClavarJunta(new[] { punto }, (nT * -lado - XYZ.BasisZ).Normalize(), secX * 0.7, reparto.EspesorDurmiente, "Clavo Pie-Durmiente");
            }
        }

        /// <summary>
        /// Builds the wedge pair as two triangular prisms that split a largo by alto box along its
        /// diagonal. The lower one uses the start, end and upper end corners, the upper one the
        /// start, upper end and upper start corners. Both are extruded across by ancho from one
        /// side, so the pair stays centered on centro.
        /// </summary>
        private void CrearCunaDoble(XYZ centro, XYZ along, double ancho, double alto)
        {
            try
            {
                double largo = _params.CunaLargo;
                if (largo <= TOL || ancho <= TOL || alto <= TOL) return;

                XYZ lateral = along.CrossProduct(XYZ.BasisZ);
                if (lateral.IsZeroLength()) return;
                lateral = lateral.Normalize();

                XYZ mitadLat = lateral * (ancho * 0.5);
                XYZ inicio = centro - along * (largo * 0.5) - mitadLat;
                XYZ fin = centro + along * (largo * 0.5) - mitadLat;
                XYZ inicioAlto = new XYZ(inicio.X, inicio.Y, inicio.Z + alto);
                XYZ finAlto = new XYZ(fin.X, fin.Y, fin.Z + alto);

                DimensionesPieza dims = DimensionesPieza.De(alto, ancho, largo);
                CrearPrismaTriangular(inicio, fin, finAlto, lateral, ancho, dims, "Cuña Inferior");
                CrearPrismaTriangular(inicio, finAlto, inicioAlto, lateral, ancho, dims, "Cuña Superior");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Cuña: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private void CrearPrismaTriangular(XYZ v1, XYZ v2, XYZ v3, XYZ dir, double distancia, DimensionesPieza dims, string subtipo)
        {
            try
            {
                CurveLoop triangulo = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(v1, v2),
                    Line.CreateBound(v2, v3),
                    Line.CreateBound(v3, v1)
                });
                var opciones = new SolidOptions(_materialId, ElementId.InvalidElementId);
                Solid prisma = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { triangulo }, dir, distancia, opciones);
                DS(prisma, PiezaEncofrado.Cuna, subtipo, dims);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Cuña (" + subtipo + "): " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Lays posts in a grid of rows along the slope and lines across it. Example: a 12 ft ramp
        /// with 2.95 ft spacing gives ceil(4.06) = 5 rows at fractions 0.1, 0.3 up to 0.9; the tiny
        /// subtraction keeps an exact multiple, such as twice the spacing, at 2 rows. With 3 lines
        /// the posts sit at lateral fractions -0.5, 0 and 0.5, so the outer lines fall on the strip
        /// edges; at least two lines are always used.
        /// </summary>
        private void CrearPiesDerechos(InfoRampa info)
        {
            try
            {
                double anchoPie = Math.Max(_params.SeccionPieAncho, 0.005);
                double separacion = Math.Max(_params.SeparacionPies, 0.3);
                double zPiso = info.FloorZ;
                int nLong = Math.Max(1, (int)Math.Ceiling(info.HorizLen / separacion - 1e-09));
                int nTrans = Math.Max(2, _params.NumFilasPies);

                var grid = new Dictionary<(int, int), XYZ>();
                var alturas = new Dictionary<(int, int), double>();

                for (int h = 0; h < nLong; h++)
                {
                    double frac = (h + 0.5) / nLong;
                    XYZ centro = info.CenterLow + info.DirUpHoriz * (frac * info.HorizLen);

                    // Takes the lowest runner underside over the header's width along the slope
                    // (its center and both edges), so the flat header clears the sloped runners
                    // across its whole width.
                    double zSolera = double.MaxValue;
                    foreach (double off in new[] { -0.5, 0.0, 0.5 })
                    {
                        double q = frac + off * _params.AnchoCabezal / Math.Max(info.HorizLen, TOL);
                        q = Math.Max(0.0, Math.Min(1.0, q));
                        zSolera = Math.Min(zSolera, CaraInferiorSolera(info, q));
                    }
                    if (zSolera == double.MaxValue) continue;

                    double zCabezal = zSolera - _params.EspesorCabezal;
                    // Rows with less than 0.2 ft between header and floor get neither posts nor a
                    // header.
                    if (zCabezal - zPiso < 0.2) continue;

                    for (int t = 0; t < nTrans; t++)
                    {
                        double u = nTrans <= 1 ? 0.0 : (double)t / (nTrans - 1) - 0.5;
                        XYZ xy = centro + info.DirLateral * (u * info.Width);

                        if (!CrearPieConApoyo(xy, zPiso, zCabezal, info, h, t, out double zPie)) continue;

                        grid[(h, t)] = new XYZ(xy.X, xy.Y, zPie);
                        alturas[(h, t)] = zCabezal - zPie;
                        // The nail point is on the header's top face, under the runners, and the
                        // nail is driven down through the header into the post head.
                        ClavarJunta(new[] { new XYZ(xy.X, xy.Y, zSolera) }, XYZ.BasisZ.Negate(),
                            _params.EspesorCabezal, anchoPie, "Clavo Cabezal-Pie");
                    }

                    // The header is placed after the row's posts, even when none of them could be
                    // made.
                    CrearCabezalTransversal(info, centro, zCabezal, h);
                }

                if (_params.ColocarTornapuntas && grid.Count >= 2)
                    CrearTornapuntasRampa(grid, alturas, info, nLong, nTrans);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "CrearPiesDerechos error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Braces the posts along each lateral line. Between rows h and h+1 it adds two crossing
        /// diagonals, each from a point on one post down to the other post's base. That point sits
        /// at the lesser of AlturaTornapunta and 85% of the post's height, and pairs with a missing
        /// post are skipped.
        /// </summary>
        private void CrearTornapuntasRampa(Dictionary<(int, int), XYZ> grid, Dictionary<(int, int), double> alturas,
            InfoRampa info, int nLong, int nTrans)
        {
            try
            {
                double espesor = Math.Max(_params.EspesorTornapunta, 0.03);
                double alturaMax = Math.Max(_params.AlturaTornapunta, 0.4);

                for (int t = 0; t < nTrans; t++)
                {
                    for (int h = 0; h < nLong - 1; h++)
                    {
                        if (!grid.TryGetValue((h, t), out XYZ pieA)) continue;
                        if (!grid.TryGetValue((h + 1, t), out XYZ pieB)) continue;
                        if (!alturas.TryGetValue((h, t), out double alturaA)) continue;
                        if (!alturas.TryGetValue((h + 1, t), out double alturaB)) continue;

                        XYZ altoA = pieA + new XYZ(0.0, 0.0, Math.Min(alturaMax, alturaA * 0.85));
                        XYZ altoB = pieB + new XYZ(0.0, 0.0, Math.Min(alturaMax, alturaB * 0.85));
                        CrearDiagonal(altoA, pieB, info.DirLateral, espesor, string.Format("Tornapunta_{0}_{1}_AB", h, t));
                        CrearDiagonal(altoB, pieA, info.DirLateral, espesor, string.Format("Tornapunta_{0}_{1}_BA", h, t));
                    }
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Tornapuntas error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Square brace, thick by thick, from top to bot. Its cross-section axes are built from
        /// wRef and the brace direction, so a direction parallel to wRef, or a length under 0.25
        /// ft, produces nothing. Each end gets one nail that starts half a thickness beyond that
        /// end and points back along the brace.
        /// </summary>
        private void CrearDiagonal(XYZ top, XYZ bot, XYZ wRef, double thick, string nombre)
        {
            try
            {
                XYZ vector = bot - top;
                double largo = vector.GetLength();
                if (largo < 0.25) return;

                XYZ dir = vector / largo;
                XYZ ejeA = wRef.CrossProduct(dir);
                if (ejeA.GetLength() < TOL) return;
                ejeA = ejeA.Normalize();
                XYZ ejeB = ejeA.CrossProduct(dir).Normalize();

                double mitad = thick * 0.5;
                Solid diagonal = EncofradoUtils.CrearPrismaOblicuo(
                    top + ejeA * mitad + ejeB * mitad,
                    top - ejeA * mitad + ejeB * mitad,
                    top - ejeA * mitad - ejeB * mitad,
                    top + ejeA * mitad - ejeB * mitad,
                    dir, largo, _materialId);

                if (DS(diagonal, PiezaEncofrado.Tornapunta, nombre, DimensionesPieza.De(thick, thick, largo)) != null)
                {
                    foreach (var (extremo, haciaDentro) in new[] { (top, dir), (bot, -dir) })
                    {
                        ClavarJunta(new[] { extremo - haciaDentro * (thick * 0.5) }, haciaDentro, thick,
                            _params.SeccionPieLargo, "Clavo Tornapunta-Pie");
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "ApplyEncofradoRampaEventHandler.CrearDiagonal", ex);
            }
        }

        private void MostrarResumen(int procesadas, int reemplazadas)
        {
            EncofradoUtils.Log(LOG_PREFIX, string.Format("Completado: {0} piezas", _writer.Total), EncofradoUtils.LogLevel.Info);
            _writer.Informar(LOG_PREFIX, procesadas, _elementContexts.Count, reemplazadas);
        }

        /// <summary>
        /// Formwork inputs already converted to Revit's internal feet; the counts are plain
        /// integers.
        /// </summary>
        public class ParametrosRampa
        {
            public double EspesorFondo { get; set; }
            public double AnchoTablon { get; set; }
            public double EspesorLateral { get; set; }
            public double AlturaLateral { get; set; }
            public double EspesorSolera { get; set; }
            public double AnchoSolera { get; set; }
            public int NumSoleras { get; set; }
            public double SeccionPieLargo { get; set; }
            public double SeccionPieAncho { get; set; }
            public double SeparacionPies { get; set; }
            public int NumFilasPies { get; set; }
            public double EspesorCabezal { get; set; }
            public double AnchoCabezal { get; set; }
            public bool ColocarTornapuntas { get; set; }
            public double EspesorTornapunta { get; set; }
            public double AlturaTornapunta { get; set; }
            public bool ModelarDurmientes { get; set; }
            public bool ModelarCunas { get; set; }
            public double DurmienteEspesor { get; set; }
            public double DurmienteAncho { get; set; }
            public double CunaAlto { get; set; }
            public double CunaLargo { get; set; }
            public double ClavoDiam { get; set; }
            public double ClavoLargo { get; set; }
            public double ClavoVuelo { get; set; }

            /// <summary>
            /// Defaults in feet. They match what FromDictionary produces from its own fallback
            /// values; for example 0.75 times INCH is 0.0625 ft.
            /// </summary>
            public static ParametrosRampa Default() => new ParametrosRampa
            {
                EspesorFondo = 0.0625,
                AnchoTablon = 0.75,
                EspesorLateral = 0.0625,
                AlturaLateral = 1.0,
                EspesorSolera = 0.125,
                AnchoSolera = 0.29166666666666663,
                NumSoleras = 3,
                SeccionPieLargo = 0.29166666666666663,
                SeccionPieAncho = 0.29166666666666663,
                SeparacionPies = 2.9527559055118107,
                NumFilasPies = 3,
                EspesorCabezal = 0.125,
                AnchoCabezal = 0.29166666666666663,
                ColocarTornapuntas = true,
                EspesorTornapunta = 0.125,
                AlturaTornapunta = 2.6246719160104988,
                ModelarDurmientes = true,
                ModelarCunas = true,
                DurmienteEspesor = 0.16666666666666666,
                DurmienteAncho = 0.6666666666666666,
                CunaAlto = 0.13123359580052493,
                CunaLargo = 0.6561679790026247,
                ClavoDiam = 0.01125,
                ClavoLargo = 0.25,
                ClavoVuelo = 0.03280839895013123
            };

            /// <summary>
            /// Reads user inputs with mixed units: most lengths in inches, post spacing and brace
            /// height in meters, and wedge sizes and nail projection in centimeters, all converted
            /// to feet. Missing keys fall back to the same defaults. Numbers use the invariant
            /// culture, so a string such as "0.9" parses the same in any locale. Counts are
            /// truncated to int, so 3.7 becomes 3, and an unconvertible value throws to the caller.
            /// </summary>
            public static ParametrosRampa FromDictionary(Dictionary<string, object> d)
            {
                ParametrosRampa p = Default();
                if (d.Count == 0) return p;

                double ReadDouble(string k, double def) =>
                    d.TryGetValue(k, out object v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : def;

                bool ReadBool(string k, bool def) =>
                    d.TryGetValue(k, out object v) ? Convert.ToBoolean(v) : def;

                p.EspesorFondo = ReadDouble("EspesorFondo", 0.75) * INCH;
                p.AnchoTablon = ReadDouble("AnchoTablon", 9.0) * INCH;
                p.EspesorLateral = ReadDouble("EspesorLateral", 0.75) * INCH;
                p.AlturaLateral = ReadDouble("AlturaLateral", 12.0) * INCH;
                p.EspesorSolera = ReadDouble("EspesorSolera", 1.5) * INCH;
                p.AnchoSolera = ReadDouble("AnchoSolera", 3.5) * INCH;
                p.NumSoleras = (int)ReadDouble("NumSoleras", 3.0);
                p.SeccionPieLargo = ReadDouble("SeccionPieLargo", 3.5) * INCH;
                p.SeccionPieAncho = ReadDouble("SeccionPieAncho", 3.5) * INCH;
                p.SeparacionPies = ReadDouble("SeparacionPies", 0.9) * METER;
                p.NumFilasPies = (int)ReadDouble("NumFilasPies", 3.0);
                p.EspesorCabezal = ReadDouble("EspesorCabezal", 1.5) * INCH;
                p.AnchoCabezal = ReadDouble("AnchoCabezal", 3.5) * INCH;
                p.ColocarTornapuntas = ReadBool("ColocarTornapuntas", true);
                p.EspesorTornapunta = ReadDouble("EspesorTornapunta", 1.5) * INCH;
                p.AlturaTornapunta = ReadDouble("AlturaTornapunta", 0.8) * METER;
                p.ModelarDurmientes = ReadBool("ModelarDurmientes", true);
                p.ModelarCunas = ReadBool("ModelarCunas", true);
                p.DurmienteEspesor = ReadDouble("DurmienteEspesorIn", 2.0) * INCH;
                p.DurmienteAncho = ReadDouble("DurmienteAnchoIn", 8.0) * INCH;
                p.CunaAlto = ReadDouble("CunaAltoCm", 4.0) / 100.0 * METER;
                p.CunaLargo = ReadDouble("CunaLargoCm", 20.0) / 100.0 * METER;
                p.ClavoDiam = ReadDouble("ClavoDiam", 0.135) * INCH;
                p.ClavoLargo = ReadDouble("ClavoLargo", 3.0) * INCH;
                p.ClavoVuelo = ReadDouble("ClavoVueloCm", 1.0) / 100.0 * METER;
                return p;
            }
        }

        /// <summary>
        /// Slope frame of one ramp underside, in host model coordinates and feet. DirUpHoriz is the
        /// unit plan direction going uphill and DirLateral the unit plan direction across the ramp.
        /// CenterLow and CenterHigh are the center-line points at the low and high ends, HorizLen
        /// and Width the plan length and width, and FloorZ the elevation the posts stand on.
        /// </summary>
        private class InfoRampa
        {
            public Face BottomFace;
            public XYZ DownNormal;
            public XYZ DirUpHoriz;
            public XYZ DirLateral;
            public double SlopeAngle;
            public double HorizLen;
            public double Width;
            public double ZLow;
            public double ZHigh;
            public XYZ CenterLow;
            public XYZ CenterHigh;
            public double FloorZ;
        }
    }
}
