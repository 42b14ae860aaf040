/*
 * Gathers the bottom (positive) bars already modelled around the slab and decides whether this
 * slab's positive bars should run on into adjacent coplanar slabs. ReadSlabRebars runs from the
 * constructor. It fills the list of model bars, the subset of foreign parallel bars that overlap
 * this slab's contours, and a joist phase derived from them. EvaluateContinuity later samples nine
 * lateral lines, finds the neighbour beyond each joist end with FindNeighbourAt, and records the
 * orientation of each coplanar neighbour. PlanBarForJoist uses ExtendToNeighbourEdge to hop
 * through neighbours, with CanContinueNeighbour as the guard, and plans one extended positive bar.
 * Results per neighbour are cached by element id, and accepted or offset neighbour bars accumulate
 * in shared sets.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Annotations;
using App.BrickEdges;
using App.Resources;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        // ----------------- parámetros y estado -----------------
        private List<SupportPoint> _apoyos = new List<SupportPoint>();
        /// <summary>
        /// Neighbour slabs from CollectNeighborSlabs, replaced on every EvaluateContinuity call and
        /// searched by FindNeighbourAt.
        /// </summary>
        private List<NeighborBar> _vecinas = new List<NeighborBar>();
        private List<(XYZ, XYZ)> _compartidasExistentes = new List<(XYZ, XYZ)>();
        private readonly List<(ElementId, XYZ, XYZ)> _barrasPedidas = new List<(ElementId, XYZ, XYZ)>();
        private readonly Dictionary<double, List<ApoyoEnVigueta>> _crucesPorVigueta = new Dictionary<double, List<ApoyoEnVigueta>>();
        private readonly HashSet<ApoyoEnVigueta> _rasantes = new HashSet<ApoyoEnVigueta>();
        private readonly List<BreakPoint> _quiebres = new List<BreakPoint>();
        /// <summary>
        /// Every bar kept by ReadSlabRebars (other host, matching mark, near the bottom face,
        /// non-vertical), both parallel and crossing.
        /// </summary>
        private List<PositiveBar> _positivosEnModelo = new List<PositiveBar>();
        /// <summary>
        /// Subset of _positivosEnModelo: parallel bars whose summed overlap with this slab's
        /// contours exceeds 0.3.
        /// </summary>
        private List<PositiveBar> _positivosAjenos = new List<PositiveBar>();
        /// <summary>
        /// GetNeighbourDirection results keyed by neighbour id, so each neighbour is classified
        /// once per layout.
        /// </summary>
        private readonly Dictionary<long, SentidoVecina> _sentidoDe = new Dictionary<long, SentidoVecina>();
        /// <summary>
        /// HasForeignContinuity results keyed by neighbour id.
        /// </summary>
        private readonly Dictionary<long, bool> _continuoAjenoEn = new Dictionary<long, bool>();
        /// <summary>
        /// Ids of aligned bars found on neighbours that CanContinueNeighbour let a joist continue
        /// into.
        /// </summary>
        private readonly HashSet<ElementId> _aReemplazar = new HashSet<ElementId>();
        /// <summary>
        /// Neighbour ids that carry bars, none of which lies within the lateral clearance of the
        /// joist; continuity stops at these.
        /// </summary>
        private readonly HashSet<long> _vecinasDesfasadas = new HashSet<long>();
        /// <summary>
        /// Warning texts, such as the count of crossing foreign bars added by ReadSlabRebars.
        /// </summary>
        private readonly List<string> _avisosAcero = new List<string>();
        private readonly Dictionary<string, (FamilySymbol, double)> _cortes = new Dictionary<string, (FamilySymbol, double)>();
        private readonly Dictionary<PiezaAligerante, string> _corteDe = new Dictionary<PiezaAligerante, string>();
        private readonly Dictionary<string, FamilyPlacer> _colocadoresCorte = new Dictionary<string, FamilyPlacer>();
        private readonly HashSet<PiezaAligerante> _sinLugar = new HashSet<PiezaAligerante>();
        private readonly List<ElementId> _placedBricks = new List<ElementId>();
        private readonly Dictionary<ElementId, PiezaAligerante> _piezaDe = new Dictionary<ElementId, PiezaAligerante>();
        private List<ElementId> _placedRebars = new List<ElementId>();
        private Dictionary<double, RebarBarType> _rebarTypeCache = new Dictionary<double, RebarBarType>();
        private readonly List<IReadOnlyList<(double, double)>> _contornos = new List<IReadOnlyList<(double, double)>>();
        private XYZ _slabNormal = XYZ.BasisZ;
        private bool _rebarFirstAttemptLogged = false;
        /// <summary>
        /// Plan joist direction and its perpendicular, used by every projection and contour slice
        /// in this file.
        /// </summary>
        private XYZ _direccion = XYZ.BasisX;
        private XYZ _transversal = XYZ.BasisY;
        private string _direccionTexto = StringTable.DecodedString195();
        private double _minAncho = 0.16404199475065617;
        private double _minLargo = 0.16404199475065617;
        private Action<int, int, string> _progressCallback = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UIApplication _hiddenUiApplication = null;
        private List<Solid> _obstacleSolidsCache = new List<Solid>();
        private List<BoundingBoxXYZ> _obstacleBoundsCache = new List<BoundingBoxXYZ>();
        private List<bool> _obstacleEstructural = new List<bool>();
        private readonly List<(double, List<(double, double)>, double, double)> _tramosConDados = new List<(double, List<(double, double)>, double, double)>();
        private readonly List<(double, double, double)> _temperaturasConDados = new List<(double, double, double)>();
        private readonly Dictionary<string, BrickVariant> _variantes = new Dictionary<string, BrickVariant>();
        private XYZ _medidasFamilia = XYZ.Zero;
        private bool _familiaEnX = true;

        /// <summary>
        /// The order matters: ReadSlabRebars builds its search box from _worldBounds and reads
        /// _contornos, _direccion and _transversal, so the transform, outline and direction steps
        /// must run first. A null doc, slab or bounds throws ArgumentNullException.
        /// </summary>
        private BrickLayout(Document doc, Element slab, BoundingBoxXYZ bounds, DirectionSettings direccion)
        {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
            _slab = slab ?? throw new ArgumentNullException(StringTable.GetString5265());
            _bounds = bounds ?? throw new ArgumentNullException(StringTable.GetString5266());
            _params = new SlabRebarSettings { DireccionViguetas = direccion };
            _tipo = null;
            _writer = null;
            _warningSwallower = new FailureHandler();
            _worldBounds = TransformBoundingBox(_bounds);
            ResolveLevel();
            ComputeSlabOutline();
            ComputeJoistDirection();
            ReadSlabRebars();
        }

        // ========== CONTINUIDAD CON LOSAS VECINAS ==========
        /// <summary>Recorre los extremos de las viguetas y decide si el positivo ha de continuar en las losas vecinas.</summary>
        private ContinuityOptions EvaluateContinuity()
        {
            // Obstacles are collected again on each call with MARGEN_VECINAS, and
            // GetNeighbourDirection later filters them as support edges.
            _apoyos = CollectObstacles(MARGEN_VECINAS);
            _vecinas = CollectNeighborSlabs();
            // Keyed by neighbour id, so a neighbour reached from several lines or from both ends
            // counts once.
            var sentidos = new Dictionary<long, SentidoVecina>();
            // The extents of the contours along the transversal and joist axes bound the sampling
            // lines and slices.
            var (transMin, transMax) = MallaAligerante.Extension(_contornos, (_transversal.X, _transversal.Y));
            var (dirMin, dirMax) = MallaAligerante.Extension(_contornos, (_direccion.X, _direccion.Y));
            for (int h = 0; h < 9; h++)
            {
                // Midpoints of nine equal bands, never the outer edges. For example, transMin 0
                // and transMax 9 give laterals 0.5, 1.5 … 8.5.
                double lateral = transMin + (transMax - transMin) * (h + 0.5) / 9.0;
                // Each interval is a stretch of slab along the joist direction at this lateral. A
                // line crossing a hole yields several intervals.
                foreach (var (desde, hasta) in SliceContoursForPlane(_direccion, _transversal, lateral, dirMin, dirMax))
                {
                    // Slice ends are in feet and are converted to meters. The start looks backward
                    // (lado -1) and the end looks forward (lado 1).
                    foreach (var (extremo, lado) in new[] { (desde * FEET_TO_METERS, -1), (hasta * FEET_TO_METERS, 1) })
                    {
                        var encontrada = FindNeighbourAt(lateral, extremo, lado);
                        if (!encontrada.HasValue)
                        {
                            continue;
                        }
                        var (vecina, posicion) = encontrada.Value;
                        // Only neighbours whose top matches within APOYO_BAJO_LADRILLO and whose
                        // normal is close to this slab's are recorded.
                        if (IsNeighbourCoplanar(vecina, PointAlongJoist(posicion * METERS_TO_FEET, lateral)))
                            sentidos[ModelExtensions.ElementIdToLong(vecina.Id)] = GetNeighbourDirection(vecina);
                    }
                }
            }
            // Sugerir receives whether foreign parallel bars exist, plus the gathered
            // orientations. Its verdict and reason are logged and returned.
            var (continuo, motivo) = ContinuidadPositivo.Sugerir(_positivosAjenos.Count > 0, sentidos.Values);
            Logger2.LogInfo(string.Format(StringTable.GetString5267(), continuo ? StringTable.GetString5269() : StringTable.GetString5268(), ContinuidadPositivo.Texto(motivo), sentidos.Count)
                + string.Format(StringTable.GetString5270(), _positivosAjenos.Count));
            return new ContinuityOptions { Continuo = continuo, Motivo = motivo };
        }

        /// <summary>Lee las barras positivas ya modeladas alrededor de la losa y separa las ajenas que la recorren.</summary>
        private void ReadSlabRebars()
        {
            // Reset so that repeated calls do not accumulate earlier results; _faseVigueta stays
            // null unless foreign parallel bars are found.
            _positivosEnModelo = new List<PositiveBar>();
            _positivosAjenos = new List<PositiveBar>();
            _faseVigueta = null;
            _cruzadasAjenas = 0;
            // The box grows by margen horizontally and by 0.5 vertically, in Revit internal feet.
            double margen = 49.212598425196845;
            var caja = new Outline(
                new XYZ(_worldBounds.Min.X - margen, _worldBounds.Min.Y - margen, _worldBounds.Min.Z - 0.5),
                new XYZ(_worldBounds.Max.X + margen, _worldBounds.Max.Y + margen, _worldBounds.Max.Z + 0.5));
            foreach (Rebar barra in new FilteredElementCollector(_doc).OfClass(typeof(Rebar)).WherePasses(new BoundingBoxIntersectsFilter(caja)))
            {
                // Bars hosted by this slab are skipped; only bars of other hosts are considered.
                if (barra.GetHostId() == _slab.Id)
                {
                    continue;
                }
                // Only bars with the expected mark are kept. A missing mark is replaced by a fixed
                // default before the comparison.
                if ((barra.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? StringTable.DecodedString195()) != StringTable.GetString5247())
                {
                    continue;
                }
                Line eje;
                try
                {
                    // Takes the straight centerline segment ranked first by the DelegateCache key
                    // in descending order; arcs are ignored.
                    eje = barra.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0)
                        .OfType<Line>()
                        .OrderByDescending(DelegateCache.Instance.GetLineLengthAlt2)
                        .FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // A bar whose geometry throws is logged at debug level and skipped, so one bad
                    // bar does not stop the scan.
                    Logger2.LogDebug(string.Format(StringTable.GetString5246(), ModelExtensions.ElementIdToLong(barra.Id), ex.Message));
                    continue;
                }
                if (eje == null)
                {
                    continue;
                }
                XYZ p0 = eje.GetEndPoint(0);
                XYZ p1 = eje.GetEndPoint(1);
                XYZ medio = (p0 + p1) * 0.5;
                // Bottom face elevation is the top minus the thickness, and a bar is kept only
                // within half a thickness of it. For example, top 10 and thickness 1 give 9: a
                // midpoint Z of 9.3 is kept and 9.6 is dropped.
                double cotaInferior = SlabTopAt(medio.X, medio.Y) - _slabThickness;
                if (Math.Abs(medio.Z - cotaInferior) > _slabThickness / 2.0)
                {
                    continue;
                }
                // Plan vector of the bar; a vertical bar has almost no plan length and is dropped.
                var enPlanta = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0.0);
                if (enPlanta.GetLength() < 1e-06)
                {
                    continue;
                }
                // Endpoints are flattened to Z 0, so IsSegmentBlocked tests plan position only.
                // Paralela compares the plan vector with the joist direction at tolerance 0.02.
                var positivo = new PositiveBar
                {
                    Id = barra.Id,
                    Anfitrion = barra.GetHostId(),
                    StartPoint = new XYZ(p0.X, p0.Y, 0.0),
                    EndPoint = new XYZ(p1.X, p1.Y, 0.0),
                    Paralela = ContinuidadPositivo.Paralelas((enPlanta.X, enPlanta.Y), (_direccion.X, _direccion.Y), 0.02)
                };
                if (positivo.Paralela)
                {
                    // Only parallel bars get a lateral and a range along the joist in meters, with
                    // Start <= End whatever way the bar was drawn.
                    positivo.Lateral = ProjectOnTransversal(medio);
                    double t0 = ProjectOnDirection(p0) * FEET_TO_METERS;
                    double t1 = ProjectOnDirection(p1) * FEET_TO_METERS;
                    positivo.Start = Math.Min(t0, t1);
                    positivo.End = Math.Max(t0, t1);
                }
                _positivosEnModelo.Add(positivo);
            }
            foreach (PositiveBar positivo in _positivosEnModelo)
            {
                // Parallel bars overlapping this slab by more than 0.3 are foreign. Non-parallel
                // bars count as crossing when a sample point falls inside the contour.
                if (positivo.Paralela && SumSpanAcrossLoops(_contornos, positivo) > 0.3) _positivosAjenos.Add(positivo);
                else if (!positivo.Paralela && IsSegmentBlocked(positivo)) _cruzadasAjenas++;
            }
            if (_cruzadasAjenas > 0) _avisosAcero.Add(string.Format(StringTable.GetString5271(), _cruzadasAjenas) + StringTable.GetString5272());
            if (_positivosAjenos.Count == 0) return;
            // Joist pitch is brick width plus joist spacing, converted from meters to feet and
            // scaled by FactorAncho for the slab normal and direction.
            double paso = (_params.BrickWidth + _params.JoistSpacing) * METERS_TO_FEET
                * MallaAligerante.FactorAncho(ToVector3D(_slabNormal), (_direccion.X, _direccion.Y));
            // Fase derives the joist grid offset from the laterals of the foreign bars, using this
            // pitch and a tolerance in feet.
            _faseVigueta = ContinuidadPositivo.Fase(_positivosAjenos.Select(p => p.Lateral), paso, 0.06561679790026247);
            Logger2.LogInfo(string.Format(StringTable.GetString5273(), _positivosAjenos.Count)
                + string.Format(StringTable.GetString5274(), _faseVigueta * FEET_TO_METERS * 100.0, paso * FEET_TO_METERS * 100.0));
        }

        private double SumSpanAcrossLoops(IReadOnlyList<IReadOnlyList<(double, double)>> lazos, PositiveBar positivo)
        {
            // MeasureOverlap works on the bar held in point. Slices run along the bar's lateral,
            // extended one foot past each extent so end intervals are not clipped.
            var medida = new OverlapMeasure();
            medida.point = positivo;
            var (desde, hasta) = MallaAligerante.Extension(lazos, (_direccion.X, _direccion.Y));
            return SliceContours(lazos, _direccion, _transversal, medida.point.Lateral, desde - 1.0, hasta + 1.0).Sum(medida.MeasureOverlap);
        }

        private bool IsSegmentBlocked(PositiveBar positivo)
        {
            // Samples t = i/20 for i 1..19 (0.05 … 0.95) and excludes the endpoints, so a bar that
            // touches the contour only at an end is not counted.
            for (int i = 1; i < 20; i++)
            {
                XYZ punto = positivo.StartPoint + (positivo.EndPoint - positivo.StartPoint) * (i / 20.0);
                if (IsInsideContour(punto.X, punto.Y)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the lateral of the nearest foreign bar and the covered span clipped to [desde,
        /// hasta]. Returns null when no bar is near or the uncovered length exceeds 0.3.
        /// </summary>
        private (double, double, double)? TryGetFreeJoistSpan(double lateral, double desde, double hasta)
        {
            var filtro = new LateralFilter();
            filtro.constant = lateral;
            filtro.holgura = 0.13123359580052493;
            List<PositiveBar> cercanos = _positivosAjenos.Where(filtro.IsWithinClearance).ToList();
            if (cercanos.Count == 0) return null;
            // Unir merges ranges that touch within TOQUE_APOYO, so smaller gaps count as covered.
            List<(double, double)> cubiertos = ContinuidadPositivo.Unir(cercanos.Select(p => (p.Start, p.End)), TOQUE_APOYO);
            if (ContinuidadPositivo.Descubierto(cubiertos, desde, hasta) > 0.3)
            {
                Logger2.LogDebug(string.Format(StringTable.GetString5275(), filtro.constant * FEET_TO_METERS));
                return null;
            }
            double lateralPositivo = cercanos.OrderBy(filtro.LateralDistance).First().Lateral;
            // For example, desde 0 and hasta 6 with covered ranges (-1, 2) and (2, 7) give (0, 6).
            return (lateralPositivo,
                Math.Max(desde, cubiertos.Min(r => r.Item1)),
                Math.Min(hasta, cubiertos.Max(r => r.Item2)));
        }

        // ========== PLANIFICADOR MANUAL DE ACERO ==========
        /// <summary>Prolonga la vigueta por las losas vecinas y planifica su positivo; null si no se prolonga.</summary>
        private BarraAligerado? PlanBarForJoist(double lateral, ViguetaEnLosa vigueta, CriterioAceroAligerado criterio)
        {
            // Both ends are extended. If neither grows by at least 0.3, no bar is planned. For
            // example, Ini 2 and Fin 8 with results 1.9 and 8.1 give null, while a result of 8.5
            // plans a bar.
            double inicio = ExtendToNeighbourEdge(lateral, vigueta.Ini, -1);
            double fin = ExtendToNeighbourEdge(lateral, vigueta.Fin, 1);
            if (inicio > vigueta.Ini - 0.3 && fin < vigueta.Fin + 0.3) return null;
            var prolongada = new ViguetaEnLosa
            {
                Ini = inicio,
                Fin = fin,
                Apoyos = GetSupportsInRange(lateral, inicio * METERS_TO_FEET, fin * METERS_TO_FEET, false)
            };
            // Only the first Positivo bar of the plan is returned, or null if the plan has none.
            return AceroAligerado.Planificar(prolongada, criterio).De(TipoBarraAligerado.Positivo).FirstOrDefault();
        }

        private double ExtendToNeighbourEdge(double lateral, double extremo, int lado)
        {
            // visitadas ends the walk when neighbours lead back to one already crossed;
            // MAXIMO_DE_VECINAS caps the number of hops.
            var visitadas = new HashSet<long>();
            int saltos = 0;
            while (saltos < MAXIMO_DE_VECINAS)
            {
                var filtro = new PointInRangeFilter();
                var encontrada = FindNeighbourAt(lateral, extremo, lado);
                if (!encontrada.HasValue)
                {
                    break;
                }
                var (vecina, posicion) = encontrada.Value;
                // HashSet.Add returns false on a revisit.
                if (!visitadas.Add(ModelExtensions.ElementIdToLong(vecina.Id)) || !CanContinueNeighbour(vecina, lateral, posicion))
                {
                    break;
                }
                // Keeps only the neighbour slice interval that contains the probe point.
                filtro.value = posicion * METERS_TO_FEET;
                var (desde, hasta) = MallaAligerante.Extension(vecina.Lazos, (_direccion.X, _direccion.Y));
                List<(double, double)> tramos = SliceContours(vecina.Lazos, _direccion, _transversal, lateral, desde - 1.0, hasta + 1.0)
                    .Where(filtro.ContainsValue)
                    .ToList();
                if (tramos.Count == 0)
                {
                    break;
                }
                // Forward takes the far end (Item2) and backward takes Item1, converted to meters;
                // the next iteration probes past this new edge.
                extremo = (lado > 0 ? tramos[0].Item2 : tramos[0].Item1) * FEET_TO_METERS;
                saltos++;
            }
            // Returns the last edge reached, which is the original end when no neighbour is found.
            return extremo;
        }

        private (NeighborBar, double)? FindNeighbourAt(double lateral, double extremo, int lado)
        {
            var proximidad = new ProximityFilter();
            proximidad.owner = this;
            double borde = extremo;
            // Supports within one meter either side that span the end within 0.03 push the edge to
            // their far face, so the probe lands past a beam rather than on it. For example,
            // extremo 5.0, lado 1 and a support over 4.98–5.30 give borde 5.30 and posicion 5.50.
            foreach (ApoyoEnVigueta apoyo in GetSupportsInRange(lateral, (extremo - 1.0) * METERS_TO_FEET, (extremo + 1.0) * METERS_TO_FEET, true))
                if (apoyo.Ini <= extremo + 0.03 && apoyo.Fin >= extremo - 0.03)
                    borde = lado > 0 ? Math.Max(borde, apoyo.Fin) : Math.Min(borde, apoyo.Ini);
            double posicion = borde + lado * 0.2;
            proximidad.punto = PointAlongJoist(posicion * METERS_TO_FEET, lateral);
            proximidad.cota = SlabTopAt(proximidad.punto.X, proximidad.punto.Y);
            // Among the neighbours that pass IsNearPoint, the one whose elevation is closest to
            // this slab's top at the probe wins.
            NeighborBar vecina = _vecinas.Where(proximidad.IsNearPoint).OrderBy(proximidad.ElevationDifference).FirstOrDefault();
            if (vecina != null) return (vecina, posicion);
            return null;
        }

        private bool IsNeighbourCoplanar(NeighborBar vecina, XYZ punto)
        {
            if (Math.Abs(vecina.GetHeightAt(punto.X, punto.Y) - SlabTopAt(punto.X, punto.Y)) > APOYO_BAJO_LADRILLO) return false;
            // A neighbour without a normal passes on height alone.
            return vecina.Normal == null || vecina.Normal.DotProduct(_planoSupNormal) >= COSENO_COPLANAR;
        }

        private bool CanContinueNeighbour(NeighborBar vecina, double lateral, double posicion)
        {
            var filtro = new NeighborLateralFilter();
            filtro.vecina = vecina;
            filtro.constant = lateral;
            // The checks run in this order: coplanarity, foreign continuity, then orientation; any
            // failure rejects the neighbour before its bars are examined.
            if (!IsNeighbourCoplanar(filtro.vecina, PointAlongJoist(posicion * METERS_TO_FEET, filtro.constant))) return false;
            if (HasForeignContinuity(filtro.vecina)) return false;
            if (GetNeighbourDirection(filtro.vecina) == SentidoVecina.Otro) return false;
            List<PositiveBar> sobreVecina = _positivosEnModelo.Where(filtro.IsParallelOnNeighbor).ToList();
            // A neighbour with no parallel bars accepts continuity.
            if (sobreVecina.Count == 0) return true;
            filtro.holgura = 0.13123359580052493;
            List<PositiveBar> alineados = sobreVecina.Where(filtro.IsWithinNeighborClearance).ToList();
            // Bars exist but none is aligned with this lateral, so the neighbour is recorded as
            // offset and rejected.
            if (alineados.Count == 0)
            {
                _vecinasDesfasadas.Add(ModelExtensions.ElementIdToLong(filtro.vecina.Id));
                return false;
            }
            // Aligned bars are recorded and the neighbour is accepted.
            foreach (PositiveBar positivo in alineados) _aReemplazar.Add(positivo.Id);
            return true;
        }

        private bool HasForeignContinuity(NeighborBar vecina)
        {
            var filtro = new NeighborParallelFilter();
            filtro.vecina = vecina;
            filtro.layout = this;
            long clave = ModelExtensions.ElementIdToLong(filtro.vecina.Id);
            if (_continuoAjenoEn.TryGetValue(clave, out bool continuo)) return continuo;
            // True when some model bar passes IsFarParallel for this neighbour; the answer is
            // stored for later calls.
            continuo = _positivosEnModelo.Any(filtro.IsFarParallel);
            _continuoAjenoEn[clave] = continuo;
            return continuo;
        }

        /// <summary>Sentido de la planta de una vecina: paralela a la dirección o transversal. Se resuelve una sola vez.</summary>
        private SentidoVecina GetNeighbourDirection(NeighborBar vecina)
        {
            var filtro = new NeighborEdgeFilter();
            filtro.vecina = vecina;
            filtro.owner = this;
            long clave = ModelExtensions.ElementIdToLong(filtro.vecina.Id);
            // A cached orientation is returned without rescanning.
            if (_sentidoDe.TryGetValue(clave, out SentidoVecina sentido)) return sentido;
            List<PositiveBar> sobreVecina = _positivosEnModelo.Where(filtro.IsOnNeighbor).ToList();
            if (sobreVecina.Count > 0)
            {
                // One parallel bar on the neighbour makes it Paralela, even if its other bars are
                // transverse.
                sentido = sobreVecina.Any(p => p.Paralela) ? SentidoVecina.Igual : SentidoVecina.Otro;
            }
            else
            {
                // Without bars, orientation comes from rectangular supports inside the neighbour's
                // plan box, grown by one meter in feet.
                var caja = new BoundingBoxFilter();
                var extension = MallaAligerante.Extension(filtro.vecina.Lazos, (1.0, 0.0));
                caja.minX = extension.Item1;
                caja.maxX = extension.Item2;
                extension = MallaAligerante.Extension(filtro.vecina.Lazos, (0.0, 1.0));
                caja.minY = extension.Item1;
                caja.maxY = extension.Item2;
                caja.margin = METERS_TO_FEET;
                var bordes = _apoyos
                    .Where(DelegateCache.Instance.IsRectangular)
                    .Where(caja.IsInsideBox)
                    .Where(filtro.IsEdgeAboveNeighbor)
                    .Select(DelegateCache.Instance.GetEndpointsTuple);
                // PorApoyos derives a direction from the contours and support edges, and Sentido
                // compares it with the joist direction.
                sentido = ContinuidadPositivo.Sentido(ContinuidadPositivo.PorApoyos(filtro.vecina.Lazos, bordes), (_direccion.X, _direccion.Y));
            }
            _sentidoDe[clave] = sentido;
            return sentido;
        }
    }
}
