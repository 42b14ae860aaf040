/*
 * Builds timber formwork solids around the selected Revit beams and writes every piece through one
 * EncofradoWriter inside a single transaction. EjecutarEncofrado stores the document, the beam
 * contexts, the intersecting elements and the parsed parameters, then raises the external event.
 * Execute later runs the whole job on the API thread and always clears the busy flag. For each
 * beam, Procesar either takes the curved path or extracts side and bottom faces from the solid,
 * splits them into free spans between columns, filters the sides against walls and slabs, and
 * places boards, headers, shores, studs, plates, ties and nails. Lists of headers, studs, wedges
 * and upper-plate pieces collect across all beams, so that upper plates can be merged and braces
 * placed after the loop, and a design step before the loop may replace the stud and shore
 * spacings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;
using Diagnostics2;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// One instance holds all the state of a run in its fields. EjecutarEncofrado only fills them
    /// and raises the event, and Execute does the modelling, because the Revit API only allows
    /// document changes from the handler's Execute.
    /// </summary>
    public class ApplyEncofradoVigaEventHandler : IExternalEventHandler
    {
        private const string LOG_PREFIX = "Encofra - Viga";
        /// <summary>
        /// Geometric tolerance in feet, the Revit API's internal length unit. It is used for
        /// degenerate lengths, slopes snapped to zero and empty widths throughout.
        /// </summary>
        private const double TOL = 0.0001;
        /// <summary>
        /// Used only to print metre values in log messages; Params.From keeps its own copy for
        /// input conversion.
        /// </summary>
        private const double PIES_POR_METRO = 3.280839895013123;

        private Document _doc;
        private List<ElementId> _beamIds;
        private List<ElementId> _colIds;
        private List<LinkedElementContext> _beamContexts;
        private Params _p;
        private bool _completo;
        private XYZ _eje3DActual;
        private ExternalEvent _extEvent;
        private ElementId _catId;
        private EncofradoWriter _writer;
        /// <summary>
        /// Busy flag: 0 when idle, 1 from the moment a request is accepted until Execute finishes.
        /// It is set atomically in EjecutarEncofrado and reset in Execute's finally block, or at
        /// once when no event is set.
        /// </summary>
        private int _ocupado;
        /// <summary>
        /// Header solids of the whole run, each paired with the writer's host value at creation
        /// time, so that CrearTornapuntas can switch back to that host before writing braces.
        /// </summary>
        private List<(Solid, string)> _cabezalSolids;
        /// <summary>
        /// Plan centres of every header placed in the run, across all beams. CrearApoyoEn checks it
        /// so that a second header is not stacked within reach of an existing one.
        /// </summary>
        private List<XYZ> _cabezalCenters;
        /// <summary>
        /// Stud data gathered over the whole run, including studs that are not drawn.
        /// CrearTornapuntas pairs each stud with its nearest header after all beams are done.
        /// </summary>
        private List<BarroteInfo> _barrotes;
        /// <summary>
        /// Lower plates placed so far. RepiteSolera compares new plates against it so that a side
        /// shared by two faces gets only one plate.
        /// </summary>
        private List<Solid> _solerasInf;
        /// <summary>
        /// Wedges placed so far. ChocaCuna tests each new wedge against it before the wedge is
        /// written.
        /// </summary>
        private List<Solid> _cunas;

        /// <summary>
        /// Wood material, resolved inside the transaction and passed to every solid builder.
        /// </summary>
        private ElementId _matId = ElementId.InvalidElementId;
        private ElementId _matAceroId = ElementId.InvalidElementId;
        /// <summary>
        /// Tie points of the current beam only, cleared in Procesar. Each is a point on the outer
        /// face of a stud paired with the side normal, and CrearAmarres pairs points that face each
        /// other.
        /// </summary>
        private readonly List<(XYZ, XYZ)> _amarrePuntos = new List<(XYZ, XYZ)>();
        /// <summary>
        /// Header centres the current beam's studs align with. It includes neighbouring headers
        /// that CrearApoyoEn reused instead of creating new ones, and is cleared per beam.
        /// </summary>
        private readonly List<XYZ> _cabezalesViga = new List<XYZ>();
        /// <summary>
        /// Plan direction of the current beam, with zero Z, set in Procesar before any face
        /// extraction reads it.
        /// </summary>
        private XYZ _ejeVigaActual = XYZ.BasisX;
        /// <summary>
        /// Wall boxes near the current beam, refilled by AjustarAlModelo and read by EsquivarMuro
        /// when a shore is placed.
        /// </summary>
        private readonly List<BoundingBoxXYZ> _muroBBoxes = new List<BoundingBoxXYZ>();
        /// <summary>
        /// Outward normals of the side faces kept for the current straight beam.
        /// CrearSoleraInferior draws a lower plate only on a side whose normal appears here.
        /// </summary>
        private List<XYZ> _ladosLibres = new List<XYZ>();

        /// <summary>
        /// Obstacles that can cover a beam side: walls here, floors in the next array.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasMuro = { BuiltInCategory.OST_Walls };
        private static readonly BuiltInCategory[] CategoriasLosa = { BuiltInCategory.OST_Floors };
        /// <summary>
        /// Elements whose top can carry a shore foot, searched by AlturaHastaApoyo.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasApoyo =
        {
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation
        };
        /// <summary>
        /// Elements that split a beam into spans, searched around each beam by DetectarApoyos.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasColumna =
        {
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns
        };

        /// <summary>
        /// Must be called with the event created for this handler before EjecutarEncofrado. Without
        /// it a request is accepted, the busy flag is released and nothing is modelled.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent) => _extEvent = externalEvent;

        /// <summary>Qué se encofra: viga aislada o viga del cimiento de muro.</summary>
        public void ParaElemento(ElementoEncofrado elemento) => _elemento = elemento;

        /// <summary>
        /// Chooses between the isolated-beam behaviour and the foundation behaviour read by
        /// EsDelimitadoPorSeleccion and EsTrincheraForm.
        /// </summary>
        private ElementoEncofrado _elemento = ElementoEncofrado.Viga;

        /// <summary>Cimiento de muro: sólo se encofra el tramo que abarcan los elementos seleccionados.</summary>
        private bool EsDelimitadoPorSeleccion => _elemento == ElementoEncofrado.VigaCimentacion;

        /// <summary>Cimiento y sobrecimiento se llenan pegados a la excavación: la tierra
        /// hace de fondo y no llevan puntales, sólo estacas y tornapuntas.</summary>
        private bool EsTrincheraForm => _elemento == ElementoEncofrado.VigaCimentacion
            || _elemento == ElementoEncofrado.Sobrecimiento;

        /// <summary>
        /// Encofrado de vigas: costados, fondo, pies derechos, cabezales, barrotes,
        /// soleras y cruzetas. Ejecutar vía ExternalEvent.
        /// </summary>
        public void EjecutarEncofrado(Document document, List<Element> vigas,
            List<Element> elementosInterseccion, Dictionary<string, object> parametros)
        {
            // Wraps each non-null host element as a context. A null list becomes empty, which
            // makes ExecuteInterno return without opening a transaction.
            EjecutarEncofrado(document,
                vigas?.Where(v => v != null).Select(LinkedElementContext.FromHost).ToList()
                ?? new List<LinkedElementContext>(),
                elementosInterseccion, parametros);
        }

        public void EjecutarEncofrado(Document document, List<LinkedElementContext> vigaContexts,
            List<Element> elementosInterseccion, Dictionary<string, object> parametros)
        {
            // Only one request may be pending or running. A second call in that time shows a
            // warning and returns before touching any field, so the pending run keeps its inputs.
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Encofra_Busy"), Dialogs.MessageIcon.Warning);
                return;
            }
            try
            {
                _doc = document;
                // Contexts with no element are kept in _beamContexts but left out of _beamIds. The
                // ids are used to exclude the run's own beams from obstacle searches.
                _beamContexts = vigaContexts ?? new List<LinkedElementContext>();
                _beamIds = _beamContexts.Select(c => c.Element?.Id ?? ElementId.InvalidElementId)
                    .Where(id => id != ElementId.InvalidElementId).ToList();
                // Elements chosen as intersections; DetectarApoyos reads their boxes as column
                // obstacles and as the selection range.
                _colIds = elementosInterseccion?.Select(e => e.Id).ToList() ?? new List<ElementId>();
                // Converts the raw dictionary to feet and applies defaults. A value that cannot be
                // converted throws here and is reported by the catch below.
                _p = Params.From(parametros);
                _completo = EncofradoOpciones.Completo(parametros);
                // Every piece is created in the generic model category.
                _catId = new ElementId(BuiltInCategory.OST_GenericModel);
                // Raise only queues the request; Execute runs later on the API thread. Without an
                // event the flag is cleared at once so the next call is not refused.
                if (_extEvent != null) _extEvent.Raise();
                else _ocupado = 0;
            }
            catch (Exception ex)
            {
                // Releases the flag, because the event was not raised and Execute will not clear
                // it.
                _ocupado = 0;
                Dialogs.Show(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        public void Execute(UIApplication app)
        {
            // The busy flag is released in finally whatever happens inside, so a failure never
            // leaves the handler locked.
            using (ExecutionScope.Begin(null, false, 250, false, false))
            {
                try { ExecuteInterno(app); }
                finally { System.Threading.Interlocked.Exchange(ref _ocupado, 0); }
            }
        }

        private void ExecuteInterno(UIApplication app)
        {
            // Nothing to model: no document, no valid beam ids or no parameters.
            if (_doc == null || _beamIds == null || !_beamIds.Any() || _p == null) return;

            // Los parámetros de cuantificación se aseguran antes de abrir la transacción.
            bool cuantificable = EncofradoParameters.Asegurar(_doc, app);

            try
            {
                // One transaction covers every beam. Any exception inside rolls it back and is
                // rethrown to the outer catch, which logs it and shows an error, so a failed run
                // leaves no pieces behind.
                using (var trx = new Transaction(_doc, "Encofrado Vigas"))
                {
                    trx.Start();
                    try
                    {
                        _matId = MaterialesEncofrado.DeMadera(_doc);
                        _matAceroId = MaterialesEncofrado.DeAcero(_doc);
                        // RespetarModelo is set from the inverse of the "close all faces" option
                        // read in EjecutarEncofrado.
                        _writer = new EncofradoWriter(_doc, _elemento, _catId, _matId)
                        {
                            RespetarModelo = !_completo,
                        };
                        // The design step runs before any piece is created because it may
                        // overwrite _p.EspaciadoBarrote and _p.EspaciadoPuntal, which the stud and
                        // shore layouts read.
                        _writer.Blindar(trx);
                        if (!cuantificable)
                            _writer.Advertir(Lang.Get("Encofra_NotQuantifiable"));
                        AplicarDisenoACI();

                        // Earlier pieces are captured before new ones are written. They are handed
                        // to SustituirPrevias only after trimming and collision resolution.
                        var previas = EncofradoWriter.PiezasPrevias(_doc, _elemento, _beamContexts);
                        // Fills _colBBoxes and _selBBoxes. Every span split reads them, so this
                        // must come before the beam loop.
                        DetectarApoyos();
                        // Run-wide lists are reset here and then filled by every beam in the loop.
                        _cabezalSolids = new List<(Solid, string)>();
                        _cabezalCenters = new List<XYZ>();
                        _barrotes = new List<BarroteInfo>();
                        _solerasInf = new List<Solid>();
                        _solerasDespl = new List<(Solid, string)>();
                        _cunas = new List<Solid>();
                        int vigasProc = 0;
                        foreach (var ctx in _beamContexts)
                        {
                            var beam = ctx?.Element;
                            if (beam == null) continue;
                            // The host is set before Procesar so each piece is tagged with its
                            // beam. The post-loop steps switch host explicitly from the values
                            // stored with each solid.
                            _writer.ParaAnfitrion(ctx);
                            if (Procesar(ctx)) vigasProc++;
                        }
                        // Runs after all beams so that upper-plate pieces of adjacent beams can be
                        // merged or trimmed against each other.
                        PostProcesarSoleras();
                        // Braces need every header and every stud of the run, and trench forms
                        // have no headers, so this is skipped for them.
                        if (!EsTrincheraForm && _p.ModelarTornapuntas) CrearTornapuntas();
                        // Trimming against the model and resolving collisions come after all
                        // pieces exist and before the earlier pieces are replaced.
                        _writer.RecortarContraModelo(_beamContexts);
                        _writer.ResolverColisiones();
                        int sust = _writer.SustituirPrevias(previas);
                        // When the writer does not commit, the method returns without logging or
                        // reporting the summary.
                        if (!_writer.Confirmar(trx)) return;
                        LogMsg($"Completado: {vigasProc} vigas, {_writer.Total} piezas");
                        _writer.Informar(LOG_PREFIX, vigasProc, _beamContexts.Count, sust);
                    }
                    catch { if (trx.HasStarted()) trx.RollBack(); throw; }
                }
            }
            catch (Exception ex)
            {
                LogMsg($"Fallo en Execute: {ex}", EncofradoUtils.LogLevel.Error);
                Dialogs.Show(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        public string GetName() => "ApplyEncofradoVigaEventHandler";

        // ══════════════════════════════════════════════════════════════════════
        // PROCESAR VIGA
        // ══════════════════════════════════════════════════════════════════════
        private bool Procesar(LinkedElementContext ctx)
        {
            Element beam;
            Solid sViga;
            BoundingBoxXYZ bb;
            List<LatFace> carasParam;
            List<BottomFace> carasInf;
            try
            {
                beam = ctx.Element;
                // The beam's solid; a missing solid or one with negligible volume makes this beam
                // count as not processed.
                sViga = SeccionReal.SolidoUnido(beam);
                if (sViga == null || sViga.Volume <= 1e-9) return false;
                bb = beam.get_BoundingBox(null);
                if (bb == null) return false;
                // For a linked beam, the solid and the box are moved into host coordinates before
                // any face is read, so all later geometry is in host space. If the transform fails
                // the beam is skipped.
                if (ctx.IsLinked && ctx.LinkTransform != null && !ctx.LinkTransform.IsIdentity)
                {
                    try { sViga = SolidUtils.CreateTransformed(sViga, ctx.LinkTransform); }
                    catch (Exception tx)
                    {
                        LogMsg($"No se pudo transformar la viga vinculada {beam.Id}: {tx.Message}",
                            EncofradoUtils.LogLevel.Warning);
                        return false;
                    }
                    bb = ctx.TransformBBox(bb);
                }
                // Both axes are kept in fields because ExtraerCarasInferiores and FiltrarPorLado
                // read them rather than taking them as arguments.
                _ejeVigaActual = EjeViga(ctx, bb);
                _eje3DActual = Eje3D(ctx);
                // Tie points and aligned headers belong to one beam, so ties never pair studs of
                // different beams.
                _amarrePuntos.Clear();
                _cabezalesViga.Clear();
                // A curved beam uses its own path. If that path returns false, the beam falls back
                // to the planar-face path below.
                if (EsCurva(ctx) && ProcesarCurva(sViga, bb)) return true;
                // The order matters: faces are extracted, then split into spans between columns,
                // then filtered. Filtering after the split lets each span be checked against walls
                // and slabs on its own.
                carasParam = ExtraerCarasLaterales(sViga, bb, _ejeVigaActual);
                carasInf = ExtraerCarasInferiores(sViga, bb, _ejeVigaActual);
                carasParam = RecortarConColumnas(carasParam);
                carasInf = RecortarBottomConColumnas(carasInf);
                carasParam = FiltrarPorLado(bb, carasParam, _ejeVigaActual);
                _ladosLibres = carasParam.Select(f => f.Normal).ToList();

                // Side boards are drawn per span and per kept side.
                if (_p.ModelarCostados)
                    foreach (var f in carasParam) CrearTablonesLat(f);

                // Trench forms get no bottom boards or shores, only lower plates along the bottom
                // faces.
                if (!EsTrincheraForm)
                {
                    if (_p.ModelarFondo)
                        foreach (var f in carasInf) CrearTablonesInf(f);
                    if (_p.ModelarPiesDerechos)
                        foreach (var f in carasInf) CrearSoporteInferior(f);
                }
                else if (_p.ModelarSoleraInf)
                    foreach (var f in carasInf) CrearSoleraInferior(f);

                // This also runs when only upper plates are wanted, because the plate pieces are
                // built in the same pass as the studs.
                if (_p.ModelarBarrotes || _p.ModelarSoleraSup)
                    foreach (var f in carasParam) CrearBarrotesSolerasLat(f);
                // Must follow the studs, which fill _amarrePuntos.
                CrearAmarres();
                if (EsTrincheraForm && _p.ModelarArriostre)
                    foreach (var f in carasParam) CrearArriostreTrinchera(f);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and the beam counts as not processed; the other beams
                // carry on.
                LogMsg("Error: " + ex.Message, EncofradoUtils.LogLevel.Error);
                return false;
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // COTA DESDE LAS ARISTAS: una cara con tramos a distinta altura tiene
        // pendiente a lo largo del eje; se devuelve su base inclinada y su altura.
        // ══════════════════════════════════════════════════════════════════════
        private (XYZ a, XYZ b, double pend) BaseYAlturaDeCara(PlanarFace pf, XYZ eje)
        {
            // Gathers tessellated edge points and finds the slope along the axis from the longest
            // straight edge whose plan projection on the axis exceeds half its length. For
            // example, an edge from position 0 at z 10 to position 20 at z 11 gives m = 0.05.
            var pts = new List<XYZ>();
            double m = 0, best = 0;
            foreach (EdgeArray loop in pf.EdgeLoops)
                foreach (Edge e in loop)
                {
                    var c = e.AsCurve();
                    if (c == null) continue;
                    pts.AddRange(c.Tessellate());
                    if (!(c is Line)) continue;
                    var e0 = c.GetEndPoint(0); var e1 = c.GetEndPoint(1);
                    // Plan projection of the edge on the axis; dz over this is the rise per foot
                    // along the axis.
                    double lon = (e1.X - e0.X) * eje.X + (e1.Y - e0.Y) * eje.Y;
                    double dz = e1.Z - e0.Z;
                    // La pendiente la da la arista recta más larga que corre a lo largo del eje.
                    if (Math.Abs(lon) > best && Math.Abs(lon) > 0.5 * e0.DistanceTo(e1))
                    { best = Math.Abs(lon); m = dz / lon; }
                }
            // Tiny slopes are snapped to zero so that level beams stay exactly level.
            if (Math.Abs(m) < TOL) m = 0;

            // Each point's height is taken with the slope removed, so z0 to z1 is the face's
            // vertical band. The base points are rebuilt on the lowest line at the two extreme
            // positions along the axis.
            double lado0 = double.MaxValue, lado1 = double.MinValue;
            double z0 = double.MaxValue, z1 = double.MinValue;
            XYZ p0 = null, p1 = null;
            foreach (var p in pts)
            {
                double lado = p.X * eje.X + p.Y * eje.Y;
                // With m = 0.05, a top point at position 20 and z 13 becomes 12, and the base
                // point there becomes 11; a band from 10 to 12 gives a height of 2.
                double z = p.Z - m * lado;              // alzado sin la pendiente
                if (z < z0) z0 = z; if (z > z1) z1 = z;
                if (lado < lado0) { lado0 = lado; p0 = p; }
                if (lado > lado1) { lado1 = lado; p1 = p; }
            }
            // Null when the face has no points or no extent along the axis; the caller skips that
            // face. The third value returned is the band height, never negative.
            if (p0 == null || p1 == null || lado1 - lado0 < TOL) return (null, null, 0);
            return (new XYZ(p0.X, p0.Y, z0 + m * lado0),
                    new XYZ(p1.X, p1.Y, z0 + m * lado1),
                    Math.Max(0, z1 - z0));
        }

        /// <summary>Cota de un punto situado sobre el plano de la cara.</summary>
        private static double CotaEnPlano(PlanarFace pf, XYZ p)
        {
            // Solves the plane equation n·(p − o) = 0 for z at the plan position of p. A vertical
            // face has no single answer, so the origin's z is returned.
            var n = pf.FaceNormal; var o = pf.Origin;
            if (Math.Abs(n.Z) < 1e-9) return o.Z;
            return o.Z - (n.X * (p.X - o.X) + n.Y * (p.Y - o.Y)) / n.Z;
        }

        /// <summary>Coseno de la pendiente entre dos puntos (mínimo 0,2).</summary>
        private static double CosPendiente(XYZ a, XYZ b)
        {
            // Plan distance over true distance. The floor of 0.2 bounds the divisions by this
            // value on steep lines; a 45° line gives about 0.707.
            double r = a.DistanceTo(b);
            if (r < TOL) return 1;
            return Math.Max(0.2, DistXY(a, b) / r);
        }

        /// <summary>Hacia afuera (abajo) de una cara inferior, siguiendo su pendiente.</summary>
        private static XYZ AbajoDeFondo(BottomFace bf)
        {
            // The axis tilted by the slope lies in the sloped face. Crossing it with the across
            // direction gives the face's perpendicular, which is flipped to point down. On a level
            // face this is axis × (Z × axis) = Z, returned as −Z.
            var raw = (bf.Normal2 + XYZ.BasisZ * bf.Pendiente).Normalize();
            var eff = raw.CrossProduct(bf.Normal).Normalize();
            return eff.Z > 0 ? eff.Negate() : eff;
        }

        /// <summary>Prisma de cuatro puntos: prueba el orden directo y, si falla, el invertido.</summary>
        private Solid Prisma(XYZ a, XYZ b, XYZ c, XYZ d, XYZ dir, double esp)
            => Extrude4Pts(a, b, c, d, dir, esp) ?? Extrude4Pts(a, d, c, b, dir, esp);

        /// <summary>
        /// Conserva los costados del lado pedido. En automático se descartan los
        /// costados tapados por un muro o una losa.
        /// </summary>
        private List<LatFace> FiltrarPorLado(BoundingBoxXYZ bb, List<LatFace> faces, XYZ eje)
        {
            // Kept faces are the same objects as the input faces, so heights lowered by
            // AjustarAlModelo carry through to the boards.
            if (faces.Count == 0) return faces;

            // Se mide antes de filtrar: ajusta la altura de los costados y marca los tapados.
            var tapadas = AjustarAlModelo(bb, faces);

            // Value 1 keeps every face, but the model check above has already run, so heights
            // lowered under a slab still apply.
            if (_p.LadoEncofrado == 1) return faces;

            // Z × axis points to the left of the beam direction. Value 2 keeps faces whose normal
            // is within 60° of it, and value 3 keeps the opposite side.
            var perp = XYZ.BasisZ.CrossProduct(eje).Normalize();

            // El lado a mano manda siempre.
            if (_p.LadoEncofrado == 2 || _p.LadoEncofrado == 3)
            {
                // When no face matches the requested side, all faces are returned rather than
                // none.
                var quiero = _p.LadoEncofrado == 2 ? perp : perp.Negate();
                var forzados = faces.Where(f => f.Normal.DotProduct(quiero) > 0.5).ToList();
                LogMsg($"Lado forzado ({(_p.LadoEncofrado == 2 ? "izquierda" : "derecha")}): " +
                    $"{forzados.Count} de {faces.Count} costado(s).");
                return forzados.Count > 0 ? forzados : faces;
            }

            // Value 0 and any other value fall through to the automatic mode, which drops covered
            // faces; with none covered, every face is kept.
            if (tapadas.Count == 0) return faces;
            var libres = faces.Where(f => !tapadas.Contains(f)).ToList();
            LogMsg($"Muro o losa pegados al costado: se encofra {libres.Count} de " +
                $"{faces.Count} cara(s).");
            return libres;
        }

        /// <summary>
        /// Ajusta cada costado al modelo vecino: si un muro o una losa lo tapan en dos de
        /// tres puntos se marca como tapado; si sólo queda libre una parte, su altura baja
        /// hasta ella. Las cajas de los muros se guardan para apartar los pies derechos.
        /// </summary>
        private HashSet<LatFace> AjustarAlModelo(BoundingBoxXYZ bb, List<LatFace> faces)
        {
            // Covered faces are returned as a set. Height changes are written into the faces
            // themselves, so callers see them even for faces that are not covered.
            var tapadas = new HashSet<LatFace>();
            _muroBBoxes.Clear();
            try
            {
                // Search box 0.5 ft larger than the beam on every side.
                var halo = new BoundingBoxXYZ
                {
                    Min = new XYZ(bb.Min.X - 0.5, bb.Min.Y - 0.5, bb.Min.Z - 0.5),
                    Max = new XYZ(bb.Max.X + 0.5, bb.Max.Y + 0.5, bb.Max.Z + 0.5),
                };
                // The run's own beams are ignored so that a beam never counts as covering itself
                // or its neighbours in the selection.
                var ignorar = new HashSet<long>(_beamIds.Select(id => id.ElementIdToLong()));
                var muros = EncofradoObstaculos.Recolectar(_doc, halo, ignorar, CategoriasMuro);
                // Wall boxes are saved before the complete-mode return, so shores still move clear
                // of walls when every face is formed.
                foreach (var o in muros.Solidos) if (o.Bbox != null) _muroBBoxes.Add(o.Bbox);

                // Con «Cerrar todas las caras» el costado se coloca a lo largo de toda la viga.
                if (_completo) return tapadas;

                // Walls and slabs both count as cover; obstacles without a solid or a box are
                // dropped.
                var obs = muros.Solidos
                    .Concat(EncofradoObstaculos.Recolectar(_doc, halo, ignorar, CategoriasLosa).Solidos)
                    .Where(o => o.Solid != null && o.Bbox != null).ToList();
                if (obs.Count == 0) return tapadas;

                // Los rayos se separan de la cara medio tablón, como mucho 0,08 ft.
                double retranca = Math.Min(_p.EspTablon * 0.50, 0.08);
                // Counts faces whose height was lowered, only for the log.
                int muertos = 0;
                foreach (var f in faces)
                {
                    // Rays are offset along the horizontal part of the normal; a face without one
                    // is skipped and kept as it is.
                    var v = new XYZ(f.Normal.X, f.Normal.Y, 0);
                    if (v.GetLength() < TOL) continue;
                    v = v.Normalize();
                    int ocupados = 0; double libreMax = 0;
                    // Three samples at the quarter points, each pushed out from the face and
                    // measured from the face base up by the face height.
                    foreach (double t in new[] { 0.25, 0.5, 0.75 })
                    {
                        var x = f.P0 + (f.P1 - f.P0) * t + v * retranca;
                        double libre = AltoLibre(obs, x.X, x.Y, x.Z, x.Z + f.Height);
                        // A sample with less than 0.03 ft free counts as occupied. Two of three
                        // occupied marks the face as covered. Otherwise, if the tallest free
                        // sample is more than 0.03 ft short of the face, the height is lowered to
                        // it; a 2 ft face under a slab starting 1.5 ft up becomes 1.5 ft high.
                        if (libre < 0.03) ocupados++;
                        else libreMax = Math.Max(libreMax, libre);
                    }
                    // A lowered height is the largest free height found, so one sample under a
                    // slab and one clear still keeps the full face.
                    if (ocupados >= 2) tapadas.Add(f);
                    else if (libreMax < f.Height - 0.03) { f.Height = libreMax; muertos++; }
                }
                if (muertos > 0)
                    LogMsg($"Losa junto a la viga: {muertos} costado(s) llegan solo al fondo de la losa.");
            }
            catch (Exception ex)
            {
                LogMsg("Detección de muros y losas: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
            return tapadas;
        }

        /// <summary>
        /// Altura libre sobre z0 en la vertical (x, y): se intersecta con los obstáculos
        /// y se baja el tope mientras los tramos ocupados lleguen hasta él.
        /// </summary>
        private static double AltoLibre(List<EncofradoObstaculos.Obstaculo> junto,
            double x, double y, double z0, double z1)
        {
            // Ranges of 0.02 ft or less are returned as they are, without a ray.
            if (z1 - z0 <= 0.02) return z1 - z0;
            // The ray is inset 0.01 ft at each end so that a solid merely touching the base or the
            // top is not counted.
            var l = Line.CreateBound(new XYZ(x, y, z0 + 0.01), new XYZ(x, y, z1 - 0.01));
            // Only the parts of the ray inside each solid are returned.
            var opt = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            var cubiertos = new List<(double lo, double hi)>();
            foreach (var o in junto)
            {
                var bb = o.Bbox;
                // Obstacles whose box misses the vertical or the height range are skipped before
                // the costly solid test.
                if (x < bb.Min.X || x > bb.Max.X || y < bb.Min.Y || y > bb.Max.Y
                    || bb.Max.Z < z0 || bb.Min.Z > z1) continue;
                try
                {
                    var ic = o.Solid.IntersectWithCurve(l, opt);
                    for (int k = 0; k < ic.SegmentCount; k++)
                    {
                        var c = ic.GetCurveSegment(k);
                        double p = c.GetEndPoint(0).Z, q = c.GetEndPoint(1).Z;
                        cubiertos.Add((Math.Min(p, q), Math.Max(p, q)));
                    }
                }
                catch (Exception e) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.AltoLibre", e); }
            }
            // Desde arriba: cada tramo que toca el tope lo baja hasta su base.
            double tope = z1;
            // Works down from the top. A covered segment whose top is within 0.03 ft of the
            // current top lowers it to its bottom, and the first gap stops the loop. With z0 0 and
            // z1 2, segments 1.5–1.99 and 1.0–1.49 lower the top to 1.5 and then to 1.0, giving
            // 1.0.
            foreach (var c in cubiertos.OrderByDescending(s => s.hi))
            {
                if (c.hi < tope - 0.01 - 0.02) break;
                tope = Math.Min(tope, c.lo);
            }
            // Never negative, even if a segment reaches below z0.
            return Math.Max(0, tope - z0);
        }

        // ══════════════════════════════════════════════════════════════════════
        // GEOMETRÍA — CARAS LATERALES
        // ══════════════════════════════════════════════════════════════════════
        private List<LatFace> ExtraerCarasLaterales(Solid solid, BoundingBoxXYZ bb, XYZ eje)
        {
            // Returns one side face per planar side of the solid. If none qualifies, two fallback
            // faces are built from the box.
            var result = new List<LatFace>();
            double zBotBB = bb.Min.Z;
            double fallbackH = bb.Max.Z - bb.Min.Z;

            foreach (PlanarFace pf in EncofradoUtils.ObtenerCarasLaterales(solid))
            {
                // Faces whose normal has more than 0.2 along the axis are ends, not sides, and are
                // skipped.
                if (Math.Abs(pf.FaceNormal.DotProduct(eje)) > 0.2) continue;

                // Extremos y altura desde las aristas de la cara.
                var (asr0, asr1, arrMax) = BaseYAlturaDeCara(pf, eje);
                XYZ arr0 = asr0, arr1 = asr1;
                if (arr0 == null) continue;

                // When the edges give no band height, the box height is used.
                double rawH = arrMax > TOL ? arrMax : fallbackH;
                double zActual = Math.Min(arr0.Z, arr1.Z);

                result.Add(new LatFace
                {
                    P0     = arr0,
                    P1     = arr1,
                    Normal = pf.FaceNormal,
                    Height = rawH,   // Se ajusta luego contra el modelo vecino
                    ZBase  = zActual
                });
            }

            // Fallback: two faces on the long sides of the box, with normals along ±Y or ±X. They
            // follow the box axes whatever the beam's real direction.
            if (result.Count == 0)
            {
                double dx = bb.Max.X - bb.Min.X;
                double dy = bb.Max.Y - bb.Min.Y;
                if (Math.Abs(dx) > Math.Abs(dy))
                {
                    result.Add(new LatFace { P0 = new XYZ(bb.Min.X, bb.Min.Y, zBotBB), P1 = new XYZ(bb.Max.X, bb.Min.Y, zBotBB), Normal = new XYZ(0, -1, 0), Height = fallbackH, ZBase = zBotBB });
                    result.Add(new LatFace { P0 = new XYZ(bb.Min.X, bb.Max.Y, zBotBB), P1 = new XYZ(bb.Max.X, bb.Max.Y, zBotBB), Normal = new XYZ(0, 1, 0),  Height = fallbackH, ZBase = zBotBB });
                }
                else
                {
                    result.Add(new LatFace { P0 = new XYZ(bb.Min.X, bb.Min.Y, zBotBB), P1 = new XYZ(bb.Min.X, bb.Max.Y, zBotBB), Normal = new XYZ(-1, 0, 0), Height = fallbackH, ZBase = zBotBB });
                    result.Add(new LatFace { P0 = new XYZ(bb.Max.X, bb.Min.Y, zBotBB), P1 = new XYZ(bb.Max.X, bb.Max.Y, zBotBB), Normal = new XYZ(1, 0, 0),  Height = fallbackH, ZBase = zBotBB });
                }
            }
            return result;
        }

        /// <summary>
        /// Plan direction from the location curve's end points, mapped into host space for links.
        /// For a curve this is the chord direction; a vertical or missing curve falls back to the
        /// box's longer plan side.
        /// </summary>
        private XYZ EjeViga(LinkedElementContext ctx, BoundingBoxXYZ bb)
        {
            try
            {
                var lc = ctx?.Element?.Location as LocationCurve;
                if (lc?.Curve != null)
                {
                    var p0 = lc.Curve.GetEndPoint(0);
                    var p1 = lc.Curve.GetEndPoint(1);
                    if (ctx.IsLinked && ctx.LinkTransform != null)
                    {
                        p0 = ctx.LinkTransform.OfPoint(p0);
                        p1 = ctx.LinkTransform.OfPoint(p1);
                    }
                    var v = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                    if (v.GetLength() > TOL) return v.Normalize();
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.EjeViga", ex); }
            // Ties go to X.
            return bb.Max.X - bb.Min.X >= bb.Max.Y - bb.Min.Y ? XYZ.BasisX : XYZ.BasisY;
        }

        /// <summary>Dirección 3D del eje de una viga recta; null si el eje no es una línea.</summary>
        private static XYZ Eje3D(LinkedElementContext ctx)
        {
            // Unlike EjeViga, this keeps the Z component. ExtraerCarasInferiores needs it to
            // accept the sloped soffit of an inclined beam; a curved axis returns null, which
            // rejects every inclined bottom face.
            try
            {
                var lc = ctx?.Element?.Location as LocationCurve;
                if (lc?.Curve is Line ln)
                {
                    var p0 = ln.GetEndPoint(0);
                    var p1 = ln.GetEndPoint(1);
                    if (ctx.IsLinked && ctx.LinkTransform != null)
                    {
                        p0 = ctx.LinkTransform.OfPoint(p0);
                        p1 = ctx.LinkTransform.OfPoint(p1);
                    }
                    if (p0.DistanceTo(p1) > TOL) return (p1 - p0).Normalize();
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.Eje3D", ex); }
            return null;  // perfil curvo: no aplica
        }

        // ══════════════════════════════════════════════════════════════════════
        // GEOMETRÍA — CARAS INFERIORES
        // ══════════════════════════════════════════════════════════════════════
        private List<BottomFace> ExtraerCarasInferiores(Solid solid, BoundingBoxXYZ bb, XYZ eje)
        {
            // Returns one bottom face per downward planar face. Each is described by its centre
            // line along the axis, its half width across and its slope; one flat face is built
            // from the box if none is found.
            var result = new List<BottomFace>();
            double zBase = bb.Min.Z;
            // Eje perpendicular en planta: Z × eje
            var perp = XYZ.BasisZ.CrossProduct(eje).Normalize();

            foreach (Face face in solid.Faces)
            {
                if (!(face is PlanarFace pf)) continue;
                var n = pf.FaceNormal;
                // Sólo caras que miran hacia abajo.
                if (n.Z > -0.3) continue;
                // Cara inclinada (viga con pendiente): sólo si su normal es perpendicular
                // al eje 3D de la viga y no se tuerce hacia un costado.
                if (n.Z > -0.9 && (_eje3DActual == null || Math.Abs(n.DotProduct(_eje3DActual)) > 0.1
                    || Math.Abs(n.DotProduct(perp)) > 0.1)) continue;

                // Points from every edge loop of the face; fewer than three means a degenerate
                // face.
                var pts = new List<XYZ>();
                foreach (EdgeArray loop in pf.EdgeLoops)
                    foreach (Edge e in loop)
                        foreach (var p in e.Tessellate()) pts.Add(p);
                if (pts.Count < 3) continue;

                // The extents along and across the axis give the face's length and width in plan.
                double alongMin = pts.Min(p => p.DotProduct(eje));
                double alongMax = pts.Max(p => p.DotProduct(eje));
                double perpMin  = pts.Min(p => p.DotProduct(perp));
                double perpMax  = pts.Max(p => p.DotProduct(perp));
                double len = alongMax - alongMin;
                double wid = perpMax - perpMin;
                if (len < TOL || wid < TOL) continue;

                double centerPerp = (perpMin + perpMax) * 0.5;
                // Axis and across directions are horizontal, so these points are built in plan
                // with zero Z and then lifted onto the face plane.
                var p0 = eje * alongMin + perp * centerPerp;
                var p1 = eje * alongMax + perp * centerPerp;

                // Cotas sobre el plano de la cara.
                p0 = new XYZ(p0.X, p0.Y, CotaEnPlano(pf, p0));
                // Lifting both ends onto the plane gives the slope: ends at z 10 and 10.5 over a
                // plan length of 10 give a Pendiente of 0.05.
                p1 = new XYZ(p1.X, p1.Y, CotaEnPlano(pf, p1));

                // LRStart and LREnd form the centre line, Normal is the across direction, Normal2
                // is the horizontal axis, and RefLength is the plan length.
                result.Add(new BottomFace
                {
                    LStart = p0 - perp * (wid / 2),
                    LEnd   = p0 + perp * (wid / 2),
                    LRStart = p0, LREnd = p1,
                    Normal  = perp,
                    Normal2 = eje,
                    HalfWidth = wid / 2,
                    RefLength = len,
                    Pendiente = (p1.Z - p0.Z) / len,
                });
            }

            // Fallback: one flat face at the box bottom spanning the longer plan side, with a
            // slope of zero.
            if (result.Count == 0)
            {
                double dx = Math.Abs(bb.Max.X - bb.Min.X);
                double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                double lenF = Math.Max(dx, dy);
                double widF = Math.Min(dx, dy);
                var eA = dx > dy ? XYZ.BasisX : XYZ.BasisY;
                var pA = dx > dy ? XYZ.BasisY : XYZ.BasisX;
                var c  = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, zBase);
                result.Add(new BottomFace
                {
                    LStart = c - pA * (widF / 2), LEnd = c + pA * (widF / 2),
                    LRStart = c - eA * (lenF / 2), LREnd = c + eA * (lenF / 2),
                    Normal = pA, Normal2 = eA, HalfWidth = widF / 2, RefLength = lenF
                });
            }
            return result;
        }

        // ══════════════════════════════════════════════════════════════════════
        // FRACCIÓN DE VANO BLOQUEADA
        // ══════════════════════════════════════════════════════════════════════
        private List<(double desde, double hasta)> FraccionesBloqueadas(
            XYZ start, XYZ end, double tolXY, double zAlcanza)
        {
            // Returns the fractions of the line start–end taken by each column, with the line's
            // own length as 1. A 20 ft line with a column projecting from 9 to 11 gives (0.45,
            // 0.55). Values may fall outside 0–1 when a column overhangs an end.
            var result = new List<(double, double)>();
            double lRef = start.DistanceTo(end);
            if (lRef < TOL || _colBBoxes.Count == 0) return result;
            var dir = (end - start) / lRef;
            // Los obstáculos son las columnas.
            foreach (var bb in _colBBoxes)
            {
                // The entry and exit parameters come from projecting the box's eight corners on
                // the line.
                double tEnt = double.MaxValue, tSal = double.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var p = new XYZ(
                        (i & 1) == 0 ? bb.Min.X : bb.Max.X,
                        (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                        (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                    double t = (p - start).DotProduct(dir);
                    if (t < tEnt) tEnt = t;
                    if (t > tSal) tSal = t;
                }
                // Columns wholly before the start or after the end are ignored.
                if (tSal <= 0 || tEnt >= lRef) continue;
                // The midpoint of the column's range, clamped to the line, must fall within the
                // column box widened by tolXY in plan, so a column beside the line but off it does
                // not block.
                var mitad = start + dir * Math.Max(0, Math.Min(lRef, (tEnt + tSal) * 0.5));
                // tolXY widens the box so that a column within that distance of the line still
                // counts.
                if (mitad.X < bb.Min.X - tolXY || mitad.X > bb.Max.X + tolXY) continue;
                if (mitad.Y < bb.Min.Y - tolXY || mitad.Y > bb.Max.Y + tolXY) continue;
                // Una columna sólo bloquea si llega a la cota de la viga.
                if (bb.Max.Z < zAlcanza || bb.Min.Z > Math.Min(start.Z, end.Z) + 0.1) continue;
                // Kept only if the column reaches zAlcanza and its bottom is no more than 0.1 ft
                // above the lower end of the line.
                result.Add((tEnt / lRef, tSal / lRef));
            }
            return result;
        }

        /// <summary>
        /// Fracción de la cara que abarcan los elementos seleccionados, proyectando
        /// sus cajas sobre la línea de la cara.
        /// </summary>
        private List<(double desde, double hasta)> TramoDelimitado(XYZ start, XYZ end)
        {
            // Uses only the selected elements' boxes, as set in DetectarApoyos, and returns one
            // range covering all of them.
            var res = new List<(double, double)>();
            double lRef = start.DistanceTo(end);
            if (lRef < TOL || _selBBoxes.Count == 0) return res;
            var dir = (end - start) / lRef;
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var bb in _selBBoxes)
                for (int i = 0; i < 8; i++)
                {
                    var p = new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                        (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                        (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                    // Corner projections as fractions of the line; the smallest and largest form
                    // the range.
                    double t = (p - start).DotProduct(dir) / lRef;
                    if (t < lo) lo = t;
                    if (t > hi) hi = t;
                }
            // No box means no range.
            if (lo == double.MaxValue) return res;
            lo = Math.Max(0, Math.Min(1, lo));
            hi = Math.Max(0, Math.Min(1, hi));
            // Clamped to the line, and ranges of 0.001 or less are treated as empty.
            return hi - lo > 0.001 ? new List<(double, double)> { (lo, hi) } : res;
        }

        /// <summary>Tramos a encofrar: los libres entre columnas, o —si la selección
        /// va delimitada— su parte dentro de la selección.</summary>
        private List<(double desde, double hasta)> TramosAEncofrar(XYZ start, XYZ end,
            double minVanoFrac, double tolXY, double zAlcanza)
        {
            List<(double desde, double hasta)> r = TramosLibres.Todos(0, 1, FraccionesBloqueadas(start, end, tolXY, zAlcanza), minVanoFrac);
            // Without a foundation selection to limit it, every free span is formed.
            if (!EsDelimitadoPorSeleccion || _selBBoxes.Count == 0) return r;

            // A selection whose range misses the line leaves the free spans unchanged.
            var sel = TramoDelimitado(start, end);
            if (sel.Count == 0) return r;
            double sDesde = sel[0].desde, sHasta = sel[0].hasta;

            // Each free span is clipped to the selection range, and clipped pieces not longer than
            // the minimum span are dropped.
            var res = new List<(double, double)>();
            foreach (var t in r)
            {
                double a = Math.Max(t.desde, sDesde);
                double b = Math.Min(t.hasta, sHasta);
                if (b - a > minVanoFrac) res.Add((a, b));
            }
            return res;
        }

        // ══════════════════════════════════════════════════════════════════════
        // RECORTE CONTRA COLUMNAS
        // ══════════════════════════════════════════════════════════════════════
        /// <summary>
        /// Costados partidos en los vanos libres entre columnas.
        /// </summary>
        private List<LatFace> RecortarConColumnas(List<LatFace> faces)
        {
            // With no column boxes, faces pass through unsplit.
            if (_colBBoxes.Count == 0) return faces;
            var result = new List<LatFace>();
            // Vano mínimo: 100 mm.
            double margen = 100.0 / 304.8;
            // The plan tolerance for a side is the board thickness plus this value, so a column
            // whose box lies that far from the face line still splits it.
            double szWiden = 0.05;
            foreach (var f in faces)
            {
                double L = f.P0.DistanceTo(f.P1);
                if (L < TOL) continue;
                // The minimum span is a fraction of this face: 100 mm is about 0.328 ft, so on a
                // 20 ft face it is about 0.0164. A column must reach mid-height of the face to
                // block it.
                var tramos = TramosAEncofrar(f.P0, f.P1, margen / L, _p.EspTablon + szWiden, Math.Min(f.P0.Z, f.P1.Z) + f.Height * 0.5);
                foreach (var t in tramos)
                {
                    var p0 = Lerp(f.P0, f.P1, t.desde); var p1 = Lerp(f.P0, f.P1, t.hasta);
                    if (p0.DistanceTo(p1) < TOL) continue;

                    // Each span becomes a new face with the same normal and height, so model-based
                    // lowering later applies per span.
                    result.Add(new LatFace { P0 = p0, P1 = p1, Normal = f.Normal, Height = f.Height, ZBase = Math.Min(p0.Z, p1.Z) });
                }
            }
            LogMsg($"Costados: {faces.Count} cara(s) → {result.Count} " +
                (EsDelimitadoPorSeleccion ? "tramo(s) delimitado(s)." : "vano(s) libre(s)."));
            return result;
        }

        private List<BottomFace> RecortarBottomConColumnas(List<BottomFace> faces)
        {
            // Bottoms use only the 0.05 ft plan tolerance. A column must reach 0.05 ft below the
            // soffit, so nearly any column under the span blocks it.
            if (_colBBoxes.Count == 0) return faces;
            var result = new List<BottomFace>();
            double margen = 100.0 / 304.8;   // vano mínimo de 100 mm
            double szWiden = 0.05;
            foreach (var f in faces)
            {
                double L = f.LRStart.DistanceTo(f.LREnd);
                if (L < TOL) continue;
                // The span is measured on the sloped centre line, so the fractions apply to the
                // true length.
                var tramos = TramosAEncofrar(f.LRStart, f.LREnd, margen / L, szWiden,
                    Math.Min(f.LRStart.Z, f.LREnd.Z) - szWiden);
                foreach (var t in tramos)
                {
                    var p1 = Lerp(f.LRStart, f.LREnd, t.desde); var p2 = Lerp(f.LRStart, f.LREnd, t.hasta);
                    if (p1.DistanceTo(p2) < TOL) continue;

                    // RefLength becomes the span's plan length, which CrearSoporteInferior uses to
                    // lay out the shores.
                    result.Add(new BottomFace
                    {
                        LStart  = p1 - f.Normal * f.HalfWidth,
                        LEnd    = p1 + f.Normal * f.HalfWidth,
                        LRStart = p1, LREnd = p2,
                        Normal = f.Normal, Normal2 = f.Normal2,
                        HalfWidth = f.HalfWidth,
                        RefLength = DistXY(p1, p2),   // tramo real
                        Pendiente = f.Pendiente
                    });
                }
            }
            LogMsg($"Fondos: {faces.Count} cara(s) → {result.Count} " +
                (EsDelimitadoPorSeleccion ? "tramo(s) delimitado(s)." : "vano(s) libre(s)."));
            return result;
        }

        // ══════════════════════════════════════════════════════════════════════
        // TABLONES — costados y fondo
        // ══════════════════════════════════════════════════════════════════════
        private void CrearTablonesLat(LatFace f)
        {
            // Only positive heights get boards; a face whose height was cut to zero by a slab gets
            // none.
            double h = f.Height;
            if (h <= TOL) return;
            // Con fondo, el costado baja hasta cubrir el canto del tablón de fondo.
            double cosP = (EsTrincheraForm || !_p.ModelarFondo) ? 0 : _p.EspTablon / CosPendiente(f.P0, f.P1);
            // La altura total se reparte en tablones iguales.
            double cubre = h + cosP;
            // The total covered height is the face height plus the board-edge drop, shared into
            // equal rows. A 2 ft face with 0.0625 drop and 0.667 ft boards needs ceil(3.09) = 4
            // rows of 0.516 ft. The count is capped at 60.
            int n = _p.AnchoTablon > TOL ? (int)Math.Ceiling(cubre / _p.AnchoTablon) : 1;
            n = Math.Max(1, Math.Min(n, 60));
            double aTab = cubre / n;
            for (int j = 0; j < n; j++)
            {
                // The first row starts below the face base by the drop. The contact height for a
                // row from −0.0625 to 0.453 is 0.453, since the part below the base does not touch
                // the beam.
                double dz = -cosP + j * aTab;
                CrearTablon(f.P0, f.P1, f.Normal, dz, aTab, _p.EspTablon,
                    DistXY(f.P0, f.P1) * AltoEnContacto(dz, aTab, h));
            }
        }

        /// <summary>Altura del tablón que de verdad está contra la viga.</summary>
        private static double AltoEnContacto(double dz, double alto, double h)
            => Math.Max(0, Math.Min(dz + alto, h) - Math.Max(dz, 0));

        /// <summary>
        /// Board as a vertical band raised by dz, following the sloped base from p0 to p1, extruded
        /// outward along the normal by its thickness.
        /// </summary>
        private void CrearTablon(XYZ p0, XYZ p1, XYZ normal, double dz, double h, double esp, double contacto)
        {
            // Both bottom corners keep their own Z, so boards on a sloped beam follow the slope.
            var b0 = new XYZ(p0.X, p0.Y, p0.Z + dz);
            var b1 = new XYZ(p1.X, p1.Y, p1.Z + dz);
            var t1 = new XYZ(b1.X, b1.Y, b1.Z + h);
            var t0 = new XYZ(b0.X, b0.Y, b0.Z + h);
            // The contact value passed to DS is the plan length times the contact height, computed
            // by the caller.
            Solid sol = EncofradoUtils.CrearSolidoDesde4Puntos(b0, b1, t1, t0, normal, esp, _matId);
            DS(sol, PiezaEncofrado.Tablon, "Costado",
                DimensionesPieza.De(esp, b0.DistanceTo(b1), h), contacto);
        }

        /// <summary>
        /// The soffit width is split into equal strips across it; a 1 ft wide soffit with 0.667 ft
        /// boards gives 2 strips of 0.5 ft.
        /// </summary>
        private void CrearTablonesInf(BottomFace bf)
        {
            double totalW = bf.HalfWidth * 2;
            if (totalW <= TOL) return;
            // Capped at 60 strips, like the side boards.
            int n = _p.AnchoTablon > TOL ? (int)Math.Ceiling(totalW / _p.AnchoTablon) : 1;
            n = Math.Max(1, Math.Min(n, 60));
            double lAncho = totalW / n;
            var normal = bf.Normal;
            for (int i = 0; i < n; i++)
                CrearTablonInf(bf, normal, -bf.HalfWidth + i * lAncho, lAncho);
        }

        /// <summary>
        /// One strip from offset off to off + w across the centre line, extruded downward square to
        /// the sloped soffit by the board thickness.
        /// </summary>
        private void CrearTablonInf(BottomFace bf, XYZ n, double off, double w)
        {
            // Both ends are shifted by the same offset, so each strip keeps the soffit slope.
            var p1 = bf.LRStart + n * off;
            var p2 = bf.LREnd + n * off;
            // Prisma hacia abajo siguiendo la inclinación de la cara.
            Solid sol = Prisma(p1, p2, p2 + w * n, p1 + w * n, AbajoDeFondo(bf), _p.EspTablon);
            DS(sol, PiezaEncofrado.Tablon, "Fondo",
                DimensionesPieza.De(_p.EspTablon, p1.DistanceTo(p2), w));
        }

        /// <summary>Cara exterior del barrote, medida desde la cara de la viga.</summary>
        private double CaraExteriorBarrote() => _p.EspTablon + _p.AnchoBarrote;

        /// <summary>Vuelo del cabezal a cada lado de la viga.</summary>
        private double VueloCabezal() => Math.Max(_p.OffsetCab, CaraExteriorBarrote() + _p.GrosorTorna + _p.EspSolInf);

        /// <summary>Aparta el pie derecho de un muro que lo atraviese, hacia el lado más corto.</summary>
        private XYZ EsquivarMuro(XYZ x, XYZ normal, double aPunt, double largoPuntal, XYZ normal2)
        {
            // Without wall boxes the point is returned unchanged.
            if (_muroBBoxes.Count == 0) return x;
            // The test uses the shore's centre, half its length further along the axis than x.
            var cen = x + normal2 * (largoPuntal * 0.5);
            foreach (var bb in _muroBBoxes)
            {
                // Plan overlap between the shore footprint, as a square of half side aPunt, and
                // the wall box.
                if (cen.X + aPunt <= bb.Min.X || cen.X - aPunt >= bb.Max.X) continue;
                if (cen.Y + aPunt <= bb.Min.Y || cen.Y - aPunt >= bb.Max.Y) continue;
                // Alcance del muro a cada lado del pie derecho según la normal.
                double dMas = double.MinValue, dMenos = double.MinValue;
                // The box corners give how far the wall reaches along +normal and along −normal
                // from the shore centre.
                for (int i = 0; i < 4; i++)
                {
                    var p = new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                                    (i & 2) == 0 ? bb.Min.Y : bb.Max.Y, cen.Z);
                    double d = (p - cen).DotProduct(normal);
                    dMas = Math.Max(dMas, d);
                    dMenos = Math.Max(dMenos, -d);
                }
                // The shift needed on each side is the wall's reach plus the shore half width plus
                // 0.08 ft, and the shorter side wins. A wall reaching 0.5 ft on the + side and 0.3
                // ft on the − side, with a half width of 0.125 ft, gives 0.705 against 0.505, so
                // the shore moves 0.505 ft along −normal.
                double dn = dMas + aPunt + 0.08, dp = dMenos + aPunt + 0.08;
                double shift = dn <= dp ? dn : dp;
                var dir = dn <= dp ? normal : normal.Negate();
                LogMsg($"Pie derecho desplazado {shift / PIES_POR_METRO:F3} m para librar un muro.");
                return x + dir * shift;
            }
            return x;
        }

        /// <summary>Pies derechos repartidos bajo el fondo: cada apoyo toma la cota de la
        /// cara en su posición, siguiendo su pendiente.</summary>
        private void CrearSoporteInferior(BottomFace bf)
        {
            // A zero spacing falls back to 800 mm.
            double dL = _p.LargoCab;
            double sep = _p.EspaciadoPuntal > TOL ? _p.EspaciadoPuntal : 800.0 / 304.8;
            double lPie = Math.Max(_p.LargoPuntal, _p.AnchoPuntal);
            // The header length is taken off the span so that the last header still lies under the
            // span.
            double vano = Math.Max(0, bf.RefLength - dL);
            // Positions come from RepartoViga.Apoyos, measured in plan from LRStart.
            var apoyos = RepartoViga.Apoyos(vano, sep, Math.Max(lPie, dL));
            LogMsg($"Pies derechos: vano {bf.RefLength / PIES_POR_METRO:F2} m, " +
                $"s={sep / PIES_POR_METRO:F3} m → {apoyos.Count} apoyo(s).");
            // Espesor vertical del tablón de fondo sobre la pendiente.
            double e = _p.EspTablon * Math.Sqrt(1 + bf.Pendiente * bf.Pendiente);
            // e is the board thickness measured vertically across the slope; with a slope of 0.1
            // it is 1.005 times the board thickness.
            foreach (var t in apoyos)
            {
                // The header top follows the soffit at the position, minus the board. On a falling
                // slope it drops further by the fall over the header length, so the flat header
                // stays under the board along its whole length; a slope of −0.1 with a 0.333 ft
                // header adds −0.033 ft.
                var x = bf.LRStart + bf.Normal2 * t;
                // Cota bajo el tablón de fondo, en el punto más bajo del cabezal.
                double z = bf.LRStart.Z + bf.Pendiente * t + Math.Min(0, bf.Pendiente * dL) - e;
                CrearApoyoEn(new XYZ(x.X, x.Y, z), bf.Normal, bf.Normal2, bf.HalfWidth);
            }
            // The lower plates of this bottom face follow its shores.
            CrearSoleraInferior(bf);
        }

        private void CrearApoyoEn(XYZ x, XYZ normal, XYZ normal2, double halfW)
        {
            // Places one header, the shore under it with an optional wedge, two diagonal braces
            // and a joint piece at plan point x, with the header top at x.Z.
            double dL = _p.LargoCab;
            double lPie = Math.Max(_p.LargoPuntal, _p.AnchoPuntal);
            // Header centre in plan, half a header length along the axis from x.
            var cenXy = new XYZ(x.X + normal2.X * dL * 0.5, x.Y + normal2.Y * dL * 0.5, 0);
            // Any header already placed within 1.1 times the larger of the header length and the
            // shore size counts as the same one; with 0.333 and 0.25 ft that is 0.367 ft.
            double rCab = Math.Max(dL, lPie) * 1.10;
            // A reused neighbour is still added to this beam's header list so the studs align to
            // it, and nothing else is built here.
            foreach (var c2 in _cabezalCenters)
                if (DistXY(c2, cenXy) < rCab)
                {
                    _cabezalesViga.Add(c2);   // el vecino sí debe cerrar el barrote
                    return;
                }
            // Both lists get the new centre: one blocks later duplicates in the run, the other
            // aligns this beam's studs.
            _cabezalCenters.Add(cenXy);
            _cabezalesViga.Add(cenXy);

            // The header spans the soffit width plus the overhang on each side, is dL long along
            // the axis and EspCab thick below x.Z.
            double flange = VueloCabezal() + halfW;
            // Cabezal
            var q1 = x - normal * flange; var q2 = x + normal * flange;
            var q3 = q2 + normal2 * dL;   var q4 = q1 + normal2 * dL;
            // A null header solid skips both the piece and its entry in the brace list.
            Solid sCab = Rect4(q1, q2, q3, q4, x.Z, -_p.EspCab);
            if (sCab != null)
            {
                if (_p.ModelarCabezales)
                    DS(sCab, PiezaEncofrado.Cabezal, null,
                        DimensionesPieza.De(_p.EspCab, 2 * flange, dL));
                // Stored even when headers are not drawn, so braces can still find them.
                _cabezalSolids.Add((sCab, _writer.AnfitrionActual));
            }

            // Pie derecho bajo el cabezal
            double zCabinet = x.Z - _p.EspCab;
            // Shore footprint: AnchoPuntal across the beam and LargoPuntal along it, starting at
            // the position moved clear of walls.
            double aPunt = _p.AnchoPuntal / 2; double lPunt = _p.LargoPuntal;
            // Only the shore is moved clear of walls; the header and the braces stay at x.
            var cen = EsquivarMuro(x, normal, aPunt, lPunt, normal2);
            var u1 = new XYZ(cen.X - normal.X * aPunt, cen.Y - normal.Y * aPunt, zCabinet);
            var u2 = new XYZ(cen.X + normal.X * aPunt, cen.Y + normal.Y * aPunt, zCabinet);
            var u3 = u2 + normal2 * lPunt; var u4 = u1 + normal2 * lPunt;
            // «Altura del pie» manda; si no, se busca el apoyo real. La cuña sólo se
            // pone si el pie es más del doble de alto que ella.
            double puntal = _p.AlturaPuntal > TOL ? _p.AlturaPuntal : AlturaHastaApoyo(x, zCabinet);
            // A 4 cm wedge (about 0.131 ft) under an 8 ft shore leaves 7.87 ft of timber, and the
            // wedge sits below it at zCabinet − puntal. A shore not taller than twice the wedge
            // gets none.
            double cuna   = (_p.CunaAlto > TOL && puntal > _p.CunaAlto * 2) ? _p.CunaAlto : 0;
            double pie    = puntal - cuna;
            if (pie <= TOL) return;
            Solid sPunt   = Rect4(u1, u2, u3, u4, zCabinet, -pie);
            // Nails and the wedge are added only when the shore piece was written.
            if (DS(sPunt, PiezaEncofrado.PieDerecho, null,
                    DimensionesPieza.De(_p.AnchoPuntal, lPunt, pie)) != null)
            {
                ClavarPieDerecho(u1, u2, u3, u4, zCabinet, normal2);
                if (cuna > 0) CrearCuna(u1, u2, u3, u4, zCabinet - puntal, normal2, cuna);
            }

            // ── CRUZETA del lado −normal: del cabezal al pie derecho ──
            var x0 = q1 + normal * _p.EspSolInf;
            x0 = new XYZ(x0.X, x0.Y, x.Z);
            var x1 = x0 + normal * _p.LargoCruzeta; x1 = new XYZ(x1.X, x1.Y, x.Z);
            double z1 = x.Z - _p.AltCruzeta;
            var xBot = new XYZ(u2.X, u2.Y, z1);
            var xBotEnd = xBot + normal * _p.LargoCruzeta;
            // The fourth corner is the foot of xBot on the line from x1 to xBotEnd.
            XYZ apBot = ProyectarPuntoSobreLinea(x1, xBotEnd, xBot);

            // Extruded back along the axis by the brace thickness; nails follow only if the piece
            // was written.
            Solid sCruz = Extrude4Pts(x0, x1, apBot, xBot, normal2.Negate(), _p.EspCruzeta);
            if (DS(sCruz, PiezaEncofrado.Cruzeta, null, DimensionesPieza.De(_p.EspCruzeta, _p.AltCruzeta, _p.LargoCruzeta)) != null)
                ClavarCruzeta(x0, x1, xBot, normal, normal2.Negate());

            // ── CRUZETA del lado +normal ──
            var t0 = q2 - normal * _p.EspSolInf;
            t0 = new XYZ(t0.X, t0.Y, x.Z);
            var t1 = t0 - normal * _p.LargoCruzeta; t1 = new XYZ(t1.X, t1.Y, x.Z);
            double z2 = x.Z - _p.AltCruzeta;
            var xTop = new XYZ(u1.X, u1.Y, z2);
            var xTopEnd = xTop - normal * _p.LargoCruzeta;
            XYZ apTop = ProyectarPuntoSobreLinea(t1, xTopEnd, xTop);

            // Mirror of the first brace on the +normal side, extruded forward along the axis.
            Solid sCruz2 = Extrude4Pts(t0, t1, apTop, xTop, normal2, _p.EspCruzeta);
            if (DS(sCruz2, PiezaEncofrado.Cruzeta, null, DimensionesPieza.De(_p.EspCruzeta, _p.AltCruzeta, _p.LargoCruzeta)) != null)
                ClavarCruzeta(t0, t1, xTop, normal.Negate(), normal2);

            // ── UNIÓN junto al cabezal ──
            var w1 = x - normal * aPunt;    // lateral −normal
            var w2 = x + normal * aPunt;    // lateral +normal
            var w3 = w2 - normal2 * _p.LargoUnion;
            var w4 = w1 - normal2 * _p.LargoUnion;
            // The solid is built even when the joint is not modelled; only the write depends on
            // the option.
            Solid sUnion = Rect4(w1, w2, w3, w4, x.Z, -_p.AlturaUnion);
            if (_p.ModelarUnion)
                DS(sUnion, PiezaEncofrado.Union, null,
                    DimensionesPieza.De(_p.AlturaUnion, 2 * aPunt, _p.LargoUnion));
        }

        /// <summary>Solera inferior: colgada bajo el tablón de fondo, a cada lado del
        /// costado encofrado, por fuera del barrote.</summary>
        private void CrearSoleraInferior(BottomFace bf)
        {
            // A plate with zero thickness or height is skipped silently; a disabled plate is
            // logged as a warning.
            if (_p.EspSolInf <= TOL || _p.AltSolInf <= TOL) return;
            var n = bf.Normal;
            // Offset from the centre line to the outside of the stud: half width plus board plus
            // stud.
            double v = bf.HalfWidth + _p.EspTablon + _p.AnchoBarrote;
            if (!_p.ModelarSoleraInf)
            {
                LogMsg("Solera inferior (barda) DESACTIVADA: no se dibuja.", EncofradoUtils.LogLevel.Warning);
                return;
            }
            // One plate per side, s = 1 and s = −1 across the beam.
            foreach (double s in new[] { 1.0, -1.0 })
            {
                var o = n * s;
                // When sides are modelled, a plate is drawn only on a side kept by FiltrarPorLado.
                if (_p.ModelarCostados && !_ladosLibres.Any(m => m.DotProduct(o) > 0.5))
                    continue;   // ese costado no se encofra: no se dibuja su solera
                // The profile runs along the soffit centre line pushed out by v, is AltSolInf
                // high, and is extruded outward by the plate thickness.
                var ref0 = bf.LRStart + o * v;
                var ref1 = bf.LREnd + o * v;
                var down = XYZ.BasisZ * _p.AltSolInf;
                var sol = Prisma(ref0, ref1, ref1 + down, ref0 + down, o, _p.EspSolInf);
                if (sol == null || sol.Volume <= 1e-9) continue;
                // A plate sharing half its volume with one already placed is not repeated, so
                // adjacent faces do not double it.
                if (RepiteSolera(sol, _solerasInf)) continue;   // sólo una barda por lado
                DS(sol, PiezaEncofrado.Solera, "Inferior",
                    DimensionesPieza.De(_p.EspSolInf, _p.AltSolInf, ref0.DistanceTo(ref1)));
                _solerasInf.Add(sol);
            }
        }

        /// <summary>
        /// Ya hay una solera que comparte al menos la mitad de su volumen con la nueva:
        /// no se repite.
        /// </summary>
        private bool RepiteSolera(Solid nueva, List<Solid> hechas)
        {
            // A box test with 0.3 ft tolerance filters candidates before the boolean intersection.
            var bbN = SolidBBoxWorld(nueva);
            if (bbN == null) return false;
            foreach (var s in hechas)
            {
                var bb = SolidBBoxWorld(s);
                if (bb == null || !BBoxOverlap3D(bbN, bb)) continue;
                try
                {
                    // The overlap must be at least half of the smaller plate; a failed boolean is
                    // logged and counts as no overlap.
                    var inter = BooleanOperationsUtils.ExecuteBooleanOperation(nueva, s, BooleanOperationsType.Intersect);
                    if (inter != null && inter.Volume >= 0.5 * Math.Min(nueva.Volume, s.Volume)) return true;
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.RepiteSolera", ex); }
            }
            return false;
        }

        // ══════════════════════════════════════════════════════════════════════
        // BARROTES Y SOLERAS DE COSTADO
        // ══════════════════════════════════════════════════════════════════════
        private void CrearBarrotesSolerasLat(LatFace f)
        {
            // Places studs along one side face, aligned to the beam's headers, with their nails,
            // tie points, brace data and the upper-plate piece.
            double h = f.Height;
            double Ltotal = f.P0.DistanceTo(f.P1);
            double area = Ltotal * h;
            // The face area in square feet, converted to the square metres reported in the log.
            double bp = area / 10.76391041670972;

            // Faces of 0.05 m² or less are dropped: 1 ft by 0.5 ft is 0.5 ft², about 0.046 m², so
            // it gets no studs.
            if (bp <= 0.05)
            {
                LogMsg($"Cara de {bp:F3} m² descartada (astilla del recorte).", EncofradoUtils.LogLevel.Warning);
                return;
            }

            // Línea media del costado, por fuera del tablón.
            var nF = f.Normal;
            // Reference line at mid-height, on the outer face of the side board.
            var midStart = new XYZ(f.P0.X, f.P0.Y, f.P0.Z + h / 2) + nF * _p.EspTablon;
            var midEnd   = new XYZ(f.P1.X, f.P1.Y, f.P1.Z + h / 2) + nF * _p.EspTablon;
            double lineLen = midStart.DistanceTo(midEnd);
            if (lineLen < TOL) return;
            var normalref = (midEnd - midStart).Normalize();

            // A zero spacing falls back to twice the stud length.
            double longBarr = _p.LargoBarrote;
            double sepBarr  = _p.EspaciadoBarrote > TOL ? _p.EspaciadoBarrote : Math.Max(longBarr * 2, TOL);
            // Studs are placed by their start, so the last start must leave a stud length on the
            // line.
            double usableLen = Math.Max(0, lineLen - longBarr);
            // The cosine converts plan distances to distances along a sloped line.
            double cosC = CosPendiente(f.P0, f.P1);

            // Cabezales proyectados sobre la línea del costado: los barrotes se alinean con ellos.
            var posCabUniforme = new List<double>();
            // Each header is projected on the line in plan, turned into a distance along the slope
            // and moved back half a stud so the stud centres on it. A header 5 ft along a level
            // line with 2 ft studs gives a start at 4 ft.
            var d1 = new XYZ(normalref.X, normalref.Y, 0);
            if (d1.GetLength() > TOL)
            {
                d1 = d1.Normalize();
                foreach (var c in _cabezalesViga)
                    posCabUniforme.Add(new XYZ(c.X - midStart.X, c.Y - midStart.Y, 0).DotProduct(d1) / cosC - longBarr * 0.5);
            }

            // RepartoViga.Barrotes turns the usable length, stud length, spacing and header
            // positions into stud start positions along the line.
            var posAlineados = RepartoViga.Barrotes(usableLen, longBarr, sepBarr, posCabUniforme);
            var puntos = posAlineados.Select(pos => midStart + normalref * pos).ToList();

            // Con fondo, el barrote baja hasta cubrir el canto del tablón de fondo.
            double offA = EsTrincheraForm || !_p.ModelarFondo ? 0 : _p.EspTablon / cosC;

            // La solera superior sólo cabe si queda sitio sobre la inferior.
            bool panelSup = _p.ModelarSoleraSup && _p.EspSolSup > TOL && _p.AltSolSup > TOL
                && (!HayBarda || h + offA >= _p.AltSolInf + _p.AltSolSup + 0.02);
            // The upper plate fits only if the side, including the drop over the bottom board,
            // exceeds both plates plus 0.02 ft whenever a lower plate exists; 0.5 + 0.0625 against
            // 0.25 + 0.25 + 0.02 fits.
            foreach (var p in puntos)
            {
                // Each stud runs from below the face base by the drop to the face top, longBarr
                // along the line, and is extruded outward by the stud width.
                var q1 = new XYZ(p.X, p.Y, p.Z - h / 2 - offA);
                var q4 = new XYZ(p.X, p.Y, p.Z + h / 2);
                var puntal    = q4 + normalref * longBarr;
                var lateralEnd= q1 + normalref * longBarr;

                Solid sol = Extrude4Pts(q1, q4, puntal, lateralEnd,
                    nF, _p.AnchoBarrote);
                if (sol != null)
                {
                    // Puntos de apoyo de la tornapunta: cara exterior del barrote, bajo la solera superior.
                    var pTor1 = q4 + nF * _p.AnchoBarrote;
                    pTor1 = new XYZ(pTor1.X, pTor1.Y, pTor1.Z - _p.AltSolSup);
                    var pTor2 = puntal + nF * _p.AnchoBarrote;
                    pTor2 = new XYZ(pTor2.X, pTor2.Y, pTor2.Z - _p.AltSolSup);
                    // Recorded even when studs are not drawn, so braces can still be placed. Al is
                    // the stud height below the upper plate.
                    _barrotes.Add(new BarroteInfo { Solid = sol, Normal = nF, Al = h - _p.AltSolSup, PTor1 = pTor1, PTor2 = pTor2, Ld = 0, Anfitrion = _writer.AnfitrionActual });

                    // Nails, ties and plate nails depend on the stud piece being written.
                    if (_p.ModelarBarrotes && DS(sol, PiezaEncofrado.Barrote, null) != null)
                    {
                        // The tie point is at the stud's centre on its outer face at mid-height,
                        // facing outward.
                        ClavarBarrote(p, normalref, nF, h, longBarr);
                        var bPuntBarr = p + normalref * (longBarr * 0.5) + nF * _p.AnchoBarrote;
                        _amarrePuntos.Add((new XYZ(bPuntBarr.X, bPuntBarr.Y, p.Z), nF)); // amarre a costado opuesto

                        // Clavo de la solera superior contra el barrote.
                        if (panelSup)
                        {
                            // The nail enters at mid-height of the upper plate and goes through
                            // the plate into 60% of the stud width.
                            var bPuntBarrLat = p + normalref * (longBarr * 0.5)
                                + nF * (_p.AnchoBarrote + _p.EspSolSup);
                            var ptaClavoLat = new XYZ(bPuntBarrLat.X, bPuntBarrLat.Y,
                                bPuntBarrLat.Z + h / 2 - _p.AltSolSup * 0.5);
                            Clavar(ptaClavoLat, nF.Negate(),
                                   _p.EspSolSup + _p.AnchoBarrote * 0.6,
                                   "Clavo Solera Sup");
                        }

                        // Clavo de la solera inferior contra el barrote.
                        if (HayBarda)
                        {
                            // Same for the lower plate, at its mid-height above the face base.
                            var bPuntBarrInf = p + normalref * (longBarr * 0.5) + nF * (_p.AnchoBarrote + _p.EspSolInf);
                            double zInfSolBase = p.Z - h / 2 + _p.AltSolInf * 0.5;
                            Clavar(new XYZ(bPuntBarrInf.X, bPuntBarrInf.Y, zInfSolBase),
                                   nF.Negate(), _p.EspSolInf + _p.AnchoBarrote * 0.6,
                                   "Clavo Solera Inf");
                        }
                    }
                }
            }
            // Without room for an upper plate, no plate piece is stored.
            if (!panelSup) return;

            // Solera superior corrida por fuera de los barrotes; se une en PostProcesarSoleras.
            var ptoIni = new XYZ(midStart.X, midStart.Y, f.P0.Z + h - _p.AltSolSup) + nF * _p.AnchoBarrote;
            var ptoFin = new XYZ(midEnd.X, midEnd.Y, f.P1.Z + h - _p.AltSolSup) + nF * _p.AnchoBarrote;
            var colZS = XYZ.BasisZ * _p.AltSolSup;
            Solid esp1 = Prisma(ptoIni, ptoFin, ptoFin + colZS, ptoIni + colZS, nF, _p.EspSolSup);
            if (esp1 != null && esp1.Volume > 1e-9)
                _solerasDespl.Add((esp1, _writer.AnfitrionActual));
        }

        /// <summary>
        /// A lower plate exists only when it is enabled and has size, and either the form is a
        /// trench or shores are modelled.
        /// </summary>
        private bool HayBarda => _p.ModelarSoleraInf && _p.EspSolInf > TOL && _p.AltSolInf > TOL
            && (EsTrincheraForm || _p.ModelarPiesDerechos);

        // ══════════════════════════════════════════════════════════════════════
        // ARRIOSTRE DE TRINCHERA — estaca hincada y tornapunta
        // ══════════════════════════════════════════════════════════════════════
        private void CrearArriostreTrinchera(LatFace f)
        {
            // Trench braces along one side face, one stake and one brace at each position.
            double largo = f.P0.DistanceTo(f.P1);
            if (largo < TOL) return;
            // Positions are distances from P0 along the face base.
            var u = (f.P1 - f.P0).Normalize();
            foreach (double pos in PosicionesArriostre(largo))
                CrearArriostreEn(f.P0 + u * pos, u, f.Normal, f.Height);
        }

        /// <summary>
        /// A zero spacing falls back to 900 mm.
        /// </summary>
        private List<double> PosicionesArriostre(double largo)
            => RepartoViga.Arriostres(largo, _p.EspaciadoPuntal > TOL ? _p.EspaciadoPuntal : 900.0 / 304.8);

        private void CrearArriostreEn(XYZ baseLine, XYZ eje, XYZ normal, double altura)
        {
            // The side's direction in plan; a vertical direction leaves this position without
            // bracing.
            var u = new XYZ(eje.X, eje.Y, 0);
            if (u.GetLength() < TOL) return;
            u = u.Normalize();
            // Square section of at least 0.05 ft.
            double sec = Math.Max(_p.AnchoPuntal, 0.05);
            // The stake stands at least three sections or 250 mm out from the board.
            double separacion = Math.Max(sec * 3, 250.0 / 304.8);
            // Driving depth is 60% of the face height with a 300 mm minimum; a 2 ft face gives 1.2
            // ft.
            double hinca = Math.Max(altura * 0.6, 300.0 / 304.8);
            double z0 = baseLine.Z;
            // Foot and head of the face, on the outer side of the board.
            var pie = new XYZ(baseLine.X, baseLine.Y, z0) + normal * _p.EspTablon;
            var cabeza = new XYZ(baseLine.X, baseLine.Y, z0 + altura) + normal * _p.EspTablon;
            // Stake position at base level, out from the foot.
            var estaca = new XYZ(pie.X, pie.Y, z0) + normal * separacion;
            try
            {
                // EstacaHincada.Calcular gives the body height, the base level of the body and the
                // point; a stake with no body is not drawn and the brace is skipped too.
                var est = EstacaHincada.Calcular(hinca, _p.PuntaEstaca, sec, 0, 0);
                if (est.AlturaCuerpo <= TOL) return;
                var c0 = new XYZ(estaca.X, estaca.Y, z0 + est.CotaBaseCuerpo);
                var e1 = c0 + u * (sec / 2) + normal * (sec / 2);
                var e2 = c0 - u * (sec / 2) + normal * (sec / 2);
                var e3 = c0 - u * (sec / 2) - normal * (sec / 2);
                var e4 = c0 + u * (sec / 2) - normal * (sec / 2);
                // Square section centred on the stake position.
                Solid sEst = EncofradoUtils.CrearEstacaConPunta(e1, e2, e3, e4, est.AlturaCuerpo, est.Punta, _matId);
                _writer.Crear(sEst, PiezaEncofrado.Estaca, "Cimentacion",
                    DimensionesPieza.De(sec, sec, est.LargoTotal), null, null);
            }
            catch (Exception ex)
            {
                LogMsg("Estaca: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
            try
            {
                // The brace runs from the stake position at base level up to the head of the face.
                // Its section is squared to the brace direction through u × dir.
                var arranque = new XYZ(estaca.X, estaca.Y, z0);
                var tramo = cabeza - arranque;
                double largo = tramo.GetLength();
                if (largo < TOL) return;
                var dir = tramo.Normalize();
                // A brace running along the side gives no cross direction and is skipped.
                var lat = u.CrossProduct(dir);
                if (lat.GetLength() < TOL) return;
                lat = lat.Normalize();
                var a1 = arranque + u * (sec / 2) + lat * (sec / 2);
                var a2 = arranque - u * (sec / 2) + lat * (sec / 2);
                var a3 = arranque - u * (sec / 2) - lat * (sec / 2);
                var a4 = arranque + u * (sec / 2) - lat * (sec / 2);
                Solid sTorna = EncofradoUtils.CrearSolidoDesde4Puntos(a1, a2, a3, a4, dir, largo, _matId);
                if (_writer.Crear(sTorna, PiezaEncofrado.Tornapunta, "Cimentacion",
                        DimensionesPieza.De(sec, sec, largo), null, null) != null)
                    ClavarTornapuntaTrinchera(arranque, cabeza, dir, normal, sec);
            }
            catch (Exception ex)
            {
                LogMsg("Tornapunta trinchera: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // VIGA CURVA
        // ══════════════════════════════════════════════════════════════════════
        private static bool EsCurva(LinkedElementContext ctx)
        {
            // Any location curve that is not a straight line takes the curved path.
            var lc = ctx?.Element?.Location as LocationCurve;
            return lc != null && lc.Curve != null && !(lc.Curve is Line);
        }

        /// <summary>
        /// Lifts a plan point to height z.
        /// </summary>
        private static XYZ A3(Punto2 p, double z) => new XYZ(p.X, p.Y, z);
        /// <summary>
        /// Plan vector with zero Z.
        /// </summary>
        private static XYZ N3(Punto2 v) => new XYZ(v.X, v.Y, 0);

        /// <summary>
        /// Encofrado de viga CURVA: costados, fondo y barrotes siguiendo la sección real.
        /// </summary>
        private bool ProcesarCurva(Solid sViga, BoundingBoxXYZ bb)
        {
            // The lowest point of downward-facing planar faces gives the soffit level, or the box
            // bottom if there are none.
            double zBot = double.MaxValue;
            foreach (Face f in sViga.Faces)
                if (f is PlanarFace pf && pf.FaceNormal.Z < -0.9)
                    foreach (EdgeArray loop in pf.EdgeLoops)
                        foreach (Edge e in loop)
                            foreach (var p in e.Tessellate()) zBot = Math.Min(zBot, p.Z);
            // No downward face found.
            if (zBot == double.MaxValue) zBot = bb.Min.Z;
            double cotaTope = bb.Max.Z;
            // A beam with no height falls back to the straight path.
            if (cotaTope - zBot <= TOL) return false;

            // The solid is cut at mid-height, and the cut outlines are the section used to build
            // the curved sides.
            var secciones = SeccionReal.Cortar(sViga, (zBot + cotaTope) * 0.5);
            if (secciones == null || secciones.Count == 0) return false;

            // Yoke parameters for the lining only, with no overhang and a small clearance.
            var op = new ParametrosYugo
            {
                EspesorTablon = _p.EspTablon,
                EspesorBarrote = _p.AnchoBarrote,
                Vuelo = 0,
                Holgura = 0.002,
                SoloForro = true,
            };
            // Boards are at least 0.1 ft wide for this construction.
            var car = SeccionColumna.Construir(secciones, op, Math.Max(_p.AnchoTablon, 0.1));

            // Each curved side keeps its own height range and its free spans, sampled 0.02 ft
            // inside the side curve.
            var lados = new List<LadoViga>();
            foreach (var c in car.Curvos)
            {
                if (c.Longitud < 1.0 / 3.048) continue;      // menos de 100 mm
                var alt = AlturaLado(sViga, c, zBot, cotaTope);
                lados.Add(new LadoViga
                {
                    Curva = c, ZLo = alt.zLo, ZHi = alt.zHi,
                    Vanos = TramosCurva(c, -0.02),
                });
            }
            if (lados.Count == 0) return false;

            // Barrotes, cabezales y soleras se reparten a lo largo del lado más largo.
            var guia = lados.OrderByDescending(l => l.Curva.Longitud).First();

            // The width is measured on the guide side and capped at a fixed limit.
            double ancho = Math.Min(RepartoViga.Ancho(guia.Curva, car), 5.0 / 0.3048);
            // Short straight chords at the middle of each side, at most 1 ft long, let
            // FiltrarPorLado test walls, slabs and the chosen side as it does for straight faces.
            var pseudo = lados.Select(l => {
                double c = l.Curva.Longitud * 0.5;
                // The half chord is a quarter of the side length, at most 0.5 ft.
                double slg = Math.Min(0.5, l.Curva.Longitud * 0.25);
                return new LatFace
                {
                    P0 = A3(l.Curva.Punto(c - slg), l.ZLo), P1 = A3(l.Curva.Punto(c + slg), l.ZLo),
                    Normal = N3(l.Curva.Normal(c)),
                    Height = l.ZHi - l.ZLo, ZBase = l.ZLo
                };
            }).ToList();
            // Only which sides survive is taken back from the chords; a height lowered on a chord
            // leaves ZLo and ZHi of its side as they are.
            var elegidos = FiltrarPorLado(bb, pseudo, _ejeVigaActual);
            // Chords and sides share indexes, so the kept chords pick the kept sides.
            var sobrevivientes = lados.Where((l, i) => elegidos.Contains(pseudo[i])).ToList();

            if (_p.ModelarCostados)
                foreach (var l in sobrevivientes) CrearCostadosCurvos(l);
            // Non-trench forms get a bottom and shores along the guide side; lower plates follow
            // the shores here.
            if (!EsTrincheraForm)
            {
                if (_p.ModelarFondo) CrearFondoCurvo(sViga, guia.Curva, ancho, zBot);
                if (_p.ModelarPiesDerechos)
                {
                    CrearApoyosCurvos(guia.Curva, ancho, zBot);
                    foreach (var l in sobrevivientes) CrearBardaCurva(l, zBot);
                }
            }
            else if (_p.ModelarSoleraInf)
                foreach (var l in sobrevivientes) CrearBardaCurva(l, zBot);

            // Studs are laid out from the guide side onto every kept side.
            if (_p.ModelarBarrotes || _p.ModelarSoleraSup)
                CrearBarrotesCurvos(sobrevivientes, guia);
            CrearAmarres();
            // Trench braces are placed along each free span of each side, at positions along the
            // curve.
            if (EsTrincheraForm && _p.ModelarArriostre)
                foreach (var l in sobrevivientes)
                    foreach (var t in l.Vanos)
                        foreach (double pos in PosicionesArriostre(t.Largo))
                        {
                            double par = t.Desde + pos;
                            CrearArriostreEn(A3(l.Curva.Punto(par), l.ZLo),
                                N3(l.Curva.Tangente(par)), N3(l.Curva.Normal(par)),
                                l.ZHi - l.ZLo);
                        }
            LogMsg($"Viga curva: {sobrevivientes.Count} de {lados.Count} costado(s) curvo(s), " +
                $"ancho {ancho / PIES_POR_METRO:F3} m.");
            // Returns true once at least one side exists, even if options left nothing to draw.
            return true;
        }

        /// <summary>
        /// Altura de un costado curvo: la de la cara vertical más cercana a su punto medio.
        /// </summary>
        private (double zLo, double zHi) AlturaLado(Solid solido, LadoCurvo curvo, double zBot, double zTop)
        {
            // Sample at the side's midpoint and at mid-height.
            var muestra = A3(curvo.Punto(curvo.Longitud * 0.5), (zBot + zTop) * 0.5);
            Face cara = null;
            // Only faces within 0.05 ft of the sample count.
            double mejor = 0.05;
            foreach (Face f in solido.Faces)
            {
                // Planar faces that are not near vertical are skipped; curved faces are always
                // tested.
                if (f is PlanarFace pf && Math.Abs(pf.FaceNormal.Z) > 0.1) continue;
                try
                {
                    var r = f.Project(muestra);
                    if (r != null && r.Distance < mejor)
                    {
                        mejor = r.Distance;
                        cara = f;
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.AlturaLado", ex); }
            }
            // No nearby face: the whole beam height is used.
            if (cara == null) return (zBot, zTop);
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (EdgeArray loop in cara.EdgeLoops)
                foreach (Edge e in loop)
                    foreach (var p in e.Tessellate())
                    {
                        lo = Math.Min(lo, p.Z);
                        hi = Math.Max(hi, p.Z);
                    }
            // The edge Z range of the nearest face, unless it is flat.
            return hi - lo > TOL ? (lo, hi) : (zBot, zTop);
        }

        /// <summary>Vanos libres de un lado curvo: se muestrea cada 0,05 ft y se descartan
        /// los tramos dentro de columnas; con selección delimitada se recortan a ella.</summary>
        private List<Tramo> TramosCurva(LadoCurvo curvo, double y)
        {
            // Free spans of a curved side, as distances along its curve at offset y.
            double largo = curvo.Longitud;
            var res = new List<Tramo>();
            if (largo < TOL) return res;
            // One sample every 0.05 ft, between 20 and 4000 samples; a 10 ft side gives 200.
            int n = Math.Max(20, Math.Min(4000, (int)Math.Ceiling(largo / 0.05)));
            var bloqueados = new List<(double, double)>();
            foreach (var bb in _colBBoxes)
            {
                int ini = -1;
                // Runs of samples inside a column box in plan become blocked ranges, widened by
                // one sample at the start. The extra step past n closes a run still open at the
                // end. Column heights are not checked here.
                for (int k = 0; k <= n + 1; k++)
                {
                    bool dentro = false;
                    if (k <= n)
                    {
                        var p = curvo.En(largo * k / n, y);
                        dentro = p.X > bb.Min.X && p.X < bb.Max.X && p.Y > bb.Min.Y && p.Y < bb.Max.Y;
                    }
                    if (dentro && ini < 0) ini = k;
                    else if (!dentro && ini >= 0)
                    {
                        // The blocked range is clamped to the curve's length.
                        bloqueados.Add((largo * Math.Max(0, ini - 1) / n, largo * Math.Min(n, k) / n));
                        ini = -1;
                    }
                }
            }
            // Spans shorter than 100 mm are dropped.
            double minVano = 100.0 / 304.8;
            var libres = TramosLibres.Todos(0, largo, bloqueados, minVano);
            // For a foundation selection, the plan corners of the selected boxes are projected on
            // the curve, and the spans are clipped to the range they cover.
            if (EsDelimitadoPorSeleccion && _selBBoxes.Count > 0)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var bb in _selBBoxes)
                    foreach (var esq in new[]
                    {
                        new Punto2(bb.Min.X, bb.Min.Y), new Punto2(bb.Max.X, bb.Min.Y),
                        new Punto2(bb.Max.X, bb.Max.Y), new Punto2(bb.Min.X, bb.Max.Y)
                    })
                    {
                        // Corner parameters are clamped to the curve.
                        double par = Math.Max(0, Math.Min(largo, RepartoViga.Parametro(curvo, esq)));
                        lo = Math.Min(lo, par);
                        hi = Math.Max(hi, par);
                    }
                // A selection range of 100 mm or less leaves the spans unclipped.
                if (hi - lo > minVano)
                    libres = libres.Select(t => (Math.Max(t.Item1, lo), Math.Min(t.Item2, hi)))
                        .Where(t => t.Item2 - t.Item1 > minVano).ToList();
            }
            foreach (var t in libres) res.Add(new Tramo(t.Item1, t.Item2));
            return res;
        }

        private void CrearCostadosCurvos(LadoViga lado)
        {
            // As for straight sides, but the drop over the bottom board is the plain board
            // thickness, since the curved path has no slope.
            double h = lado.ZHi - lado.ZLo;
            if (h <= TOL) return;
            // Trench forms and forms without a bottom start the boards at the base.
            double bajo = (EsTrincheraForm || !_p.ModelarFondo) ? 0 : _p.EspTablon;
            double cubre = h + bajo;
            int n = _p.AnchoTablon > TOL ? (int)Math.Ceiling(cubre / _p.AnchoTablon) : 1;
            n = Math.Max(1, Math.Min(n, 60));
            double aTab = cubre / n;
            foreach (var t in lado.Vanos)
            {
                for (int j = 0; j < n; j++)
                {
                    double dz = -bajo + j * aTab;
                    // Each row of each span is extruded along the curve from the face out to the
                    // board thickness.
                    Solid sol = SeccionReal.Extruir(lado.Curva, t.Desde, t.Hasta, 0, _p.EspTablon, lado.ZLo + dz, aTab, _matId);
                    if (sol == null) continue;
                    DS(sol, PiezaEncofrado.Tablon, "Costado",
                        DimensionesPieza.De(_p.EspTablon, SeccionReal.LargoMedio(lado.Curva, t, 0, _p.EspTablon), aTab),
                        SeccionReal.LargoMedio(lado.Curva, t, 0, 0) * AltoEnContacto(dz, aTab, h));
                }
            }
        }

        /// <summary>Fondo curvo: tablones bajo la viga, recortados a su huella bajada un espesor.</summary>
        private void CrearFondoCurvo(Solid sViga, LadoCurvo referencia, double ancho, double zBot)
        {
            // Bottom strips on the guide curve, offset inward, cut to the beam's footprint.
            if (ancho <= TOL) return;
            double esp = _p.EspTablon;
            int n = _p.AnchoTablon > TOL ? (int)Math.Ceiling(ancho / _p.AnchoTablon) : 1;
            n = Math.Max(1, Math.Min(n, 60));
            double w = ancho / n;
            // The beam solid moved down one board thickness; each strip is intersected with it so
            // that only the part under the beam remains.
            Solid bajada = null;
            try
            {
                // If the copy fails, the strips are written uncut.
                bajada = SolidUtils.CreateTransformed(sViga, Transform.CreateTranslation(-XYZ.BasisZ * esp));
            }
            catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.CrearFondoCurvo", ex); }
            // En arcos abiertos los tablones se prolongan un poco por cada extremo.
            double ext = referencia.EsArco && referencia.Barrido < 5.654866776461628
                ? Math.Min(1, referencia.Radio * 0.1) : 0;
            for (int i = 0; i < n; i++)
            {
                double d0 = -(i + 1) * w;
                double d1 = -i * w;
                // Each strip covers offsets from −(i+1)w to −iw across the guide, at the soffit
                // level minus one board. An open arc with a sweep under a fixed limit is extended
                // at each end by 10% of its radius, at most 1 ft, before the cut.
                Solid sol = SeccionReal.Extruir(referencia, -ext, referencia.Longitud + ext, d0, d1, zBot - esp, esp, _matId);
                if (sol == null) continue;
                Solid pieza = sol;
                if (bajada != null)
                {
                    try
                    {
                        // Strips that miss the footprint entirely are dropped.
                        var inter = BooleanOperationsUtils.ExecuteBooleanOperation(sol, bajada, BooleanOperationsType.Intersect);
                        if (inter == null || inter.Volume <= 1e-9) continue;
                        pieza = inter;
                    }
                    catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.CrearFondoCurvo", ex); }
                }
                DS(pieza, PiezaEncofrado.Tablon, "Fondo",
                    DimensionesPieza.De(esp, SeccionReal.LargoMedio(referencia, new Tramo(0, referencia.Longitud), d0, d1), w));
            }
        }

        /// <summary>Pies derechos a lo largo de una viga curva, sobre el borde del fondo.</summary>
        private void CrearApoyosCurvos(LadoCurvo referencia, double ancho, double zBot)
        {
            // Shores sit on the line half the width in from the guide side, along the middle of
            // the bottom.
            double mitad = -ancho / 2;
            // t1 is the length factor of the offset line against the guide, used to convert
            // between the two.
            double t1 = RepartoViga.FactorLargo(referencia, mitad), dL = _p.LargoCab;
            double sep = _p.EspaciadoPuntal > TOL ? _p.EspaciadoPuntal : 800.0 / 304.8;
            double lPie = Math.Max(_p.LargoPuntal, _p.AnchoPuntal);
            int cuantos = 0;
            foreach (var t in TramosCurva(referencia, mitad))
            {
                // Span lengths on the offset line, less one header length.
                double vano = Math.Max(0, t.Largo * t1 - dL);
                foreach (double pos in RepartoViga.Apoyos(vano, sep, lPie))
                {
                    // Positions on the offset line are converted back to guide parameters: with t1
                    // of 1.1, a position of 2.2 advances the parameter by 2.
                    double par = t.Desde + pos / t1;
                    // Each shore takes the local normal and tangent, with its header top one board
                    // below the soffit.
                    CrearApoyoEn(A3(referencia.En(par, mitad), zBot - _p.EspTablon),
                        N3(referencia.Normal(par)), N3(referencia.Tangente(par)), ancho / 2);
                    cuantos++;
                }
            }
            LogMsg($"Pies derechos en curva: s={sep / PIES_POR_METRO:F3} m → {cuantos} apoyo(s).");
        }

        /// <summary>Solera inferior de un costado curvo, por fuera del barrote.</summary>
        private void CrearBardaCurva(LadoViga lado, double zBot)
        {
            // Uses the same rule as straight faces for when a lower plate exists.
            if (!HayBarda) return;
            // Offset to the outside of the stud.
            double off = _p.EspTablon + _p.AnchoBarrote;
            foreach (var t in lado.Vanos)
            {
                Solid sol = SeccionReal.Extruir(lado.Curva, t.Desde, t.Hasta, off, off + _p.EspSolInf, zBot, _p.AltSolInf, _matId);
                if (sol == null || sol.Volume <= 1e-9) continue;
                DS(sol, PiezaEncofrado.Solera, "Inferior",
                    DimensionesPieza.De(_p.EspSolInf, _p.AltSolInf, SeccionReal.LargoMedio(lado.Curva, t, off, off + _p.EspSolInf)));
                _solerasInf.Add(sol);
            }
        }

        /// <summary>Barrotes de los costados curvos: se reparten sobre el lado guía y cada
        /// costado los coloca a la misma altura de planta.</summary>
        private void CrearBarrotesCurvos(List<LadoViga> lados, LadoViga guia)
        {
            // Stud positions are computed once on the guide side and then mapped onto each kept
            // side.
            double esp = _p.EspTablon;
            double largoBarr = _p.LargoBarrote;
            double sep = _p.EspaciadoBarrote > TOL ? _p.EspaciadoBarrote : Math.Max(largoBarr * 2, TOL);
            double bajo = (EsTrincheraForm || !_p.ModelarFondo) ? 0 : esp;
            double cara = esp + _p.AnchoBarrote;
            var posiciones = new List<Punto2>();
            // Each guide span gets its own layout.
            foreach (var v in guia.Vanos)
            {
                double util = Math.Max(0, v.Largo - largoBarr);
                // Headers are projected on the guide curve relative to the span start and moved
                // back half a stud.
                var posCab = _cabezalesViga
                    .Select(c => RepartoViga.Parametro(guia.Curva, new Punto2(c.X, c.Y)) - v.Desde - largoBarr * 0.5)
                    .ToList();
                // Each start position becomes the plan point at the stud's centre, clamped to the
                // span.
                foreach (double pos in RepartoViga.Barrotes(util, largoBarr, sep, posCab))
                    posiciones.Add(guia.Curva.Punto(v.Desde + Math.Min(v.Largo, pos + largoBarr * 0.5)));
            }

            // Every kept side places a stud at each guide position that falls on one of its free
            // spans.
            foreach (var lado in lados)
            {
                var curva = lado.Curva;
                double h = lado.ZHi - lado.ZLo;
                if (h <= TOL) continue;
                foreach (var pto in posiciones)
                {
                    // The guide point is mapped onto this side's curve.
                    double par = RepartoViga.Parametro(curva, pto);
                    // The stud goes into the span containing the point, with a small tolerance at
                    // its ends.
                    var vano = lado.Vanos.FirstOrDefault(t => par >= t.Desde - 1e-6 && par <= t.Hasta + 1e-6);
                    // A point on no span is skipped.
                    if (vano.Largo <= TOL) continue;
                    // The stud is centred on the point and pushed back inside the span. With a
                    // span from 0 to 10, a point at 9.5 and 2 ft studs, it becomes 8 to 10.
                    double desde = Math.Max(vano.Desde, par - largoBarr * 0.5);
                    double hasta = Math.Min(vano.Hasta, desde + largoBarr);
                    desde = Math.Max(vano.Desde, hasta - largoBarr);
                    if (hasta - desde <= TOL) continue;
                    double medio = (desde + hasta) * 0.5;
                    // The stud runs from the board's outside to the stud's outside, from below the
                    // base by the drop up to the top.
                    Solid sol = SeccionReal.Extruir(curva, desde, hasta, esp, cara, lado.ZLo - bajo, h + bajo, _matId);
                    if (sol == null) continue;
                    var n = N3(curva.Normal(medio));
                    var tan = N3(curva.Tangente(medio));
                    double zTor = lado.ZHi - _p.AltSolSup;
                    // The brace contact points are moved out along the normal by the sagitta that
                    // RepartoViga.Sagita gives for that stretch of the stud's outer face.
                    double sagita = RepartoViga.Sagita(curva, desde, hasta, cara);
                    _barrotes.Add(new BarroteInfo
                    {
                        Solid = sol, Normal = n, Al = h - _p.AltSolSup,
                        PTor1 = A3(curva.En(desde, cara), zTor) + n * sagita,
                        PTor2 = A3(curva.En(hasta, cara), zTor) + n * sagita,
                        Ld = 0, Anfitrion = _writer.AnfitrionActual
                    });
                    // The stud data is recorded before this check, so braces are placed even when
                    // studs are not drawn.
                    if (!_p.ModelarBarrotes) continue;
                    if (DS(sol, PiezaEncofrado.Barrote, null,
                            DimensionesPieza.De(_p.AnchoBarrote, SeccionReal.LargoMedio(curva, new Tramo(desde, hasta), esp, cara), h + bajo)) == null)
                        continue;
                    double zMedio = lado.ZLo + h * 0.5;
                    // Nails go on the stud's outer face at its centre; the tie point is at
                    // mid-height.
                    ClavarBarrote(A3(curva.En(medio, esp), zMedio) - tan * ((hasta - desde) * 0.5), tan, n, h, hasta - desde);
                    _amarrePuntos.Add((A3(curva.En(medio, cara), zMedio), n));
                    if (_p.ModelarSoleraSup && _p.EspSolSup > TOL && _p.AltSolSup > TOL)
                        Clavar(A3(curva.En(medio, cara + _p.EspSolSup), lado.ZHi - _p.AltSolSup * 0.5),
                            n.Negate(), _p.EspSolSup + _p.AnchoBarrote * 0.6, "Clavo Solera Sup");
                    if (HayBarda)
                        Clavar(A3(curva.En(medio, cara + _p.EspSolInf), lado.ZLo + _p.AltSolInf * 0.5),
                            n.Negate(), _p.EspSolInf + _p.AnchoBarrote * 0.6, "Clavo Solera Inf");
                }
                // The upper plate of each span is stored for merging, under the same size rule as
                // straight sides.
                if (_p.EspSolSup <= TOL || _p.AltSolSup <= TOL) continue;
                foreach (var t in lado.Vanos)
                {
                    Solid sol = SeccionReal.Extruir(curva, t.Desde, t.Hasta, cara, cara + _p.EspSolSup,
                        lado.ZHi - _p.AltSolSup, _p.AltSolSup, _matId);
                    if (sol != null && sol.Volume > 1e-9)
                        _solerasDespl.Add((sol, _writer.AnfitrionActual));
                }
            }
        }

        /// <summary>Cabezal y barrote alineados en planta a lo largo de la normal del costado.</summary>
        private bool Alineados(XYZ cabezal, XYZ barrote, XYZ normal)
        {
            // A header and a stud are in line when their plan offset across the normal is within
            // half a stud plus half a header plus 0.05 ft; with 2 ft studs and 0.333 ft headers
            // that is 1.217 ft.
            var n = new XYZ(normal.X, normal.Y, 0);
            if (n.GetLength() < TOL) return false;
            n = n.Normalize();
            var d = new XYZ(barrote.X - cabezal.X, barrote.Y - cabezal.Y, 0);
            // The offset is the plan vector with its component along the normal removed.
            var lateral = d - n * d.DotProduct(n);
            return lateral.GetLength() <= (_p.LargoBarrote + _p.LargoCab) * 0.5 + 0.05;
        }

        /// <summary>Distancia en planta de cB a la recta que pasa por cA con dirección nA.</summary>
        private static double Desvio(XYZ cA, XYZ nA, XYZ cB)
        {
            // Offset of cB across the line through cA along nA, in plan.
            var n = new XYZ(nA.X, nA.Y, 0);
            // A vertical normal gives the largest value, so the pair is never accepted.
            if (n.GetLength() < TOL) return double.MaxValue;
            n = n.Normalize();
            var d = new XYZ(cB.X - cA.X, cB.Y - cA.Y, 0);
            return (d - n * d.DotProduct(n)).GetLength();
        }

        /// <summary>
        /// Sólo el cabezal más cercano al barrote lleva su tornapunta.
        /// </summary>
        private bool EsCabezalMasCercano(BoundingBoxXYZ cbb, BoundingBoxXYZ bbb)
        {
            // Every header of the run is compared, including this one. Another header strictly
            // closer by more than the tolerance makes this one lose, so equal distances let both
            // count.
            var centroB = CentroXY(bbb);
            double dY = DistXY(CentroXY(cbb), centroB);
            foreach (var (s, _) in _cabezalSolids)
            {
                var bb = SolidBBoxWorld(s);
                if (bb == null) continue;
                // Distances use the centres of the solids' boxes in plan.
                if (DistXY(CentroXY(bb), centroB) < dY - TOL) return false;
            }
            return true;
        }

        /// <summary>
        /// Upper-plate pieces of the whole run, each with its host value, filled by both stud
        /// methods and written by PostProcesarSoleras.
        /// </summary>
        private List<(Solid, string)> _solerasDespl = new List<(Solid, string)>();

        /// <summary>
        /// Soleras superiores: los trozos que se solapan en más de la mitad se unen; los
        /// que se solapan menos se recortan contra los ya colocados.
        /// </summary>
        private void PostProcesarSoleras()
        {
            // Nothing stored, nothing to write.
            if (_solerasDespl.Count == 0) return;
            var unidos = new List<(Solid s, string huesped)>();
            // Each piece is compared in order with the groups kept so far. A match of at least
            // half the smaller volume is merged into that group; a smaller overlap is cut away
            // from the piece and the scan goes on.
            foreach (var (sOrig, huesped) in _solerasDespl)
            {
                Solid s = sOrig;
                if (s == null || s.Volume <= 1e-9) continue;
                bool seUnio = false;
                int idx = 0;
                // The loop stops at the first merge, so one piece joins at most one group.
                while (idx < unidos.Count && !seUnio)
                {
                    var (g, _) = unidos[idx];
                    var bA = SolidBBoxWorld(s);
                    var bG = SolidBBoxWorld(g);
                    if (bA == null || bG == null || !BBoxOverlap3D(bA, bG)) { idx++; continue; }
                    try
                    {
                        var inter = BooleanOperationsUtils.ExecuteBooleanOperation(s, g, BooleanOperationsType.Intersect);
                        double vi = inter?.Volume ?? 0;
                        if (vi <= 1e-9) { idx++; continue; }
                        // If the union fails or comes out empty, the larger of the two is kept.
                        // The group keeps the host of its first piece.
                        if (vi >= 0.5 * Math.Min(s.Volume, g.Volume))
                        {
                            Solid u = null;
                            try { u = BooleanOperationsUtils.ExecuteBooleanOperation(
                                g, s, BooleanOperationsType.Union); }
                            catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.PostProcesarSoleras.Union", ex); }
                            // Fallback to the larger solid.
                            if (u == null || u.Volume <= 1e-9)
                                u = s.Volume > g.Volume ? s : g;
                            unidos[idx] = (u, unidos[idx].huesped);
                            seUnio = true;
                        }
                        else
                        {
                            // Only the overlapping part is removed from the new piece; the group
                            // already placed stays whole.
                            var diff = BooleanOperationsUtils.ExecuteBooleanOperation(s, g, BooleanOperationsType.Difference);
                            if (diff != null && diff.Volume > 1e-9)
                                s = diff;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogError("MelmeBex", "ApplyEncofradoVigaEventHandler.PostProcesarSoleras",
                            "[EncofradoViga] Falló una resta booleana de sólidos; se mantiene el sólido previo: " + ex.Message, ex);
                    }
                    idx++;
                }
                // Pieces that never merged become new groups, after any cuts.
                if (!seUnio) unidos.Add((s, huesped));
            }

            // Each group is written under its own host, because the writer's host was left on the
            // last beam of the loop.
            foreach (var (s, huesped) in unidos)
            {
                _writer.ParaAnfitrion(huesped);
                if (_p.ModelarSoleraSup)
                    DS(s, PiezaEncofrado.Solera, "Superior", DimsPorVolumen(s, _p.EspSolSup, _p.AltSolSup));
            }
        }

        /// <summary>Medidas de guía de una solera a partir de su volumen y su sección.</summary>
        private static DimensionesPieza DimsPorVolumen(Solid s, double espesor, double altura)
        {
            // The length is the volume over the section: a 0.167 × 0.25 ft section with 0.833 ft³
            // gives about 20 ft.
            double sec = espesor * altura;
            double largo = s != null && sec > TOL ? s.Volume / sec : 0;
            return DimensionesPieza.De(espesor, altura, largo);
        }

        private static XYZ CentroXY(BoundingBoxXYZ bb)
            => new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0);

        /// <summary>
        /// Plan distance, ignoring Z.
        /// </summary>
        private static double DistXY(XYZ a, XYZ b)
        {
            double dx = a.X - b.X; double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Tornapuntas del cabezal al barrote: una por barrote, desde el cabezal
        /// más cercano y alineado con él.</summary>
        private void CrearTornapuntas()
        {
            // Each header is matched with every stud of the run. A brace is made only when this
            // header is the stud's nearest and lies in line with it along the stud's normal.
            foreach (var (cabSolid, huespedC) in _cabezalSolids)
            {
                var cbb = SolidBBoxWorld(cabSolid);
                if (cbb == null) continue;
                _writer.ParaAnfitrion(huespedC);
                foreach (var b in _barrotes)
                {
                    var bbb = SolidBBoxWorld(b.Solid);
                    if (bbb == null) continue;

                    // This keeps one brace per stud in the usual case.
                    if (!EsCabezalMasCercano(cbb, bbb)) continue;
                    var n = b.Normal;
                    // Checks the plan alignment along the stud's normal.
                    if (!Alineados(CentroXY(cbb), CentroXY(bbb), n)) continue;

                    // The header top must be below the stud top.
                    double zBot = cbb.Max.Z;
                    double zTop = bbb.Max.Z;
                    if (zTop - zBot <= TOL) continue;

                    // Vuelo del cabezal más allá del barrote, menos la solera inferior.
                    var centroTor = (b.PTor1 + b.PTor2) * 0.5;
                    // How far the header reaches past the brace contact line along the normal.
                    // Less the lower plate thickness, this gives the brace's horizontal run; 0.6
                    // ft of reach with a 0.167 ft plate gives 0.433 ft.
                    double voladizo = double.MinValue;
                    foreach (Edge eC in cabSolid.Edges)
                        foreach (var pE in eC.Tessellate())
                            voladizo = Math.Max(voladizo, (pE - centroTor).DotProduct(n));
                    // With no run left beyond the plate, no brace fits.
                    double lTorna = voladizo - _p.EspSolInf;
                    if (lTorna < TOL)
                    {
                        LogMsg("Tornapunta omitida: el cabezal no vuela lo bastante tras la barda.", EncofradoUtils.LogLevel.Warning);
                        continue;
                    }

                    // The brace rises from the header top to the lower contact point.
                    double zTor = Math.Min(b.PTor1.Z, b.PTor2.Z);
                    double dz = zTor - zBot;
                    if (dz <= TOL) continue;
                    var q = new XYZ(b.PTor1.X, b.PTor1.Y, zBot + dz);
                    var r = new XYZ(b.PTor2.X, b.PTor2.Y, zBot + dz);
                    var s = new XYZ(r.X, r.Y, zBot);
                    var t = new XYZ(q.X, q.Y, zBot);
                    try
                    {
                        // corteX and corteZ are how far a strip of thickness grosor laid across
                        // the diagonal cuts along each leg. With bx 0.433, by 1.5 and grosor
                        // 0.167, the diagonal is 1.561, corteX 0.174 and corteZ 0.6. Both are
                        // under 95% of their leg, so the diagonal form is used.
                        double bx = lTorna;
                        double by = dz;
                        double grosor = _p.GrosorTorna;
                        if (bx > TOL && by > TOL && grosor > TOL)
                        {
                            double diag = Math.Sqrt(bx * bx + by * by);
                            // A short leg makes these cuts longer than the legs, which selects the
                            // flat plate instead.
                            double corteX = grosor * diag / by;
                            double corteZ = grosor * diag / bx;
                            Solid sTorna;
                            if (corteX < bx * 0.95 && corteZ < by * 0.95)
                            {
                                // Pieza diagonal de sección constante, extruida a lo largo del barrote.
                                var v1 = new XYZ(q.X, q.Y, q.Z - corteZ);
                                var v2 = new XYZ(q.X + n.X * bx, q.Y + n.Y * bx, q.Z - by);
                                var v3 = new XYZ(q.X + n.X * (bx - corteX), q.Y + n.Y * (bx - corteX), q.Z - by);
                                var largoVec = r - q;
                                double largo = largoVec.GetLength();
                                if (largo < TOL) continue;
                                var dirLargo = largoVec.Normalize();
                                sTorna = Extrude4Pts(q, v2, v3, v1, dirLargo, largo)
                                    ?? Extrude4Pts(q, v1, v3, v2, dirLargo, largo);
                            }
                            else
                            {
                                // Demasiado corta para la diagonal: placa plana hasta el borde del cabezal.
                                var sExt = s + n * lTorna;
                                // The plate runs from the contact line down to the header top and
                                // out by lTorna; its plane normal is flipped if the first
                                // extrusion fails.
                                var tExt = t + n * lTorna;
                                var lado1 = r - q;
                                var lado2 = tExt - q;
                                if (lado1.GetLength() < TOL || lado2.GetLength() < TOL) continue;
                                // A zero normal means the points are in line and no plate is
                                // built.
                                var nPlano = lado1.CrossProduct(lado2).Normalize();
                                if (nPlano.IsZeroLength()) continue;
                                sTorna = Extrude4Pts(q, r, sExt, tExt, nPlano.Negate(), _p.GrosorTorna)
                                    ?? Extrude4Pts(q, r, sExt, tExt, nPlano, _p.GrosorTorna);
                            }
                            if (sTorna == null) continue;
                            try
                            {
                                // The header is subtracted so the brace does not pass through it;
                                // a failed cut keeps the uncut brace.
                                var recorte = BooleanOperationsUtils.ExecuteBooleanOperation(sTorna, cabSolid, BooleanOperationsType.Difference);
                                if (recorte != null && recorte.Volume > 1e-9) sTorna = recorte;
                            }
                            catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.CrearTornapuntas", ex); }
                            if (DS(sTorna, PiezaEncofrado.Tornapunta, null) != null)
                            {
                                // Nails go into the stud at the brace head and down into the
                                // header at the foot.
                                var medio = (q + r) * 0.5;
                                var pie = new XYZ(medio.X + n.X * bx, medio.Y + n.Y * bx, medio.Z - by);
                                var clavoCabeza = new XYZ(medio.X + n.X * grosor * 0.5, medio.Y + n.Y * grosor * 0.5, medio.Z - grosor);
                                Clavar(clavoCabeza, n.Negate(), grosor + _p.AnchoBarrote * 0.7, "Clavo Tornapunta Cabeza");
                                var clavoPie = new XYZ(pie.X + n.X * grosor * 0.5, pie.Y + n.Y * grosor * 0.5, pie.Z + grosor * 1.2);
                                Clavar(clavoPie, -XYZ.BasisZ, grosor * 1.2 + _p.EspCab * 0.8, "Clavo Tornapunta Pie");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.CrearTornapuntas", ex);
                    }
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // DISEÑO ACI
        // ══════════════════════════════════════════════════════════════════════
        private void AplicarDisenoACI()
        {
            try
            {
                // Uses the deepest beam of the run; with no depth the step is skipped and the
                // parameters are left alone.
                var (ancho, peralte, alturaPuntal) = GeometriaVigaGobernante();
                if (peralte <= TOL) return;
                var memoria = new StringBuilder();
                // The side check is run with the wall form type, from the side height and the
                // board, stud and upper-plate sizes.
                var vertical = PuenteDisenoEncofrado.Vertical(new EntradaDisenoVertical
                {
                    AlturaFt = peralte,
                    EspesorForroFt = _p.EspTablon,
                    BarroteDim1Ft = _p.AnchoBarrote,
                    BarroteDim2Ft = _p.AnchoBarrote,
                    SoleraDim1Ft = _p.EspSolSup,
                    SoleraDim2Ft = _p.AltSolSup,
                    SoleraDoble = false,
                    Forma = TipoFormaVaciado.Muro,
                    VelocidadVaciadoMH = _p.VelocidadVaciadoMH,
                    TemperaturaC = _p.TemperaturaC,
                    DensidadKgM3 = _p.DensidadKgM3,
                });
                memoria.Append(vertical.Memoria);
                // The bottom check stays null for trench forms, which have no shores.
                SalidaDisenoFondo fondo = null;
                // Uses the width, depth and shore height of the governing beam.
                if (!EsTrincheraForm)
                {
                    fondo = PuenteDisenoEncofrado.Fondo(new EntradaDisenoFondo
                    {
                        AnchoVigaFt = ancho,
                        PeraltVigaFt = peralte,
                        EspesorFondoFt = _p.EspTablon,
                        CabezalDim1Ft = _p.EspCab,
                        CabezalDim2Ft = _p.LargoCab,
                        PuntalDim1Ft = _p.AnchoPuntal,
                        PuntalDim2Ft = _p.LargoPuntal,
                        AlturaPuntalFt = alturaPuntal,
                        VoladizoCabezalFt = _p.OffsetCab,
                        DensidadKgM3 = _p.DensidadKgM3,
                        SobrecargaObraKPa = _p.SobrecargaObraKPa,
                    });
                    memoria.AppendLine();
                    memoria.Append(fondo.Memoria);
                }
                // The memo is attached whatever the option below.
                _writer.AdjuntarMemoria(memoria.ToString());
                // Spacings are replaced only when the option is on and a result is positive.
                // Because this runs before the beam loop, every beam of the run uses the new
                // values.
                if (_p.UsarCalculoACI)
                {
                    if (vertical.SepBarrotesFt > TOL) _p.EspaciadoBarrote = vertical.SepBarrotesFt;
                    if (fondo != null && fondo.SepCabezalesFt > TOL) _p.EspaciadoPuntal = fondo.SepCabezalesFt;
                    LogMsg($"Modo cálculo ACI: barrotes@{vertical.SepBarrotesFt:F2}ft" +
                        (fondo != null
                            ? $", pies derechos@{fondo.SepCabezalesFt:F2}ft, q={fondo.CargaKPa:F1}kPa" + ", " +
                              (fondo.GobiernaPandeo ? "pandeo" : "aplastamiento")
                            : ""));
                }
            }
            catch (Exception ex)
            {
                LogMsg("Diseño ACI omitido: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Ancho, peralte y altura de puntal de la viga de mayor peralte.</summary>
        private (double ancho, double peralte, double alturaPuntal) GeometriaVigaGobernante()
        {
            // Zeros when no beam has a box, which makes AplicarDisenoACI return.
            double ancho = 0, peralte = 0, alturaPuntal = 0;
            // Keeps the beam with the greatest depth, with its width and shore height.
            foreach (var ctx in _beamContexts)
            {
                if (ctx?.Element == null) continue;
                try
                {
                    var bb = ctx.Element.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (ctx.IsLinked) bb = ctx.TransformBBox(bb);
                    var (anchoSec, altoSec, centro) = SeccionEnMedio(ctx, bb);
                    // The depth measured at mid span, or the box height if the section failed.
                    double alto = altoSec > TOL ? altoSec : bb.Max.Z - bb.Min.Z;
                    if (alto <= peralte) continue;
                    peralte = alto;
                    // The width is the section width, or the shorter plan side of the box.
                    ancho = anchoSec > TOL ? anchoSec : Math.Min(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
                    var pXY = centro != null
                        ? new XYZ(centro.X, centro.Y, 0)
                        : new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0);
                    // A fixed shore height wins; otherwise the height down to a real support under
                    // the section.
                    alturaPuntal = _p.AlturaPuntal > TOL ? _p.AlturaPuntal
                        : AlturaHastaApoyo(pXY, centro != null ? centro.Z : bb.Min.Z);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.GeometriaVigaGobernante", ex);
                }
            }
            return (ancho, peralte, alturaPuntal);
        }

        /// <summary>Sección real en el punto medio del eje: ancho, alto y centro del tramo
        /// que atraviesa el sólido.</summary>
        private (double ancho, double alto, XYZ centro) SeccionEnMedio(LinkedElementContext ctx, BoundingBoxXYZ bb)
        {
            // Width, height and a point under the axis at mid span, from rays across the solid.
            try
            {
                var lc = ctx.Element.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return (0, 0, null);
                Solid s = SeccionReal.SolidoUnido(ctx.Element);
                if (s == null) return (0, 0, null);
                Curve eje = lc.Curve;
                // For links, the solid and the axis are moved into host space together.
                if (ctx.IsLinked && ctx.LinkTransform != null && !ctx.LinkTransform.IsIdentity)
                {
                    s = SolidUtils.CreateTransformed(s, ctx.LinkTransform);
                    eje = eje.CreateTransformed(ctx.LinkTransform);
                }
                // The point and tangent at the middle of the axis, using the normalized parameter
                // 0.5.
                Transform der = eje.ComputeDerivatives(0.5, true);
                var tan = new XYZ(der.BasisX.X, der.BasisX.Y, 0);
                if (tan.GetLength() < TOL) return (0, 0, null);
                var perp = XYZ.BasisZ.CrossProduct(tan.Normalize());
                double zMedio = (bb.Min.Z + bb.Max.Z) * 0.5;
                var centro = new XYZ(der.Origin.X, der.Origin.Y, zMedio);
                // A horizontal ray 100 ft long across the axis at the box's mid-height. The run
                // nearest the axis point gives the width and its middle.
                var (ancho, pAncho) = Atravesar(s, centro - perp * 50, centro + perp * 50, centro);
                if (ancho <= TOL) return (0, 0, null);
                // A vertical ray through that middle gives the height.
                var (alto, pAlto) = Atravesar(s, new XYZ(pAncho.X, pAncho.Y, zMedio - 50),
                    new XYZ(pAncho.X, pAncho.Y, zMedio + 50), pAncho);
                if (alto <= TOL) return (ancho, 0, null);
                // The middle of the vertical run lowered by half its length is the soffit point
                // under the axis, which GeometriaVigaGobernante uses as the start for
                // AlturaHastaApoyo.
                return (ancho, alto, new XYZ(pAlto.X, pAlto.Y, pAlto.Z - alto * 0.5));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.SeccionEnMedio", ex);
                return (0, 0, null);
            }
        }

        /// <summary>Tramo del sólido sobre el segmento a-b más cercano a «cerca»: largo y punto medio.</summary>
        private static (double largo, XYZ medio) Atravesar(Solid s, XYZ a, XYZ b, XYZ cerca)
        {
            // Only the parts of the line inside the solid are returned.
            var ic = s.IntersectWithCurve(Line.CreateBound(a, b),
                new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
            double largo = 0;
            double mejor = double.MaxValue;
            XYZ medio = cerca;
            // The run whose middle is nearest to cerca wins; with no run, the result is zero
            // length at cerca.
            for (int i = 0; i < ic.SegmentCount; i++)
            {
                var c = ic.GetCurveSegment(i);
                var m = (c.GetEndPoint(0) + c.GetEndPoint(1)) * 0.5;
                double d = m.DistanceTo(cerca);
                if (d < mejor)
                {
                    mejor = d;
                    largo = c.Length;
                    medio = m;
                }
            }
            return (largo, medio);
        }

        // ══════════════════════════════════════════════════════════════════════
        // UTILIDADES DE SÓLIDOS
        // ══════════════════════════════════════════════════════════════════════
        private Solid Rect4(XYZ p1, XYZ p2, XYZ p3, XYZ p4, double z, double h)
        {
            // Flattens the four corners to z and builds a prism of height h from them; callers
            // pass negative heights for pieces below z. Empty results and any exception give null.
            try
            {
                var a = new XYZ(p1.X, p1.Y, z);
                var b = new XYZ(p2.X, p2.Y, z);
                var c = new XYZ(p3.X, p3.Y, z);
                var d = new XYZ(p4.X, p4.Y, z);
                Solid s = EncofradoUtils.CrearSolidoRectangular(a, b, c, d, h, _matId);
                return s != null && s.Volume > 1e-9 ? s : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exceptions give null, which lets Prisma retry with the reversed point order.
        /// </summary>
        private Solid Extrude4Pts(XYZ p1, XYZ p2, XYZ p3, XYZ p4, XYZ dir, double esp)
        {
            try
            {
                return EncofradoUtils.CrearSolidoDesde4Puntos(p1, p2, p3, p4, dir, esp, _matId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every piece goes through the writer with no extra argument. A null result means nothing
        /// was written, and callers then skip the nails and extras of that piece.
        /// </summary>
        private DirectShape DS(Solid s, PiezaEncofrado pieza, string subtipo = null,
            DimensionesPieza? dims = null, double? areaContacto = null)
            => _writer.Crear(s, pieza, subtipo, dims, null, areaContacto);

        /// <summary>
        /// Steel parts use the wood material when no steel material was found.
        /// </summary>
        private ElementId MatAcero => _matAceroId != ElementId.InvalidElementId ? _matAceroId : _matId;

        private void Clavar(XYZ superficie, XYZ dirEntrada, double dentro, string subtipo)
        {
            // Without hardware no nails are made.
            if (!_p.ColocarHerrajes) return;
            try
            {
                double b = _p.ClavoDiam;
                if (b <= TOL || dirEntrada == null || dirEntrada.IsZeroLength()) return;

                // A nail never goes deeper than its length; no depth left means no nail.
                dentro = Math.Min(dentro, _p.ClavoLargo);  // no se entierra más que el clavo
                if (dentro <= TOL) return;

                EncofradoUtils.AgregarClavos(_writer, new List<XYZ> { superficie }, dirEntrada,
                    dentro, _p.ClavoVuelo, b, MatAcero, subtipo);
            }
            catch (Exception ex)
            {
                LogMsg("Clavo (" + subtipo + "): " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private List<BoundingBoxXYZ> _colBBoxes = new List<BoundingBoxXYZ>();
        private List<BoundingBoxXYZ> _selBBoxes = new List<BoundingBoxXYZ>();

        /// <summary>Colecta bboxes de apoyos (solo COLUMNAS): las seleccionadas y las que
        /// rodean a cada viga.</summary>
        private void DetectarApoyos()
        {
            // Column boxes for span splitting and selection: first the given elements, then model
            // columns around each beam.
            int contCols = 0;
            _colBBoxes.Clear();
            foreach (var cId in _colIds)
            {
                try
                {
                    // Given elements are read from the host document, and their boxes are used as
                    // they are.
                    var bb = _doc.GetElement(cId)?.get_BoundingBox(null);
                    if (bb == null) continue;
                    _colBBoxes.Add(bb);
                    contCols++;
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.SolidoApoyos", ex); }
            }
            _selBBoxes.Clear();
            // Only the given elements limit a foundation selection; columns found in the model
            // split spans but never limit them.
            _selBBoxes.AddRange(_colBBoxes);   // la selección delimita sólo con lo seleccionado
            try
            {
                // The run's own beams are excluded from the search.
                var hermanas = new HashSet<long>(_beamIds.Select(id => id.ElementIdToLong()));
                foreach (var ctx in _beamContexts)
                {
                    if (ctx?.Element == null) continue;
                    BoundingBoxXYZ bbv;
                    try { bbv = ctx.Element.get_BoundingBox(null); } catch { continue; }
                    if (bbv == null) continue;
                    if (ctx.IsLinked) bbv = ctx.TransformBBox(bbv);
                    // Search box 0.5 ft larger than the beam, in host space.
                    var buscar = new BoundingBoxXYZ
                    {
                        Min = new XYZ(bbv.Min.X - 0.5, bbv.Min.Y - 0.5, bbv.Min.Z - 0.5),
                        Max = new XYZ(bbv.Max.X + 0.5, bbv.Max.Y + 0.5, bbv.Max.Z + 0.5),
                    };
                    // Columnas del modelo alrededor de la viga, salvo con «Cerrar todas las caras».
                    var cols = _completo ? EncofradoObstaculos.Ninguno
                        : EncofradoObstaculos.Recolectar(_doc, buscar, hermanas, CategoriasColumna);
                    foreach (var o in cols.Solidos)
                        if (o.Solid != null && o.Solid.Volume > 1e-9 && o.Bbox != null)
                        { _colBBoxes.Add(o.Bbox); contCols++; }
                }
            }
            catch (Exception ex)
            {
                LogMsg("Detección de columnas: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }

            // With no column at all, each face is formed over its full length, and the writer is
            // warned unless every face was requested.
            if (contCols == 0)
            {
                LogMsg($"Sin columnas: el encofrado cubrirá la viga completa.", EncofradoUtils.LogLevel.Warning);
                if (!_completo)
                    _writer?.Advertir(Lang.Get("Encofra_Viga_SinApoyos"));
            }
            else
                LogMsg($"Apoyos detectados: {contCols} columna(s).");
        }

        /// <summary>
        /// Altura del apoyo real bajo un punto: la cara superior más alta de losas, vigas
        /// o cimentaciones debajo; si no hay, la distancia al nivel inferior.
        /// </summary>
        private double AlturaHastaApoyo(XYZ puntoXY, double zDesde)
        {
            // The fallback height from the levels, used when nothing is found below.
            double cortoSeguro = EncofradoNiveles.AlturaHastaNivelInferior(
                _doc, zDesde, 2500.0 / 304.8, 300.0 / 304.8, 12000.0 / 304.8);
            try
            {
                // Search within 0.25 ft of the point in plan and up to 12 m below.
                const double margenXY = 0.25;
                const double techo = 12000.0 / 304.8;
                var buscar = new BoundingBoxXYZ
                {
                    Min = new XYZ(puntoXY.X - margenXY, puntoXY.Y - margenXY, zDesde - techo),
                    Max = new XYZ(puntoXY.X + margenXY, puntoXY.Y + margenXY, zDesde - TOL),
                };
                var hermanas = new HashSet<long>(_beamIds.Select(id => id.ElementIdToLong()));
                // Apoyos posibles: losas, vigas y cimentaciones.
                var cols = EncofradoObstaculos.Recolectar(_doc, buscar, hermanas, CategoriasApoyo);
                // The highest top found below the start wins.
                double solApoyo = double.MinValue;
                foreach (var o in cols.Solidos)
                {
                    var bb = o.Bbox;
                    if (puntoXY.X < bb.Min.X - margenXY || puntoXY.X > bb.Max.X + margenXY) continue;
                    if (puntoXY.Y < bb.Min.Y - margenXY || puntoXY.Y > bb.Max.Y + margenXY) continue;
                    // An element reaching the start height is beside the shore, not under it.
                    if (bb.Max.Z >= zDesde - TOL) continue;   // lo que llega a la cabeza no apoya
                    if (bb.Max.Z > solApoyo) solApoyo = bb.Max.Z;
                }
                // The height is clamped to 300 mm–12 m: a start at z 10 over a slab top at 1 gives
                // 9 ft.
                if (solApoyo > double.MinValue)
                {
                    var altura = zDesde - solApoyo;
                    LogMsg($"Pie derecho: apoyo a z={solApoyo:F3} ft → altura {altura:F3} ft");
                    // Within the clamp range the raw height is used.
                    return Math.Max(300.0 / 304.8, Math.Min(12000.0 / 304.8, altura));
                }
            }
            catch (Exception ex)
            {
                LogMsg("AlturaHastaApoyo: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
            return cortoSeguro;
        }

        // ══════════════════════════════════════════════════════════════════════
        // CUÑAS
        // ══════════════════════════════════════════════════════════════════════
        private void CrearCuna(XYZ pu1, XYZ pu2, XYZ pu3, XYZ pu4, double zApoyo, XYZ along, double alto)
        {
            try
            {
                // A zero length means no wedge.
                if (_p.CunaLargo <= TOL) return;
                // The wedge is centred under the shore footprint, at the foot.
                var centro = new XYZ((pu1.X + pu2.X + pu3.X + pu4.X) / 4, (pu1.Y + pu2.Y + pu3.Y + pu4.Y) / 4, zApoyo);
                // Horizontal direction across the axis.
                var lat = along.CrossProduct(XYZ.BasisZ);
                if (lat.IsZeroLength()) return;
                lat = lat.Normalize();
                double medioAncho = _p.AnchoPuntal * 0.5;
                double largo = _p.CunaLargo;
                // The wedge is first laid along the axis. If it clashes with a placed wedge it is
                // turned 90°, and if that clashes too it is skipped.
                Solid cuna = Cuna(centro, along, lat, largo, medioAncho, alto);
                // The turned wedge runs across the beam.
                if (ChocaCuna(cuna)) cuna = Cuna(centro, lat, along.Negate(), largo, medioAncho, alto);
                if (ChocaCuna(cuna))
                {
                    LogMsg("Cuña omitida: no cabe junto al pie derecho vecino.");
                    return;
                }
                // Only written wedges join the clash list.
                if (DS(cuna, PiezaEncofrado.Cuna, "Pie Derecho",
                        DimensionesPieza.De(alto, medioAncho * 2, largo)) != null)
                    _cunas?.Add(cuna);
            }
            catch (Exception ex)
            {
                LogMsg("Cuña: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Cuña triangular: perfil en el plano vertical de «along», extruido a lo ancho.</summary>
        private Solid Cuna(XYZ centro, XYZ along, XYZ lat, double L, double medioAncho, double alto)
        {
            // Triangle profile: level from a to b, rising at b to height alto, back to a. It is
            // drawn on one side and extruded across the full width.
            var a = centro - along * (L * 0.5);
            var b = centro + along * (L * 0.5);
            // The vertical leg is at the +along end, so the ramp rises toward it.
            var c = new XYZ(b.X, b.Y, b.Z + alto);
            var perfil = CurveLoop.Create(new Curve[]
            {
                Line.CreateBound(a - lat * medioAncho, b - lat * medioAncho),
                Line.CreateBound(b - lat * medioAncho, c - lat * medioAncho),
                Line.CreateBound(c - lat * medioAncho, a - lat * medioAncho),
            });
            // Wood material, no graphics style.
            var opciones = new SolidOptions(_matId, ElementId.InvalidElementId);
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { perfil }, lat, medioAncho * 2, opciones);
        }

        private bool ChocaCuna(Solid cuna)
        {
            // Nothing to clash with until the list exists.
            if (cuna == null || _cunas == null) return false;
            var bb = cuna.GetBoundingBox();
            var min = bb.Transform.OfPoint(bb.Min);
            var max = bb.Transform.OfPoint(bb.Max);
            foreach (var otra in _cunas)
            {
                var bo = otra.GetBoundingBox();
                var oA = bo.Transform.OfPoint(bo.Min);
                var oB = bo.Transform.OfPoint(bo.Max);
                // Plan overlap only; the height is not checked before the boolean test.
                if (Math.Min(max.X, Math.Max(oA.X, oB.X)) <= Math.Max(min.X, Math.Min(oA.X, oB.X))) continue;
                if (Math.Min(max.Y, Math.Max(oA.Y, oB.Y)) <= Math.Max(min.Y, Math.Min(oA.Y, oB.Y))) continue;
                try
                {
                    var inter = BooleanOperationsUtils.ExecuteBooleanOperation(cuna, otra, BooleanOperationsType.Intersect);
                    if (inter != null && inter.Volume > 1e-9) return true;
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.ChocaCuna", ex); }
            }
            return false;
        }

        // ══════════════════════════════════════════════════════════════════════
        // AMARRES Y CLAVOS
        // ══════════════════════════════════════════════════════════════════════
        /// <summary>Une cada barrote con el del costado opuesto enfrentado mediante alambre o espárrago.</summary>
        private void CrearAmarres()
        {
            // Ties need at least two points and hardware turned on.
            if (!_p.ColocarHerrajes || _amarrePuntos.Count < 2) return;
            try
            {
                // TipoAmarre 1 means wire; any other value means a threaded rod.
                bool alambre = _p.TipoAmarre == 1;
                // A zero diameter falls back to a default for the tie type, given in inches and
                // scaled by 1/12 like the other inch values.
                double diam = _p.AmarreDiam > TOL ? _p.AmarreDiam : (alambre ? 0.162 : 0.625) * (1.0 / 12);
                // Pairing tolerance: half a stud length, at least 0.15 ft.
                double tol = Math.Max(_p.LargoBarrote * 0.5, 0.15);
                var usado = new bool[_amarrePuntos.Count];
                int piezas = 0;
                // Greedy pairing in list order. Each unused point takes the later unused point
                // that best faces it, and both are then marked used.
                for (int i = 0; i < _amarrePuntos.Count; i++)
                {
                    if (usado[i]) continue;
                    var (pA, nA) = _amarrePuntos[i];
                    int mejor = -1;
                    double mejorDesvio = double.MaxValue;
                    for (int j = i + 1; j < _amarrePuntos.Count; j++)
                    {
                        if (usado[j]) continue;
                        var (pB, nB) = _amarrePuntos[j];
                        // The normals must be nearly opposite, so the points are on opposite
                        // sides.
                        if (nA.DotProduct(nB) > -0.9) continue;
                        // The heights must agree within the tolerance.
                        if (Math.Abs(pA.Z - pB.Z) > tol) continue;
                        // The partner must lie behind pA against its outward normal, that is
                        // across the beam.
                        if ((pB - pA).DotProduct(nA) > 0) continue;
                        // The smallest plan offset across the normal wins, if within the
                        // tolerance.
                        double desvio = Desvio(pA, nA, pB);
                        if (desvio < tol && desvio < mejorDesvio)
                        {
                            mejorDesvio = desvio;
                            mejor = j;
                        }
                    }
                    if (mejor < 0) continue;
                    // A point with no partner gets no tie.
                    usado[i] = usado[mejor] = true;
                    var fin = _amarrePuntos[mejor].Item1;
                    // The end point is projected onto pA's normal line and set to pA's height, so
                    // the tie is straight and level.
                    var dir = new XYZ(nA.X, nA.Y, 0).Normalize();
                    // With pA (0, 0, 1) facing +Y and its partner at (0.3, −1.2, 1.05), the end
                    // becomes (0, −1.2, 1).
                    fin = pA + dir * new XYZ(fin.X - pA.X, fin.Y - pA.Y, 0).DotProduct(dir);
                    fin = new XYZ(fin.X, fin.Y, pA.Z);
                    // Wire and rod builders return how many pieces they wrote, for the log.
                    if (alambre)
                        piezas += EncofradoUtils.AgregarAlambreEntre(_writer, pA, fin, diam, MatAcero, _p.AnchoBarrote * 0.5, 0);
                    else
                        piezas += EncofradoUtils.AgregarEsparragoEntre(_writer, pA, fin, diam, MatAcero, _p.EsparragoRoscado, 0);
                }
                LogMsg($"Amarres: {(alambre ? "alambre #8" : "espárrago")} × {piezas} pieza(s).");
            }
            catch (Exception ex)
            {
                LogMsg("Amarres: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private void ClavarCruzeta(XYZ pTop1, XYZ pTop2, XYZ pBot, XYZ haciaAfuera, XYZ lateral)
        {
            try
            {
                // One nail down into the header, 35% along the brace top, through 80% of the
                // header thickness.
                double esp = _p.EspCruzeta;
                // The nail is moved half a thickness across the brace, to its middle.
                var sup = pTop1 + (pTop2 - pTop1) * 0.35 + lateral * (esp * 0.5);
                Clavar(sup, -XYZ.BasisZ, _p.EspCab * 0.8, "Clavo Cruzeta Sup");
                var dir = pTop1 - pBot;
                if (dir.GetLength() > TOL)
                {
                    dir = dir.Normalize();
                    // The contact along the brace with the shore is the shore width over the
                    // brace's slope, or the plain width when the brace is nearly vertical.
                    double cos = Math.Abs(dir.DotProduct(haciaAfuera.Negate()));
                    double tramo = cos > 0.1 ? _p.AnchoPuntal / cos : _p.AnchoPuntal;
                    // Two nails at a quarter and three quarters of that contact, driven sideways
                    // through the brace into 60% of the shore.
                    foreach (double fr in new[] { 0.25, 0.75 })
                    {
                        var pc = pBot + dir * (tramo * fr) + lateral * esp;
                        Clavar(pc, lateral.Negate(), esp + _p.AnchoPuntal * 0.6, "Clavo Cruzeta Inf");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMsg("Clavos de cruzeta: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private void ClavarBarrote(XYZ pMid, XYZ alongViga, XYZ normalCara, double h, double largoBarr)
        {
            if (!_p.ColocarHerrajes) return;
            try
            {
                // No diameter or no height means no nails.
                double diam = _p.ClavoDiam;
                if (diam <= TOL || h <= TOL) return;
                // Length is capped at the stud plus 85% of the board.
                double largo = Math.Min(_p.ClavoLargo, _p.AnchoBarrote + _p.EspTablon * 0.85);
                if (largo <= TOL) return;
                // Point on the outer face at the stud's centre.
                var cara = pMid + alongViga * (largoBarr * 0.5) + normalCara * _p.AnchoBarrote;
                var puntos = new List<XYZ>
                {
                    new XYZ(cara.X, cara.Y, pMid.Z - h * 0.25),
                    new XYZ(cara.X, cara.Y, pMid.Z + h * 0.25),
                };
                // Two nails at a quarter of the height above and below mid-height, driven inward.
                EncofradoUtils.AgregarClavos(_writer, puntos, normalCara.Negate(), largo, _p.ClavoVuelo, diam, MatAcero, "Clavo Barrote");
            }
            catch (Exception ex)
            {
                LogMsg("Clavos de barrote: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private void ClavarPieDerecho(XYZ pu1, XYZ pu2, XYZ pu3, XYZ pu4, double zCabeza, XYZ along)
        {
            // The nails go through the header, so none are made when headers are not modelled.
            if (!_p.ColocarHerrajes || !_p.ModelarCabezales) return;
            try
            {
                double diam = _p.ClavoDiam;
                if (diam <= TOL) return;
                var centro = new XYZ((pu1.X + pu2.X + pu3.X + pu4.X) / 4, (pu1.Y + pu2.Y + pu3.Y + pu4.Y) / 4, zCabeza + _p.EspCab);
                // Two nails along the axis either side of the shore centre, at least two diameters
                // apart.
                double sep = Math.Max(_p.LargoPuntal * 0.25, diam * 2);
                double largo = Math.Min(_p.ClavoLargo, _p.EspCab + _p.LargoPuntal * 0.5);
                // A nail that does not get past the header is skipped.
                if (largo <= _p.EspCab) return;
                var puntos = new List<XYZ> { centro - along * sep, centro + along * sep };
                EncofradoUtils.AgregarClavos(_writer, puntos, -XYZ.BasisZ, largo, _p.ClavoVuelo, diam, MatAcero, "Clavo Pie Derecho");
            }
            catch (Exception ex)
            {
                LogMsg("Clavos de pie derecho: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private void ClavarTornapuntaTrinchera(XYZ pie, XYZ cabeza, XYZ ejeN, XYZ normal, double sec)
        {
            if (!_p.ColocarHerrajes) return;
            try
            {
                double diam = _p.ClavoDiam;
                if (diam <= TOL) return;
                // The head nail goes through the brace into the board, just below the head.
                var pCabeza = cabeza - ejeN * (sec * 0.6);
                double largoCabeza = Math.Min(_p.ClavoLargo, sec + _p.EspTablon * 0.85);
                EncofradoUtils.AgregarClavos(_writer, new List<XYZ> { pCabeza }, normal.Negate(), largoCabeza,
                    _p.ClavoVuelo, diam, MatAcero, "Clavo Tornapunta Cabeza");
                // The foot nail is driven straight down near the foot.
                var pPie = pie + ejeN * (sec * 0.6);
                double largoPie = Math.Min(_p.ClavoLargo, sec * 1.5);
                EncofradoUtils.AgregarClavos(_writer, new List<XYZ> { pPie }, -XYZ.BasisZ, largoPie,
                    _p.ClavoVuelo, diam, MatAcero, "Clavo Tornapunta Pie");
            }
            catch (Exception ex)
            {
                LogMsg("Clavos de tornapunta: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // UTILIDADES
        // ══════════════════════════════════════════════════════════════════════
        private XYZ Lerp(XYZ a, XYZ b, double t)
            => new XYZ(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        /// <summary>
        /// Foot of pC on the line from pA to pB; a degenerate line returns pB.
        /// </summary>
        private XYZ ProyectarPuntoSobreLinea(XYZ pA, XYZ pB, XYZ pC)
        {
            if (pA.DistanceTo(pB) < TOL) return pB;
            var dir = (pB - pA).Normalize();
            double t = (pC - pA).DotProduct(dir);
            return pA + dir * t;
        }

        /// <summary>
        /// Boxes within 0.3 ft on every axis count as overlapping; only used to filter candidates
        /// before boolean tests.
        /// </summary>
        private bool BBoxOverlap3D(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            double tol = 0.3;
            return a.Min.X - tol <= b.Max.X && a.Max.X + tol >= b.Min.X
                && a.Min.Y - tol <= b.Max.Y && a.Max.Y + tol >= b.Min.Y
                && a.Min.Z - tol <= b.Max.Z && a.Max.Z + tol >= b.Min.Z;
        }

        /// <summary>
        /// Box built from tessellated edge points in model coordinates, so no box transform is
        /// needed.
        /// </summary>
        private BoundingBoxXYZ SolidBBoxWorld(Solid s)
        {
            if (s == null) return null;
            try
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (Edge e in s.Edges)
                    foreach (XYZ p in e.Tessellate())
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z > maxZ) maxZ = p.Z;
                    }
                // No edge points or any failure give null; callers skip that solid.
                if (minX == double.MaxValue) return null;
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(minX, minY, minZ),
                    Max = new XYZ(maxX, maxY, maxZ),
                };
            }
            catch
            {
                return null;
            }
        }

        private void LogMsg(string msg, EncofradoUtils.LogLevel lvl = EncofradoUtils.LogLevel.Info)
        {
            EncofradoUtils.Log(LOG_PREFIX, msg, lvl);
        }

        // ══════════════════════════════════════════════════════════════════════
        // TIPOS
        // ══════════════════════════════════════════════════════════════════════
        public class Params
        {
            /// <summary>
            /// After From, every length below is in feet and the sizes come from inch or metre
            /// inputs.
            /// </summary>
            public double EspTablon;
            public double AnchoTablon;
            public double LargoCab;
            public double EspCab;
            public double OffsetCab;
            public double LargoPuntal;
            public double AnchoPuntal;
            public double AlturaPuntal;
            public double EspaciadoPuntal;
            public double LargoUnion;
            public double AlturaUnion;
            public double LargoBarrote;
            public double AnchoBarrote;
            public double EspaciadoBarrote;
            public double EspSolSup;
            public double AltSolSup;
            public double EspSolInf;
            public double AltSolInf;
            public double GrosorTorna;
            public double EspCruzeta;
            public double LargoCruzeta;
            public double AltCruzeta;
            public bool ColocarHerrajes;
            public double ClavoDiam;
            public double ClavoLargo;
            public double ClavoVuelo;
            public double CunaAlto;
            public double CunaLargo;
            public double PuntaEstaca;
            /// <summary>
            /// 1 selects wire ties; any other value selects threaded rods.
            /// </summary>
            public int TipoAmarre;
            public bool EsparragoRoscado;
            public double AmarreDiam;
            public bool UsarCalculoACI;
            public bool ModelarCostados;
            public bool ModelarFondo;
            public bool ModelarPiesDerechos;
            public bool ModelarBarrotes;
            public bool ModelarSoleraSup;
            public bool ModelarSoleraInf;
            /// <summary>
            /// 0 or any other value means automatic; 1 keeps every side; 2 and 3 keep one side, as
            /// FiltrarPorLado sets out.
            /// </summary>
            public int LadoEncofrado;
            public bool ModelarCabezales;
            public bool ModelarUnion;
            public bool ModelarTornapuntas;
            public bool ModelarArriostre;
            /// <summary>
            /// Inputs for the design step only.
            /// </summary>
            public double VelocidadVaciadoMH = 2;
            public double TemperaturaC = 20;
            public double DensidadKgM3 = 2400;
            public double SobrecargaObraKPa = 2.4;

            /// <summary>
            /// Inch inputs are multiplied by 1/12, metre inputs by m, and centimetre inputs divided
            /// by 100 first. An EspesorTablon of 0.75 becomes 0.0625 ft, and an EspaciadoBarrote of
            /// 0.5 becomes 1.64 ft.
            /// </summary>
            public static Params From(Dictionary<string, object> d)
            {
                // Converts inches to feet.
                double pulg = 1.0 / 12;            // pulgadas → pies
                double m = 3.280839895013123;       // metros → pies
                return new Params
                {
                    ColocarHerrajes = B(d, "ColocarHardware") || B(d, "ColocarPernos"),
                    ClavoDiam = Opt(d, "ClavoDiam", 0.135) * pulg,
                    ClavoLargo = Opt(d, "ClavoLargo", 3) * pulg,
                    ClavoVuelo = Opt(d, "ClavoVueloCm", 1) / 100 * m,
                    TipoAmarre = (int)OptCero(d, "TipoAmarre"),
                    EsparragoRoscado = BDef(d, "EsparragoRoscado", true),
                    AmarreDiam = OptCero(d, "AmarreDiam") * pulg,
                    CunaAlto = Opt(d, "CunaAltoCm", 4) / 100 * m,
                    CunaLargo = Opt(d, "CunaLargoCm", 20) / 100 * m,
                    PuntaEstaca = Opt(d, "PuntaEstacaCm", 10) / 100 * m,
                    UsarCalculoACI = B(d, "UsarCalculoACI"),
                    VelocidadVaciadoMH = Opt(d, "VelocidadVaciadoMH", 2),
                    TemperaturaC = Opt(d, "TemperaturaC", 20),
                    DensidadKgM3 = Opt(d, "DensidadKgM3", 2400),
                    SobrecargaObraKPa = Opt(d, "SobrecargaObraKPa", 2.4),
                    ModelarCostados = BDef(d, "ModelarCostados", true),
                    ModelarFondo = BDef(d, "ModelarFondo", true),
                    ModelarPiesDerechos = BDef(d, "ModelarPiesDerechos", true),
                    ModelarBarrotes = BDef(d, "ModelarBarrotes", true),
                    ModelarSoleraSup = BDef(d, "ModelarSoleraSup", true),
                    ModelarSoleraInf = BDef(d, "ModelarSoleraInf", true),
                    LadoEncofrado = IDef(d, "LadoEncofrado", 0),
                    ModelarCabezales = BDef(d, "ModelarCabezales", true),
                    ModelarUnion = BDef(d, "ModelarUnion", true),
                    ModelarTornapuntas = BDef(d, "ModelarTornapuntas", true),
                    ModelarArriostre = BDef(d, "ModelarArriostre", true),
                    EspTablon = Opt(d, "EspesorTablon", 0.75) * pulg,
                    AnchoTablon = Opt(d, "AnchoTablon", 8) * pulg,
                    LargoCab = Opt(d, "LargoCabezal", 4) * pulg,
                    EspCab = Opt(d, "EspesorCabezal", 4) * pulg,
                    OffsetCab = Opt(d, "OffsetCabezal", 0.1) * m,
                    LargoPuntal = Opt(d, "LargoPieDerecho", 3) * pulg,
                    AnchoPuntal = Opt(d, "AnchoPieDerecho", 3) * pulg,
                    AlturaPuntal = OptCero(d, "AlturaPieDerecho") * m,
                    EspaciadoPuntal = Opt(d, "DistanciaPieDerecho", 0.8) * m,
                    LargoUnion = Opt(d, "LargoUnion", 12) * pulg,
                    AlturaUnion = Opt(d, "AlturaUnion", 0.05) * m,
                    LargoBarrote = Opt(d, "LargoBarrote", 24) * pulg,
                    AnchoBarrote = Opt(d, "AnchoBarrote", 2) * pulg,
                    EspaciadoBarrote = Opt(d, "EspaciadoBarrote", 0.5) * m,
                    EspSolSup = Opt(d, "EspesorSoleraSuper", 2) * pulg,
                    AltSolSup = Opt(d, "AlturaSoleraSuper", 3) * pulg,
                    EspSolInf = Opt(d, "EspesorSoleraInf", 2) * pulg,
                    AltSolInf = Opt(d, "AlturaSoleraInf", 3) * pulg,
                    GrosorTorna = Opt(d, "AlturaTornapunta", 2) * pulg,
                    EspCruzeta = Opt(d, "EspesorTornapunta", 1) * pulg,
                    LargoCruzeta = Opt(d, "LongitudTornapunta", 12) * pulg,
                    AltCruzeta = Opt(d, "AlturaVerticalTornapunta", 0.3) * m,
                };
            }

            /// <summary>
            /// A missing value gives 0, a negative value is clamped to 0, and a value that cannot
            /// be converted is logged and gives 0.
            /// </summary>
            private static double OptCero(Dictionary<string, object> d, string k)
            {
                if (d.TryGetValue(k, out object v))
                {
                    try
                    {
                        return Math.Max(0, Convert.ToDouble(v));
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Encofra", "ApplyEncofradoVigaEventHandler.OptCero", ex);
                    }
                }
                return 0;
            }

            /// <summary>
            /// A missing key means false; a value Convert cannot read throws to the caller.
            /// </summary>
            private static bool B(Dictionary<string, object> d, string k)
                => d.TryGetValue(k, out object v) && Convert.ToBoolean(v);

            private static bool BDef(Dictionary<string, object> d, string k, bool def)
                => d.TryGetValue(k, out object v) ? Convert.ToBoolean(v) : def;

            /// <summary>
            /// Rounded to the nearest whole number.
            /// </summary>
            private static int IDef(Dictionary<string, object> d, string k, int def)
                => d.TryGetValue(k, out object v) ? (int)Math.Round(Convert.ToDouble(v)) : def;

            /// <summary>
            /// A missing, zero or negative value gives the default; a value Convert cannot read
            /// throws to the caller.
            /// </summary>
            private static double Opt(Dictionary<string, object> d, string k, double def)
            {
                if (d.TryGetValue(k, out object v))
                {
                    double x = Convert.ToDouble(v);
                    if (x > 0) return x;
                }
                return def;
            }
        }

        /// <summary>
        /// Bottom face in host space, described by its sloped centre line rather than its outline.
        /// </summary>
        private class BottomFace
        {
            public XYZ LStart;
            public XYZ LEnd;
            /// <summary>
            /// LRStart to LREnd is the sloped centre line. Normal is the horizontal direction
            /// across, Normal2 the horizontal axis, HalfWidth half the width, RefLength the plan
            /// length and Pendiente the rise per plan foot.
            /// </summary>
            public XYZ LRStart;
            public XYZ LREnd;
            public XYZ Normal;
            public XYZ Normal2;
            public double HalfWidth;
            public double RefLength;
            public double Pendiente;
        }

        /// <summary>
        /// Curved side with its height range and its free spans along the curve.
        /// </summary>
        private sealed class LadoViga
        {
            public LadoCurvo Curva;
            public double ZLo;
            public double ZHi;
            public List<Tramo> Vanos = new List<Tramo>();
        }

        /// <summary>
        /// Side face span: P0 to P1 is its base line, Normal points out of the beam, and Height may
        /// be lowered by AjustarAlModelo.
        /// </summary>
        private class LatFace
        {
            public XYZ P0;
            public XYZ P1;
            public XYZ Normal;
            public double Height;
            public double ZBase;
        }

        /// <summary>
        /// Stud data for braces: PTor1 and PTor2 mark the brace contact line on the outer face, and
        /// Anfitrion is the host value at creation time.
        /// </summary>
        private class BarroteInfo
        {
            public Solid Solid;
            public XYZ Normal;
            public double Al;
            public XYZ PTor1;
            public XYZ PTor2;
            public double Ld;
            public string Anfitrion;
        }
    }
}
