/*
 * Models timber formwork for selected columns, all inside one Revit transaction per request.
 * EjecutarEncofrado stores the document, the column contexts and the parsed parameters in fields
 * and raises the external event. Revit later calls Execute, which splits each column into free
 * height ranges and reads each range's cross-section. It then computes a shared yoke plan and
 * passes boards, staves, yokes, rings, struts, stakes, rods and nails to an EncofradoWriter.
 * Fields such as _plan, _curvos, _cruces and _hayTerreno are overwritten for each range before its
 * pieces are built. Warning counters add up across all columns, and a busy flag rejects new
 * requests until the running one ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Encofra.Diseno;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Encofrado de columnas rectangulares, poligonales y circulares, del
    /// proyecto o vinculadas. Todas las caras comparten un plan común de yugos
    /// (<see cref="PlanYugosColumna"/>): tablones, barrotes alternados A/B,
    /// puntales, estacas, espárragos y clavos.
    /// </summary>
    public class ApplyEncofradoColumnaEventHandler : IExternalEventHandler
    {
        // Categorías que pueden cortar el tramo encofrado de una columna.
        private static readonly BuiltInCategory[] CategoriasCorteColumna =
        {
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralFoundation
        };

        #region Propiedades y Campos Privados

        /// <summary>
        /// Prefix on every log line from this handler; it is also the label passed to the writer's
        /// final report.
        /// </summary>
        private const string LOG_PREFIX = "Encofra - Columna";
        /// <summary>
        /// Clearance handed to the yoke plan as ParametrosYugo.Holgura, in Revit internal units
        /// (feet) like every other length here.
        /// </summary>
        private const double HOLGURA_PLANO = 0.002;
        /// <summary>
        /// Added to twice the yoke height to form the last argument of NivelesYugo.Repartir,
        /// because an A bar and the B bar above it together take two yoke heights.
        /// </summary>
        private const double HOLGURA_VERTICAL = 0.03280839895013123;   // 1 cm
        /// <summary>
        /// Subtype labels passed to the writer; the yoke labels are also passed to Perforar, so
        /// creation and slotting must pick the same label for a face.
        /// </summary>
        private const string SUBTIPO_DUELA = "Duela";
        private const string SUBTIPO_ANILLO = "Barrote Anillo";
        /// <summary>
        /// Multiplies the vertical rise from the strut base to the highest support to get the
        /// horizontal foot offset when DesplazamientoH is not given.
        /// </summary>
        private const double COT_PUNTAL = 0.5773502691896258;
        private const string SUBTIPO_YUGO_A = "Barrote Yugo A";
        private const string SUBTIPO_YUGO_B = "Barrote Yugo B";
        /// <summary>
        /// _document, _columnContexts, _parametros and _completo are written by EjecutarEncofrado
        /// before the event is raised and read later by Execute, so they always hold the most
        /// recent request.
        /// </summary>
        private Document _document;
        private List<LinkedElementContext> _columnContexts;
        private ParametrosColumna _parametros;
        private bool _completo;
        private ExternalEvent _externalEvent;
        /// <summary>
        /// Always the Generic Model category, set in EjecutarEncofrado and passed to the writer for
        /// every piece.
        /// </summary>
        private ElementId _categoryId;
        /// <summary>
        /// Created again inside the transaction on each run; every piece, cut, warning and count
        /// goes through it.
        /// </summary>
        private EncofradoWriter _writer;
        /// <summary>
        /// Wood and steel material ids are looked up on each run; wherever the steel id is
        /// InvalidElementId, rods and nails fall back to the wood material.
        /// </summary>
        private ElementId _materialId = ElementId.InvalidElementId;
        private ElementId _materialAceroId = ElementId.InvalidElementId;
        /// <summary>
        /// Busy flag: 0 when idle, 1 from a successful CompareExchange until Execute finishes or
        /// raising fails.
        /// </summary>
        private int _ocupado;

        // Estado de cada columna: plan de yugos, cruces y terreno.
        private bool _hayTerreno = true;
        /// <summary>
        /// State for the current height range (with _hayTerreno above): the yoke plan, the curved
        /// sides and the validated crossings are replaced by EncofrarTramo before any piece of that
        /// range is built.
        /// </summary>
        private PlanYugosColumna _plan;
        private List<LadoCurvo> _curvos = new List<LadoCurvo>();
        private List<CruceYugo> _cruces = new List<CruceYugo>();
        /// <summary>
        /// Warning counters summed over every column and range; ExecuteInterno resets them at the
        /// start and AdvertirPlanDeYugos reports them once all columns are done.
        /// </summary>
        private int _barrotesRecortados;
        private int _carasSinBarrote;
        private int _puntalesReubicados;
        private int _puntalesSinSitio;
        private int _esparragosSinSitio;

        #endregion

        #region Métodos Públicos (Patrón ExternalEvent)

        /// <summary>
        /// Must receive the ExternalEvent created for this handler; without it EjecutarEncofrado
        /// only releases the busy flag and nothing is modelled.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent)
        {
            _externalEvent = externalEvent;
        }

        /// <summary>
        /// Solicita el encofrado de columnas del proyecto.
        /// </summary>
        public void EjecutarEncofrado(Document document, List<Element> columnas,
                                       Dictionary<string, object> parametros)
        {
            // Null elements are dropped and each project column is wrapped as a host context, so
            // project and linked columns follow the same path; a null list becomes empty and
            // ValidarDatos later rejects it with a dialog.
            var contexts = columnas?
                .Where(c => c != null)
                .Select(LinkedElementContext.FromHost)
                .ToList() ?? new List<LinkedElementContext>();

            EjecutarEncofrado(document, contexts, parametros);
        }

        /// <summary>
        /// Accepts contexts directly, which is how columns from linked models arrive.
        /// </summary>
        public void EjecutarEncofrado(Document document, List<LinkedElementContext> columnContexts,
                                       Dictionary<string, object> parametros)
        {
            // Atomically claims the busy flag: only a caller that finds 0 continues, and any
            // request made while another is queued or running gets a warning and is dropped.
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Warning"), MelmeBex.Localization.Lang.Get("Encofra_Busy"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }
            try
            {
                _document = document;
                // Contexts without an element are filtered out here, so later loops can use
                // ctx.Element without checking it.
                _columnContexts = columnContexts?.Where(c => c?.Element != null).ToList() ?? new List<LinkedElementContext>();
                // FromDictionary reads several keys with no default, so a missing key throws; the
                // catch below then releases the flag and shows the error.
                _parametros = ParametrosColumna.FromDictionary(parametros);
                _completo   = EncofradoOpciones.Completo(parametros);
                _categoryId = new ElementId(BuiltInCategory.OST_GenericModel);

                LogMsg("Configurando encofrado de columnas");
                // Raise only queues the work; Execute runs later on Revit's thread and releases
                // the flag in its finally block. Without an event the flag is released at once.
                if (_externalEvent != null) _externalEvent.Raise();
                else _ocupado = 0;
            }
            catch (Exception ex)
            {
                // Releases the flag so a failed request does not block every later one.
                _ocupado = 0;
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        #endregion

        #region Execute Principal

        /// <summary>
        /// Called by Revit for the raised event; the finally block releases the busy flag even when
        /// the work throws, so later requests are accepted.
        /// </summary>
        public void Execute(UIApplication app)
        {
            using (Diagnostics2.ExecutionScope.Begin(null, false, 250, false, false))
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

        private void ExecuteInterno(UIApplication app)
        {
            // ValidarDatos shows its own dialog or log entry, so nothing more is reported here.
            if (!ValidarDatos()) return;

            // Runs before the transaction starts; a false result does not stop the work but adds a
            // not-quantifiable warning once the writer exists.
            bool cuantificable = EncofradoParameters.Asegurar(_document, app);
            try
            {
            // Materials, every column's pieces, trimming and replacement of earlier pieces all
            // happen in this one transaction, so any failure rolls back all columns together.
            using (var regenTx = new Transaction(_document, "Encofrado Columnas"))
            {
                regenTx.Start();
                try
                {
                    _materialId = MaterialesEncofrado.DeMadera(_document);
                    _materialAceroId = MaterialesEncofrado.DeAcero(_document);
                    _writer = new EncofradoWriter(_document, ElementoEncofrado.Columna, _categoryId, _materialId);
                    // Sin el modo Completo se respeta lo ya modelado.
                    _writer.RespetarModelo = !_completo;
                    // Hands the open transaction to the writer before any piece is created.
                    _writer.Blindar(regenTx);
                    if (!cuantificable) _writer.Advertir(MelmeBex.Localization.Lang.Get("Encofra_NotQuantifiable"));
                    // Counters start at zero on each run because the handler instance is reused
                    // between requests.
                    _barrotesRecortados = _carasSinBarrote = _puntalesReubicados = 0;
                    _puntalesSinSitio = _esparragosSinSitio = 0;

                    // Runs before any column because it may overwrite EspaciadoBarrotes, which
                    // sets the yoke pitch of every column.
                    AplicarDisenoACI();
                    // Earlier pieces for these columns are collected before new ones are created;
                    // SustituirPrevias uses this list at the end.
                    var residos = EncofradoWriter.PiezasPrevias(_document, ElementoEncofrado.Columna, _columnContexts);
                    int procesadas = 0;
                    foreach (var ctx in _columnContexts)
                    {
                        if (ProcesarColumna(ctx)) procesadas++;
                    }
                    // Trimming against the model and collision resolution run only after all
                    // columns are built, so they see every new piece; earlier pieces are replaced
                    // last and their count goes into the report.
                    AdvertirPlanDeYugos();
                    _writer.RecortarContraModelo(_columnContexts);
                    _writer.ResolverColisiones();
                    int anteriores = _writer.SustituirPrevias(residos);
                    // When confirmation fails the method returns without a report; the outer catch
                    // is not involved.
                    if (!_writer.Confirmar(regenTx)) return;
                    _writer.Informar(LOG_PREFIX, procesadas, _columnContexts.Count, anteriores);
                }
                catch
                {
                    // Rolls back whatever was created and rethrows, so the outer catch logs the
                    // full exception and shows the message.
                    if (regenTx.HasStarted()) regenTx.RollBack();
                    throw;
                }
            }
            }
            catch (Exception ex)
            {
                LogMsg($"Fallo en Execute: {ex}", EncofradoUtils.LogLevel.Error);
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), string.Format(MelmeBex.Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Avisos acumulados del plan común de yugos de las columnas encofradas.
        /// </summary>
        private void AdvertirPlanDeYugos()
        {
            // Trimmed bars and moved struts are only logged; faces without bars, struts without
            // room and rods without room become warnings on the writer's result.
            if (_barrotesRecortados > 0 || _puntalesReubicados > 0)
                LogMsg($"Plan de yugos: {_barrotesRecortados} cara(s) con barrotes recortados, " +
                       $"{_puntalesReubicados} puntal(es) reubicados.");
            if (_carasSinBarrote > 0)
                _writer.Advertir(string.Format(MelmeBex.Localization.Lang.Get("Encofra_Col_CarasSinBarrote"), _carasSinBarrote));
            if (_puntalesSinSitio > 0)
                _writer.Advertir(string.Format(MelmeBex.Localization.Lang.Get("Encofra_Col_PuntalesSinSitio"), _puntalesSinSitio));
            if (_esparragosSinSitio > 0)
                _writer.Advertir(string.Format(MelmeBex.Localization.Lang.Get("Encofra_Col_EsparragosSinSitio"), _esparragosSinSitio));
        }

        public string GetName()
        {
            return "ApplyEncofradoColumnaEventHandler";
        }

        #endregion

        #region Procesamiento de Columnas

        /// <summary>
        /// Returns true when at least one height range of the column got formwork; an exception is
        /// logged and fails only this column, so the loop in ExecuteInterno continues with the
        /// next.
        /// </summary>
        private bool ProcesarColumna(LinkedElementContext ctx)
        {
            try
            {
                Element column = ctx.Element;
                LogMsg($"Procesando columna: {column.Id}" + (ctx.IsLinked ? " [vinculada]" : ""));

                // Called before any piece of this column reaches the writer.
                _writer.ParaAnfitrion(ctx);

                // A missing solid, or one with volume at or below 0.0001, skips the column.
                Solid solid = SeccionReal.SolidoUnido(column);
                if (solid == null || solid.Volume <= 0.0001)
                {
                    LogMsg("No se pudo obtener sólido válido", EncofradoUtils.LogLevel.Warning);
                    return false;
                }

                // Linked geometry is in the link's coordinates; it is moved into host coordinates
                // so it matches the transformed bounding box and the pieces created in the host.
                if (ctx.IsLinked && !ctx.LinkTransform.IsIdentity)
                {
                    try
                    {
                        solid = SolidUtils.CreateTransformed(solid, ctx.LinkTransform);
                    }
                    catch (Exception ex)
                    {
                        LogMsg($"No se pudo transformar la columna vinculada {column.Id}: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                        return false;
                    }
                }

                // The bounding box is read in the element's own document and transformed below for
                // linked columns, just like the solid.
                BoundingBoxXYZ bbox = column.get_BoundingBox(null);
                if (bbox == null)
                {
                    LogMsg("No se pudo obtener BoundingBox del elemento", EncofradoUtils.LogLevel.Warning);
                    return false;
                }
                if (ctx.IsLinked)
                    bbox = ctx.TransformBBox(bbox);

                // Rangos a encofrar por ALTURA: el encofrado se salta los
                // elementos que lo atraviesan (vigas, losas y cimentaciones);
                // cada rango libre recibe su propio encofrado.
                var rangos = RangosEncofrado(column, bbox);
                // Empty when blocking elements leave no range long enough to form.
                if (rangos.Count == 0)
                {
                    LogMsg("La columna no deja tramo libre que encofrar", EncofradoUtils.LogLevel.Warning);
                    return false;
                }

                // The |= operator still runs every range after one fails; one success is enough
                // for the column to count as processed.
                bool algunoOk = false;
                foreach (var rango in rangos)
                {
                    double zBase = rango.zBase, zTope = rango.zTope;
                    algunoOk |= EncofrarTramo(column, solid, bbox, zBase, zTope);
                }
                if (algunoOk)
                    LogMsg($"Columna {column.Id} procesada exitosamente");
                return algunoOk;
            }
            catch (Exception ex)
            {
                LogMsg($"Error: {ex.Message}", EncofradoUtils.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Encofra un tramo [<paramref name="zBase"/>, <paramref name="zTope"/>]
        /// de la columna: sección, plan de yugos, tablones y barrotes/puntales.
        /// </summary>
        private bool EncofrarTramo(Element columna, Solid solid, BoundingBoxXYZ bbox, double zBase, double zTope)
        {
            try
            {
                // The height of this range only, not of the whole column; every piece below uses
                // it.
                double alturaColumna = zTope - zBase;
                // Ground for stakes is checked at this range's base, so ranges of the same column
                // can differ.
                _hayTerreno = EncofradoUtils.HayTerrenoParaEstacas(_document, zBase, bbox);
                LogMsg($"Altura a encofrar: {alturaColumna:F3} ft, Base Z: {zBase:F3} ft, terreno={_hayTerreno}");

                var seccion = LeerSeccion(solid, bbox, zBase, zTope);
                // No straight and no curved sides means even the bounding-box fallback in
                // LeerSeccion produced nothing usable.
                if (seccion.Rectos.Count == 0 && seccion.Curvos.Count == 0)
                {
                    LogMsg("La columna no tiene una sección que encofrar", EncofradoUtils.LogLevel.Warning);
                    return false;
                }

                // Faces are built only from straight sides, in the order of seccion.Rectos,
                // because the plan is later queried by that index (Tablones, Barrotes, Holgura,
                // UbicarPuntales) and crossings refer to faces by it.
                var caras = seccion.Rectos.Select(l => CaraDe(l, zBase)).ToList();
                _plan = PlanYugosColumna.Calcular(seccion.Concreto, seccion.Rectos,
                                                  ParametrosDeYugo(), seccion.Fijas);
                _curvos = seccion.Curvos;
                // These totals add to the counters shared by all columns; the plan's own strut
                // counters are added later in CrearBarrotesPuntalesEstacas.
                _barrotesRecortados += _plan.BarrotesRecortados;
                _carasSinBarrote += _plan.LadosSinBarrote;

                // Clear radius around a rod at a crossing: half its diameter plus 5%, plus the
                // slot edge; RanurarBarrote uses the same radius. Example: a 5/8 in rod (0.0521
                // ft) and a 0.5 cm edge (0.0164 ft) give 0.0521/2×1.05+0.0164 ≈ 0.0437 ft.
                double margenYugo = _parametros.EsparragoDiam / 2d * 1.05 + _parametros.RanuraBorde;
                _cruces = _plan.CrucesValidos(seccion.Cruces, margenYugo);
                // Only convex crossings rejected by CrucesValidos count as rods without room, and
                // only when rods and bars are being modelled.
                if (_parametros.ColocarHerrajes && _parametros.ModelarBarrotes)
                    _esparragosSinSitio += seccion.Cruces.Count(c => c.Convexa && !_cruces.Contains(c));

                LogMsg($"Sección: {seccion.Rectos.Count} cara(s) recta(s), {seccion.Curvos.Count} curva(s), " +
                       $"{_cruces.Count}/{seccion.Cruces.Count} cruce(s) de yugo" + (seccion.EsCircular ? ", circular" : ""));

                // Boards and curved staves are both controlled by ModelarTablones; yokes and
                // struts are always attempted and check their own flags.
                if (_parametros.ModelarTablones)
                {
                    CrearTablones(caras, zBase, alturaColumna);
                    foreach (var curvo in _curvos) CrearDuelas(curvo, zBase, alturaColumna);
                }
                CrearBarrotesPuntalesEstacas(caras, alturaColumna, zBase);
                return true;
            }
            catch (Exception ex)
            {
                LogMsg("Error: " + ex.Message, EncofradoUtils.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Built fresh on each call, so it reflects any spacing changed by the ACI design. The
        /// shortest bar is one third of a foot or twice the bar thickness, whichever is larger: 2
        /// in bars (0.1667 ft) give 0.333 ft, 3 in bars give 0.5 ft.
        /// </summary>
        private ParametrosYugo ParametrosDeYugo() => new ParametrosYugo
        {
            EspesorTablon = _parametros.EspesorTablon,
            EspesorBarrote = _parametros.EspesorBarrote,
            Vuelo = _parametros.OffsetInicioFin,
            LargoMinimoBarrote = Math.Max(2d * _parametros.EspesorBarrote, 1d / 3d),
            Holgura = HOLGURA_PLANO
        };

        /// <summary>
        /// Lifts a 2D side to the range's base height; sides in layer 0 form group A and take the
        /// group A levels and subtype, all others form group B.
        /// </summary>
        private static CaraColumna CaraDe(LadoColumna l, double zBase) => new CaraColumna
        {
            LineaBase = Line.CreateBound(new XYZ(l.Inicio.X, l.Inicio.Y, zBase),
                                         new XYZ(l.Fin.X, l.Fin.Y, zBase)),
            Normal = new XYZ(l.Normal.X, l.Normal.Y, 0),
            Direccion = new XYZ(l.Direccion.X, l.Direccion.Y, 0),
            Longitud = l.Longitud,
            EsGrupoParalelo1 = l.Capa == 0
        };

        /// <summary>
        /// Sección del fuste: el corte real del sólido (cubre circulares y
        /// poligonales); si falla, las caras laterales y, por último, la caja.
        /// </summary>
        private SeccionColumna LeerSeccion(Solid solid, BoundingBoxXYZ bbox, double zBase, double zTope)
        {
            var parametros = ParametrosDeYugo();
            double ancho = _parametros.AnchoTablon;

            // The real solid is cut at the range's mid-height; a result with neither straight nor
            // curved sides falls through to the lateral faces.
            var cortes = SeccionReal.Cortar(solid, (zBase + zTope) / 2d);
            if (cortes != null && cortes.Count > 0)
            {
                var sec = SeccionColumna.Construir(cortes, parametros, ancho);
                if (sec.Rectos.Count + sec.Curvos.Count > 0) return sec;
            }

            LogMsg("No se pudo cortar la sección real: se usan las caras laterales", EncofradoUtils.LogLevel.Warning);
            // Fallback: each lateral planar face becomes a layer-0 side projected to the plane,
            // and Encadenar chains them into loops with a 0.02 tolerance; a null result skips
            // straight to the box.
            var caras = ObtenerCarasClasificadas(solid, zBase)
                .Select(c => new LadoColumna(SeccionReal.Plano(c.LineaBase.GetEndPoint(0)),
                                             SeccionReal.Plano(c.LineaBase.GetEndPoint(1)),
                                             SeccionReal.Plano(c.Normal), 0)).ToList();
            var bucles = PlanYugosColumna.Encadenar(caras, 0.02);
            if (bucles != null)
            {
                // Each loop of points becomes straight segments from each point to the next, with
                // the last point joined back to the first.
                var segmentos = bucles.Select(r => Enumerable.Range(0, r.Count)
                    .Select(i => SegmentoSeccion.Recto(r[i], r[(i + 1) % r.Count])).ToList()
                    ).ToList<IReadOnlyList<SegmentoSeccion>>();
                var sec = SeccionColumna.Construir(segmentos, parametros, ancho);
                if (sec.Rectos.Count > 0) return sec;
            }

            LogMsg("Sin caras encadenables: se encofra por la caja de la columna", EncofradoUtils.LogLevel.Warning);
            // Last resort: the plan rectangle of the bounding box, so a rotated or round column is
            // formed as its axis-aligned box.
            var p = new[]
            {
                new Punto2(bbox.Min.X, bbox.Min.Y), new Punto2(bbox.Max.X, bbox.Min.Y),
                new Punto2(bbox.Max.X, bbox.Max.Y), new Punto2(bbox.Min.X, bbox.Max.Y)
            };
            var caja = Enumerable.Range(0, 4).Select(i => SegmentoSeccion.Recto(p[i], p[(i + 1) % 4])).ToList();
            return SeccionColumna.Construir(new IReadOnlyList<SegmentoSeccion>[] { caja }, parametros, ancho);
        }

        private List<CaraColumna> ObtenerCarasClasificadas(Solid solid, double zBase)
        {
            // Faces whose base line at zBase is missing or shorter than 0.0001 are dropped, as are
            // faces whose normal has no horizontal part; the kept normal is flattened to XY and
            // normalized.
            var lista = new List<CaraColumna>();
            foreach (PlanarFace face in EncofradoUtils.ObtenerCarasLaterales(solid))
            {
                Line linea = EncofradoUtils.ObtenerLineaBaseDeCara(face, zBase);
                if (linea == null || linea.Length < 0.0001) continue;
                XYZ normal = new XYZ(face.FaceNormal.X, face.FaceNormal.Y, 0);
                if (normal.GetLength() < 0.0001) continue;
                lista.Add(new CaraColumna
                {
                    LineaBase = linea,
                    Normal = normal.Normalize(),
                    Direccion = (linea.GetEndPoint(1) - linea.GetEndPoint(0)).Normalize(),
                    Longitud = linea.Length
                });
            }
            return lista;
        }

        #endregion

        #region Creación de Tablones y Barrotes

        private void CrearTablones(List<CaraColumna> caras, double zBase, double alturaColumna)
        {
            // A failure on one face is logged as a warning and the next face is still processed.
            for (int ci = 0; ci < caras.Count; ci++)
            {
                var cara = caras[ci];
                try
                {
                    var dir = cara.Direccion;
                    var normal = cara.Normal;

                    // El plan divide la cara en tramos de forro: cada tramo se
                    // recubre de tablones de igual ancho.
                    foreach (var tramo in _plan.Tablones(ci))
                    {
                        // Each run of lining starts at its Desde distance from the face start,
                        // measured along the face direction.
                        XYZ inicio = cara.LineaBase.GetEndPoint(0) + dir * tramo.Desde;
                        double largoTramo = tramo.Largo;
                        // Boards per run = ceil(run ÷ nominal width), kept between 1 and 60; the
                        // run is then split into equal widths, so boards never exceed the nominal
                        // width unless the cap of 60 applies. Example: a 1.5 ft run with 8 in
                        // (0.667 ft) boards gives ceil(2.25) = 3 boards of 0.5 ft.
                        int numTablones = _parametros.AnchoTablon > 0.0001
                            ? (int)Math.Ceiling(largoTramo / _parametros.AnchoTablon)
                            : 1;
                        numTablones = Math.Max(1, Math.Min(numTablones, 60));
                        double anchoReal = largoTramo / numTablones;

                        for (int ti = 0; ti < numTablones; ti++)
                        {
                            XYZ start = inicio + dir * (ti * anchoReal);
                            CrearTablonVertical(start, dir, normal, anchoReal, zBase, alturaColumna);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMsg($"Error: {ex.Message}", EncofradoUtils.LogLevel.Warning);
                }
            }
            LogMsg($"Tablones creados: {_writer.Cuenta(PiezaEncofrado.Tablon)}");
        }

        private void CrearTablonVertical(XYZ start, XYZ dir, XYZ normal, double ancho,
                                          double zBase, double altura)
        {
            // Footprint: ancho along the face direction, then the board thickness along the
            // normal, so boards sit outside the face line; it is extruded up by the range height
            // from zBase.
            XYZ p1 = new XYZ(start.X, start.Y, zBase);
            XYZ p2 = new XYZ(start.X + dir.X * ancho, start.Y + dir.Y * ancho, zBase);
            XYZ p3 = p2 + normal * _parametros.EspesorTablon;
            XYZ p4 = p1 + normal * _parametros.EspesorTablon;

            Solid tablonSolid = EncofradoUtils.CrearSolidoRectangular(p1, p2, p3, p4, altura, _materialId);
            _writer.Crear(tablonSolid, PiezaEncofrado.Tablon,
                          dims: DimensionesPieza.De(_parametros.EspesorTablon, ancho, altura));
        }

        /// <summary>
        /// Duelas del forro curvo: tramos de tablón a lo largo del arco.
        /// </summary>
        private void CrearDuelas(LadoCurvo curvo, double zBase, double altura)
        {
            // Each stave lies between offsets 0 and the board thickness from the arc; a null solid
            // is skipped without a warning, and its recorded length is the mid-length of that
            // band.
            double esp = _parametros.EspesorTablon;
            foreach (var tramo in curvo.Duelas)
            {
                Solid duela = SeccionReal.Extruir(curvo, tramo.Desde, tramo.Hasta, 0, esp, zBase, altura, _materialId);
                if (duela == null) continue;
                _writer.Crear(duela, PiezaEncofrado.Tablon, SUBTIPO_DUELA,
                    dims: DimensionesPieza.De(esp, SeccionReal.LargoMedio(curvo, tramo, 0, esp), altura));
            }
        }

        /// <summary>
        /// Rangos de Z de la columna que efectivamente reciben encofrado.
        /// Con el modo "Completo" se encofra la columna completa; sin él, los
        /// elementos que la atraviesan dividen el encofrado en los tramos
        /// libres. Solo bloquea un elemento que cubre al menos la mitad de la
        /// sección; una viga que apenas la roza por encima de media altura
        /// marca el tope. Tramos demasiado cortos se descartan.
        /// </summary>
        /// <summary>Tramo mínimo encofrable (30 cm).</summary>
        private const double TRAMO_MINIMO = 0.9842519685039369;

        private List<(double zBase, double zTope)> RangosEncofrado(Element columna, BoundingBoxXYZ bbox)
        {
            // Without Completo, the ranges come from the column's own bounding-box height, cut by
            // the elements found around it.
            double zCol0 = bbox.Min.Z, zCol1 = bbox.Max.Z;
            var completo = new List<(double, double)> { (zCol0, zCol1) };
            // In Completo mode the obstacle search is skipped and the whole height is formed.
            if (_completo) return completo;

            try
            {
                // The search box widens the column's plan by 0.05 ft on each side but keeps its
                // height, so elements touching its sides are found within the column's height.
                var caja = new BoundingBoxXYZ
                {
                    Min = new XYZ(bbox.Min.X - 0.05, bbox.Min.Y - 0.05, zCol0),
                    Max = new XYZ(bbox.Max.X + 0.05, bbox.Max.Y + 0.05, zCol1)
                };
                // The column itself is excluded by its id so it never blocks its own formwork.
                var propios = new HashSet<long> { ModelExtensions.ElementIdToLong(columna.Id) };
                var solidos = EncofradoObstaculos.Recolectar(_document, caja, propios, CategoriasCorteColumna).Solidos;
                // Plan area of the column's bounding box, kept at least 1e-9 so a degenerate box
                // cannot cause a division by zero.
                double areaCara = Math.Max((bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y), 1e-9);
                double mitadAltura = (zCol0 + zCol1) / 2d;
                double zViga = zCol1;
                var bloqueos = new List<(double z0, double z1)>();
                foreach (var ob in solidos)
                {
                    var obb = ob.Bbox;
                    // Obstacle boxes that miss the widened plan on either axis are ignored; the
                    // rest are clipped to the column's height and dropped if nothing remains.
                    if (obb.Max.X < bbox.Min.X - 0.05 || obb.Min.X > bbox.Max.X + 0.05) continue;
                    if (obb.Max.Y < bbox.Min.Y - 0.05 || obb.Min.Y > bbox.Max.Y + 0.05) continue;
                    double z0 = Math.Max(obb.Min.Z, zCol0), z1 = Math.Min(obb.Max.Z, zCol1);
                    if (z1 <= z0) continue;
                    // The plan overlap of the obstacle box with the column box gives frac.
                    // Example: with a 1×1 ft column, a beam covering x from 0.4 to 1.0 over the
                    // full depth gives 0.6 and blocks; one covering only 0.8 to 1.0 gives 0.2 and
                    // does not.
                    double sx = Math.Min(obb.Max.X, bbox.Max.X) - Math.Max(obb.Min.X, bbox.Min.X);
                    double sy = Math.Min(obb.Max.Y, bbox.Max.Y) - Math.Max(obb.Min.Y, bbox.Min.Y);
                    double frac = (sx > 0 && sy > 0) ? (sx * sy) / areaCara : 0;
                    // A covering share of at least half removes that height range. Otherwise, a
                    // structural framing element whose bottom is above mid-height lowers the top
                    // to that bottom, and the lowest such bottom wins.
                    if (frac >= 0.5) bloqueos.Add((z0, z1));
                    else if (z0 > mitadAltura && ob.Clave != null && EsViga(ob)) zViga = Math.Min(zViga, z0);
                }
                // The top limit becomes one more block from it up to the column top, so nothing
                // above the beam's bottom is formed.
                if (zViga < zCol1) bloqueos.Add((zViga, zCol1));

                // Free ranges shorter than TRAMO_MINIMO are not returned.
                var rangos = TramosLibres.Todos(zCol0, zCol1, bloqueos, TRAMO_MINIMO);
                LogMsg("Tramos a encofrar: " + string.Join(" ", rangos.Select(t => $"[{t.Item1:F3}, {t.Item2:F3}]"))
                    + " ft " + $"(columna [{zCol0:F3}, {zCol1:F3}], {bloqueos.Count} bloqueo(s))");
                return rangos;
            }
            catch (Exception ex)
            {
                // Any failure in the search falls back to forming the whole column rather than
                // none of it.
                LogMsg("RangosEncofrado: " + ex.Message + " — se encofra la columna completa", EncofradoUtils.LogLevel.Warning);
                return completo;
            }
        }

        /// <summary>
        /// ¿Es viga (armazón estructural) el elemento detrás de una clave de obstáculo?
        /// </summary>
        private bool EsViga(EncofradoObstaculos.Obstaculo ob)
        {
            try
            {
                long elementId;
                // The obstacle key is read as a numeric element id and looked up in this document;
                // a non-numeric key, a missing element, a missing category or any exception gives
                // false.
                if (!long.TryParse(ob.Clave, out elementId)) return false;
                Element e = _document.GetElement(ElementIdConverter.ToElementId(elementId));
                return e?.Category != null && ModelExtensions.ElementIdToInt(e.Category.Id) == (int)BuiltInCategory.OST_StructuralFraming;
            }
            catch (Exception) { return false; }
        }

        private void CrearBarrotesPuntalesEstacas(List<CaraColumna> caras, double alturaColumna, double zBase)
        {
            // All yoke sizes are in feet, as converted by ParametrosColumna.
            double espBarrote = _parametros.EspesorBarrote;       // grueso del yugo (u)
            double altBarr    = _parametros.AlturaBarrote;        // alto del yugo (v)
            // Distance from one level to the next: the clear spacing plus one yoke height, because
            // each level is a bar's top.
            double cotaPaso   = _parametros.EspaciadoBarrotes + altBarr;

            // Los yugos se reparten desde la base más OffsetBase hasta el
            // tope del tramo; el grupo B va un alto de barrote por encima.
            double zPrimero = zBase + _parametros.OffsetBase + altBarr;
            // Levels are tops of group A bars. Example: a 9.843 ft range with 4 in (0.333 ft)
            // yokes and no base offset puts the first top at 0.333 ft and the last at 9.51 ft, so
            // the B bars above it reach at most the range top.
            double zTope = zBase + alturaColumna - altBarr;
            // Ranges shorter than two yoke heights get no yokes, rings, rods or struts; their
            // boards were already created by EncofrarTramo.
            if (zTope < zBase + altBarr)
            {
                LogMsg("La columna es demasiado baja para colocar yugos", EncofradoUtils.LogLevel.Warning);
                return;
            }
            // Moves the first level down to the last when the base offset leaves no room, so at
            // least that level can still be placed.
            if (zPrimero > zTope) zPrimero = zTope;
            var levelsG1 = NivelesYugo.Repartir(zPrimero, zTope, cotaPaso, 2d * altBarr + HOLGURA_VERTICAL);
            // Group B sits one yoke height above group A, so on each level the bars of the two
            // groups stack one above the other.
            var levelsG2 = levelsG1.Select(z => z + altBarr).ToList();
            // Logs the distance between the first two levels in metres, or 0 when there is only
            // one level.
            LogMsg($"Yugos: {levelsG1.Count} nivel(es) cada {(levelsG1.Count > 1 ? EncofradoUtils.FeetToMeters(levelsG1[1] - levelsG1[0]) : 0):F2} m");

            // Each face takes its group's levels, which makes the bars of crossing faces alternate
            // in height.
            for (int i = 0; i < caras.Count; i++)
                CrearBarrotesEnCara(i, caras[i], zBase, caras[i].EsGrupoParalelo1 ? levelsG1 : levelsG2,
                                        espBarrote, altBarr, alturaColumna);
            // Only curved sides the plan marked ConBarrote get rings; their layer picks the levels
            // the same way as for flat faces.
            foreach (var curvo in _curvos)
                if (curvo.ConBarrote)
                    CrearBarrotesCurvos(curvo, zBase, curvo.Capa == 0 ? levelsG1 : levelsG2, alturaColumna);

            // Espárragos en los cruces de yugo del contorno.
            if (_parametros.ColocarHerrajes && _parametros.ModelarBarrotes && _cruces.Count > 0)
                CrearEsparragosEnCruces(caras, levelsG1, altBarr);

            // Read after the struts are placed, so the plan's counts cover this range's struts.
            _puntalesReubicados += _plan.PuntalesReubicados;
            _puntalesSinSitio += _plan.PuntalesSinSitio;

            LogMsg($"Barrotes: {_writer.Cuenta(PiezaEncofrado.Barrote)}, " +
                   $"Puntales: {_writer.Cuenta(PiezaEncofrado.Puntal)}, " +
                   $"Estacas: {_writer.Cuenta(PiezaEncofrado.Estaca)}, " +
                   $"Espárragos: {_writer.Cuenta(PiezaEncofrado.Esparrago)}, " +
                   $"Clavos: {_writer.Cuenta(PiezaEncofrado.Clavo)}");
        }

        /// <summary>
        /// Número automático de filas de puntales: una por metro de altura,
        /// entre 2 y 4.
        /// </summary>
        private static int FilasPuntalesAuto(double alturaFt)
        {
            // Converts feet to metres and adds one row per started metre. Example: 8.2 ft ≈ 2.5 m
            // gives ceil(2.5) = 3 rows; anything up to 2 m gives 2; above 4 m it stays at 4.
            double alturaM = alturaFt / 3.280839895013123;
            int n = (int)Math.Ceiling(alturaM / 1.0);   // piso cada 1 m
            return Math.Max(2, Math.Min(4, n));
        }

        /// <summary>
        /// Espárragos en los cruces de yugo: ranuran los barrotes de ambas
        /// caras en cada nivel del grupo A y atraviesan los dos barrotes.
        /// </summary>
        private void CrearEsparragosEnCruces(List<CaraColumna> caras, List<double> nivelesG1, double altBarrote)
        {
            double diam = _parametros.EsparragoDiam;
            double ext = _parametros.RanuraExt;
            double borde = _parametros.RanuraBorde;
            // Rods use the steel material, or the wood material when no steel exists. The overhang
            // below is the larger of VueloEsparrago and half of what the rod length leaves after
            // two bars: a 24 in rod (2 ft) with 4 in bars gives (2 − 0.667)/2 = 0.667 ft. With no
            // PernoLargo key the length is 0, so the configured overhang always applies.
            ElementId materialEsparrago = _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;

            // Vuelo: el indicado, o lo que sobre del largo del espárrago
            // tras cruzar los dos barrotes, si es mayor.
            double vuelo = Math.Max(_parametros.VueloEsparrago,
                                    (_parametros.LargoEsparrago - 2d * altBarrote) / 2d);
            foreach (var cruce in _cruces)
            {
                // Crossing sides are indices into the face list, which follows the order of
                // seccion.Rectos.
                CaraColumna a = caras[cruce.LadoA], b = caras[cruce.LadoB];
                // The vertex keeps the face's base height so that PosicionEn measures along that
                // face's line.
                var puntoVertice = new XYZ(cruce.Punto.X, cruce.Punto.Y,
                                           a.LineaBase.GetEndPoint(0).Z);
                var ha = _plan.Holgura(cruce.LadoA, PosicionEn(a, puntoVertice));
                var hb = _plan.Holgura(cruce.LadoB, PosicionEn(b, puntoVertice));
                if (ha == null || hb == null) continue;  // cruce no encofrado

                // Only group A levels are looped over; each rod runs from one yoke height below
                // the level to one above it, through the A bar and the B bar stacked on it, after
                // both faces' bars are slotted.
                foreach (double zTope in nivelesG1)
                {
                    RanurarBarrote(a, ha.Value, puntoVertice, zTope, altBarrote, diam, ext, borde);
                    RanurarBarrote(b, hb.Value, puntoVertice, zTope, altBarrote, diam, ext, borde);
                    EncofradoUtils.AgregarEsparragoEsquina(_writer, puntoVertice, zTope - altBarrote, zTope + altBarrote, diam, materialEsparrago, _parametros.EsparragoRoscado, vuelo);
                }
            }
        }

        /// <summary>Posición de un punto a lo largo de la cara, desde su inicio.</summary>
        private static double PosicionEn(CaraColumna cara, XYZ punto)
        {
            // A plan projection onto the face direction that ignores Z; the result is negative or
            // longer than the face when the point lies outside it.
            XYZ rel = punto - cara.LineaBase.GetEndPoint(0);
            return rel.X * cara.Direccion.X + rel.Y * cara.Direccion.Y;
        }

        /// <summary>
        /// Recorta en el barrote de la cara la ranura por la que pasa el
        /// espárrago del cruce, hacia el extremo con más holgura.
        /// </summary>
        private void RanurarBarrote(CaraColumna cara, (double, double) holgura, XYZ centro,
                                    double zTope, double altBarrote, double diam, double ext, double borde)
        {
            // The slot goes toward side 1 (the face direction) when Item2 ≤ Item1, and the other
            // way otherwise.
            bool paLado1 = holgura.Item2 <= holgura.Item1;
            XYZ dir = paLado1 ? cara.Direccion : cara.Direccion.Negate();
            // Radio libre alrededor del espárrago más el borde deseado.
            double radioCon = diam / 2d * 1.05 + borde;
            // Both extents are the free lengths minus the clear radius. The tighter side is
            // limited to [0, ext], and the other side gets up to the remainder of 2×ext. Example:
            // ext 0.0984 ft, radius 0.0437, free lengths (0.5, 0.1): extA_ = 0.0563, extB_ =
            // min(0.1969 − 0.0563, 0.4563) = 0.1406.
            double extA = (paLado1 ? holgura.Item2 : holgura.Item1) - radioCon;
            double extB = (paLado1 ? holgura.Item1 : holgura.Item2) - radioCon;
            double extA_ = Math.Max(0, Math.Min(ext, extA));
            double extB_ = Math.Max(0, Math.Min(2 * ext - extA_, extB));
            // A bars take [level − alt, level] and B bars [level, level + alt], so the cut matches
            // the height of this face's bar, padded by 0.005 ft at each end.
            double coneBase = cara.EsGrupoParalelo1 ? zTope - altBarrote : zTope;
            double coneTop = coneBase + altBarrote;
            Solid ranura = EncofradoUtils.CrearRanuraVertical(
                centro, dir, extA_, extB_, diam,
                coneBase - 0.005, coneTop + 0.005);
            _writer.Perforar(ranura, PiezaEncofrado.Barrote,
                             cara.EsGrupoParalelo1 ? SUBTIPO_YUGO_A : SUBTIPO_YUGO_B);
        }

        /// <summary>
        /// Barrotes y puntales de una cara. Los barrotes ocupan los tramos
        /// que el plan común de yugos (<see cref="PlanYugosColumna"/>) deja
        /// libres en la cara; los puntales apoyan bajo cada nivel.
        /// </summary>
        private void CrearBarrotesEnCara(int indice, CaraColumna cara, double zBase, List<double> niveles,
                                          double espBarrote, double altBarrote, double alturaColumna)
        {
            XYZ normal = cara.Normal;
            XYZ dir = cara.Direccion;
            // Only the runs the plan leaves free on this face get bars; an empty list still lets
            // struts be placed against the lining.
            var intervalos = _plan.Barrotes(indice);
            if (intervalos.Count == 0)
                LogMsg($"Cara {indice}: sin sitio para barrotes sin entrar en el concreto; se deja solo el forro.", EncofradoUtils.LogLevel.Warning);

            // Bars start outside the boards: the face line moved out by the board thickness.
            var desplazado = cara.LineaBase.GetEndPoint(0) + normal * _parametros.EspesorTablon;

            // Cotas de apoyo de los puntales: cara inferior de cada barrote.
            var alturasSyncA = new List<double>();

            foreach (double z in niveles)
            {
                XYZ lineaBase = new XYZ(desplazado.X, desplazado.Y, z);
                if (_parametros.ModelarBarrotes)
                {
                    foreach (var iv in intervalos)
                    {
                        XYZ p1 = lineaBase + dir * iv.Desde;
                        XYZ p2 = p1 + dir * iv.Largo;
                        XYZ p3 = p2 + normal * espBarrote;
                        XYZ p4 = p1 + normal * espBarrote;
                        // A negative height extrudes the bar downward, so each level is the top of
                        // its bar.
                        Solid barreSolid = EncofradoUtils.CrearSolidoRectangular(p1, p2, p3, p4, -altBarrote, _materialId);
                        if (barreSolid == null || barreSolid.Volume <= 0.0001)
                        {
                            LogMsg($"Barrote NULL: z={z:F3} tramo={iv} esp={espBarrote:F3} alt={altBarrote:F3}", EncofradoUtils.LogLevel.Warning);
                            continue;
                        }
                        _writer.Crear(barreSolid, PiezaEncofrado.Barrote,
                                      cara.EsGrupoParalelo1 ? SUBTIPO_YUGO_A : SUBTIPO_YUGO_B,
                                      dims: DimensionesPieza.De(espBarrote, altBarrote, iv.Largo));
                    }
                    // Clavos que unen los tablones al barrote.
                    if (_parametros.ColocarHerrajes && intervalos.Count > 0)
                        ClavarTablonesAlBarrote(indice, cara, z, altBarrote, espBarrote);
                }
                // Support heights are bar bottoms and are added even when bars are not modelled,
                // so struts keep the same heights.
                alturasSyncA.Add(z - altBarrote);
            }

            if (!_parametros.ModelarPuntales || alturasSyncA.Count == 0) return;

            // Puntales deseados repartidos a lo largo de la cara.
            double sepMax = 1.6404199475065615;  // 0.50 m entre puntales
            // One strut per started 0.5 m of face, from 1 to 6, each at the centre of an equal
            // share. Example: a 4 ft face gives ceil(2.44) = 3 struts at 0.667, 2 and 3.333 ft.
            int nPorFila = Math.Min(6, Math.Max(1, (int)Math.Ceiling(cara.Longitud / sepMax)));
            var deseadas = Enumerable.Range(0, nPorFila)
                .Select(k => (nPorFila == 1 ? 0.5 : (k + 0.5) / nPorFila) * cara.Longitud).ToList();

            // CrearPuntalesEnCara passes in the ground reach of the strut foot (plus stake
            // length), and the plan moves the desired positions within this face.
            CrearPuntalesEnCara(cara, zBase, alturasSyncA, espBarrote, alturaColumna,
                c => _plan.UbicarPuntales(indice, deseadas, _parametros.AnchoPuntal, c));
        }

        /// <summary>
        /// Yugos del forro curvo: un anillo (barrote curvo) por cota, juntas
        /// en los puntos del plan, clavos a las duelas y puntales tangentes.
        /// </summary>
        private void CrearBarrotesCurvos(LadoCurvo curvo, double zBase, List<double> niveles, double alturaColumna)
        {
            double esp = _parametros.EspesorTablon;
            double espB = _parametros.EspesorBarrote;
            double altB = _parametros.AlturaBarrote;
            var alturasSync = new List<double>();

            foreach (double z in niveles)
            {
                if (_parametros.ModelarBarrotes)
                {
                    foreach (var tramo in curvo.Barrotes)
                    {
                        // Each ring lies between offsets esp and esp + espB from the arc, just
                        // outside the staves, and from z − altB up to z, the same height as a
                        // straight bar at that level.
                        Solid anillo = SeccionReal.Extruir(curvo, tramo.Desde, tramo.Hasta, esp, esp + espB, z - altB, altB, _materialId);
                        if (anillo == null) continue;
                        _writer.Crear(anillo, PiezaEncofrado.Barrote, SUBTIPO_ANILLO,
                            dims: DimensionesPieza.De(espB, altB, SeccionReal.LargoMedio(curvo, tramo, esp, esp + espB)));
                    }
                    // Every joint point of the plan gets its pair of ears on every level.
                    foreach (double s in curvo.Juntas)
                        CrearJuntaAnillo(curvo, s, z);
                    if (_parametros.ColocarHerrajes) ClavarDuelasAlAnillo(curvo, z);
                }
                // Bottoms of the rings, used as strut supports in the same way as for straight
                // faces.
                alturasSync.Add(z - altB);
            }

            if (!_parametros.ModelarPuntales || alturasSync.Count == 0) return;
            // Strut width is kept at least 0.1 ft so the tangent face below never collapses.
            double ancho = Math.Max(_parametros.AnchoPuntal, 0.1);
            foreach (double s in curvo.Puntales)
            {
                // Cara ficticia tangente al arco en el punto del puntal.
                Punto2 centro = curvo.En(s, 0);
                Punto2 t = curvo.Tangente(s), n = curvo.Normal(s);
                // The tangent face is 2×width long and centred on the point, so the single
                // position returned (width) puts the strut exactly at that point.
                var c = new CaraColumna
                {
                    LineaBase = Line.CreateBound(new XYZ(centro.X - t.X * ancho, centro.Y - t.Y * ancho, zBase),
                                                 new XYZ(centro.X + t.X * ancho, centro.Y + t.Y * ancho, zBase)),
                    Normal = new XYZ(n.X, n.Y, 0), Direccion = new XYZ(t.X, t.Y, 0), Longitud = 2 * ancho,
                    EsGrupoParalelo1 = curvo.Capa == 0
                };
                CrearPuntalesEnCara(c, zBase, alturasSync, _parametros.EspesorBarrote, alturaColumna,
                    _ => new[] { ancho });
            }
        }

        /// <summary>
        /// Junta del anillo: dos orejas a ambos lados del punto, hacia fuera
        /// del arco, unidas con un espárrago si se colocan herrajes.
        /// </summary>
        private void CrearJuntaAnillo(LadoCurvo curvo, double s, double zTope)
        {
            double esp = _parametros.EspesorTablon;
            double espB = _parametros.EspesorBarrote;
            double altB = _parametros.AlturaBarrote;
            double aleta = 1.5 * espB;   // avance hacia fuera (lo que sale del arco)
            // The ears start at the ring's outer offset, esp + espB, at the ring's bottom height.
            var centroAnillo = curvo.En(s, esp + espB);
            var centro = new XYZ(centroAnillo.X, centroAnillo.Y, zTope - altB);
            XYZ t = new XYZ(curvo.Tangente(s).X, curvo.Tangente(s).Y, 0), n = new XYZ(curvo.Normal(s).X, curvo.Normal(s).Y, 0);
            foreach (double sg in new[] { -1, 1 })
            {
                // One ear on each side of the point along the tangent, each espB wide, sticking
                // out 1.5×espB along the normal and as tall as the ring. Example: 2 in bars give 3
                // in ears.
                XYZ p1 = centro, p2 = centro + t * (sg * espB), p3 = p2 + n * aleta, p4 = p1 + n * aleta;
                Solid aletaS = EncofradoUtils.CrearSolidoRectangular(p1, p2, p3, p4, altB, _materialId);
                _writer.Crear(aletaS, PiezaEncofrado.Union, "Oreja Anillo",
                              dims: DimensionesPieza.De(espB, altB, aleta));
            }
            if (!_parametros.ColocarHerrajes) return;
            ElementId materialEsparrago = _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;
            // The rod goes through the middle of both ears, from one ear's outer face to the
            // other's.
            XYZ mitad = centro + n * (aleta / 2) + XYZ.BasisZ * (altB / 2);  // por la mitad de cada aleta
            EncofradoUtils.AgregarEsparragoEntre(_writer, mitad - t * espB, mitad + t * espB, _parametros.EsparragoDiam, materialEsparrago, _parametros.EsparragoRoscado, _parametros.VueloEsparrago);
        }

        /// <summary>Clavos duela↔anillo a media altura del anillo (forro
        /// cilíndrico).</summary>
        private void ClavarDuelasAlAnillo(LadoCurvo curvo, double zTope)
        {
            try
            {
                double diam = _parametros.ClavoDiam;
                if (diam <= 0.0001) return;
                double esp = _parametros.EspesorTablon, espB = _parametros.EspesorBarrote;
                // The nail crosses the ring and at most 85% of the stave, and is never longer than
                // ClavoLargo.
                double largo = Math.Min(_parametros.ClavoLargo, espB + esp * 0.85);
                if (largo <= 0.0001) return;
                // Nails sit at mid-height of the ring.
                double z = zTope - _parametros.AlturaBarrote / 2d;
                ElementId material = _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;
                foreach (var tramo in curvo.Duelas)
                {
                    double s = tramo.Centro;
                    // Only staves whose centre lies on a ring run, with a margin of two nail
                    // diameters, get a nail.
                    if (!curvo.Barrotes.Any(b => b.Contiene(s, diam * 2))) continue;
                    // The nail starts at the ring's outer face and is driven back along the
                    // negated normal toward the staves.
                    var c = curvo.En(s, esp + espB);
                    var nrm = curvo.Normal(s);
                    EncofradoUtils.AgregarClavos(_writer,
                        new[] { new XYZ(c.X, c.Y, z) }, new XYZ(-nrm.X, -nrm.Y, 0), largo, _parametros.ClavoVuelo,
                        diam, material, "Clavo Duela");
                }
            }
            catch (Exception ex) { LogMsg("Clavos duela↔anillo: " + ex.Message, EncofradoUtils.LogLevel.Warning); }
        }

        /// <summary>
        /// Puntales inclinados en una cara (rectangular o tangente de
        /// circular): se ubican donde manda el plan común de yugos
        /// (<paramref name="ubicar"/>); cada fila apoya bajo un nivel de
        /// barrotes y, con terreno, cada puntal lleva su estaca.
        /// </summary>
        private void CrearPuntalesEnCara(CaraColumna cara, double zBase, List<double> nivelesApoyo,
                                          double espBarrote, double alturaColumna,
                                          Func<double, IReadOnlyList<double>> ubicar)
        {
            XYZ normal = cara.Normal;
            XYZ dir = cara.Direccion;
            double anchoPuntal = _parametros.AnchoPuntal;
            double alturaPuntal = _parametros.AlturaPuntal;

            // IniciarEnBarrote is 1-based from the lowest support; -1, 0 or a number above the
            // count means the top level. Example: with 5 levels, 3 gives index 2.
            int iniciar = _parametros.IniciarEnBarrote;
            int idxInicio = (iniciar == -1 || iniciar == 0 || iniciar > nivelesApoyo.Count)
                ? nivelesApoyo.Count - 1 : Math.Min(iniciar - 1, nivelesApoyo.Count - 1);
            // Rows are FilasPuntales, or automatic from the range height when that is 0 or less;
            // they never exceed the levels at or below the start level.
            int numCotas = _parametros.FilasPuntales > 0
                ? _parametros.FilasPuntales : FilasPuntalesAuto(alturaColumna);
            numCotas = Math.Max(1, Math.Min(numCotas, idxInicio + 1));
            var levelsIdx = new List<int>();
            // Rows are spread evenly from idxInicio down to index 0, so the first entry is the
            // highest support. Math.Round rounds halves to even: idxInicio 5 with 3 rows gives 5,
            // 3, 0. Duplicates caused by rounding are dropped.
            for (int k = 0; k < numCotas; k++)
            {
                int denom = Math.Max(1, numCotas - 1);
                int idx = idxInicio - (int)Math.Round((double)k * idxInicio / denom);
                idx = Math.Max(0, Math.Min(nivelesApoyo.Count - 1, idx));
                if (!levelsIdx.Contains(idx)) levelsIdx.Add(idx);
            }
            // Los puntales arrancan por fuera del tablón y del barrote.
            XYZ lineaBase = cara.LineaBase.GetEndPoint(0) + normal * (_parametros.EspesorTablon + espBarrote);
            // Desplazamiento horizontal del pie: el indicado o, si no hay,
            // el que da una inclinación de 30° desde el apoyo más alto.
            double cotaBase = zBase + _parametros.OffsetBasePuntal;
            // Highest support used, since levelsIdx starts at the top.
            double cotaApoyoMasArriba = nivelesApoyo[levelsIdx[0]];
            // Foot offset: DesplazamientoH when given, otherwise the rise from the strut base to
            // the highest support times COT_PUNTAL. Example: a support 8 ft above the base gives 8
            // × 0.5774 ≈ 4.62 ft.
            double fm = _parametros.DesplazamientoH > 0.0001
                ? _parametros.DesplazamientoH : Math.Max(0, cotaApoyoMasArriba - cotaBase) * COT_PUNTAL;
            int numNiveles = levelsIdx.Count;
            // Stakes need ground at this range's base and a non-zero sum of the two stake offsets.
            bool hayEstaca = _hayTerreno &&
                _parametros.OffsetInfEstaca + _parametros.OffsetSupEstaca > 0.0001;
            // The plan gets the full reach from the face outward (foot offset plus any stake
            // length) to place the struts.
            var posiciones = ubicar(fm + (hayEstaca ? _parametros.LargoEstaca : 0));

            foreach (double pos in posiciones)
            {
                XYZ posCentro = lineaBase + dir * pos;
                // ni walks the rows from the highest support down, while idxNivel counts the other
                // way. Feet stack one strut height apart at the same offset: the strut to the
                // highest support stands highest. Example: 3 rows of 2 in struts put feet at the
                // base + 0.333, + 0.167 and + 0 ft.
                for (int ni = 0; ni < numNiveles; ni++)
                {
                    int idxNivel = numNiveles - 1 - ni;
                    double zTopePuntal = cotaBase + idxNivel * alturaPuntal;
                    double zHasta = nivelesApoyo[levelsIdx[ni]];
                    // A support that is not above its strut's foot level gets no strut.
                    if (zHasta <= zTopePuntal + 0.0001) continue;
                    XYZ baseMasArriba = new XYZ(posCentro.X, posCentro.Y, zHasta);
                    XYZ bTopeIni = baseMasArriba - dir * (anchoPuntal / 2);
                    XYZ bTopeFin = baseMasArriba + dir * (anchoPuntal / 2);
                    XYZ bBaseBarrote = new XYZ(bTopeFin.X + normal.X * fm, bTopeFin.Y + normal.Y * fm, zTopePuntal);
                    XYZ bBaseBarroteIni = new XYZ(bTopeIni.X + normal.X * fm, bTopeIni.Y + normal.Y * fm, zTopePuntal);
                    // The slanted distance from top to foot is recorded as the strut's length.
                    double sesgo = bTopeIni.DistanceTo(bBaseBarroteIni);
                    Solid puntal = EncofradoUtils.CrearPrismaOblicuo(bTopeIni, bTopeFin, bBaseBarrote, bBaseBarroteIni, XYZ.BasisZ, alturaPuntal, _materialId);
                    _writer.Crear(puntal, PiezaEncofrado.Puntal,
                                  dims: DimensionesPieza.De(anchoPuntal, alturaPuntal, sesgo));
                    if (_parametros.ColocarHerrajes)
                        ClavarPuntal(bTopeIni, bTopeFin, bBaseBarrote, bBaseBarroteIni, dir, normal, alturaPuntal, hayEstaca);
                }

                // One stake per strut position, not per row; its size comes from the offsets and
                // from the stacked strut height numNiveles × alturaPuntal.
                if (hayEstaca)
                {
                    // Estaca hincada al pie del puntal.
                    var est = EstacaHincada.Calcular(_parametros.OffsetInfEstaca, anchoPuntal, anchoPuntal,
                                                     _parametros.OffsetSupEstaca, numNiveles * alturaPuntal);
                    double cotaCabezaEstaca = cotaBase + est.CotaBaseCuerpo;
                    double alturaCabeza = est.AlturaCuerpo;
                    // A stake with no body height is skipped; continue moves to the next position
                    // because the stake is the last step for this one.
                    if (alturaCabeza <= 0.0001) continue;
                    // The stake starts at the feet's horizontal offset and extends outward by
                    // LargoEstaca along the normal.
                    XYZ baseMasArribaEst = new XYZ(posCentro.X + normal.X * fm, posCentro.Y + normal.Y * fm, cotaCabezaEstaca);
                    XYZ p1 = baseMasArribaEst - dir * (anchoPuntal / 2);
                    XYZ p2 = baseMasArribaEst + dir * (anchoPuntal / 2);
                    XYZ p3 = p2 + normal * _parametros.LargoEstaca;
                    XYZ p4 = p1 + normal * _parametros.LargoEstaca;
                    Solid estacaSolid = EncofradoUtils.CrearEstacaConPunta(p1, p2, p3, p4, alturaCabeza, est.Punta, _materialId);
                    _writer.Crear(estacaSolid, PiezaEncofrado.Estaca, "Estaca",
                                  dims: DimensionesPieza.De(anchoPuntal, _parametros.LargoEstaca, est.LargoTotal));
                }
            }
        }

        /// <summary>
        /// Clava los tablones del forro al barrote: un clavo por tablón,
        /// solo donde hay barrote y tablón.
        /// </summary>
        private void ClavarTablonesAlBarrote(int indice, CaraColumna cara, double zBarrote,
                                              double altBarrote, double espBarrote)
        {
            // Returns without nails when the nail diameter or the capped length is near zero.
            try
            {
                double diam = _parametros.ClavoDiam;
                if (diam <= 0.0001) return;
                double esp = _parametros.EspesorTablon;
                // El clavo atraviesa el barrote y entra en el tablón sin pasarlo.
                double largo = Math.Min(_parametros.ClavoLargo, espBarrote + esp * 0.85);
                if (largo <= 0.0001) return;
                double ancho = Math.Max(_parametros.AnchoTablon, 0.05);
                // Nail positions are the centres of numT equal shares of the whole face, with numT
                // = round(length ÷ board width), kept between 1 and 20. Example: a 2 ft face with
                // 8 in boards gives 3 nails at 0.333, 1 and 1.667 ft.
                int numT = Math.Max(1, (int)Math.Round(cara.Longitud / ancho));
                numT = Math.Min(numT, 20);
                XYZ dir = cara.Direccion, normal = cara.Normal;
                // Nails start at the bar's outer face, at mid-height of the bar, and are driven
                // inward along the negated normal.
                XYZ inicio = cara.LineaBase.GetEndPoint(0) + normal * (esp + espBarrote);
                double z = zBarrote - altBarrote / 2;
                double margen = diam * 2;
                var puntos = new List<XYZ>(numT);
                for (int ti = 0; ti < numT; ti++)
                {
                    double s = (ti + 0.5) / numT * cara.Longitud;
                    // A position is kept only where a bar run and, when boards are modelled, a
                    // board run cover it with a margin of two diameters.
                    bool sobreBarrote = _plan.Barrotes(indice).Any(t => t.Contiene(s, margen));
                    bool sobreTablon = !_parametros.ModelarTablones
                        || _plan.Tablones(indice).Any(t => t.Contiene(s, margen));
                    if (!sobreBarrote || !sobreTablon) continue;
                    XYZ c = inicio + dir * s;
                    puntos.Add(new XYZ(c.X, c.Y, z));
                }
                if (puntos.Count == 0) return;
                ElementId material = _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;
                EncofradoUtils.AgregarClavos(_writer, puntos, normal.Negate(),
                    largo, _parametros.ClavoVuelo, diam, material, "Clavo Forro");
            }
            catch (Exception ex) { LogMsg("Clavos tablón↔barrote: " + ex.Message, EncofradoUtils.LogLevel.Warning); }
        }

        /// <summary>
        /// pu1 and pu2 are the strut's top corners at the bar; pu3 and pu4 are its foot corners.
        /// The nails sit at half the strut's height above them.
        /// </summary>
        private void ClavarPuntal(XYZ pu1, XYZ pu2, XYZ pu3, XYZ pu4, XYZ dir, XYZ normal,
                                   double alturaPuntal, bool hayEstaca)
        {
            try
            {
                double diam = _parametros.ClavoDiam;
                double largo = _parametros.ClavoLargo;
                if (diam <= 0.0001 || largo <= 0.0001) return;
                ElementId material = _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;
                double vuelo = _parametros.ClavoVuelo;
                XYZ mid = XYZ.BasisZ * (alturaPuntal * 0.5);
                // Dos clavos a ambos lados del puntal en la cabeza.
                double off = _parametros.AnchoPuntal * 0.5 + diam * 2.4;
                // Largo limitado a barrote más casi todo el tablón.
                double largoCor = Math.Min(largo, _parametros.EspesorBarrote + _parametros.EspesorTablon * 0.85);
                // The head nails go just outside each side of the strut, half its width plus 2.4
                // diameters from its centre, and are driven toward the bars.
                XYZ ucMid = ((pu1 + pu2) * 0.5) + mid;
                var puntosCabeza = new[] { ucMid - dir * off, ucMid + dir * off };
                EncofradoUtils.AgregarClavos(_writer, puntosCabeza, normal.Negate(),
                    largoCor, vuelo, diam, material, "Clavo Cabeza");

                // Foot nails exist only when a stake was placed for this strut.
                if (!hayEstaca) return;
                // Dos clavos en el pie, hacia la estaca.
                double offP = Math.Max(_parametros.AnchoPuntal * 0.25, diam * 3);
                double largoP = Math.Min(largo, Math.Max(_parametros.LargoEstaca * 0.85, diam * 6));
                XYZ usMid = ((pu3 + pu4) * 0.5) + mid;
                var puntosPie = new[] { usMid - dir * offP, usMid + dir * offP };
                EncofradoUtils.AgregarClavos(_writer, puntosPie, normal,
                    largoP, vuelo, diam, material, "Clavo Pie");
            }
            catch (Exception ex) { LogMsg("Clavos del puntal: " + ex.Message, EncofradoUtils.LogLevel.Warning); }
        }

        #endregion

        #region Validaciones

        /// <summary>Diseño ACI de presiones y espaciamiento por la altura de la
        /// columna más alta; la memoria se adjunta al resultado.</summary>
        private void AplicarDisenoACI()
        {
            try
            {
                // The tallest selected column sets the design for all columns and ranges; its full
                // bounding-box height is used, not a free range.
                double h = AlturaColumnaGobernanteFt();
                // With no usable height the design is skipped and the configured spacing stays.
                if (h <= 0.0001) return;
                var sal = PuenteDisenoEncofrado.Columna(new EntradaDisenoColumna
                {
                    AlturaFt = h, EspesorForroFt = _parametros.EspesorTablon, RelacionDeflexion = 360.0,
                    VelocidadVaciadoMH = _parametros.VelocidadVaciadoMH,
                    TemperaturaC = _parametros.TemperaturaC, DensidadKgM3 = _parametros.DensidadKgM3
                });
                // The design memory is attached on every successful design, whether or not its
                // spacing is applied.
                _writer.AdjuntarMemoria(sal.Memoria);
                // The bar spacing is replaced only in ACI mode and only by a positive result; the
                // yoke levels of every column then use it.
                if (_parametros.UsarCalculoACI && sal.SepBarrotesFt > 0.0001)
                {
                    _parametros.EspaciadoBarrotes = sal.SepBarrotesFt;
                    LogMsg($"Modo cálculo ACI: barrotes@{sal.SepBarrotesFt:F2}ft, p={sal.PresionKPa:F1}kPa");
                }
            }
            catch (Exception ex) { LogMsg("Diseño ACI omitido: " + ex.Message, EncofradoUtils.LogLevel.Warning); }
        }

        private double AlturaColumnaGobernanteFt()
        {
            // Heights come from bounding boxes, transformed for linked columns; a failing column
            // is logged and skipped, and 0 is returned when none is usable.
            double max = 0d;
            foreach (var c in _columnContexts)
            {
                if (c?.Element == null) continue;
                try
                {
                    BoundingBoxXYZ bb = c.Element.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (c.IsLinked) bb = c.TransformBBox(bb);
                    double h = bb.Max.Z - bb.Min.Z;
                    if (h > max) max = h;
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoColumnaEventHandler.AlturaColumnaGobernanteFt", ex);
                }
            }
            return max;
        }

        private bool ValidarDatos()
        {
            // A missing document is only logged; missing columns or parameters show a dialog to
            // the user.
            if (_document == null) { LogMsg("Document es null", EncofradoUtils.LogLevel.Error); return false; }
            if (_columnContexts == null || !_columnContexts.Any())
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Warning"), MelmeBex.Localization.Lang.Get("Encofra_SelectAtLeastOne"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return false;
            }
            if (_parametros == null)
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Warning"), MelmeBex.Localization.Lang.Get("Encofra_IncompleteParams"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return false;
            }
            return true;
        }

        #endregion

        #region Logging

        private void LogMsg(string mensaje, EncofradoUtils.LogLevel nivel = EncofradoUtils.LogLevel.Info) => EncofradoUtils.Log(LOG_PREFIX, mensaje, nivel);

        #endregion

        #region Clase ParametrosColumna

        /// <summary>
        /// Extrae parámetros del diccionario y los convierte a unidades internas.
        /// </summary>
        public class ParametrosColumna
        {
            /// <summary>
            /// When true, AplicarDisenoACI may overwrite EspaciadoBarrotes with the designed
            /// spacing.
            /// </summary>
            public bool UsarCalculoACI { get; set; }
            /// <summary>Velocidad de vaciado (m/h) para la presión ACI 347.</summary>
            public double VelocidadVaciadoMH { get; set; } = 2.0;
            public double TemperaturaC { get; set; } = 20.0;
            public double DensidadKgM3 { get; set; } = 2400d;
            /// <summary>
            /// The three modelling switches default to true when their keys are absent.
            /// </summary>
            public bool ModelarTablones { get; set; }
            public bool ModelarBarrotes { get; set; }
            public bool ModelarPuntales { get; set; }
            /// <summary>
            /// After FromDictionary every length is in feet: board, bar, strut and stake sizes
            /// arrive in inches (÷12), offsets and spacing in metres (×3.2808), and keys ending in
            /// Cm in centimetres.
            /// </summary>
            public double EspesorTablon { get; set; }
            public double AnchoTablon { get; set; }
            public double EspesorBarrote { get; set; }
            public double AlturaBarrote { get; set; }
            public double OffsetInicioFin { get; set; }
            public double EspaciadoBarrotes { get; set; }
            public double OffsetBase { get; set; }
            public double AnchoPuntal { get; set; }
            public double AlturaPuntal { get; set; }
            /// <summary>
            /// 1-based support level where struts start; -1 or 0 means the top level.
            /// </summary>
            public int IniciarEnBarrote { get; set; }
            public double DesplazamientoH { get; set; }
            public double OffsetBasePuntal { get; set; }
            public double LargoEstaca { get; set; }
            public double OffsetInfEstaca { get; set; }
            public double OffsetSupEstaca { get; set; }
            public bool ColocarHerrajes { get; set; }
            public double EsparragoDiam { get; set; }
            public double ClavoDiam { get; set; }
            public double ClavoLargo { get; set; }
            public double ClavoVuelo { get; set; }
            public bool EsparragoRoscado { get; set; }
            public double RanuraExt { get; set; }
            public double RanuraBorde { get; set; }
            public double VueloEsparrago { get; set; }
            public double LargoEsparrago { get; set; }
            /// <summary>
            /// 0 or less means automatic: one row per started metre of height, from 2 to 4.
            /// </summary>
            public int FilasPuntales { get; set; }

            public static ParametrosColumna FromDictionary(Dictionary<string, object> dict)
            {
                var inv = CultureInfo.InvariantCulture;
                // Required keys: the dictionary indexer throws when one is missing, and values are
                // converted with the invariant culture.
                double ReadDouble(string k) => Convert.ToDouble(dict[k], inv);
                // A missing flag reads as false; ReadBool instead uses its default.
                bool ReadFlag(string k) => dict.ContainsKey(k) && Convert.ToBoolean(dict[k]);
                bool ReadBool(string k, bool def) => dict.ContainsKey(k) ? Convert.ToBoolean(dict[k]) : def;
                double ReadDoubleOr(string k, double def = 0.0) => dict.ContainsKey(k) ? ReadDouble(k) : def;
                // Zero or negative values fall back to the default. Example: an EsparragoDiam of 0
                // falls back to PernoDiam, then to 0.625 in (0.0521 ft).
                double ReadPositive(string k, double def) { double v = ReadDoubleOr(k, def); return v > 0 ? v : def; }
                return new ParametrosColumna
                {
                    UsarCalculoACI     = ReadFlag("UsarCalculoACI"),
                    VelocidadVaciadoMH = ReadDoubleOr("VelocidadVaciadoMH", 2.0),
                    TemperaturaC       = ReadDoubleOr("TemperaturaC", 20.0),
                    DensidadKgM3       = ReadDoubleOr("DensidadKgM3", 2400d),
                    ModelarTablones    = ReadBool("ModelarTablones", true),
                    ModelarBarrotes    = ReadBool("ModelarBarrotes", true),
                    ModelarPuntales    = ReadBool("ModelarPuntales", true),
                    EspesorTablon     = ReadDouble("EspesorTablon") / 12.0,
                    AnchoTablon       = ReadDouble("AnchoTablon") / 12.0,
                    EspesorBarrote    = ReadDouble("EspesorBarrote") / 12.0,
                    AlturaBarrote     = ReadDouble("AlturaBarrote") / 12.0,
                    OffsetInicioFin   = ReadDouble("OffsetInicioFin") * 3.280839895013123,
                    EspaciadoBarrotes = ReadDouble("EspaciadoBarrotes") * 3.280839895013123,
                    OffsetBase        = ReadDouble("OffsetBase") * 3.280839895013123,
                    AnchoPuntal       = ReadDouble("AnchoPuntal") / 12.0,
                    AlturaPuntal      = ReadDouble("AlturaPuntal") / 12.0,
                    IniciarEnBarrote  = Convert.ToInt32(dict["IniciarEnBarrote"], inv),
                    DesplazamientoH   = ReadDouble("DesplazamientoH") * 3.280839895013123,
                    OffsetBasePuntal  = ReadDouble("OffsetBasePuntal") * 3.280839895013123,
                    LargoEstaca       = ReadDouble("LargoEstaca") / 12.0,
                    OffsetInfEstaca   = ReadDouble("OffsetInfEstaca") * 3.280839895013123,
                    OffsetSupEstaca   = ReadDouble("OffsetSupEstaca") * 3.280839895013123,
                    FilasPuntales     = (int)ReadDoubleOr("FilasPuntales", 0),
                    // Acepta la llave compartida y la antigua.
                    ColocarHerrajes   = ReadFlag("ColocarHardwarePuntal") || ReadFlag("ColocarPernos"),
                    // Los campos PernoDiam/PernoLargo quedan como respaldo.
                    EsparragoDiam     = ReadPositive("EsparragoDiam", ReadPositive("PernoDiam", 0.625)) / 12.0,
                    ClavoDiam         = ReadPositive("ClavoDiam", 0.135) / 12.0,
                    ClavoLargo        = ReadPositive("ClavoLargo", 3.0) / 12.0,
                    ClavoVuelo = ReadPositive("ClavoVueloCm", 1.0) / 100.0 * 3.280839895013123,
                    EsparragoRoscado  = ReadBool("EsparragoRoscado", true),
                    RanuraExt         = ReadDoubleOr("RanuraExtCm", 3.0) / 100.0 * 3.280839895013123,
                    RanuraBorde       = ReadDoubleOr("RanuraBordeCm", 0.5) / 100.0 * 3.280839895013123,
                    VueloEsparrago    = ReadPositive("VueloEsparragoCm", 5.0) / 100.0 * 3.280839895013123,
                    LargoEsparrago    = ReadDoubleOr("PernoLargo") / 12.0,
                };
            }
        }

        /// <summary>
        /// A straight face at the range base: positions along it are measured from the start of
        /// LineaBase along Direccion, and boards, bars and struts are stacked outward along Normal.
        /// EsGrupoParalelo1 picks group A levels and subtype.
        /// </summary>
        private class CaraColumna
        {
            public Line LineaBase { get; set; }
            public XYZ Normal { get; set; }
            public XYZ Direccion { get; set; }
            public double Longitud { get; set; }
            public bool EsGrupoParalelo1 { get; set; }
        }

        #endregion
    }
}
