/*
 * Builds the formwork under floor slabs as model pieces that can be quantified. A caller on the UI
 * side stores the slabs and the parsed options, then raises an external event; Revit later calls
 * Execute, which does all the work inside one transaction. For each slab a SlabRef frame is
 * derived (origin, board and joist directions, extents, outer polygon and holes), and every layer
 * is laid out against it from the top down: bottom boards, joists, props with heads, sole plates
 * and wedges, bracing and cross-bracing, edge forms, nails and optional bricks. Every piece passes
 * through a shared EncofradoWriter, which creates and counts pieces, trims them and replaces
 * earlier ones before commit. Prop centres, joist segments and head solids are kept across slabs
 * so later steps and later slabs can reuse or avoid them, which makes the order of calls in
 * ProcesarLosa matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;
using Diagnostics2;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Implements IExternalEventHandler so that model edits run in Revit's API context.
    /// EjecutarEncofrado only stages the state and Execute consumes it. The same instance is reused
    /// between runs, so all per-run state lives in fields that EjecutarEncofrado and ExecuteInterno
    /// overwrite or reset.
    /// </summary>
    public class ApplyEncofradoLosaEventHandler : IExternalEventHandler
    {
        private const string LOG_PREFIX               = "[Encofra - Losa Handler]";
        private const string TRANSACTION_NAME         = "Encofrado Losa Enterprise";
        /// <summary>
        /// Width of the narrow board laid along the first and the last edge of a hollow-block slab,
        /// outside the regular board stations.
        /// </summary>
        private const double EDGE_STRIP               = 0.15;
        /// <summary>
        /// Distance that each brick reference line sits back from its board centre, measured
        /// against NormalTablas.
        /// </summary>
        private const double LADRILLO_OFF             = 0.2;
        /// <summary>
        /// Extra distance, beyond half a board width, at which the closing brick reference line
        /// sits after the last board.
        /// </summary>
        private const double GAP_LADRILLO_VIGUETA     = 0.32808398950131235;
        private const double DIAGONAL_INSET           = 0.25;
        /// <summary>
        /// Distance by which every bracing run is extended past both ends of its joist line or prop
        /// line.
        /// </summary>
        private const double EXTEND_REF               = 0.25;

        /// <summary>
        /// Must be injected through SetExternalEvent before EjecutarEncofrado. When it is null,
        /// staging reports an error and clears the busy flag.
        /// </summary>
        private ExternalEvent                        _externalEvent;
        private Document                              _document;
        /// <summary>
        /// Slabs of the current run. Each context holds either a host element or an element seen
        /// through a link, whose geometry must be transformed.
        /// </summary>
        private List<LinkedElementContext> _slabContexts;
        /// <summary>
        /// Parsed options of the current run. AplicarDisenoACI may overwrite DistanciaSoleras on
        /// this object, so it is rebuilt from the dictionary on every run.
        /// </summary>
        private ParametrosLosa                        _parametros;
        /// <summary>
        /// Its negation becomes the writer's RespetarModelo flag.
        /// </summary>
        private bool                                  _completo;
        /// <summary>
        /// Wood material, fetched inside the transaction. Every solid uses it unless a piece passes
        /// another material.
        /// </summary>
        private ElementId                             _materialId = ElementId.InvalidElementId;
        /// <summary>
        /// Steel material for nails. MaterialAcero falls back to the wood material while this stays
        /// invalid.
        /// </summary>
        private ElementId                             _materialAceroId = ElementId.InvalidElementId;
        private ElementId                             _categoryId;
        /// <summary>
        /// Created once per transaction in ExecuteInterno. Every piece goes through it, so counts,
        /// warnings and the replacement of earlier pieces stay consistent.
        /// </summary>
        private EncofradoWriter                       _writer;
        /// <summary>
        /// Busy flag: 0 when idle and 1 while a run is staged or executing. EjecutarEncofrado sets
        /// it with Interlocked; it is cleared in Execute's finally block, or during staging when
        /// staging fails.
        /// </summary>
        private int                                   _ocupado;
        /// <summary>
        /// Cap on the number of nails along any one line. It also bounds the number of groups in
        /// RepartirEnTramo and ClavarFrisoAlFondo.
        /// </summary>
        private const int                             MAX_CLAVOS_POR_LINEA = 60;

        /// <summary>
        /// Bounding boxes of the host columns and walls, gathered once per run. A prop whose square
        /// footprint touches any of them is not placed.
        /// </summary>
        private List<BoundingBoxXYZ>                  _obstaculosBB;

        /// <summary>
        /// Bottom elevation of the slab being processed. PuntalesSobreTramo filters by it so that
        /// props of other slabs at other levels are not picked up.
        /// </summary>
        private double                                _cotaFondoActual;

        /// <summary>
        /// Plan centres of every prop placed this run, with Z at the slab bottom.
        /// CrearPuntalesCunasUniones fills it; bracing nails and cross-braces read it afterwards,
        /// and it also stops a second prop being placed on the same spot when slabs overlap.
        /// </summary>
        private List<XYZ>          _centrosPuntales;
        /// <summary>
        /// Joist segments from all slabs of the run, stored before bevelling. A new joist at the
        /// same level that is collinear with one of these and overlaps it is not created again.
        /// </summary>
        private List<Tuple<XYZ, XYZ>> _segSolerasGlobal;
        /// <summary>
        /// Head solids of the props created so far. RestarCabezales cuts them out of bracing runs,
        /// so props must be built before CrearRefuerzos runs.
        /// </summary>
        private List<Solid>        _solidosCabezales;

        /// <summary>
        /// Shorthand for creating a piece through the writer. Callers treat a null result as a
        /// piece that was not created and then skip the nails or bookkeeping that depend on it.
        /// </summary>
        private DirectShape DS(Solid s, PiezaEncofrado pieza, string subtipo = null,
            DimensionesPieza? dims = null, ElementId materialOverride = null)
            => _writer.Crear(s, pieza, subtipo, dims, materialOverride);

        /// <summary>
        /// Reports the length of a possibly cut solid as its volume divided by its cross-section,
        /// so bracing trimmed by prop heads is quantified by the material left. For example, a
        /// volume of 0.5 with a 0.1 by 0.5 section gives a length of 10. A null solid, or a section
        /// of 0.0001 or less, gives a length of 0.
        /// </summary>
        private static DimensionesPieza DimsPorVolumen(Solid s, double espesor, double altura)
        {
            double deseada = espesor * altura;
            double longitud = s != null && deseada > 0.0001 ? s.Volume / deseada : 0;
            return DimensionesPieza.De(espesor, altura, longitud);
        }

        /// <summary>
        /// Nail material: the steel material when one exists, otherwise the wood material.
        /// </summary>
        private ElementId MaterialAcero =>
            _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;

        /// <summary>
        /// Nails are placed only when the option is on and both the diameter and the length are
        /// positive. ClavarPuntal checks the same conditions itself.
        /// </summary>
        private bool HayClavos =>
            _parametros.ColocarPernos && _parametros.ClavoDiam > 0.0001 && _parametros.ClavoLargo > 0.0001;

        // Reparte puntos en una línea continua, equiespaciados a no menos de `paso` entre ejes
        // y sin superar un tope por tramo.
        private List<XYZ> RepartirEnTramo(XYZ desde, XYZ hasta, double zEntrada, double paso)
        {
            var nodos = new List<XYZ>();
            double dx = hasta.X - desde.X, dy = hasta.Y - desde.Y;
            double longitud = Math.Sqrt(dx * dx + dy * dy);
            if (longitud <= 0.0001 || paso <= 0.0001) return nodos;

            // The number of groups is how many whole steps fit in the length, at least one and at
            // most the cap, and each point sits in the middle of its share. A 3.0 ft line with a
            // 1.0 ft step gives t = 0.5, 1.5 and 2.5. A 0.7 ft line still gets one point, at 0.35.
            int grupos = Math.Max(1, Math.Min((int)Math.Floor(longitud / paso), MAX_CLAVOS_POR_LINEA));
            double ux = dx / longitud, uy = dy / longitud;
            for (int g = 0; g < grupos; g++)
            {
                double t = (g + 0.5) * (longitud / grupos);
                nodos.Add(new XYZ(desde.X + ux * t, desde.Y + uy * t, zEntrada));
            }

            return nodos;
        }

        /// <summary>
        /// Nails a bracing run to each prop found along it. Prop centres within reach of the line
        /// are projected onto it at mid-depth of the bracing and driven sideways, perpendicular to
        /// the run in plan. Needs _centrosPuntales to be already filled by
        /// CrearPuntalesCunasUniones for the current slab level.
        /// </summary>
        private void ClavarArriostreAPuntales(XYZ desde, XYZ hasta, double anchoRef, double espRef)
        {
            if (!HayClavos || _centrosPuntales == null) return;
            try
            {
                double dx = hasta.X - desde.X, dy = hasta.Y - desde.Y;
                double longitud = Math.Sqrt(dx * dx + dy * dy);
                if (longitud <= 0.0001) return;

                double ux = dx / longitud, uy = dy / longitud;
                // Nail penetration is capped by the nail length and by the bracing thickness plus
                // three quarters of its depth.
                double nodoSobreCabezal = Math.Min(_parametros.ClavoLargo, espRef + anchoRef * 0.75);

                // The search half-width around the line is the larger prop plan dimension, so a
                // prop counts when its centre lies at most that far to either side.
                double celdaMin = Math.Max(_parametros.LargoPuntales, _parametros.AnchoSoleras);
                double zEntrada = desde.Z + anchoRef * 0.5;
                var nodos = new List<XYZ>();
                foreach (XYZ centro in PuntalesSobreTramo(desde, hasta, celdaMin))
                {
                    double s = (centro.X - desde.X) * ux + (centro.Y - desde.Y) * uy;
                    nodos.Add(new XYZ(desde.X + ux * s, desde.Y + uy * s, zEntrada));
                    // Points arrive sorted along the line, so when the cap is reached the kept
                    // points are the ones nearest the start.
                    if (nodos.Count >= MAX_CLAVOS_POR_LINEA) break;
                }
                if (nodos.Count == 0) return;

                EncofradoUtils.AgregarClavos(_writer, nodos, new XYZ(-uy, ux, 0),
                    nodoSobreCabezal, _parametros.ClavoVuelo, _parametros.ClavoDiam,
                    MaterialAcero, "Clavo Arriostre");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos de arriostre: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Nails an edge form to the boards beneath it. Points are spread evenly along the form's
        /// base line and pushed outward by one board thickness, and the nails are driven back
        /// toward the slab.
        /// </summary>
        private void ClavarFrisoAlFondo(XYZ desde, XYZ hasta, XYZ haciaAfuera, double zBase)
        {
            if (!HayClavos) return;
            try
            {
                double espFondo   = _parametros.EspesorTablas;
                // Nail spacing is twice the board width, but never less than the fixed floor given
                // as the second argument.
                double separacion = Math.Max(_parametros.AnchoTablas * 2.0, 0.9842519685039368);
                // Penetration is capped at two and a half board thicknesses, or at the nail length
                // if that is shorter.
                double nodoEnFriso = Math.Min(_parametros.ClavoLargo, espFondo * 2.5);

                XYZ salida   = haciaAfuera.Normalize();
                XYZ haciaVan = salida.Negate();
                double dx = hasta.X - desde.X, dy = hasta.Y - desde.Y;
                double longitud = Math.Sqrt(dx * dx + dy * dy);
                if (longitud <= 0.0001) return;
                int grupos = Math.Max(1, Math.Min((int)Math.Floor(longitud / separacion), MAX_CLAVOS_POR_LINEA));
                double ux = dx / longitud, uy = dy / longitud;
                // Nails sit half a board thickness above the base level that is passed in.
                double z = zBase + espFondo * 0.5;
                var nodos = new List<XYZ>(grupos);
                for (int g = 0; g < grupos; g++)
                {
                    double t = (g + 0.5) * (longitud / grupos);
                    XYZ puntoMedio = new XYZ(desde.X + ux * t, desde.Y + uy * t, z);
                    nodos.Add(puntoMedio + salida * espFondo);
                }

                EncofradoUtils.AgregarClavos(_writer, nodos, haciaVan, nodoEnFriso,
                    _parametros.ClavoVuelo, _parametros.ClavoDiam,
                    MaterialAcero, "Clavo Friso");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos de friso: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Runs the formwork design once per run, before any slab is processed, with the thickest
        /// selected slab as the governing depth. The design report is attached to the writer, and
        /// failed checks become warnings. With UsarCalculoACI on, the computed head spacing
        /// replaces DistanciaSoleras, which CrearSoleras reads later. Any failure is only logged
        /// and leaves the parameters untouched.
        /// </summary>
        private void AplicarDisenoACI()
        {
            try
            {
                double espesorLosa = EspesorLosaGobernanteFt();
                // When no slab gives a usable thickness, there is no design and there are no
                // warnings.
                if (espesorLosa <= 0.0001) return;

                // A prop height of zero falls back to the fixed default, so the buckling check
                // still has a length to work with.
                double alturaPuntal =
                    _parametros.AlturaPuntales > 0.0001 ? _parametros.AlturaPuntales : 8.202099737532807;

                // The slab depth is the governing thickness and the board width is the loaded
                // strip width. Joists fill the role of heads, props take the joist width as their
                // second dimension, and the deflection limit is span/360.
                SalidaDisenoFondo diseno = PuenteDisenoEncofrado.Fondo(new EntradaDisenoFondo
                {
                    AnchoVigaFt         = _parametros.AnchoTablas,
                    PeraltVigaFt        = espesorLosa,
                    EspesorFondoFt      = _parametros.EspesorTablas,
                    CabezalDim1Ft       = _parametros.EspesorSoleras,
                    CabezalDim2Ft       = _parametros.AnchoSoleras,
                    PuntalDim1Ft        = _parametros.LargoPuntales,
                    PuntalDim2Ft        = _parametros.AnchoSoleras,
                    AlturaPuntalFt      = alturaPuntal,
                    RelacionDeflexion   = 360.0,
                    DensidadKgM3        = _parametros.DensidadKgM3,
                    PesoEncofradoKPa    = _parametros.PesoEncofradoKPa,
                    SobrecargaObraKPa   = _parametros.SobrecargaObraKPa
                });

                _writer.AdjuntarMemoria(diseno.Memoria);
                if (!diseno.PuntalCumple)
                    _writer.Advertir(Lang.Get(diseno.GobiernaPandeo ? "Encofra_Losa_PiePandeo" : "Encofra_Losa_PieAplastamiento"));
                if (!diseno.CabezalCumple) _writer.Advertir(Lang.Get("Encofra_Losa_SoleraFlexion"));

                if (_parametros.UsarCalculoACI && diseno.SepCabezalesFt > 0.0001)
                {
                    // The run's joist spacing is overwritten only when the design returns a
                    // positive value.
                    _parametros.DistanciaSoleras = diseno.SepCabezalesFt;
                    EncofradoUtils.Log(LOG_PREFIX,
                        $"Modo cálculo ACI: soleras@{diseno.SepCabezalesFt:F2}ft, q={diseno.CargaKPa:F1}kPa",
                        EncofradoUtils.LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Diseño ACI omitido: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Takes the vertical extent of each slab's bounding box, transformed first for linked
        /// slabs, and returns the largest. Returns 0 when no slab has a box. A slab that throws is
        /// logged and skipped.
        /// </summary>
        private double EspesorLosaGobernanteFt()
        {
            double espesor = 0.0;
            foreach (LinkedElementContext ctx in _slabContexts)
            {
                if (ctx?.Element == null) continue;
                try
                {
                    BoundingBoxXYZ bb = ctx.Element.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (ctx.IsLinked) bb = ctx.TransformBBox(bb);
                    double e = bb.Max.Z - bb.Min.Z;
                    if (e > espesor) espesor = e;
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoLosaEventHandler.EspesorLosaGobernanteFt", ex); }
            }
            return espesor;
        }

        /// <summary>
        /// Adds cross-braces between consecutive props along each joist line, alternating their
        /// direction so that successive braces form a zigzag. Each brace runs from near the foot of
        /// one prop to near the top of the next, inset at both ends by 12% of the prop height; with
        /// an 8 ft prop the inset is 0.96 ft. A line with fewer than two props gets no braces.
        /// </summary>
        private void CrearCrucetas(SlabRef sr,
            List<Tuple<XYZ, XYZ>> soleraLineRefs, double altPunt)
        {
            if (!_parametros.ModelarCruceta || soleraLineRefs == null) return;
            if (_parametros.CrucetaEspesor <= 0.0001) return;

            try
            {
                // Top of the props, which sits below both the boards and the joist.
                double topeCabezal    = sr.ZBot - _parametros.EspesorTablas - _parametros.EspesorSoleras;
                double zPieChica = topeCabezal - altPunt;
                double zPieGrande  = topeCabezal;
                double esp      = altPunt * 0.12;

                double anchoPunt = Math.Max(_parametros.LargoPuntales, _parametros.AnchoSoleras);
                int contCruc = 0;

                foreach (var sr2 in soleraLineRefs)
                {
                    // Only props already registered at the current level and lying on this joist
                    // line are used, so props must be placed first.
                    List<XYZ> centros = PuntalesSobreTramo(sr2.Item1, sr2.Item2, anchoPunt);
                    if (centros.Count < 2) continue;

                    XYZ dir4 = Normalizar(sr2.Item2 - sr2.Item1);
                    if (dir4 == null) continue;
                    // Plan perpendicular to the joist line, used as the thickness direction of
                    // each brace.
                    XYZ lat = new XYZ(-dir4.Y, dir4.X, 0);

                    for (int p = 0; p < centros.Count - 1; p++)
                    {
                        // Even-indexed pairs start low on the left and end high on the right;
                        // odd-indexed pairs do the reverse.
                        bool bajaALaDer = (p % 2 == 0);
                        double zLeft  = bajaALaDer ? (zPieChica + esp) : (zPieGrande  - esp);
                        double zRight = bajaALaDer ? (zPieGrande  - esp) : (zPieChica + esp);

                        XYZ pL = new XYZ(centros[p].X,     centros[p].Y,     zLeft);
                        XYZ pR = new XYZ(centros[p + 1].X, centros[p + 1].Y, zRight);

                        Solid solid4 = CrearDiagonal(pL, pR, lat, _parametros.CrucetaAncho, _parametros.CrucetaEspesor);
                        if (DS(solid4, PiezaEncofrado.Cruzeta, "Cruceta Puntales",
                                DimensionesPieza.De(_parametros.CrucetaEspesor, _parametros.CrucetaAncho, pL.DistanceTo(pR))) != null) contCruc++;
                    }
                }

                if (contCruc > 0)
                    EncofradoUtils.Log(LOG_PREFIX, $"Crucetas diagonales: {contCruc}",
                        EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Crucetas: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Returns the registered prop centres at the current slab level whose projection falls on
        /// the segment, with a small tolerance at the ends, and whose lateral distance is at most
        /// radio. Results are sorted by position from desde. The list is empty when no props exist
        /// or the segment is degenerate.
        /// </summary>
        private List<XYZ> PuntalesSobreTramo(XYZ desde, XYZ hasta, double radio)
        {
            var resultado = new List<XYZ>();
            if (_centrosPuntales == null) return resultado;

            double dx = hasta.X - desde.X;
            double dy = hasta.Y - desde.Y;
            double longitud = Math.Sqrt(dx * dx + dy * dy);
            if (longitud <= 0.0001) return resultado;

            double ux = dx / longitud, uy = dy / longitud;
            var hallados = new List<(double param, XYZ pt)>();
            foreach (XYZ c in _centrosPuntales)
            {
                if (!MismaCota(c.Z, _cotaFondoActual)) continue;
                double s = (c.X - desde.X) * ux + (c.Y - desde.Y) * uy;
                // A projection slightly before the start or past the end is still accepted.
                if (s < -0.0001 || s > longitud + 0.0001) continue;
                double distLat = Math.Abs((c.X - desde.X) * (-uy) + (c.Y - desde.Y) * ux);
                if (distLat > radio) continue;
                hallados.Add((s, c));
            }

            // Sorting by position along the line lets callers pair neighbouring props and cap
            // nails from the start.
            hallados.Sort((a, b) => a.param.CompareTo(b.param));
            foreach (var h in hallados) resultado.Add(h.pt);
            return resultado;
        }

        /// <summary>
        /// Builds a flat bar from a to b: a strip ancho wide and centred on the axis, whose width
        /// direction is the cross product of the axis and the lateral, extruded espesor along the
        /// lateral. Returns null when the points coincide or the axis is parallel to the lateral.
        /// </summary>
        private Solid CrearDiagonal(XYZ a, XYZ b, XYZ lateral, double ancho, double espesor)
        {
            XYZ axis = b - a;
            if (axis.IsZeroLength()) return null;
            XYZ uAxis = axis.Normalize();
            XYZ faceAxis = uAxis.CrossProduct(lateral.Normalize());
            if (faceAxis.IsZeroLength()) return null;
            faceAxis = faceAxis.Normalize() * (ancho * 0.5);
            return EncofradoUtils.CrearSolidoDesde4Puntos(a - faceAxis, b - faceAxis, b + faceAxis, a + faceAxis,
                lateral.Normalize(), espesor, _materialId);
        }

        /// <summary>
        /// Places knee braces behind an edge form. At points spread along the base line by
        /// SoporteFrisoSeparacion, a square bar runs from three quarters of the way up the form
        /// down to the level zBase. Its outward reach is 0.8 of the form height, but at least the
        /// fixed minimum. Nothing is built when the option is off or the thickness or height is
        /// zero.
        /// </summary>
        private void CrearSoporteFriso(XYZ desde, XYZ hasta, XYZ haciaAfuera, double zBase, double altura)
        {
            if (!_parametros.ModelarSoporteFriso) return;
            if (_parametros.SoporteFrisoEspesor <= 0.0001) return;
            if (altura <= 0.0001) return;
            try
            {
                XYZ afuera = haciaAfuera.Normalize();
                double vuelo = Math.Max(altura * 0.8, 0.4921259842519684);
                double z = zBase + altura * 0.75;
                XYZ dir = Normalizar(hasta - desde);
                if (dir == null) return;

                int contador = 0;
                // Points come at the base level; each anchor is then lifted to the bracing height
                // and each foot pushed outward.
                foreach (XYZ soporte in RepartirEnTramo(desde, hasta, zBase, _parametros.SoporteFrisoSeparacion))
                {
                    XYZ anclaje = new XYZ(soporte.X, soporte.Y, z);
                    XYZ suelo = new XYZ(soporte.X + afuera.X * vuelo, soporte.Y + afuera.Y * vuelo, zBase);
                    Solid barra = CrearDiagonal(anclaje, suelo, dir,
                        _parametros.SoporteFrisoEspesor, _parametros.SoporteFrisoEspesor);
                    if (DS(barra, PiezaEncofrado.Tornapunta, "Escuadra Friso",
                            DimensionesPieza.De(_parametros.SoporteFrisoEspesor, _parametros.SoporteFrisoEspesor, anclaje.DistanceTo(suelo))) != null) contador++;
                }

                if (contador > 0)
                    EncofradoUtils.Log(LOG_PREFIX, $"Escuadras de friso: {contador}", EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Soporte de friso: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Dot product in plan only; Z is ignored.
        /// </summary>
        private static double Proyectar(XYZ v, XYZ eje) => v.X * eje.X + v.Y * eje.Y;

        /// <summary>
        /// Board centre positions, measured along NormalTablas from the origin, that match what
        /// CrearTablas laid. For solid slabs these are the band centres; for hollow-block slabs
        /// they are the station fractions multiplied by the length.
        /// </summary>
        private List<double> PosicionesTablasEnT(SlabRef sr)
        {
            var posiciones = new List<double>();
            if (_parametros.LosaMaciza)
            {
                foreach (var (ini, fin) in EncofradoTablas.BandasContinuas(sr.LtLength, _parametros.AnchoTablas))
                    posiciones.Add((ini + fin) * 0.5);
            }
            else
            {
                foreach (double f in EncofradoUtils.CalcularParamsConOffset(
                             sr.LtLength, _parametros.DistanciaTablas, _parametros.DistanciaPrimeraTabla))
                    posiciones.Add(f * sr.LtLength);
            }
            return posiciones;
        }

        /// <summary>
        /// Nails the bottom boards down into each joist. For each joist line, every board centre
        /// that falls within the joist's range along NormalTablas gets one nail on the joist's
        /// centre line at the slab bottom, driven straight down.
        /// </summary>
        private void ClavarTablasASoleras(SlabRef sr, List<Tuple<XYZ, XYZ>> soleraLineRefs)
        {
            if (!HayClavos || soleraLineRefs == null) return;
            try
            {
                double espTab = _parametros.EspesorTablas;
                double ancSol = _parametros.AnchoSoleras;
                XYZ nT = sr.NormalTablas;
                XYZ nS = sr.NormalSoleras;
                // Penetration is capped by the nail length and by the board thickness plus three
                // quarters of the joist thickness.
                double penetracion = Math.Min(_parametros.ClavoLargo, espTab + _parametros.EspesorSoleras * 0.75);

                List<double> posTablas = PosicionesTablasEnT(sr);
                if (posTablas.Count == 0) return;

                foreach (var sol in soleraLineRefs)
                {
                    // The joist line is the joist's inner edge; adding half the joist width moves
                    // the nail onto its centre line.
                    double sEje = Proyectar(sol.Item1 - sr.Origin, nS) + ancSol * 0.5;
                    double t1   = Proyectar(sol.Item1 - sr.Origin, nT);
                    double t2   = Proyectar(sol.Item2 - sr.Origin, nT);
                    // The joist's start and end can be in either order along NormalTablas, so the
                    // range is normalised first.
                    double tMin = Math.Min(t1, t2), tMax = Math.Max(t1, t2);

                    var nodos = new List<XYZ>();
                    foreach (double t in posTablas)
                    {
                        if (t < tMin - 0.0001 || t > tMax + 0.0001) continue;
                        XYZ p = sr.Origin + nT * t + nS * sEje;
                        nodos.Add(new XYZ(p.X, p.Y, sr.ZBot));
                        if (nodos.Count >= MAX_CLAVOS_POR_LINEA) break;
                    }
                    if (nodos.Count == 0) continue;

                    EncofradoUtils.AgregarClavos(_writer, nodos, -XYZ.BasisZ, penetracion,
                        _parametros.ClavoVuelo, _parametros.ClavoDiam, MaterialAcero, "Clavo Fondo-Solera");
                }

                // The count logged is the writer's running total of all nails so far, not just
                // those of this slab.
                EncofradoUtils.Log(LOG_PREFIX, $"Clavos fondo-solera: {_writer.Cuenta(PiezaEncofrado.Clavo)}", EncofradoUtils.LogLevel.Info);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos fondo-solera: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Adds two nails through the prop head into the prop, at mid-height of the head, one on
        /// each side of the centre along the board direction, driven from the head side inward.
        /// When the foot has wedges or a sole plate, two more nails go through them. Unlike the
        /// other nail methods, it checks the diameter and length itself.
        /// </summary>
        private void ClavarPuntal(XYZ centroXY, double zTopeCabezal, double zPie, XYZ along, XYZ lateral,
            double largoPunt, double anchoPunt, EncofradoApuntalamiento.RepartoPie reparto)
        {
            if (!_parametros.ColocarPernos) return;
            try
            {
                double diam       = _parametros.ClavoDiam;
                double largoClavo = _parametros.ClavoLargo;
                if (diam <= 0.0001 || largoClavo <= 0.0001) return;

                ElementId matClavo = MaterialAcero;
                double vuelo    = _parametros.ClavoVuelo;
                // The two nails are spread along the prop by 30% of its length or three nail
                // diameters, whichever is larger.
                double sepAlong = Math.Max(largoPunt * 0.3, diam * 3.0);
                XYZ lado        = lateral.Normalize();
                XYZ haciaDentro = lado.Negate();

                double zCabezal          = zTopeCabezal - _parametros.AlturaUnion * 0.5;
                // The entry point sits on the outer face of the head: half the prop width plus the
                // head thickness away from the centre.
                double salidaCabezal     = anchoPunt * 0.5 + _parametros.EspesorUnion;
                double penetracionCabezal = Math.Min(largoClavo, _parametros.EspesorUnion + anchoPunt * 0.6);
                var nodosCabezal = new[]
                {
                    new XYZ(centroXY.X - along.X * sepAlong + lado.X * salidaCabezal,
                            centroXY.Y - along.Y * sepAlong + lado.Y * salidaCabezal, zCabezal),
                    new XYZ(centroXY.X + along.X * sepAlong + lado.X * salidaCabezal,
                            centroXY.Y + along.Y * sepAlong + lado.Y * salidaCabezal, zCabezal)
                };
                EncofradoUtils.AgregarClavos(_writer, nodosCabezal, haciaDentro, penetracionCabezal,
                    vuelo, diam, matClavo, "Clavo Cabezal");

                if (!reparto.HayCunas && !reparto.HayDurmiente) return;

                // Foot nails sit at the middle of the wedges, above the sole plate when there is
                // one.
                double zCalzo          = zPie + reparto.EspesorDurmiente + reparto.AlturaCunas * 0.5;
                double salidaCalzo     = anchoPunt * 0.5 + vuelo;
                double penetracionCalzo = Math.Min(largoClavo, anchoPunt * 0.8);
                double sepCalzo        = Math.Max(_parametros.CunaLargo * 0.25, diam * 4.0);
                var nodosCalzo = new[]
                {
                    new XYZ(centroXY.X - along.X * sepCalzo + lado.X * salidaCalzo,
                            centroXY.Y - along.Y * sepCalzo + lado.Y * salidaCalzo, zCalzo),
                    new XYZ(centroXY.X + along.X * sepCalzo + lado.X * salidaCalzo,
                            centroXY.Y + along.Y * sepCalzo + lado.Y * salidaCalzo, zCalzo)
                };
                EncofradoUtils.AgregarClavos(_writer, nodosCalzo, haciaDentro, penetracionCalzo,
                    vuelo, diam, matClavo, "Clavo Calzo");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos del puntal: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Must be called once, with the event created for this handler, before any run can be
        /// staged.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent)  => _externalEvent = externalEvent;

        /// <summary>
        /// Wraps host elements in contexts and drops nulls. A null list becomes an empty one, which
        /// the next overload rejects with a warning.
        /// </summary>
        public void EjecutarEncofrado(Document document, List<Element> selectedSlabs,
                                       Dictionary<string, object> parametros)
        {
            EjecutarEncofrado(document, selectedSlabs?.Where(s => s != null).Select(LinkedElementContext.FromHost).ToList() ?? new List<LinkedElementContext>(), parametros);
        }

        /// <summary>
        /// Stages a run for Execute. It rejects an empty selection and refuses to start while
        /// another run holds the busy flag. It then stores the document, slabs, parsed options and
        /// the completeness flag, and raises the event. The flag stays set until Execute finishes;
        /// if the event cannot be raised or parsing throws, the flag is cleared here instead.
        /// </summary>
        public void EjecutarEncofrado(Document document,
            List<LinkedElementContext> slabContexts,
                                       Dictionary<string, object> parametros)
        {
            if (document == null || slabContexts == null || !slabContexts.Any())
            {
                Dialogs.Show(
                    Lang.Get("Common_Warning"),
                    Lang.Get("Encofra_SelectAtLeastOne"),
                    Dialogs.MessageIcon.Warning);
                return;
            }

            // Atomically moves the flag from 0 to 1. Any other earlier value means a run is
            // pending or in progress.
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Dialogs.Show(
                    Lang.Get("Common_Warning"),
                    Lang.Get("Encofra_Busy"),
                    Dialogs.MessageIcon.Warning);
                return;
            }

            try
            {
                _document     = document;
                _slabContexts = slabContexts;
                // Parsing throws when a required key is missing; the catch below releases the flag
                // and rethrows.
                _parametros   = ParametrosLosa.FromDictionary(parametros);
                _completo     = EncofradoOpciones.Completo(parametros);

                if (_externalEvent != null)
                {
                    _externalEvent.Raise();
                    EncofradoUtils.Log(LOG_PREFIX, "ExternalEvent disparado para losa", EncofradoUtils.LogLevel.Info);
                }
                else
                {
                    _ocupado = 0;
                    Dialogs.Show(
                        Lang.Get("Common_Error"),
                        Lang.Get("Encofra_InternalEventError"),
                        Dialogs.MessageIcon.Error);
                }
            }
            catch
            {
                _ocupado = 0;
                throw;
            }
        }

        /// <summary>
        /// Options of one run, with lengths held in feet once FromDictionary has run. Only
        /// DistanciaSoleras changes afterwards, through the design step.
        /// </summary>
        public class ParametrosLosa
        {
            public bool ForzarEjeXY { get; set; }
            /// <summary>
            /// FromDictionary sets every property, so these initial values apply only to instances
            /// built some other way.
            /// </summary>
            public bool LosaMaciza { get; set; } = true;
            public bool ModelarCunas { get; set; } = true;
            public bool ModelarDurmientes { get; set; } = true;
            public double DensidadKgM3 { get; set; } = 2400.0;
            public double SobrecargaObraKPa { get; set; } = 2.40;
            public double PesoEncofradoKPa { get; set; } = 0.50;
            public bool DibujarLadrillo { get; set; }
            public double AlturaLadrillo { get; set; }
            public bool ModelarFrisos { get; set; }
            public bool ModelarPuntales { get; set; }
            public bool ModelarRefuerzos { get; set; }
            public double EspesorTablas { get; set; }
            public double AnchoTablas { get; set; }
            public double DistanciaTablas { get; set; }
            public double DistanciaPrimeraTabla { get; set; }
            public double EspesorSoleras { get; set; }
            public double AnchoSoleras { get; set; }
            public double DistanciaSoleras { get; set; }
            public double LargoPuntales { get; set; }
            public double AlturaPuntales { get; set; }
            public double DistPerpendicular { get; set; }
            public double AlturaUnion { get; set; }
            public double EspesorUnion { get; set; }
            public double EspesorRefuerzo { get; set; }
            public double AnchoRefuerzo { get; set; }
            public double AlturaRefuerzo { get; set; }
            public bool ColocarPernos { get; set; }
            public double CunaAlto { get; set; }
            public double CunaLargo { get; set; }
            public double DurmienteEspesor { get; set; }
            public double DurmienteAncho { get; set; }
            public double ClavoDiam { get; set; }
            public double ClavoLargo { get; set; }
            public double ClavoVuelo { get; set; }
            public bool UsarCalculoACI { get; set; }
            public bool ModelarCruceta { get; set; }
            public double CrucetaEspesor { get; set; }
            public double CrucetaAncho { get; set; }
            public bool ModelarSoporteFriso { get; set; } = true;
            public double SoporteFrisoEspesor { get; set; }
            public double SoporteFrisoSeparacion { get; set; }

            /// <summary>
            /// Reads the UI options. Optional values take their defaults when absent, and
            /// ReadPositiveDouble also falls back when the value is zero or negative. Core
            /// dimensions are read with the indexer, so a missing key throws KeyNotFoundException.
            /// Keys ending in In, and the board, joist, prop-length, union-thickness and bracing
            /// section keys, are scaled by 1/12. Keys ending in Cm are divided by 100 and then
            /// scaled with the same factor as the spacing and height keys.
            /// </summary>
            public static ParametrosLosa FromDictionary(Dictionary<string, object> dict)
            {
                double ReadPositiveDouble(string k, double def)
                {
                    if (dict.TryGetValue(k, out var v))
                    {
                        double d = Convert.ToDouble(v);
                        if (d > 0) return d;
                    }
                    return def;
                }
                // A flag is true only when its key is present and its value converts to true.
                bool ReadBoolFlag(string k) => dict.TryGetValue(k, out var v) && Convert.ToBoolean(v);

                // Flags that default to on use "not present, or true", so they stay true unless
                // explicitly false. ColocarPernos accepts either of two keys. AlturaLadrillo falls
                // back to an unscaled 0.5 when absent.
                return new ParametrosLosa
                {
                    ModelarCunas           = !dict.ContainsKey("ModelarCunas") || Convert.ToBoolean(dict["ModelarCunas"]),
                    ModelarDurmientes      = !dict.ContainsKey("ModelarDurmientes") || Convert.ToBoolean(dict["ModelarDurmientes"]),
                    CunaAlto               = ReadPositiveDouble("CunaAltoCm", 4.0) / 100.0 * 3.280839895013123,
                    CunaLargo              = ReadPositiveDouble("CunaLargoCm", 20.0) / 100.0 * 3.280839895013123,
                    DurmienteEspesor       = ReadPositiveDouble("DurmienteEspesorIn", 2.0) * 0.08333333333333333,
                    DurmienteAncho         = ReadPositiveDouble("DurmienteAnchoIn", 8.0) * 0.08333333333333333,
                    ClavoDiam              = ReadPositiveDouble("ClavoDiam", 0.135) * 0.08333333333333333,
                    ClavoLargo             = ReadPositiveDouble("ClavoLargo", 3.0) * 0.08333333333333333,
                    ClavoVuelo             = ReadPositiveDouble("ClavoVueloCm", 1.0) / 100.0 * 3.280839895013123,
                    UsarCalculoACI         = ReadBoolFlag("UsarCalculoACI"),
                    DensidadKgM3           = ReadPositiveDouble("DensidadKgM3", 2400.0),
                    SobrecargaObraKPa      = ReadPositiveDouble("SobrecargaObraKPa", 2.40),
                    PesoEncofradoKPa       = ReadPositiveDouble("PesoEncofradoKPa", 0.50),
                    ModelarCruceta         = dict.ContainsKey("ModelarCruceta") && Convert.ToBoolean(dict["ModelarCruceta"]),
                    CrucetaEspesor         = ReadPositiveDouble("CrucetaEspesorIn", 1.0) * 0.08333333333333333,
                    CrucetaAncho           = ReadPositiveDouble("CrucetaAnchoIn", 4.0) * 0.08333333333333333,
                    ModelarSoporteFriso      = !dict.ContainsKey("ModelarSoporteFriso") || Convert.ToBoolean(dict["ModelarSoporteFriso"]),
                    SoporteFrisoEspesor = ReadPositiveDouble("SoporteFrisoEspesorIn", 2.0) * 0.08333333333333333,
                    SoporteFrisoSeparacion = ReadPositiveDouble("SoporteFrisoSepCm", 60.0) / 100.0 * 3.280839895013123,
                    ColocarPernos     = ReadBoolFlag("ColocarHardware") || ReadBoolFlag("ColocarPernos"),
                    ForzarEjeXY      = dict.ContainsKey("ForzarEjeXY") && Convert.ToBoolean(dict["ForzarEjeXY"]),
                    LosaMaciza        = !dict.ContainsKey("LosaMaciza") || Convert.ToBoolean(dict["LosaMaciza"]),
                    DibujarLadrillo  = dict.ContainsKey("DibujarLadrillo") && Convert.ToBoolean(dict["DibujarLadrillo"]),
                    AlturaLadrillo   = dict.ContainsKey("AlturaLadrillo") ? Convert.ToDouble(dict["AlturaLadrillo"]) * 3.280839895013123 : 0.5,
                    ModelarFrisos    = dict.ContainsKey("ModelarFrisos") && Convert.ToBoolean(dict["ModelarFrisos"]),
                    ModelarPuntales  = !dict.ContainsKey("ModelarPuntales") || Convert.ToBoolean(dict["ModelarPuntales"]),
                    ModelarRefuerzos = !dict.ContainsKey("ModelarRefuerzos") || Convert.ToBoolean(dict["ModelarRefuerzos"]),
                    EspesorTablas          = Convert.ToDouble(dict["EspesorTablas"]) * 0.08333333333333333,
                    AnchoTablas            = Convert.ToDouble(dict["AnchoTablas"]) * 0.08333333333333333,
                    DistanciaTablas        = Convert.ToDouble(dict["DistanciaTablas"]) * 3.280839895013123,
                    DistanciaPrimeraTabla  = Convert.ToDouble(dict["DistanciaPrimeraTabla"]) * 3.280839895013123,
                    EspesorSoleras         = Convert.ToDouble(dict["EspesorSoleras"]) * 0.08333333333333333,
                    AnchoSoleras           = Convert.ToDouble(dict["AnchoSoleras"]) * 0.08333333333333333,
                    DistanciaSoleras       = Convert.ToDouble(dict["DistanciaSoleras"]) * 3.280839895013123,
                    LargoPuntales          = Convert.ToDouble(dict["LargoPuntales"]) * 0.08333333333333333,
                    AlturaPuntales         = Convert.ToDouble(dict["AlturaPuntales"]) * 3.280839895013123,
                    DistPerpendicular      = Convert.ToDouble(dict["DistPerpendicular"]) * 3.280839895013123,
                    AlturaUnion            = Convert.ToDouble(dict["AlturaUnion"]) * 3.280839895013123,
                    EspesorUnion           = Convert.ToDouble(dict["EspesorUnion"]) * 0.08333333333333333,
                    EspesorRefuerzo        = Convert.ToDouble(dict["EspesorRefuerzo"]) * 0.08333333333333333,
                    AnchoRefuerzo          = Convert.ToDouble(dict["AnchoRefuerzo"]) * 0.08333333333333333,
                    AlturaRefuerzo         = Convert.ToDouble(dict["AlturaRefuerzo"]) * 3.280839895013123,
                };
            }
        }

        /// <summary>
        /// Entry point that Revit calls when the event fires. The busy flag is cleared in the
        /// finally block, so a failure never leaves later runs blocked.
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
        /// Runs the whole job in one transaction. The per-run lists are reset first so that prop,
        /// joist and head data from an earlier run cannot leak in. Then the materials and the
        /// writer are set up, the design runs once, existing pieces for these slabs are captured,
        /// and each slab is processed with its failures isolated. Finally pieces are trimmed
        /// against the model, collisions are resolved, earlier pieces are replaced and the
        /// transaction is confirmed. Any other exception rolls back and shows an error.
        /// </summary>
        private void ExecuteInterno(UIApplication app)
        {
            if (_document == null || _slabContexts == null || !_slabContexts.Any()) return;

            // Runs before the transaction starts. Its result only decides whether a warning about
            // unquantifiable pieces is added.
            bool paramsOk = EncofradoParameters.Asegurar(_document, app);

            _categoryId = new ElementId(BuiltInCategory.OST_GenericModel);
            _obstaculosBB = ColectarObstaculos();
            _centrosPuntales  = new List<XYZ>();
            _segSolerasGlobal = new List<Tuple<XYZ, XYZ>>();
            _solidosCabezales = new List<Solid>();

            using Transaction trans = new Transaction(_document, TRANSACTION_NAME);
            try
            {
                trans.Start();
                _materialId = MaterialesEncofrado.DeMadera(_document);
                _materialAceroId = MaterialesEncofrado.DeAcero(_document);
                _writer = new EncofradoWriter(_document, ElementoEncofrado.Losa, _categoryId, _materialId) { RespetarModelo = !_completo };
                // The writer is tied to the transaction before any piece is created.
                _writer.Blindar(trans);
                if (!paramsOk) _writer.Advertir(Lang.Get("Encofra_NotQuantifiable"));
                // Must come before slab processing, because it may change the joist spacing that
                // CrearSoleras uses.
                AplicarDisenoACI();
                // Captured before any new piece exists, so that SustituirPrevias replaces only
                // what was there before this run.
                var previas = EncofradoWriter.PiezasPrevias(_document, ElementoEncofrado.Losa, _slabContexts);

                int slabsCreados = 0;
                foreach (LinkedElementContext ctx in _slabContexts)
                {
                    Element slab = ctx.Element;
                    if (slab == null) continue;

                    // Tells the writer which host slab the next pieces belong to.
                    _writer.ParaAnfitrion(ctx);
                    try
                    {
                        ProcesarLosa(slab, ctx);
                        // Counts every slab whose processing did not throw, including slabs
                        // skipped early for inclination or missing geometry.
                        slabsCreados++;
                    }
                    catch (Exception slabEx)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, $"Error: {slabEx.Message}", EncofradoUtils.LogLevel.Error);
                    }
                }

                _writer.RecortarContraModelo(_slabContexts);
                _writer.ResolverColisiones();
                int sustituidas = _writer.SustituirPrevias(previas);
                // When confirmation fails, the log and summary are skipped.
                if (!_writer.Confirmar(trans)) return;

                EncofradoUtils.Log(LOG_PREFIX, $"Completado: {_writer.Total} piezas", EncofradoUtils.LogLevel.Info);
                _writer.Informar(LOG_PREFIX, slabsCreados, _slabContexts.Count, sustituidas);
            }
            catch (Exception ex)
            {
                if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
                EncofradoUtils.Log(LOG_PREFIX, $"Error: {ex.Message}", EncofradoUtils.LogLevel.Error);
                Dialogs.Show(
                    Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        public string GetName() => "ApplyEncofradoLosaEventHandler";

        /// <summary>
        /// Lays out one slab. The bounding box, transformed for links, gives the bottom level and a
        /// fallback frame; sloped slabs get a warning and are skipped. The frame then drives every
        /// layer in a fixed order: boards, joists, board nails, prop lines, props, bracing and
        /// cross-braces, edge forms and bricks. Props must come before bracing and cross-braces,
        /// which read _centrosPuntales and subtract the prop heads.
        /// </summary>
        private void ProcesarLosa(Element slab, LinkedElementContext ctx = null)
        {
            EncofradoUtils.Log(LOG_PREFIX,
                $"Procesando losa: {slab.Name} (ID: {slab.Id})" + (ctx?.IsLinked == true ? " [vinculada]" : ""),
                EncofradoUtils.LogLevel.Info);

            BoundingBoxXYZ bb = slab.get_BoundingBox(null);
            if (bb == null)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Losa sin BoundingBox", EncofradoUtils.LogLevel.Warning);
                return;
            }

            BoundingBoxXYZ worldBB = ctx != null && ctx.IsLinked ? ctx.TransformBBox(bb) : bb;
            XYZ xyMin = worldBB.Min, xyMax = worldBB.Max;
            double dx = xyMax.X - xyMin.X, dy = xyMax.Y - xyMin.Y, zBot = xyMin.Z;
            // A plan extent near zero on either axis means there is no usable footprint.
            if (dx < 0.0001 || dy < 0.0001)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Losa con dimensiones inválidas", EncofradoUtils.LogLevel.Warning);
                return;
            }

            if (EsInclinada(slab))
            {
                EncofradoUtils.Log(LOG_PREFIX,
                    $"Losa {slab.Id} inclinada: corresponde al encofrado de rampa", EncofradoUtils.LogLevel.Warning);
                _writer.Advertir(Lang.Get("Encofra_Losa_Inclinada"));
                return;
            }

            SlabRef sr;
            // Linked slabs always use the axis-aligned frame from their transformed box. Host
            // slabs use their real edge directions unless ForzarEjeXY is set or extraction fails.
            if (ctx != null && ctx.IsLinked)
            {
                sr = CrearSlabRefDesdeBBox(xyMin, xyMax, zBot, dx, dy);
            }
            else
            {
                sr = _parametros.ForzarEjeXY
                    ? CrearSlabRefDesdeBBox(xyMin, xyMax, zBot, dx, dy)
                    : ExtraerEjesReales(slab) ?? CrearSlabRefDesdeBBox(xyMin, xyMax, zBot, dx, dy);
            }

            // For hollow-block slabs, nearby generic elements set the board direction and the
            // joists run perpendicular to it. When none are found, the existing frame is kept.
            if (!_parametros.LosaMaciza && sr != null)
            {
                XYZ nT3 = DetectarDireccionLadrillos(slab, sr, ctx);
                if (nT3 != null)
                {
                    XYZ nS3 = new XYZ(-nT3.Y, nT3.X, 0);
                    RecalcularSlabRefConEjes(sr, nT3, nS3);
                    EncofradoUtils.Log(LOG_PREFIX,
                        $"Aligerada: brick=({nT3.X:F2},{nT3.Y:F2}) vigueta=({nS3.X:F2},{nS3.Y:F2})",
                        EncofradoUtils.LogLevel.Info);
                }
                else
                {
                    EncofradoUtils.Log(LOG_PREFIX,
                        "Aligerada: no se detectaron ladrillos, usando ejes existentes", EncofradoUtils.LogLevel.Warning);
                }
            }

            // Set before any layout, so that prop lookups for this slab are filtered by its bottom
            // level.
            _cotaFondoActual = sr.ZBot;
            // Openings are added after the frame is final; they only add holes and never change
            // the extents.
            AnadirHuecosOpenings(sr, slab);

            EncofradoUtils.Log(LOG_PREFIX,
                $"Ejes: Tablas={sr.NormalTablas} ({sr.LtLength:F2} ft), " +
                $"Soleras={sr.NormalSoleras} ({sr.LsLength:F2} ft), " +
                $"polyVerts={sr.PolyOuter?.Count ?? 0}, holes={sr.Holes?.Count ?? 0}",
                EncofradoUtils.LogLevel.Info);

            // For solid slabs this returns an empty list, so no bricks are drawn for them.
            var tablonRefs    = CrearTablas(sr);
            var soleraLineRefs = CrearSoleras(sr);
            ClavarTablasASoleras(sr, soleraLineRefs);
            // Prop lines across the slab, which are later intersected with the joists to place the
            // props.
            var puntalTablaRefs = CalcularPuntalTablaRefs(sr);

            if (_parametros.ModelarPuntales)
                CrearPuntalesCunasUniones(sr, puntalTablaRefs, soleraLineRefs);

            if (_parametros.ModelarRefuerzos)
            {
                CrearRefuerzos(sr, puntalTablaRefs, soleraLineRefs);
                // Cross-braces use the effective prop height measured from the top of the props.
                CrearCrucetas(sr, soleraLineRefs,
                    AlturaPuntalEfectiva(sr.ZBot - _parametros.EspesorTablas - _parametros.EspesorSoleras));
            }

            if (_parametros.ModelarFrisos)
                CrearFrisos(slab, sr, ctx);

            if (_parametros.DibujarLadrillo) CrearLadrillos(sr, tablonRefs);

            EncofradoUtils.Log(LOG_PREFIX, $"Losa {slab.Id} procesada completamente", EncofradoUtils.LogLevel.Info);
        }

        /// <summary>
        /// Compares two areas among the downward-facing faces: faces pointing almost straight down,
        /// and faces that tilt. More tilted area means a sloped slab. Faces with a normal Z above
        /// -0.3 are ignored. A non-planar face uses the normal at the middle of its UV box. A slab
        /// with no solid counts as flat.
        /// </summary>
        private static bool EsInclinada(Element slab)
        {
            Solid vol = SeccionReal.SolidoUnido(slab);
            if (vol == null) return false;
            double horizontal = 0, inclinada = 0;
            foreach (Face f in vol.Faces)
            {
                XYZ nor;
                try
                {
                    if (f is PlanarFace pf) nor = pf.FaceNormal;
                    else
                    {
                        BoundingBoxUV b = f.GetBoundingBox();
                        nor = f.ComputeNormal(new UV((b.Min.U + b.Max.U) * 0.5, (b.Min.V + b.Max.V) * 0.5));
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoLosaEventHandler.EsInclinada", ex); continue; }

                if (nor.Z > -0.3) continue;
                if (nor.Z <= -0.99996) horizontal += f.Area;
                else               inclinada  += f.Area;
            }
            return inclinada > horizontal;
        }

        /// <summary>
        /// Builds the frame from the slab's real underside. The largest downward planar face gives
        /// the level and the edge loops; the loop with the largest area is the outline and the rest
        /// are holes. The longest outline edge sets NormalTablas, and the extents come from
        /// projecting the outline onto that edge and its perpendicular. Returns null in any
        /// degenerate case so the caller can fall back to the bounding box.
        /// </summary>
        private SlabRef ExtraerEjesReales(Element slab)
        {
            try
            {
                Solid sld = EncofradoUtils.ObtenerSolido(slab);
                if (sld == null || sld.Volume < 0.0001) return null;

                PlanarFace bottomFace = null;
                double maxArea = 0;
                foreach (Face f in sld.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    if (pf.FaceNormal.Z > -0.5) continue;
                    double fa = f.Area;
                    if (fa > maxArea) { maxArea = fa; bottomFace = pf; }
                }
                if (bottomFace == null) return null;

                double botZ = bottomFace.Origin.Z;

                var loops = new List<List<XYZ>>();
                foreach (EdgeArray el in bottomFace.EdgeLoops)
                {
                    var pts = TesselarLoop(el, botZ);
                    if (pts != null && pts.Count >= 3) loops.Add(pts);
                }
                if (loops.Count == 0) return null;

                int outerIdx = 0; double maxArea2 = 0;
                for (int i = 0; i < loops.Count; i++)
                {
                    double ar = Math.Abs(AreaPoligono(loops[i]));
                    if (ar > maxArea2) { maxArea2 = ar; outerIdx = i; }
                }
                var poly = loops[outerIdx];
                var holes2 = new List<List<XYZ>>();
                for (int i = 0; i < loops.Count; i++) if (i != outerIdx) holes2.Add(loops[i]);

                // The outline is made counter-clockwise (positive area) and the holes clockwise,
                // the same orientation AnadirHuecosOpenings uses.
                if (AreaPoligono(poly) < 0) poly.Reverse();
                for (int i = 0; i < holes2.Count; i++) if (AreaPoligono(holes2[i]) > 0) holes2[i].Reverse();

                XYZ longDir = null; double maxLen = 0;
                for (int i = 0; i < poly.Count; i++)
                {
                    XYZ a = poly[i], b = poly[(i + 1) % poly.Count];
                    XYZ d = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                    double l = d.GetLength();
                    if (l > maxLen) { maxLen = l; longDir = d.Normalize(); }
                }
                if (longDir == null || maxLen < 0.0001) return null;
                XYZ latDir = new XYZ(-longDir.Y, longDir.X, 0);

                double minT = double.MaxValue, maxT = double.MinValue;
                double minL = double.MaxValue, maxL = double.MinValue;
                foreach (XYZ p in poly)
                {
                    double tv = p.X * longDir.X + p.Y * longDir.Y;
                    double lv = p.X * latDir.X + p.Y * latDir.Y;
                    if (tv < minT) minT = tv; if (tv > maxT) maxT = tv;
                    if (lv < minL) minL = lv; if (lv > maxL) maxL = lv;
                }
                double lt = maxT - minT, ls = maxL - minL;
                if (lt < 0.0001 || ls < 0.0001) return null;

                // The origin is the corner with the smallest projections on both axes, so the slab
                // lies at positive offsets in both directions. Example: with the longest edge
                // along X and an outline spanning x 0..10 and y 0..4, the origin is (0,0),
                // LtLength is 10 and LsLength is 4.
                XYZ origin = new XYZ(longDir.X * minT + latDir.X * minL,
                                     longDir.Y * minT + latDir.Y * minL, botZ);

                if (ls > lt)
                {
                    // Ordenar: la normal de mayor extensión es NormalTablas (tablas longitudinales).
                    double tmp = lt; lt = ls; ls = tmp;
                    XYZ tn = longDir; longDir = latDir; latDir = tn;
                    // The minima are recomputed for the swapped axes. The maxima are not needed,
                    // because the lengths were swapped directly.
                    minT = double.MaxValue; minL = double.MaxValue;
                    foreach (XYZ p in poly)
                    {
                        double tv = p.X * longDir.X + p.Y * longDir.Y;
                        double lv = p.X * latDir.X + p.Y * latDir.Y;
                        if (tv < minT) minT = tv; if (lv < minL) minL = lv;
                    }
                    origin = new XYZ(longDir.X * minT + latDir.X * minL,
                                     longDir.Y * minT + latDir.Y * minL, botZ);
                }

                return new SlabRef
                {
                    Origin          = origin,
                    NormalTablas    = longDir,
                    NormalSoleras   = latDir,
                    LtLength        = lt,
                    LsLength        = ls,
                    ZBot            = botZ,
                    PolyOuter       = poly,
                    Holes           = holes2
                };
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "ExtraerEjesReales falló: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Axis-aligned frame from the box corners. The longer side becomes NormalTablas, with ties
        /// going to X. The outline is the box rectangle, with no holes yet.
        /// </summary>
        private SlabRef CrearSlabRefDesdeBBox(XYZ min, XYZ max, double zBot, double dx, double dy)
        {
            var sr = new SlabRef
            {
                Origin        = new XYZ(min.X, min.Y, zBot),
                ZBot          = zBot,
                PolyOuter     = new List<XYZ>
                {
                    new XYZ(min.X, min.Y, zBot), new XYZ(max.X, min.Y, zBot),
                    new XYZ(max.X, max.Y, zBot), new XYZ(min.X, max.Y, zBot)
                },
                Holes = new List<List<XYZ>>()
            };

            if (dx >= dy)
            {
                sr.NormalTablas = XYZ.BasisX;
                sr.NormalSoleras = XYZ.BasisY;
                sr.LtLength = dx;
                sr.LsLength = dy;
            }
            else
            {
                sr.NormalTablas = XYZ.BasisY;
                sr.NormalSoleras = XYZ.BasisX;
                sr.LtLength = dy;
                sr.LsLength = dx;
            }
            return sr;
        }

        /// <summary>
        /// Searches for generic model elements around the slab underside, from 0.3 below to 2.5
        /// above and 0.5 beyond the box in plan, and averages their plan directions. For a linked
        /// slab, the search box is taken back into link coordinates and the directions found are
        /// brought forward again. Returns a unit plan vector, or null when nothing is found or the
        /// directions cancel out.
        /// </summary>
        private XYZ DetectarDireccionLadrillos(Element slab, SlabRef sr, LinkedElementContext ctx = null)
        {
            try
            {
                BoundingBoxXYZ bb = slab.get_BoundingBox(null);
                if (bb == null) return null;

                BoundingBoxXYZ worldBB = ctx != null && ctx.IsLinked ? ctx.TransformBBox(bb) : bb;

                double vx = 0, vy = 0;
                int count = 0;

                if (ctx == null || !ctx.IsLinked)
                {
                    var outline = new Outline(
                        new XYZ(worldBB.Min.X - 0.5, worldBB.Min.Y - 0.5, sr.ZBot - 0.3),
                        new XYZ(worldBB.Max.X + 0.5, worldBB.Max.Y + 0.5, sr.ZBot + 2.5));
                    BuscarLadrillosEnDoc(_document, outline, null, ref vx, ref vy, ref count);
                }
                else
                {
                    Transform inv = ctx.LinkTransform.Inverse;
                    XYZ c = inv.OfPoint(new XYZ(worldBB.Min.X - 0.5, worldBB.Min.Y - 0.5, sr.ZBot - 0.3));
                    XYZ d = inv.OfPoint(new XYZ(worldBB.Max.X + 0.5, worldBB.Max.Y + 0.5, sr.ZBot + 2.5));
                    // The inverse transform can swap corners, so taking the per-axis minimum and
                    // maximum rebuilds a valid outline.
                    var outline = new Outline(new XYZ(Math.Min(c.X, d.X), Math.Min(c.Y, d.Y), Math.Min(c.Z, d.Z)),
                                             new XYZ(Math.Max(c.X, d.X), Math.Max(c.Y, d.Y), Math.Max(c.Z, d.Z)));
                    BuscarLadrillosEnDoc(ctx.Element.Document, outline, ctx.LinkTransform, ref vx, ref vy, ref count);
                }

                if (count < 1) return null;
                double len = Math.Sqrt(vx * vx + vy * vy);
                if (len < 0.0001) return null;

                var result = new XYZ(vx / len, vy / len, 0);
                EncofradoUtils.Log(LOG_PREFIX,
                    $"Ladrillos detectados: {count} elementos, dir=({result.X:F2},{result.Y:F2})",
                    EncofradoUtils.LogLevel.Info);
                return result;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"DetectarDireccionLadrillos: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Adds the direction of each generic model instance that intersects the outline to the
        /// running sums and counts it.
        /// </summary>
        private static void BuscarLadrillosEnDoc(Document doc, Outline outline, Transform linkTransform,
            ref double vx, ref double vy, ref int count)
        {
            var filter = new BoundingBoxIntersectsFilter(outline);
            var collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .WherePasses(filter)
                .WhereElementIsNotElementType();

            foreach (Element elem in collector)
            {
                XYZ dir = ObtenerDireccionLadrillo(elem);
                if (dir == null) continue;

                if (linkTransform != null)
                {
                    XYZ t = linkTransform.OfVector(dir);
                    double tl = Math.Sqrt(t.X * t.X + t.Y * t.Y);
                    if (tl < 0.001) continue;
                    dir = new XYZ(t.X / tl, t.Y / tl, 0);
                }

                // Directions are folded onto one half-plane (X positive, or Y positive when X is
                // near zero) so that opposite-facing instances add up instead of cancelling: (1,0)
                // and (-1,0) both count as (1,0).
                if (dir.X < -0.001 || (Math.Abs(dir.X) < 0.001 && dir.Y < -0.001))
                    dir = new XYZ(-dir.X, -dir.Y, 0);

                vx    += dir.X;
                vy    += dir.Y;
                count++;
            }
        }

        /// <summary>
        /// Prefers the instance's hand orientation projected to plan. Otherwise it takes the longer
        /// side of the element's bounding box, but only when that side is at least 1.3 times the
        /// shorter one. A 1.0 by 0.8 box gives null, because 1.0 is below 1.04; a 1.0 by 0.5 box
        /// gives X.
        /// </summary>
        private static XYZ ObtenerDireccionLadrillo(Element elem)
        {
            if (elem is FamilyInstance fi &&
                fi.HandOrientation is XYZ h)
            {
                double hLen = Math.Sqrt(h.X * h.X + h.Y * h.Y);
                if (hLen > 0.01) return new XYZ(h.X / hLen, h.Y / hLen, 0);
            }

            BoundingBoxXYZ bb = elem.get_BoundingBox(null);
            if (bb == null) return null;

            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            if (dx < 0.0001 && dy < 0.0001) return null;
            double long_v  = Math.Max(dx, dy);
            double short_v = Math.Min(dx, dy);

            if (short_v > 0.0001 && long_v < 1.3 * short_v) return null;

            return dx >= dy ? XYZ.BasisX : XYZ.BasisY;
        }

        /// <summary>
        /// Rebuilds the extents and origin for new axes by projecting the outline onto them. The
        /// frame is left unchanged when the outline is missing or the new extents are degenerate.
        /// Unlike ExtraerEjesReales it never swaps axes, so NormalTablas can end up along the
        /// shorter side.
        /// </summary>
        private static void RecalcularSlabRefConEjes(SlabRef sr, XYZ nT, XYZ nS)
        {
            if (sr?.PolyOuter == null || sr.PolyOuter.Count < 3) return;

            double minT = double.MaxValue, maxT = double.MinValue;
            double minS = double.MaxValue, maxS = double.MinValue;

            foreach (XYZ p in sr.PolyOuter)
            {
                double tv = p.X * nT.X + p.Y * nT.Y;
                double sv = p.X * nS.X + p.Y * nS.Y;
                if (tv < minT) minT = tv;
                if (tv > maxT) maxT = tv;
                if (sv < minS) minS = sv;
                if (sv > maxS) maxS = sv;
            }

            double lt = maxT - minT;
            double ls = maxS - minS;
            if (lt < 0.0001 || ls < 0.0001) return;

            sr.NormalTablas  = nT;
            sr.NormalSoleras = nS;
            sr.LtLength      = lt;
            sr.LsLength      = ls;
            sr.Origin        = new XYZ(nT.X * minT + nS.X * minS,
                                       nT.Y * minT + nS.Y * minS, sr.ZBot);
        }

        /// <summary>
        /// Turns an edge loop into plan points at the given level. A line contributes only its
        /// start point, and a curve contributes all its tessellation points except the last, since
        /// the next edge starts there. Consecutive duplicates, and a final point equal to the
        /// first, are then removed.
        /// </summary>
        private List<XYZ> TesselarLoop(EdgeArray loop, double z)
        {
            var pts = new List<XYZ>();
            foreach (Edge ed in loop)
            {
                Curve cv = ed.AsCurve();
                if (cv == null) continue;
                if (cv is Line ln) { var p = ln.GetEndPoint(0); pts.Add(new XYZ(p.X, p.Y, z)); continue; }
                var tess = cv.Tessellate();
                for (int i = 0; i < tess.Count - 1; i++) pts.Add(new XYZ(tess[i].X, tess[i].Y, z));
            }
            var clean = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
                if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(pts[i]) > 0.0001) clean.Add(pts[i]);
            if (clean.Count >= 2 && clean[0].DistanceTo(clean[clean.Count - 1]) < 0.0001) clean.RemoveAt(clean.Count - 1);
            return clean;
        }

        /// <summary>
        /// Adds holes from openings: those hosted by the slab, plus shaft openings whose box spans
        /// the slab bottom within 0.1. Each boundary is flattened to the bottom level the same way
        /// TesselarLoop works. It is kept only if it has at least three points and its vertex
        /// average falls inside the outline, and it is stored clockwise. Every clipping and inside
        /// test afterwards excludes these holes.
        /// </summary>
        private void AnadirHuecosOpenings(SlabRef sr, Element slab)
        {
            try
            {
                if (sr == null || sr.PolyOuter == null) return;
                if (sr.Holes == null) sr.Holes = new List<List<XYZ>>();

                var insertIds = new List<ElementId>();
                if (slab is HostObject ho)
                    foreach (ElementId iid in ho.FindInserts(true, true, true, true))
                    {
                        Element el = _document.GetElement(iid);
                        if (el is Opening op && !op.IsRectBoundary) insertIds.Add(iid);
                        else if (el is Opening) insertIds.Add(iid);
                    }

                var collector = new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_ShaftOpening).WhereElementIsNotElementType();

                var globalIds = new List<Element>();
                foreach (ElementId eid in insertIds) { Element el = _document.GetElement(eid); if (el != null) globalIds.Add(el); }
                foreach (Element el in collector)
                {
                    if (!(el is Opening op)) continue;
                    BoundingBoxXYZ bb = op.get_BoundingBox(null);
                    if (bb == null) continue;
                    // A shaft counts only when its vertical range, padded by 0.1 at both ends,
                    // contains the slab bottom.
                    if (bb.Min.Z - 0.1 > sr.ZBot || bb.Max.Z + 0.1 < sr.ZBot) continue;
                    globalIds.Add(el);
                }

                foreach (Element el in globalIds)
                {
                    if (!(el is Opening op)) continue;
                    CurveArray cv = op.BoundaryCurves;
                    if (cv == null || cv.Size < 3) continue;

                    var pts = new List<XYZ>();
                    foreach (Curve crv in cv)
                    {
                        if (crv is Line ln) pts.Add(new XYZ(ln.GetEndPoint(0).X, ln.GetEndPoint(0).Y, sr.ZBot));
                        else { var tess = crv.Tessellate(); for (int i = 0; i < tess.Count - 1; i++) pts.Add(new XYZ(tess[i].X, tess[i].Y, sr.ZBot)); }
                    }
                    var dedup = new List<XYZ>();
                    for (int i = 0; i < pts.Count; i++) if (dedup.Count == 0 || dedup[dedup.Count - 1].DistanceTo(pts[i]) > 0.0001) dedup.Add(pts[i]);
                    if (dedup.Count >= 2 && dedup[0].DistanceTo(dedup[dedup.Count - 1]) < 0.0001) dedup.RemoveAt(dedup.Count - 1);
                    if (dedup.Count < 3) continue;

                    double cx = 0, cy = 0;
                    foreach (XYZ pt in dedup) { cx += pt.X; cy += pt.Y; }
                    cx /= dedup.Count; cy /= dedup.Count;
                    // The average of the vertices stands in for the opening's position; an opening
                    // whose average lies outside the outline is ignored.
                    if (!RayCast(sr.PolyOuter, cx, cy)) continue;

                    if (AreaPoligono(dedup) > 0) dedup.Reverse();
                    sr.Holes.Add(dedup);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"AnadirHuecosOpenings: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Signed shoelace area in plan, positive for counter-clockwise order. The unit square
        /// (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        private double AreaPoligono(List<XYZ> poly)
        {
            double area = 0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                XYZ p1 = poly[i], p2 = poly[(i + 1) % n];
                area += p1.X * p2.Y - p2.X * p1.Y;
            }
            return area / 2.0;
        }

        private List<Tuple<XYZ, XYZ>> CrearTablas(SlabRef sr)
            => _parametros.LosaMaciza ? CrearFondoContinuo(sr) : CrearTablasAligerada(sr);

        /// <summary>
        /// Covers a solid slab with contiguous bands along NormalTablas. Each band is clipped
        /// against the outline and holes along its start, middle and end lines, and a board spans
        /// every interval any of those three lines reaches. Returns an empty list, because solid
        /// slabs carry no bricks.
        /// </summary>
        private List<Tuple<XYZ, XYZ>> CrearFondoContinuo(SlabRef sr)
        {
            double espesor = _parametros.EspesorTablas;
            XYZ nT = sr.NormalTablas, nS = sr.NormalSoleras;

            List<(double, double)> bandas = EncofradoTablas.BandasContinuas(sr.LtLength, _parametros.AnchoTablas);
            if (bandas.Count == 0)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Fondo continuo omitido: ancho de tabla o largo de losa no utilizables", EncofradoUtils.LogLevel.Warning);
                return new List<Tuple<XYZ, XYZ>>();
            }

            foreach (var (f, f2) in bandas)
            {
                foreach (var (u1, u2) in RangosQueCubrenLaBanda(sr, nT, nS, f, f2))
                {
                    XYZ p00 = sr.Origin + nT * f,  p01 = sr.Origin + nT * f2;
                    XYZ p10 = p00 + nS * u1,     p11 = p01 + nS * u1;
                    XYZ p21 = p01 + nS * u2,   p20 = p00 + nS * u2;
                    CrearTabla(p10, p11, p21, p20, sr.ZBot, espesor);
                }
            }

            EncofradoUtils.Log(LOG_PREFIX,
                $"Fondo continuo (losa maciza): {bandas.Count} banda(s), " +
                $"tablas creadas: {_writer.Cuenta(PiezaEncofrado.Tablon)}",
                EncofradoUtils.LogLevel.Info);
            return new List<Tuple<XYZ, XYZ>>();
        }

        /// <summary>
        /// Unions the inside intervals of three parallel lines across the band. Intervals are
        /// sorted by start and merged when they touch or overlap: [0,3], [2.5,5] and [6,8] become
        /// [0,5] and [6,8].
        /// </summary>
        private List<Tuple<double, double>> RangosQueCubrenLaBanda(
            SlabRef sr, XYZ nT, XYZ nS, double ini, double fin)
        {
            var todos = new List<Tuple<double, double>>();
            foreach (double frac in new[] { ini, (ini + fin) * 0.5, fin })
                todos.AddRange(RecortarSegmentoConLosa(sr, sr.Origin + nT * frac, nS, sr.LsLength));

            if (todos.Count <= 1) return todos;

            todos.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var unidos = new List<Tuple<double, double>>();
            foreach (var t in todos)
            {
                int ultimo = unidos.Count - 1;
                if (ultimo >= 0 && t.Item1 <= unidos[ultimo].Item2 + 0.0001)
                    unidos[ultimo] = Tuple.Create(unidos[ultimo].Item1, Math.Max(unidos[ultimo].Item2, t.Item2));
                else
                    unidos.Add(t);
            }
            return unidos;
        }

        /// <summary>
        /// Lays one board AnchoTablas wide centred on each station along NormalTablas, clipped to
        /// the slab, plus a narrow strip EDGE_STRIP wide on the first and last edges. It also
        /// returns reference lines for the bricks: one just before each board and one past the last
        /// board. CrearLadrillos pairs consecutive lines into brick rows.
        /// </summary>
        private List<Tuple<XYZ, XYZ>> CrearTablasAligerada(SlabRef sr)
        {
            var ladrillosRefs = new List<Tuple<XYZ, XYZ>>();
            double espesor = _parametros.EspesorTablas;
            double ancho   = _parametros.AnchoTablas;
            double halfA   = ancho / 2.0;
            XYZ nT = sr.NormalTablas, nS = sr.NormalSoleras;

            List<double> frac0 = EncofradoUtils.CalcularParamsConOffset(
                sr.LtLength, _parametros.DistanciaTablas, _parametros.DistanciaPrimeraTabla);
            // With no stations there are no boards and no brick lines.
            if (frac0.Count == 0) { EncofradoUtils.Log(LOG_PREFIX, "Sin parámetros de distribución de tablas", EncofradoUtils.LogLevel.Warning); return ladrillosRefs; }

            var tablonAxis = new List<XYZ>();
            foreach (double f in frac0) tablonAxis.Add(sr.Origin + nT * (f * sr.LtLength));

            int tablonIdx = 1;
            foreach (XYZ p0 in tablonAxis)
            {
                List<Tuple<double, double>> rangos = RecortarSegmentoConLosa(sr, p0, nS, sr.LsLength);

                // The first station also lays the strip at the origin edge, reaching inward along
                // NormalTablas.
                if (tablonIdx == 1)
                {
                    List<Tuple<double, double>> rangosTablon1 = RecortarSegmentoConLosa(sr, sr.Origin, nS, sr.LsLength);
                    foreach (var rng in rangosTablon1)
                    {
                        XYZ t0 = sr.Origin + nS * rng.Item1;
                        XYZ t1 = sr.Origin + nS * rng.Item2;
                        XYZ p10 = t0;
                        XYZ p11 = p10 + nT * EDGE_STRIP;
                        XYZ p21 = p11 + (t1 - t0);
                        XYZ p20 = t1;
                        CrearTabla(p10, p11, p21, p20, sr.ZBot, espesor);
                    }
                }

                foreach (var rng in rangos)
                {
                    XYZ pA = p0 + nS * rng.Item1;
                    XYZ pB = p0 + nS * rng.Item2;
                    XYZ p00 = pA - nT * halfA;
                    XYZ p01 = pA + nT * halfA;
                    XYZ p11 = pB + nT * halfA;
                    XYZ p10 = pB - nT * halfA;
                    CrearTabla(p00, p01, p11, p10, sr.ZBot, espesor);

                    // Each brick reference line sits LADRILLO_OFF back from the board centre,
                    // across every clipped interval of the board.
                    XYZ diagIniP = pA - nT * LADRILLO_OFF;
                    XYZ diagIniP2 = pB - nT * LADRILLO_OFF;
                    ladrillosRefs.Add(Tuple.Create(
                        new XYZ(diagIniP.X, diagIniP.Y, sr.ZBot),
                        new XYZ(diagIniP2.X, diagIniP2.Y, sr.ZBot)));
                }

                // After the last station come the strip at the far edge, reaching back inward, and
                // a closing brick line half a board plus the gap beyond the last board.
                if (tablonIdx == tablonAxis.Count)
                {
                    XYZ p0f = sr.Origin + nT * sr.LtLength;
                    List<Tuple<double, double>> rangosFinales = RecortarSegmentoConLosa(sr, p0f, nS, sr.LsLength);
                    foreach (var rng in rangosFinales)
                    {
                        XYZ t0 = p0f + nS * rng.Item1;
                        XYZ t1 = p0f + nS * rng.Item2;
                        XYZ p10 = t0;
                        XYZ p11 = p10 - nT * EDGE_STRIP;
                        XYZ p21 = p11 + (t1 - t0);
                        XYZ p20 = t1;
                        CrearTabla(p10, p11, p21, p20, sr.ZBot, espesor);
                    }

                    foreach (var rng in rangos)
                    {
                        XYZ pRA = p0 + nS * rng.Item1;
                        XYZ pRB = p0 + nS * rng.Item2;
                        double sobresaliente = halfA + GAP_LADRILLO_VIGUETA;
                        XYZ pRAoff = pRA + nT * sobresaliente;
                        XYZ pRBoff = pRB + nT * sobresaliente;
                        ladrillosRefs.Add(Tuple.Create(
                            new XYZ(pRAoff.X, pRAoff.Y, sr.ZBot),
                            new XYZ(pRBoff.X, pRBoff.Y, sr.ZBot)));
                    }
                }

                tablonIdx++;
            }

            EncofradoUtils.Log(LOG_PREFIX, $"Tablas creadas: {_writer.Cuenta(PiezaEncofrado.Tablon)}", EncofradoUtils.LogLevel.Info);
            return ladrillosRefs;
        }

        /// <summary>
        /// Creates one board from four plan corners flattened to level z and extruded by its
        /// negated thickness, the same sign that joists, props and heads use to hang below a level.
        /// Failures are logged and the board is skipped.
        /// </summary>
        private void CrearTabla(XYZ p1, XYZ p2, XYZ p3, XYZ p4, double z, double espesor)
        {
            try
            {
                XYZ p00 = new XYZ(p1.X, p1.Y, z);
                XYZ p01 = new XYZ(p2.X, p2.Y, z);
                XYZ p11 = new XYZ(p3.X, p3.Y, z);
                XYZ p10 = new XYZ(p4.X, p4.Y, z);
                Solid solid = EncofradoUtils.CrearSolidoRectangular(p00, p01, p11, p10, -espesor, _materialId);
                DS(solid, PiezaEncofrado.Tablon, "Fondo",
                    DimensionesPieza.De(espesor, p00.DistanceTo(p10), p00.DistanceTo(p01)));
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Lays the joists below the boards; they run along NormalTablas at stations along
        /// NormalSoleras. Each station line is clipped to the slab. A piece is skipped when it
        /// repeats a joist already made this run at the same level; otherwise it becomes a strip
        /// one joist wide toward +NormalSoleras, with its ends bevelled to slanted edges. Returns
        /// the bevelled inner-edge lines, which nails, props and bracing use later.
        /// </summary>
        private List<Tuple<XYZ, XYZ>> CrearSoleras(SlabRef sr)
        {
            const double kEPS = 0.0001;
            var soleraAxisLine = new List<Tuple<XYZ, XYZ>>();
            double espSol = _parametros.EspesorSoleras;
            double ancSol = _parametros.AnchoSoleras;
            double espTab = _parametros.EspesorTablas;

            XYZ nT = sr.NormalTablas;
            XYZ nS = sr.NormalSoleras;

            // Stations stop one joist width short of the far side, so the last joist stays within
            // the slab.
            double circBarrido = sr.LsLength - ancSol;
            if (circBarrido < kEPS) { EncofradoUtils.Log(LOG_PREFIX, "Longitud de lsoleras insuficiente para soleras", EncofradoUtils.LogLevel.Warning); return soleraAxisLine; }

            // The spacing may have been replaced by AplicarDisenoACI. The minimum passed in is one
            // and a half joist widths.
            List<double> posRaw = MelmeBex.Models.Encofra.Diseno.NivelesYugo.Repartir(0, circBarrido, _parametros.DistanciaSoleras, 1.5 * ancSol);

            double zTop = sr.ZBot - espTab;

            foreach (double posEle in posRaw)
            {
                XYZ baseProy = sr.Origin + nS * posEle;
                XYZ p0 = new XYZ(baseProy.X, baseProy.Y, zTop);

                // Joists hang at the underside of the boards.
                List<Tuple<double, double>> raw = RecortarSegmentoConLosa(sr, p0, nT, sr.LtLength);
                foreach (var r in raw)
                {
                    XYZ cIni = p0 + nT * r.Item1;
                    XYZ cFin = p0 + nT * r.Item2;

                    bool dup = false;
                    foreach (var existing in _segSolerasGlobal)
                    {
                        if (!MismaCota(existing.Item1.Z, cIni.Z)) continue;
                        // With a tolerance of 0.6 joist widths, two joists closer than that
                        // sideways and overlapping along their length count as the same joist.
                        if (SegmentosCoinciden(existing.Item1, existing.Item2, cIni, cFin, ancSol * 0.6))
                        {
                            dup = true;
                            break;
                        }
                    }
                    if (dup) continue;
                    // Stored before bevelling, so later comparisons use the unadjusted line.
                    _segSolerasGlobal.Add(Tuple.Create(cIni, cFin));

                    XYZ cIniOut = cIni + nS * ancSol;
                    XYZ cFinOut = cFin + nS * ancSol;

                    // Both ends are adjusted; the far end passes the reversed direction so each
                    // end looks outward from the joist.
                    AjustarBiselEnBorde(sr, ref cIni, ref cIniOut, nT, nS);
                    AjustarBiselEnBorde(sr, ref cFin, ref cFinOut, -nT, nS);

                    try
                    {
                        Solid solSol = EncofradoUtils.CrearSolidoRectangular(cIni, cIniOut, cFinOut, cFin, -espSol, _materialId);
                        DS(solSol, PiezaEncofrado.Solera, null,
                            DimensionesPieza.De(espSol, ancSol, cIni.DistanceTo(cFin)));
                    }
                    catch (Exception ex) { EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning); }

                    // Uses the bevelled corners, so props and bracing follow the trimmed joist.
                    soleraAxisLine.Add(Tuple.Create(cIni, cFin));
                }
            }

            EncofradoUtils.Log(LOG_PREFIX, $"Soleras creadas: {_writer.Cuenta(PiezaEncofrado.Solera)}", EncofradoUtils.LogLevel.Info);
            return soleraAxisLine;
        }

        /// <summary>
        /// Distance from a line end to the first prop: half the prop-line spacing, capped at the
        /// larger of the prop length and the fixed minimum.
        /// </summary>
        private double MargenPuntal() =>
            Math.Min(_parametros.DistPerpendicular * 0.5,
                     Math.Max(_parametros.LargoPuntales, 0.4921259842519684));

        /// <summary>
        /// Places stations between the two margins at the given spacing. When the usable length is
        /// shorter than the minimum spacing, a single station goes in the middle. Example: a length
        /// of 2 with margins of 0.5 leaves 1, which is below a minimum of 1.5, so the result is
        /// [1.0].
        /// </summary>
        private List<double> PosicionesUniformes(double largo, double separacion, double margen, double separacionMinima)
        {
            double utilBarrido = largo - 2.0 * margen;
            if (utilBarrido < separacionMinima) return new List<double> { largo / 2.0 };

            return MelmeBex.Models.Encofra.Diseno.NivelesYugo.Repartir(
                margen, largo - margen, separacion, separacionMinima);
        }

        /// <summary>
        /// Prop lines run along NormalSoleras at stations along NormalTablas spaced by
        /// DistPerpendicular. Each is clipped to the outline and holes at the slab bottom.
        /// </summary>
        private List<Tuple<XYZ, XYZ>> CalcularPuntalTablaRefs(SlabRef sr)
        {
            var puntalAxisLine = new List<Tuple<XYZ, XYZ>>();
            XYZ nT = sr.NormalTablas;
            XYZ nS = sr.NormalSoleras;
            double margen  = MargenPuntal();
            List<double> posRaw = PosicionesUniformes(
                sr.LtLength, _parametros.DistPerpendicular, margen,
                1.5 * Math.Max(_parametros.LargoPuntales, _parametros.AnchoSoleras));

            foreach (double f in posRaw)
            {
                XYZ p0Base = sr.Origin + nT * f;
                XYZ p0     = new XYZ(p0Base.X, p0Base.Y, sr.ZBot);
                List<Tuple<double, double>> rangos = RecortarSegmentoConLosa(sr, p0, nS, sr.LsLength);
                foreach (var rng in rangos)
                    puntalAxisLine.Add(Tuple.Create(p0 + nS * rng.Item1, p0 + nS * rng.Item2));
            }
            return puntalAxisLine;
        }

        /// <summary>
        /// Places props where joists cross prop lines. Along each joist, the crossing positions are
        /// collected and sorted, and an end prop is added at the margin when the nearest crossing
        /// is more than half a prop-line spacing from that end. A position is skipped when it lies
        /// outside the slab, clashes with a column or wall, or is already taken by a prop.
        /// Otherwise the prop, its nails, its foot pieces and its head are built, and its centre
        /// and head solid are recorded for later steps.
        /// </summary>
        private void CrearPuntalesCunasUniones(SlabRef sr,
            List<Tuple<XYZ, XYZ>> puntalTablaRefs,
            List<Tuple<XYZ, XYZ>> soleraLineRefs)
        {
            var espTablasF  = _parametros.EspesorTablas;     // ft
            var espSolerasF = _parametros.EspesorSoleras;    // ft
            var largoF      = _parametros.LargoPuntales;      // ft
            var anchoF      = _parametros.AnchoSoleras;       // ft
            XYZ nT = sr.NormalTablas;
            XYZ nS = sr.NormalSoleras;
            double zTop = sr.ZBot - espTablasF - espSolerasF;
            double alt  = AlturaPuntalEfectiva(zTop);
            double margen = MargenPuntal();
            double tolF = _parametros.DistPerpendicular * 0.5 + 0.001;

            var centrosTramo = new List<XYZ>();
            foreach (Tuple<XYZ, XYZ> lat in soleraLineRefs)
            {
                XYZ s = new XYZ(lat.Item1.X, lat.Item1.Y, sr.ZBot);
                XYZ e = new XYZ(lat.Item2.X, lat.Item2.Y, sr.ZBot);
                double lenL = s.DistanceTo(e);
                if (lenL < 0.0001) continue;
                XYZ dirL = (e - s) / lenL;

                List<double> sdRaw = new List<double>();
                foreach (Tuple<XYZ, XYZ> tab in puntalTablaRefs)
                {
                    // The crossing of the infinite lines must lie on both segments to count.
                    XYZ inter = IntersectLines2D(tab.Item1, tab.Item2, lat.Item1, lat.Item2, sr.ZBot);
                    if (inter == null) continue;
                    if (!PuntoEnSegmentoXY(lat.Item1, lat.Item2, inter)) continue;
                    if (!PuntoEnSegmentoXY(tab.Item1, tab.Item2, inter)) continue;
                    sdRaw.Add(Proyectar(inter - s, dirL));
                }
                sdRaw.Sort();
                // Example: a joist of length 10, a margin of 0.5 and DistPerpendicular 1.2
                // (tolerance 0.601), with crossings at 2, 5 and 8. Then 0.5 is added first because
                // 2 > 0.601, and 9.5 is added last because 8 < 9.399. A joist no longer than two
                // margins with no crossings gets one prop at its middle.
                if (lenL > 2.0 * margen)
                {
                    if (sdRaw.Count == 0 || sdRaw[0] > tolF) sdRaw.Insert(0, margen);
                    if (sdRaw[sdRaw.Count - 1] < lenL - tolF) sdRaw.Add(lenL - margen);
                }
                else if (sdRaw.Count == 0) { sdRaw.Add(lenL / 2.0); }

                foreach (double sd in sdRaw) centrosTramo.Add(s + dirL * sd);
            }

            foreach (XYZ pt in centrosTramo)
            {
                // Positions inside a hole, or beyond the outline because of the added end props,
                // are dropped.
                if (!EstaDentroDeLosa(sr, pt.X, pt.Y)) continue;

                double largo2 = largoF / 2.0;
                double ancho2 = anchoF / 2.0;
                // The obstacle test uses a square of half the larger prop dimension around the
                // joist-line point, over the prop's full height.
                double xMin = pt.X - Math.Max(largo2, ancho2);
                double xMax = pt.X + Math.Max(largo2, ancho2);
                double yMin = pt.Y - Math.Max(largo2, ancho2);
                double yMax = pt.Y + Math.Max(largo2, ancho2);
                double zMin = zTop - alt;
                double zMax = zTop;
                if (ChocaConObstaculoXY(xMin, xMax, yMin, yMax, zMin, zMax)) continue;

                // Two props closer than 0.6 of the larger dimension count as one, which also stops
                // overlapping slabs or crossing joists from doubling props.
                double tol = Math.Max(largoF, anchoF) * 0.6;
                if (ExisteApoyoEn(_centrosPuntales, pt, tol)) continue;
                _centrosPuntales.Add(new XYZ(pt.X, pt.Y, pt.Z));

                // The footprint spans the prop length along NormalTablas, centred on the point,
                // and one joist width toward +NormalSoleras, the side the joist occupies.
                XYZ top   = new XYZ(pt.X, pt.Y, zTop);
                XYZ topP  = top + nT * (largoF / 2.0);
                XYZ topN  = top - nT * (largoF / 2.0);
                XYZ topN2 = topN + nS * anchoF;
                XYZ topP2 = topP + nS * anchoF;
                // Plan centre of the prop, half a joist width off the joist line; nails and foot
                // pieces are placed around it.
                XYZ dir = new XYZ(pt.X + nS.X * anchoF * 0.5, pt.Y + nS.Y * anchoF * 0.5, pt.Z);
                // RepartirPie splits the effective height between the prop, the sole plate and the
                // wedges. Parts that are turned off pass zero.
                var reparto = EncofradoApuntalamiento.RepartirPie(alt,
                    _parametros.ModelarDurmientes ? _parametros.DurmienteEspesor : 0,
                    _parametros.ModelarCunas ? _parametros.CunaAlto : 0);

                try
                {
                    // The prop hangs from the top level by only its share of the height, leaving
                    // room for the foot pieces below.
                    Solid solPuntal = EncofradoUtils.CrearSolidoRectangular(topP, topN, topN2, topP2, -reparto.AlturaPuntal, _materialId);
                    if (DS(solPuntal, PiezaEncofrado.Puntal, null, DimensionesPieza.De(anchoF, largoF, reparto.AlturaPuntal)) != null)
                        ClavarPuntal(dir, sr.ZBot - espTablasF, zTop - alt,
                            nT, nS, largoF, anchoF, reparto);
                    CrearPieDePuntal(dir, zTop - alt, nT, nS, anchoF, largoF, reparto);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }

                // The head is a plate on the far side of the prop, EspesorUnion thick, hanging
                // AlturaUnion down from the underside of the boards. It is recorded only when it
                // was created, so bracing is cut only by real pieces.
                double zCabBottom = sr.ZBot - espTablasF;
                XYZ va1 = new XYZ(topN2.X, topN2.Y, zCabBottom);
                XYZ va2 = new XYZ(topP2.X, topP2.Y, zCabBottom);
                XYZ va3 = va2 + nS * _parametros.EspesorUnion;
                XYZ va4 = va1 + nS * _parametros.EspesorUnion;
                try
                {
                    Solid solCab = EncofradoUtils.CrearSolidoRectangular(
                        va1, va2, va3, va4, -_parametros.AlturaUnion, _materialId);
                    if (DS(solCab, PiezaEncofrado.Cabezal, "Cabezal Puntal",
                            DimensionesPieza.De(_parametros.EspesorUnion, _parametros.AlturaUnion, va1.DistanceTo(va2))) != null)
                        _solidosCabezales.Add(solCab);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }

            EncofradoUtils.Log(LOG_PREFIX,
                $"Puntales: {_writer.Cuenta(PiezaEncofrado.Puntal)}, " +
                $"Cabezales: {_writer.Cuenta(PiezaEncofrado.Cabezal)}, " +
                $"Durmientes: {_writer.Cuenta(PiezaEncofrado.Solera)}, " +
                $"Cuñas: {_writer.Cuenta(PiezaEncofrado.Cuna)}",
                EncofradoUtils.LogLevel.Info);
        }

        /// <summary>
        /// Builds the foot: a sole plate resting on the floor level, longer than the wedges and at
        /// least as wide as the prop, then a pair of wedges on top of it.
        /// </summary>
        private void CrearPieDePuntal(XYZ centroXY, double zPiso,
            XYZ nT, XYZ nS, double anchoPunt, double largoPunt,
            EncofradoApuntalamiento.RepartoPie reparto)
        {
            if (reparto.HayDurmiente)
            {
                double esp = reparto.EspesorDurmiente;
                // The plate length is the larger of 1.5 wedge lengths and three prop lengths.
                double lg = Math.Max(_parametros.CunaLargo * 1.5, largoPunt * 3.0);
                double an = Math.Max(_parametros.DurmienteAncho, anchoPunt);
                double z = zPiso + esp;
                XYZ c = new XYZ(centroXY.X, centroXY.Y, z);

                XYZ p0 = c - nT * (lg / 2) - nS * (an / 2);
                XYZ p1 = c + nT * (lg / 2) - nS * (an / 2);
                XYZ p2 = p1 + nS * an;
                XYZ p3 = p0 + nS * an;
                Solid s = EncofradoUtils.CrearSolidoRectangular(p0, p1, p2, p3, -esp, _materialId);
                DS(s, PiezaEncofrado.Solera, "Durmiente", DimensionesPieza.De(esp, an, lg));
            }
            if (!reparto.HayCunas) return;
            CrearCunaDoble(new XYZ(centroXY.X, centroXY.Y, zPiso + reparto.EspesorDurmiente),
                nT, anchoPunt, reparto.AlturaCunas);
        }

        /// <summary>
        /// Models a pair of folding wedges as the two halves of a box CunaLargo long, alto high and
        /// ancho wide, split along the diagonal from the bottom start corner to the top end corner.
        /// Both halves are extruded sideways from one face, so the pair is centred on the point.
        /// Zero dimensions skip the wedges.
        /// </summary>
        private void CrearCunaDoble(XYZ centro, XYZ along, double ancho, double alto)
        {
            try
            {
                double larg = _parametros.CunaLargo;
                if (larg <= 0.0001 || ancho <= 0.0001 || alto <= 0.0001) return;

                XYZ lateral = along.CrossProduct(XYZ.BasisZ);
                if (lateral.IsZeroLength()) return;
                lateral = lateral.Normalize();
                double lmedio = ancho * 0.5;

                XYZ s0 = centro - along * (larg * 0.5) - lateral * lmedio;
                XYZ s1 = centro + along * (larg * 0.5) - lateral * lmedio;
                XYZ t0 = new XYZ(s0.X, s0.Y, s0.Z + alto);
                XYZ t1 = new XYZ(s1.X, s1.Y, s1.Z + alto);

                var dims = DimensionesPieza.De(alto, ancho, larg);
                var opts = new SolidOptions(_materialId, ElementId.InvalidElementId);
                CrearPrismaTriangular(s0, s1, t1, lateral, ancho, opts, dims, "Cuña Inferior");
                CrearPrismaTriangular(s0, t1, t0, lateral, ancho, opts, dims, "Cuña Superior");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Cuña: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Extrudes the triangle v1-v2-v3 along dir by distancia and creates it as a wedge piece. A
        /// failure is logged, and only that prism is lost.
        /// </summary>
        private void CrearPrismaTriangular(XYZ v1, XYZ v2, XYZ v3, XYZ dir, double distancia,
            SolidOptions opts, DimensionesPieza dims, string subtipo)
        {
            try
            {
                CurveLoop loop       = CurveLoop.Create(new Curve[]
                    { Line.CreateBound(v1, v2), Line.CreateBound(v2, v3), Line.CreateBound(v3, v1) });
                Solid     triSolid   = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, dir, distancia, opts);
                DS(triSolid, PiezaEncofrado.Cuna, subtipo, dims);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Cuña (" + subtipo + "): " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Adds horizontal bracing in two families. One runs along each joist line at the height
        /// CotaArriostre gives, on the -NormalSoleras side. The other runs along each prop line,
        /// shifted by half a prop length along NormalTablas, on the +NormalTablas side. Each run is
        /// extended by EXTEND_REF past both ends, cut by the prop heads built so far and, when
        /// created, nailed to the props it passes.
        /// </summary>
        private void CrearRefuerzos(SlabRef sr,
            List<Tuple<XYZ, XYZ>> puntalTablaRefs,
            List<Tuple<XYZ, XYZ>> soleraLineRefs)
        {
            double espTab = _parametros.EspesorTablas;
            double espSol = _parametros.EspesorSoleras;
            XYZ nT = sr.NormalTablas;
            XYZ nS = sr.NormalSoleras;
            double hPunt = AlturaPuntalEfectiva(sr.ZBot - espTab - espSol);
            double hAz   = EncofradoApuntalamiento.CotaArriostre(sr.ZBot, espTab, espSol,
                hPunt, _parametros.AlturaRefuerzo, _parametros.AnchoRefuerzo);

            foreach (Tuple<XYZ, XYZ> lat in soleraLineRefs)
            {
                XYZ d = Normalizar(lat.Item2 - lat.Item1);
                if (d == null) continue;
                XYZ s = new XYZ(lat.Item1.X - d.X * EXTEND_REF, lat.Item1.Y - d.Y * EXTEND_REF, hAz);
                XYZ e = new XYZ(lat.Item2.X + d.X * EXTEND_REF, lat.Item2.Y + d.Y * EXTEND_REF, hAz);
                XYZ en = e - nS * _parametros.EspesorRefuerzo;
                XYZ sn = s - nS * _parametros.EspesorRefuerzo;

                try
                {
                    Solid solRef = EncofradoUtils.CrearSolidoRectangular(s, e, en, sn, _parametros.AnchoRefuerzo, _materialId);
                    // Cutting the heads out changes the volume, which is why the dimensions are
                    // then derived from volume.
                    solRef = RestarCabezales(solRef);
                    if (DS(solRef, PiezaEncofrado.Arriostre, null,
                            DimsPorVolumen(solRef, _parametros.EspesorRefuerzo, _parametros.AnchoRefuerzo)) != null)
                        ClavarArriostreAPuntales(s, e, _parametros.AnchoRefuerzo, _parametros.EspesorRefuerzo);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }

            double hAcero = EncofradoApuntalamiento.CotaArriostre(sr.ZBot, espTab, espSol,
                hPunt, _parametros.AlturaRefuerzo, 0);
            foreach (Tuple<XYZ, XYZ> tab in puntalTablaRefs)
            {
                XYZ d = Normalizar(tab.Item2 - tab.Item1);
                if (d == null) continue;
                XYZ offL = nT * (_parametros.LargoPuntales / 2.0);
                XYZ s = new XYZ(tab.Item1.X + offL.X - d.X * EXTEND_REF,
                                tab.Item1.Y + offL.Y - d.Y * EXTEND_REF, hAcero);
                XYZ e = new XYZ(tab.Item2.X + offL.X + d.X * EXTEND_REF,
                                tab.Item2.Y + offL.Y + d.Y * EXTEND_REF, hAcero);
                XYZ en = e + nT * _parametros.EspesorRefuerzo;
                XYZ sn = s + nT * _parametros.EspesorRefuerzo;

                try
                {
                    Solid solRef = EncofradoUtils.CrearSolidoRectangular(s, e, en, sn, _parametros.AnchoRefuerzo, _materialId);
                    solRef = RestarCabezales(solRef);
                    if (DS(solRef, PiezaEncofrado.Arriostre, null,
                            DimsPorVolumen(solRef, _parametros.EspesorRefuerzo, _parametros.AnchoRefuerzo)) != null)
                        ClavarArriostreAPuntales(s, e, _parametros.AnchoRefuerzo, _parametros.EspesorRefuerzo);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }

            EncofradoUtils.Log(LOG_PREFIX, $"Refuerzos creados: {_writer.Cuenta(PiezaEncofrado.Arriostre)}", EncofradoUtils.LogLevel.Info);
        }

        /// <summary>
        /// Builds edge forms on the slab's exposed vertical faces, after moving a linked slab's
        /// solid into host coordinates. A near-vertical planar face counts when a point just
        /// outside the middle of its bottom line lies outside the slab, so outer edges and hole
        /// edges both get forms. Each form sits one board thickness outside its face, is as high as
        /// the face's tallest vertical edge and starts at the face's lowest point; it also gets
        /// nails and knee braces. Curved sides are handled next; a missing solid or an error falls
        /// back to the box outline.
        /// </summary>
        private void CrearFrisos(Element slab, SlabRef sr, LinkedElementContext ctx)
        {
            try
            {
                Solid slabSolid = SeccionReal.SolidoUnido(slab);
                // Los frisos son piezas del proyecto host: si la losa es vinculada se
                // lleva la sección a sus coordenadas.
                if (slabSolid != null && ctx != null && ctx.IsLinked && !ctx.LinkTransform.IsIdentity)
                    slabSolid = SolidUtils.CreateTransformed(slabSolid, ctx.LinkTransform);
                if (slabSolid == null) { CrearFrisosBBox(sr); return; }
                foreach (Face f in slabSolid.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    if (Math.Abs(pf.FaceNormal.Z) > 0.1) continue;

                    // The largest vertical span of any edge is taken as the face height.
                    double topSlabZ = 0.0;
                    foreach (EdgeArray loop in pf.EdgeLoops)
                        foreach (Edge e in loop)
                        {
                            Curve cr = e.AsCurve(); if (cr == null) continue;
                            double ez = Math.Abs(cr.GetEndPoint(0).Z - cr.GetEndPoint(1).Z);
                            if (ez > topSlabZ) topSlabZ = ez;
                        }
                    if (topSlabZ < 0.0001) continue;

                    Line botLine = EncofradoUtils.ObtenerLineaBaseDeCara(pf, sr.ZBot);
                    if (botLine == null || botLine.Length < 0.0001) continue;

                    if (sr.PolyOuter != null && sr.PolyOuter.Count >= 3)
                    {
                        XYZ sample = (botLine.GetEndPoint(0) + botLine.GetEndPoint(1)) * 0.5;
                        XYZ probe  = sample + pf.FaceNormal * 0.05;
                        // A probe just outside the face that lands inside the slab means the face
                        // is not exposed.
                        if (EstaDentroDeLosa(sr, probe.X, probe.Y)) continue;
                    }

                    XYZ nor   = pf.FaceNormal;
                    XYZ bArr  = botLine.GetEndPoint(0);
                    XYZ bAba  = botLine.GetEndPoint(1);
                    double esp = _parametros.EspesorTablas;

                    XYZ vLat  = new XYZ(nor.X, nor.Y, 0).Normalize();
                    XYZ arrOuter = bArr + vLat * esp;
                    XYZ abaOuter = bAba + vLat * esp;
                    double outerZ = sr.ZBot;
                    // The form starts at the lowest point of the face, or at the slab bottom if
                    // that is lower.
                    foreach (EdgeArray loop in pf.EdgeLoops)
                        foreach (Edge e in loop)
                        {
                            Curve cr = e.AsCurve(); if (cr == null) continue;
                            double ez0 = cr.GetEndPoint(0).Z, ez1 = cr.GetEndPoint(1).Z;
                            if (ez0 < outerZ) outerZ = ez0;
                            if (ez1 < outerZ) outerZ = ez1;
                        }
                    XYZ ax = new XYZ(bArr.X, bArr.Y, outerZ);
                    XYZ ay = new XYZ(bAba.X, bAba.Y, outerZ);
                    XYZ az = new XYZ(abaOuter.X, abaOuter.Y, outerZ);
                    XYZ aw = new XYZ(arrOuter.X, arrOuter.Y, outerZ);

                    try
                    {
                        Solid solF = EncofradoUtils.CrearSolidoRectangular(ax, ay, az, aw, topSlabZ, _materialId);
                        ClavarFrisoAlFondo(ax, ay, vLat, outerZ);
                        CrearSoporteFriso(ax, ay, vLat, outerZ, topSlabZ);
                        DS(solF, PiezaEncofrado.Friso, null,
                            DimensionesPieza.De(esp, topSlabZ, ax.DistanceTo(ay)));
                    }
                    catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoLosaEventHandler.CrearFrisos", ex); }
                }

                CrearFrisosCurvos(slabSolid, sr);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"Error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                CrearFrisosBBox(sr);
            }

            EncofradoUtils.Log(LOG_PREFIX, $"Frisos creados: {_writer.Cuenta(PiezaEncofrado.Friso)}", EncofradoUtils.LogLevel.Info);
        }

        /// <summary>
        /// Handles curved edges. It cuts the slab at mid-height, builds a section from the cut, and
        /// walks every stave the section reports on its curved sides. Staves whose outward probe
        /// lands inside the slab are skipped; the others are extruded over the full height, nailed
        /// and braced.
        /// </summary>
        private void CrearFrisosCurvos(Solid slabSolid, SlabRef sr)
        {
            BoundingBoxXYZ bb = EncofradoUtils.SolidBBoxWorld(slabSolid);
            if (bb == null) return;
            double zBot = bb.Min.Z;
            double altura = bb.Max.Z - bb.Min.Z;
            if (altura <= 0.0001) return;
            List<IReadOnlyList<SegmentoSeccion>> segsCurvos =
                SeccionReal.Cortar(slabSolid, (bb.Min.Z + bb.Max.Z) / 2.0);
            if (segsCurvos == null || segsCurvos.Count == 0) return;

            // Sólo se arman frisos sobre el perímetro expuesto.
            double esp = _parametros.EspesorTablas;
            ParametrosYugo pf = new ParametrosYugo { EspesorTablon = esp, EspesorBarrote = esp, Vuelo = 0.0, Holgura = 0.002 };
            SeccionColumna col = SeccionColumna.Construir(segsCurvos, pf, Math.Max(_parametros.AnchoTablas, 0.1));

            foreach (LadoCurvo lado in col.Curvos)
                foreach (Tramo u in lado.Duelas)
                {
                    Punto2 nor  = lado.Normal(u.Centro);
                    Punto2 dent = lado.En(u.Centro, 0.0);
                    if (sr.PolyOuter != null && sr.PolyOuter.Count >= 3 &&
                        EstaDentroDeLosa(sr, dent.X + nor.X * 0.05, dent.Y + nor.Y * 0.05))
                        continue;

                    Solid sFrisoC = SeccionReal.Extruir(lado, u.Desde, u.Hasta, 0.0, esp, zBot, altura, _materialId);
                    if (sFrisoC == null) continue;
                    Punto2 p0 = lado.En(u.Desde, 0.0);
                    Punto2 p1 = lado.En(u.Hasta, 0.0);
                    XYZ q00 = new XYZ(p0.X, p0.Y, zBot), q01 = new XYZ(p1.X, p1.Y, zBot);
                    XYZ fuera = new XYZ(nor.X, nor.Y, 0.0);
                    ClavarFrisoAlFondo(q00, q01, fuera, zBot);
                    CrearSoporteFriso(q00, q01, fuera, zBot, altura);
                    DS(sFrisoC, PiezaEncofrado.Friso, "Friso Curvo", DimensionesPieza.De(esp, altura, SeccionReal.LargoMedio(lado, u, 0.0, esp)));
                }
        }

        /// <summary>
        /// Fallback forms along the four sides of the frame rectangle, each one board thick
        /// outward, starting one board thickness below the slab bottom and two board thicknesses
        /// high. They ignore the real outline and holes.
        /// </summary>
        private void CrearFrisosBBox(SlabRef sr)
        {
            double espFriso  = _parametros.EspesorTablas;
            double anchoFriso = _parametros.EspesorTablas;
            double altFriso  = _parametros.EspesorTablas * 2.0;
            XYZ nT = sr.NormalTablas;
            XYZ nS = sr.NormalSoleras;

            var frisoMarcos = new[]
            {
                (ini: sr.Origin,                fin: sr.Origin + nT * sr.LtLength,                          nrm: -nS),
                (ini: sr.Origin + nS * sr.LsLength, fin: sr.Origin + nT * sr.LtLength + nS * sr.LsLength, nrm: nS),
                (ini: sr.Origin,                fin: sr.Origin + nS * sr.LsLength,                          nrm: -nT),
                (ini: sr.Origin + nT * sr.LtLength, fin: sr.Origin + nT * sr.LtLength + nS * sr.LsLength, nrm: nT),
            };

            foreach (var fm in frisoMarcos)
            {
                XYZ wi = new XYZ(fm.ini.X, fm.ini.Y, sr.ZBot - espFriso);
                XYZ wf = new XYZ(fm.fin.X, fm.fin.Y, sr.ZBot - espFriso);
                XYZ pfe = wf + fm.nrm * anchoFriso;
                XYZ pfi = wi + fm.nrm * anchoFriso;

                try
                {
                    Solid solF = EncofradoUtils.CrearSolidoRectangular(wi, wf, pfe, pfi, altFriso, _materialId);
                    DS(solF, PiezaEncofrado.Friso, null,
                        DimensionesPieza.De(anchoFriso, altFriso, wi.DistanceTo(wf)));
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoLosaEventHandler.CrearFrisosBBox", ex); }
            }
        }

        /// <summary>
        /// Fills the space between each pair of consecutive brick reference lines with a block
        /// AlturaLadrillo high standing on the slab bottom, using the brick material, or the wood
        /// material when none exists. Fewer than two lines means no bricks, and pairs with
        /// coincident corners are skipped.
        /// </summary>
        private void CrearLadrillos(SlabRef sr, List<Tuple<XYZ, XYZ>> ladrilloRefs)
        {
            if (ladrilloRefs.Count < 2) return;

            ElementId matId = MaterialesEncofrado.DeLadrillo(_document);
            if (matId == ElementId.InvalidElementId) matId = _materialId;

            double espLad = _parametros.AlturaLadrillo;

            for (int j = 0; j < ladrilloRefs.Count - 1; j++)
            {
                Tuple<XYZ, XYZ> p0 = ladrilloRefs[j];
                Tuple<XYZ, XYZ> p1 = ladrilloRefs[j + 1];

                XYZ p00 = new XYZ(p0.Item1.X, p0.Item1.Y, sr.ZBot);
                XYZ p01 = new XYZ(p1.Item1.X, p1.Item1.Y, sr.ZBot);
                XYZ p11 = new XYZ(p1.Item2.X, p1.Item2.Y, sr.ZBot);
                XYZ p10 = new XYZ(p0.Item2.X, p0.Item2.Y, sr.ZBot);

                if (p00.DistanceTo(p01) < 0.0001) continue;
                if (p00.DistanceTo(p10) < 0.0001) continue;

                try
                {
                    Solid solLad = EncofradoUtils.CrearSolidoRectangular(p00, p01, p11, p10, espLad, matId);
                    DS(solLad, PiezaEncofrado.Ladrillo, null,
                        DimensionesPieza.De(espLad, p00.DistanceTo(p01), p00.DistanceTo(p10)), matId);
                }
                catch (Exception ex) { EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning); }
            }

            EncofradoUtils.Log(LOG_PREFIX, $"Ladrillos creados: {_writer.Cuenta(PiezaEncofrado.Ladrillo)}", EncofradoUtils.LogLevel.Info);
        }

        /// <summary>
        /// Intersects the infinite plan lines through the two pairs of points, returning null when
        /// they are nearly parallel. Callers check afterwards whether the point lies on both
        /// segments.
        /// </summary>
        private XYZ IntersectLines2D(XYZ a1, XYZ a2, XYZ b1, XYZ b2, double z)
        {
            double x1 = a1.X, y1 = a1.Y;
            double x2 = a2.X, y2 = a2.Y;
            double x3 = b1.X, y3 = b1.Y;
            double x4 = b2.X, y4 = b2.Y;
            double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(den) < 0.0001) return null;
            double t  = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
            double px = x1 + t * (x2 - x1);
            double py = y1 + t * (y2 - y1);
            return new XYZ(px, py, z);
        }

        /// <summary>
        /// Plan unit vector, or null when the length is under 0.0001; callers use the null to skip
        /// degenerate lines.
        /// </summary>
        private XYZ Normalizar(XYZ v)
        {
            double l = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            return l < 0.0001 ? null : new XYZ(v.X / l, v.Y / l, 0);
        }

        /// <summary>
        /// True when the point is inside the outline and in no hole. With no outline, every point
        /// counts as inside.
        /// </summary>
        private bool EstaDentroDeLosa(SlabRef sr, double x, double y)
        {
            if (sr.PolyOuter == null || sr.PolyOuter.Count < 3) return true;
            if (!RayCast(sr.PolyOuter, x, y)) return false;
            if (sr.Holes != null)
                foreach (var h in sr.Holes)
                    if (h != null && h.Count >= 3 && RayCast(h, x, y)) return false;
            return true;
        }

        /// <summary>
        /// Even-odd test with a horizontal ray toward +X. The tiny term keeps the division defined
        /// on horizontal edges, which the first condition already excludes.
        /// </summary>
        private static bool RayCast(List<XYZ> poly, double x, double y)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[j].X, yj = poly[j].Y;
                bool intersect = ((yi > y) != (yj > y)) && (x < (xj - xi) * (y - yi) / (yj - yi + 1e-12) + xi);
                if (intersect) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Returns the parameter intervals of the segment p0 + dir·t, for t from 0 to len, that lie
        /// inside the slab. All crossings with the outline and holes become cut points. Each gap
        /// between cuts is kept when its midpoint is inside, and adjoining kept gaps are merged.
        /// Example: a length of 10 crossing a hole at 4 and 6 gives midpoints 2, 5 and 8, and the
        /// result [0,4] and [6,10].
        /// </summary>
        private List<Tuple<double, double>> RecortarSegmentoConLosa(
            SlabRef sr, XYZ p0, XYZ dir, double len)
        {
            var resultado = new List<Tuple<double, double>>();
            if (len < 0.0001) return resultado;

            if (sr.PolyOuter == null || sr.PolyOuter.Count < 3)
            {
                // With no outline, the whole segment counts as inside.
                resultado.Add(Tuple.Create(0.0, len));
                return resultado;
            }

            const double kTOL = 0.0001;
            var ts = new List<double> { 0.0, len };
            AnadirCrucesPoligono(sr.PolyOuter, p0, dir, len, ts);
            if (sr.Holes != null)
                foreach (var h in sr.Holes)
                    if (h != null && h.Count >= 3)
                        AnadirCrucesPoligono(h, p0, dir, len, ts);

            ts.Sort();
            for (int i = 0; i < ts.Count - 1; i++)
            {
                double tA  = ts[i];
                double tB  = ts[i + 1];
                if (tB - tA < kTOL) continue;
                double mid = (tA + tB) / 2.0;
                double mx  = p0.X + dir.X * mid;
                double my  = p0.Y + dir.Y * mid;
                if (!EstaDentroDeLosa(sr, mx, my)) continue;
                if (resultado.Count > 0 && Math.Abs(resultado[resultado.Count - 1].Item2 - tA) < kTOL)
                    resultado[resultado.Count - 1] = Tuple.Create(resultado[resultado.Count - 1].Item1, tB);
                else
                    resultado.Add(Tuple.Create(tA, tB));
            }

            return resultado;
        }

        /// <summary>
        /// Accepts a point whose projection lies on the segment, allowing 0.1% of the segment's
        /// length beyond each end. Lateral distance is not checked, which suits points already
        /// known to lie on the line.
        /// </summary>
        private static bool PuntoEnSegmentoXY(XYZ a, XYZ b, XYZ pt)
        {
            double dx   = b.X - a.X;
            double dy   = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-10) return false;
            double t = ((pt.X - a.X) * dx + (pt.Y - a.Y) * dy) / len2;
            return t > -0.001 && t < 1.001;
        }

        /// <summary>
        /// Clear height from the prop top down to the level below, with a fixed default, minimum
        /// and maximum passed to the lookup, then combined with the requested prop height by
        /// AlturaEfectiva.
        /// </summary>
        private double AlturaPuntalEfectiva(double zPuntalTope)
        {
            double libre = EncofradoNiveles.AlturaHastaNivelInferior(_document, zPuntalTope,
                8.202099737532807, 0.9842519685039368, 39.370078740157474);
            return EncofradoApuntalamiento.AlturaEfectiva(_parametros.AlturaPuntales, libre);
        }

        private static bool MismaCota(double za, double zb) => EncofradoDedup.MismaCota(za, zb);

        /// <summary>
        /// True when any recorded prop matches the point under EncofradoDedup's rule with the given
        /// plan radius.
        /// </summary>
        private static bool ExisteApoyoEn(List<XYZ> centros, XYZ pt, double radioXY)
        {
            if (centros == null || pt == null) return false;
            foreach (XYZ c in centros)
                if (EncofradoDedup.CoincideApoyo(c.X - pt.X, c.Y - pt.Y, c.Z - pt.Z, radioXY)) return true;
            return false;
        }

        // Dos segmentos representan el mismo elemento si son paralelos, colineales y
        // el solape entre ellos supera la tolerancia.
        private static bool SegmentosCoinciden(XYZ a1, XYZ a2, XYZ b1, XYZ b2, double tol)
        {
            double dx1 = a2.X - a1.X, dy1 = a2.Y - a1.Y, l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double dx2 = b2.X - b1.X, dy2 = b2.Y - b1.Y, l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
            if (l1 < 0.000001 || l2 < 0.000001) return false;
            dx1 /= l1; dy1 /= l1; dx2 /= l2; dy2 /= l2;
            double paralelismo = dx1 * dx2 + dy1 * dy2;
            // The directions must agree within 0.05 on the absolute cosine, in either orientation.
            if (Math.Abs(Math.Abs(paralelismo) - 1.0) > 0.05) return false;
            double lateral = Math.Abs((b1.X - a1.X) * (-dy1) + (b1.Y - a1.Y) * dx1);
            if (lateral > tol) return false;
            double s3 = (b1.X - a1.X) * dx1 + (b1.Y - a1.Y) * dy1;
            double s4 = (b2.X - a1.X) * dx1 + (b2.Y - a1.Y) * dy1;
            double tope = Math.Min(s3, s4);
            double fondo = Math.Max(s3, s4);
            // Example: an existing segment from 0 to 10 along X, a tolerance of 0.3 and a new
            // segment from 9.5 to 12. The projections 9.5 and 12 put the overlap start at 9.5,
            // which is not below 9.7, so the segments do not coincide.
            return fondo > tol && tope < l1 - tol;
        }

        /// <summary>
        /// Subtracts every recorded prop head whose box overlaps the bracing's box. A subtraction
        /// that throws, or that would leave almost nothing, keeps the previous solid.
        /// </summary>
        private Solid RestarCabezales(Solid refSolid)
        {
            if (refSolid == null || _solidosCabezales == null || _solidosCabezales.Count == 0)
                return refSolid;

            BoundingBoxXYZ refBB = EncofradoUtils.SolidBBoxWorld(refSolid);
            if (refBB == null) return refSolid;
            double rxMin = refBB.Min.X, rxMax = refBB.Max.X;
            double ryMin = refBB.Min.Y, ryMax = refBB.Max.Y;
            double rzMin = refBB.Min.Z, rzMax = refBB.Max.Z;

            Solid result = refSolid;
            foreach (Solid cabSolid in _solidosCabezales)
            {
                if (cabSolid == null || cabSolid.Volume < 0.0001) continue;
                BoundingBoxXYZ cabBB = EncofradoUtils.SolidBBoxWorld(cabSolid);
                if (cabBB == null) continue;
                if (cabBB.Max.X < rxMin || cabBB.Min.X > rxMax) continue;
                if (cabBB.Max.Y < ryMin || cabBB.Min.Y > ryMax) continue;
                if (cabBB.Max.Z < rzMin || cabBB.Min.Z > rzMax) continue;

                try
                {
                    Solid diff = BooleanOperationsUtils.ExecuteBooleanOperation(
                        result, cabSolid, BooleanOperationsType.Difference);
                    if (diff != null && diff.Volume > 0.0001) result = diff;
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "RestarCabezales: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }

            return result;
        }

        /// <summary>
        /// When the end corner pInner lies on an outline edge (within 0.02) that is neither along
        /// the joist's width nor along its length, slides the corner along that edge so the joist
        /// end follows the slanted edge, then rebuilds the outer corner one joist width along
        /// NormalSoleras. The first matching edge decides. Square corners, and ends that lie on no
        /// edge, stay unchanged.
        /// </summary>
        private static void AjustarBiselEnBorde(
            SlabRef sr, ref XYZ pInner, ref XYZ pOuter, XYZ dirOut, XYZ nS)
        {
            if (sr?.PolyOuter == null || sr.PolyOuter.Count < 3) return;

            int n = sr.PolyOuter.Count;
            double tol = 0.02;

            for (int k = 0; k < n; k++)
            {
                XYZ a  = sr.PolyOuter[k];
                XYZ b  = sr.PolyOuter[(k + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 0.000001) continue;

                double nEx = dx / len;
                double nEy = dy / len;
                double lateralDist = (pInner.X - a.X) * (-nEy) + (pInner.Y - a.Y) * (nEx);
                if (Math.Abs(lateralDist) > tol) continue;

                double sp = (pInner.X - a.X) * nEx + (pInner.Y - a.Y) * nEy;
                if (sp < -tol || sp > len + tol) continue;

                double perpinA = nS.X * nEx + nS.Y * nEy;
                double perpinB = dirOut.X * nEx + dirOut.Y * nEy;
                if (Math.Abs(Math.Abs(perpinA) - 1.0) < 0.05) return;
                if (Math.Abs(Math.Abs(perpinB) - 1.0) < 0.05) return;

                double width   = pInner.DistanceTo(pOuter);
                if (width < 0.000001) return;

                double cosAng  = nS.X * nEx + nS.Y * nEy;
                // The shift is minus the cosine between NormalSoleras and the edge, times the
                // joist width. With a cosine of 0.5 and a width of 0.3, the corner moves 0.15
                // against the edge direction.
                double L       = -cosAng * width;
                XYZ    delta   = new XYZ(nEx * L, nEy * L, 0);

                pInner = pInner + delta;
                pOuter = pInner + nS * width;
                return;
            }
        }

        /// <summary>
        /// Frame of one slab at its bottom level. Lengths are measured from Origin along the two
        /// directions, and the outline and holes are plan points at ZBot.
        /// </summary>
        private sealed class SlabRef
        {
            /// <summary>
            /// The corner with the smallest projection on both directions, so the slab occupies
            /// positive offsets.
            /// </summary>
            public XYZ Origin;
            /// <summary>
            /// Direction along which board stations are counted. Boards span across it and joists
            /// run along it; NormalSoleras is its plan perpendicular.
            /// </summary>
            public XYZ NormalTablas;
            public XYZ NormalSoleras;
            /// <summary>
            /// LtLength is the extent along NormalTablas and LsLength the extent along
            /// NormalSoleras.
            /// </summary>
            public double LtLength;
            public double LsLength;
            public double ZBot;
            /// <summary>
            /// The outline is counter-clockwise. Holes built by ExtraerEjesReales and
            /// AnadirHuecosOpenings are clockwise.
            /// </summary>
            public List<XYZ> PolyOuter;
            public List<List<XYZ>> Holes;
        }

        /// <summary>
        /// Boxes of columns and walls in the host document only. A failure leaves the list with
        /// whatever was collected before it.
        /// </summary>
        private List<BoundingBoxXYZ> ColectarObstaculos()
        {
            var list = new List<BoundingBoxXYZ>();
            try
            {
                var cats = new[] { BuiltInCategory.OST_StructuralColumns,
                                   BuiltInCategory.OST_Columns,
                                   BuiltInCategory.OST_Walls };
                var filter = new ElementMulticategoryFilter(cats);
                var coll = new FilteredElementCollector(_document)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType();
                foreach (Element el in coll)
                {
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb != null) list.Add(bb);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"ColectarObstaculos: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
            return list;
        }

        /// <summary>
        /// Box overlap test with 0.05 padding on every axis; any hit blocks the prop.
        /// </summary>
        private bool ChocaConObstaculoXY(double xMin, double xMax, double yMin, double yMax,
                                          double zMin, double zMax)
        {
            if (_obstaculosBB == null) return false;
            foreach (BoundingBoxXYZ bb in _obstaculosBB)
            {
                if (bb.Max.X < xMin - 0.05 || bb.Min.X > xMax + 0.05) continue;
                if (bb.Max.Y < yMin - 0.05 || bb.Min.Y > yMax + 0.05) continue;
                if (bb.Max.Z < zMin - 0.05 || bb.Min.Z > zMax + 0.05) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Solves the crossing of the line p0 + dir·tL with each polygon edge v1 + (v2 − v1)·tEdge.
        /// When the crossing falls on both, tL is added, clamped into [0, len]. Edges parallel to
        /// the line are skipped.
        /// </summary>
        private static void AnadirCrucesPoligono(
            List<XYZ> poly, XYZ p0, XYZ dir, double len, List<double> ts)
        {
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                XYZ v1 = poly[i];
                XYZ v2 = poly[(i + 1) % n];
                double sx = v2.X - v1.X;
                double sy = v2.Y - v1.Y;
                double denom = dir.X * (-sy) - dir.Y * (-sx);
                if (Math.Abs(denom) < 1e-10) continue;
                double dx = v1.X - p0.X, dy = v1.Y - p0.Y;
                double tL   = (dx * (-sy) - dy * (-sx)) / denom;
                double tEdge = (dx * dir.Y - dy * dir.X) / -denom;
                if (tL > -0.0001 && tL < len + 0.0001 && tEdge > -1e-6 && tEdge < 1.000001)
                    ts.Add(Math.Max(0.0, Math.Min(len, tL)));
            }
        }
    }
}
