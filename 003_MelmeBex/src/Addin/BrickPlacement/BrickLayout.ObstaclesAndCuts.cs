/*
 * Fits the filler pieces of a grid into a slab and keeps the slab model in step with them.
 * PlaceBricks walks the grid and has TrimAgainstObstacles trim each piece against a structural
 * cache that is built once. It places the survivors and records their ids in _placedBricks and
 * _piezaDe. CutSlabWithBricks then cuts the slab with those instances, in batched transactions
 * with retries for the rejected ones. ClearBrickElements removes earlier pieces, cutting voids and
 * the slab's marked bars, and FindRebarBarType picks the closest bar type from a cache keyed
 * by millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;
using App.Resources;
using Annotations;

namespace Addin.BrickPlacement {
    public partial class BrickLayout {
        /// <summary>
        /// Comprueba la pieza contra la estructura que la rodea. Si atraviesa un
        /// obstáculo se recorta al mayor trozo libre que quepa a un lado; devuelve
        /// false si no queda ninguno.
        /// </summary>
        private bool TrimAgainstObstacles(PiezaAligerante pieza) {
            // Asegurar la cache antes del bucle.
            LoadObstacleCache();
            // With an empty cache there is nothing to collide with, so the piece is kept at its
            // full size.
            if (_obstacleSolidsCache.Count == 0) return true;   // sin estructura que respetar

            // Each pass rebuilds the solids from the piece's current S and T limits, so a trim
            // made in one pass is measured again in the next. The inner loop stops at the first
            // obstacle that forces a trim. If all six passes trim, the piece is kept with its last
            // limits.
            for (int intento = 0; intento < 6; intento++) {
                // Se recorta y se vuelve a medir con la nueva forma, varias veces
                // si hiciera falta.
                Solid solido = BuildBrickSolid(pieza);
                // The second body is the same prism with its base lowered by APOYO_BAJO_LADRILLO
                // and its height raised by the same amount, so its top stays put. For example,
                // with a height of 0.5 and a sink of 0.1 it spans -0.1 to 0.5 along the normal.
                Solid apretado = BuildBrickSolid(pieza, APOYO_BAJO_LADRILLO);
                // A failed main body leaves the piece untouched and accepted. A failed sunk body
                // only means every obstacle is tested with the plain body.
                if (solido == null) return true;

                BoundingBoxXYZ bbox = GetSolidBounds(solido);
                BoundingBoxXYZ bboxApretado = apretado != null ? GetSolidBounds(apretado) : bbox;

                bool topado = false;
                for (int i = 0; i < _obstacleSolidsCache.Count && !topado; i++) {
                    // Contra los obstáculos estructurales se usa el cuerpo hundido
                    // por el apoyo; el resto se respeta con el cuerpo tal cual.
                    bool tope = apretado != null && _obstacleEstructural[i];
                    Solid cuerpo = tope ? apretado : solido;
                    // The cheap box test runs before the boolean, using the box of whichever body
                    // will be intersected.
                    if (!BoxesOverlap(tope ? bboxApretado : bbox, _obstacleBoundsCache[i])) continue;

                    Solid inter;
                    try {
                        inter = BooleanOperationsUtils.ExecuteBooleanOperation(
                            cuerpo, _obstacleSolidsCache[i], BooleanOperationsType.Intersect);
                    } catch (Exception ex) {
                        // A failed boolean is logged, and that obstacle is then treated as not
                        // touching the piece.
                        Logger2.LogDebug(StringTable.GetString5370() + ex.Message);
                        continue;
                    }
                    // Sólo molesta lo mensurable de verdad
                    if (inter == null || inter.Volume < cuerpo.Volume * PASO_CONTORNO) continue;

                    // El bloque atraviesa el obstáculo. Se queda con lo que quede a un lado
                    (double outMin, double outMax, double outTMin, double outTMax) =
                        ComputeBrickExtents(inter);
                    // Each option keeps the piece on one side of the overlap, clamped so it never
                    // grows past the piece. For example, S 0 to 2 with an overlap spanning s 1.2
                    // to 1.5 gives 0 to 1.2 on the left and 1.5 to 2 on the right. An overlap
                    // reaching past S1 makes the right option zero or negative in length.
                    var opciones = new[] {
                        (pieza.S0, System.Math.Min(outMin, pieza.S1), pieza.T0, pieza.T1),   // a la izquierda
                        (System.Math.Max(outMax, pieza.S0), pieza.S1, pieza.T0, pieza.T1),   // a la derecha
                        (pieza.S0, pieza.S1, pieza.T0, System.Math.Min(outTMin, pieza.T1)),  // arriba
                        (pieza.S0, pieza.S1, System.Math.Max(outTMax, pieza.T0), pieza.T1),  // abajo
                    };
                    // Among the options that pass FitsMinimumSize, the largest s-by-t area wins.
                    // When none passes, FirstOrDefault yields an all-zero tuple, which the next
                    // check turns into a rejection.
                    var mejor = opciones.Where(FitsMinimumSize).OrderByDescending(o => (o.Item2 - o.Item1) * (o.Item4 - o.Item3)).FirstOrDefault();
                    if (mejor.Item2 <= mejor.Item1) return false;
                    // The piece is trimmed in place and marked Borde, which PlaceBricks later
                    // counts as near an edge.
                    pieza.S0 = mejor.Item1; pieza.S1 = mejor.Item2; pieza.T0 = mejor.Item3; pieza.T1 = mejor.Item4;
                    pieza.Estado = EstadoPieza.Borde;
                    topado = true;
                }
                // A pass with no trim means the current shape clears every obstacle.
                if (!topado) return true;
            }

            return true;
        }

        /// <summary>
        /// Construye el cuerpo del aligerado: el prisma de la pieza, opcionalmente
        /// hundido '<paramref name="bajo"/>'. Devuelve null si la geometría falla.
        /// </summary>
        private Solid BuildBrickSolid(PiezaAligerante pieza, double bajo = 0) {
            try {
                // The corners come from the grid and are shifted against the slab normal by bajo.
                // The extrusion then runs along the normal for the piece height plus bajo.
                var v = _malla.Esquinas(pieza); XYZ n = _slabNormal;
                var pts = v.Select(q => ToXyz(q) - n * bajo).ToList();
                // Aseguramos CCW respecto de la normal
                if ((pts[1] - pts[0]).CrossProduct(pts[3] - pts[0]).DotProduct(n) < 0) pts.Reverse();
                CurveLoop loop = new CurveLoop();
                for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
                // Any geometry exception, such as from degenerate corners, returns null, which
                // TrimAgainstObstacles reads as no body and accepts the piece.
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop>() { loop }, n, _alturaPieza + bajo);
            } catch { return null; }
        }
        
        /// <summary>Caja envolvente (AABB) de un sólido.</summary>
        private static BoundingBoxXYZ GetSolidBounds(Solid s) {
            // The box is taken over tessellated edge points, so curved edges are sampled rather
            // than bounded exactly. A solid with no edges leaves Min at double.MaxValue and Max at
            // double.MinValue.
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
            foreach (Edge e in s.Edges) {
                foreach (XYZ p in e.Tessellate()) {
                    xMin = System.Math.Min(xMin, p.X); yMin = System.Math.Min(yMin, p.Y); zMin = System.Math.Min(zMin, p.Z);
                    xMax = System.Math.Max(xMax, p.X); yMax = System.Math.Max(yMax, p.Y); zMax = System.Math.Max(zMax, p.Z);
                }
            }
            return new BoundingBoxXYZ { Min = new XYZ(xMin, yMin, zMin), Max = new XYZ(xMax, yMax, zMax) };
        }
        
        /// <summary>
        /// Extensión del sólido en las coordenadas (s, t) de la malla.
        /// </summary>
        private (double, double, double, double) ComputeBrickExtents(Solid solido) {
            double sMin = double.MaxValue, sMax = double.MinValue, tMin = double.MaxValue, tMax = double.MinValue;
            // Each point is measured from the grid origin by dot products with the long and wide
            // axes. TrimAgainstObstacles compares the results directly with the piece's S and T
            // limits.
            XYZ o = ToXyz(_malla.Origen); XYZ arista = ToXyz(_malla.EjeLargo), ancho = ToXyz(_malla.EjeAncho);
            foreach (Edge e in solido.Edges) {
                foreach (XYZ pr in e.Tessellate()) {
                    XYZ w = pr - o;
                    double s = w.DotProduct(arista), t = w.DotProduct(ancho);
                    if (s < sMin) sMin = s; if (s > sMax) sMax = s;
                    if (t < tMin) tMin = t; if (t > tMax) tMax = t;
                }
            }
            return (sMin, sMax, tMin, tMax);
        }

        /// <summary>
        /// Uses the slab's Mark when it is non-empty, otherwise a formatted text with the numeric
        /// element id. Any exception falls back to StringTable.DecodedString195.
        /// </summary>
        private string GetSlabLabel() {
            try {
                string mark = _slab.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? StringTable.DecodedString195();
                return mark.Length > 0 ? mark : string.Format(StringTable.GetString5371(), ModelExtensions.ElementIdToLong(_slab.Id));
            } catch { return StringTable.DecodedString195(); }
        }

        /// <summary>
        /// Returns how many placed instances end up cutting the slab, and adds a warning to the
        /// report for any shortfall.
        /// </summary>
        private int CutSlabWithBricks(PlacementReport report) {
            // A slab that cannot take void cuts is reported and left uncut, and the method returns
            // 0.
            if (!Autodesk.Revit.DB.InstanceVoidCutUtils.CanBeCutWithVoid(_slab)) {
                Logger2.LogWarning(StringTable.GetString5372(), null);
                report.Avisos.Add(StringTable.GetString5373());
                return 0;
            }

            if (!CortaConVacio) {
                if (_simbolo != null && !_anfitrion)
                    report.Avisos.Add(StringTable.GetString5367() + _simbolo.FamilyName + StringTable.GetString5374());
                // En modo anfitrión los vacíos ya se colocaron con las bloquetas y
                // aquí sólo se cuentan.
                return _anfitrion ? _placedBricks.Count : 0;
            }

            // Only ids that still resolve to family instances are candidates; anything else in
            // _placedBricks is ignored here.
            var candidatos = _placedBricks.Where(id => _doc.GetElement(id) is FamilyInstance).ToList();

            // Una sola familia que no se pueda cortar hace fallar el lote entero.
            // Tras cada pasada se reintenta con las que quedan y, al final, una a
            // una con las rechazadas.
            string motivo = StringTable.DecodedString195();
            HashSet<long> rechazados = AddVoidCutsForBricks(candidatos, ref motivo);
            // Passes repeat at most three times, and only while some but not all candidates are
            // rejected. A failed commit rolls back the whole batch, good cuts included, so each
            // pass retries every candidate not yet rejected.
            for (int intento = 0; intento < 3 && rechazados.Count > 0 && rechazados.Count < candidatos.Count; intento++) {
                var restantes = candidatos.Where(id => !rechazados.Contains(ModelExtensions.ElementIdToLong(id))).ToList();
                var mas = AddVoidCutsForBricks(restantes, ref motivo);
                if (mas.Count == 0) { break; }
                rechazados.UnionWith(mas);
            }

            int parcheados = 0;
            // Each rejected instance is retried alone in its own transaction, so one bad instance
            // cannot roll back another.
            foreach (var rechazado in candidatos.Where(id => rechazados.Contains(ModelExtensions.ElementIdToLong(id)))) {
                _cancellationToken.ThrowIfCancellationRequested();
                if (AddVoidCutsForBricks(new List<ElementId> { rechazado }, ref motivo).Count == 0) parcheados++;
            }

            var reales = new HashSet<long>(_placedBricks.Select(id => ModelExtensions.ElementIdToLong(id)));
            // The final count asks the slab for its cutting voids and keeps those among
            // _placedBricks. Cuts from any pass are counted alike.
            int colocados = Autodesk.Revit.DB.InstanceVoidCutUtils.GetCuttingVoidInstances(_slab).Count(id => reales.Contains(ModelExtensions.ElementIdToLong(id)));
            Logger2.LogInfo(string.Format(StringTable.GetString5375(), colocados) + (rechazados.Count > 0 ? string.Format(StringTable.GetString5376(), rechazados.Count, parcheados, motivo) : StringTable.DecodedString195()) + StringTable.GetCachedString1038());
            // The warning gives the number of uncut candidates, with the first recorded failure
            // reason appended when there is one.
            if (colocados < candidatos.Count)
                report.Avisos.Add(string.Format(StringTable.GetString5377(), candidatos.Count - colocados) +
                    (motivo.Length > 0 ? StringTable.DecodedString180() + motivo : StringTable.GetCachedString1038()));
            return colocados;
        }
        
        /// <summary>
        /// Intenta cortar el forjado con estas bloquetas en una transacción.
        /// Devuelve los ids de las que no se han podido cortar.
        /// </summary>
        private HashSet<long> AddVoidCutsForBricks(List<ElementId> candidatos, ref string motivo) {
            // Rejected ids are held as long values, matching the ElementIdToLong comparisons made
            // by the caller.
            var rechazados = new HashSet<long>();
            if (candidatos.Count == 0) return rechazados;

            // FailureCollector is installed as the failures preprocessor so that, after a failed
            // commit, its Culpables and Motivo say which elements caused it. Clearing after
            // rollback drops the posted failures.
            var fallos = new FailureCollector();
            using (Transaction t = new Transaction(_doc, StringTable.GetString5378())) {
                FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
                failOpts.SetFailuresPreprocessor(fallos);
                failOpts.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(failOpts);
                t.Start();

                foreach (ElementId id in candidatos) {
                    _cancellationToken.ThrowIfCancellationRequested();
                    FamilyInstance fi = _doc.GetElement(id) as FamilyInstance;
                    if (fi == null) continue;
                    // Ya cortada: no se repite el corte.
                    if (Autodesk.Revit.DB.InstanceVoidCutUtils.GetElementsBeingCut(fi).Contains(_slab.Id))
                        continue;
                    try {
                        Autodesk.Revit.DB.InstanceVoidCutUtils.AddInstanceVoidCut(_doc, _slab, fi);
                    } catch (Exception ex) {
                        rechazados.Add(ModelExtensions.ElementIdToLong(id));
                        if (motivo.Length == 0) motivo = ex.Message;
                    }
                }
                // A successful commit keeps every cut that did not throw.
                if (t.Commit() == TransactionStatus.Committed) return rechazados;
            }

            // El commit ha fallado: el preprocesador de fallos indica los culpables.
            if (motivo.Length == 0) motivo = fallos.Motivo;
            // After a failed commit nothing from this batch is kept. Only culprits named by the
            // collector that belong to this batch are added to the instances that threw; the rest
            // are left for the caller to retry.
            var enLote = new HashSet<long>(candidatos.Select(id => ModelExtensions.ElementIdToLong(id)));
            var culpables = fallos.Culpables.Where(enLote.Contains).ToList();
            if (culpables.Count == 0) return enLote;   // fallo sin culpable en el lote: se rechaza entero

            rechazados.UnionWith(culpables);
            return rechazados;
        }

        /// <summary>
        /// Deletes earlier pieces near the slab, the voids cutting it and bars with the listed
        /// marks in one Delete call, which needs an open transaction. Returns the counts in that
        /// order: pieces, voids, bars.
        /// </summary>
        private (int, int, int) ClearBrickElements() {
            // Only voids whose element name contains the given text, ignoring case, are taken. An
            // id that resolves to nothing drops out, because comparing a null result with 0 is
            // false.
            var cortadores = Autodesk.Revit.DB.InstanceVoidCutUtils.GetCuttingVoidInstances(_slab)
                .Where(id => _doc.GetElement(id)?.Name?.IndexOf(StringTable.GetString5380(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var marcas = new HashSet<string> { StringTable.GetString5247(), StringTable.GetString5248(), StringTable.GetString5244(), StringTable.GetString5245(), StringTable.GetString5253() };
            // Bars are searched across the whole document by mark, and only those hosted by this
            // slab are taken, so other slabs keep the bars with the same marks.
            var alambres = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Structure.Rebar)).Cast<Autodesk.Revit.DB.Structure.Rebar>()
                .Where(r => r?.GetHostId() == _slab.Id && marcas.Contains(r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()))
                .Select(r => r.Id).ToList();

            // The host family name is compared with a fixed substring removed from both sides, so
            // names differing only by that substring match.
            string familiaHospedante = _simbolo?.FamilyName.Replace(StringTable.GetString5379(), StringTable.DecodedString195());
            // The slab's world bounds are widened by half a foot, Revit's internal unit, on every
            // side to catch pieces that stick out slightly.
            var zona = new Outline(_worldBounds.Min - new XYZ(.5, .5, .5), _worldBounds.Max + new XYZ(.5, .5, .5));
            var barras = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(zona))) {

                string fam = (e as FamilyInstance)?.Symbol?.FamilyName;
                // An element is kept when it is a DirectShape with the given ApplicationId, a
                // prefixed brick family, a cladding family or the host family; anything else in
                // the box is skipped.
                if ((!((e as DirectShape)?.ApplicationId == StringTable.GetString5380()) && !BrickFamilyBuilder.IsPrefixedFamilyName(fam) && !CladdingDadoFamily.IsCladdingFamilyName(fam))
                    && !(familiaHospedante != null && fam != null && fam.Replace(StringTable.GetString5379(), StringTable.DecodedString195()) == familiaHospedante)) continue;

                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                double cx = (bb.Min.X + bb.Max.X) / 2, cy = (bb.Min.Y + bb.Max.Y) / 2, cz = (bb.Min.Z + bb.Max.Z) / 2;
                // The centre of the element's box must lie inside the slab contour in plan.
                // Vertically it must lie between the slab top plus SONDA_APOYO and the underside
                // minus SONDA_APOYO; with top 10, thickness 1 and probe 0.1, centres from 8.9 to
                // 10.1 pass.
                if (!IsInsideContour(cx, cy)) continue;
                double techo = SlabTopAt(cx, cy);
                if (cz > techo + SONDA_APOYO || cz < techo - _slabThickness - SONDA_APOYO) continue;
                barras.Add(e.Id);
            }

            // When continuous positive bars are off or positive bars are not placed, the bars
            // about to be deleted that IsLongitudinalRebar flags are counted into a steel warning.
            if (!_params.PositivoContinuo || !_params.PlacePositive) {
                int rebarsPos = alambres.Count(id => IsLongitudinalRebar(_doc.GetElement(id) as Autodesk.Revit.DB.Structure.Rebar));
                if (rebarsPos > 0) _avisosAcero.Add(string.Format(StringTable.GetString5381(), rebarsPos) + StringTable.GetString5382());
            }

            var lote = barras.Concat(cortadores).Concat(alambres).ToList();
            // An empty batch skips the Delete call entirely.
            if (lote.Count == 0) return (0, 0, 0);
            _doc.Delete(lote);
            Logger2.LogInfo(string.Format(StringTable.GetString5383(), barras.Count, cortadores.Count, alambres.Count));
            return (barras.Count, cortadores.Count, alambres.Count);
        }

        private bool IsLongitudinalRebar(Autodesk.Revit.DB.Structure.Rebar r) {
            // Only bars carrying the first mark of the cleared set are tested; any other or
            // missing mark gives false.
            if (r == null || r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() != StringTable.GetString5247()) return false;
            try {
                // The longest straight segment of the centerline stands for the bar. A bar with no
                // straight segment, or one shorter than METERS_TO_FEET, is not flagged.
                var longitudinal = r.GetCenterlineCurves(false, true, true, Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeAllMultiplanarCurves, 0)
                    .OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
                if (longitudinal == null || longitudinal.Length < METERS_TO_FEET) return false;
                // frac is the normalized parameter for the offset. For a 10-foot segment it is
                // about 0.164, giving points near 1.64 and 8.36 feet along it, and either point
                // failing IsOutsideBounds flags the bar.
                double frac = 1.6404199475065615 / longitudinal.Length;
                // Puntos a 0,5 m de cada extremo de la barra
                return new[] { longitudinal.Evaluate(frac, true), longitudinal.Evaluate(1 - frac, true) }.Any(IsOutsideBounds);
            } catch (Exception ex) {
                // A geometry failure is logged with the bar id, and the bar is not flagged.
                Logger2.LogDebug(string.Format(StringTable.GetString5246(),
                    ModelExtensions.ElementIdToLong(r.Id), ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Recoge, una sola vez, los sólidos reales de la estructura alrededor de
        /// la losa (vigas, pilares, muros y cimentaciones).
        /// </summary>
        private void LoadObstacleCache() {
            // The ready flag is set before filling, so the cache is built at most once even if a
            // category throws partway. Elements of that category read before the throw stay in the
            // lists.
            if (_obstacleCacheLista) return;
            _obstacleCacheLista = true;
            // The three lists are parallel: index i in each refers to the same element, which
            // TrimAgainstObstacles relies on.
            _obstacleSolidsCache = new List<Solid>();
            _obstacleBoundsCache = new List<BoundingBoxXYZ>();
            _obstacleEstructural = new List<bool>();

            // Se amplía por debajo del lecho para ver también las vigas que bajan más.
            var zona = new Outline(new XYZ(_worldBounds.Min.X, _worldBounds.Min.Y,
                _worldBounds.Min.Z - APOYO_BAJO_LADRILLO - 0.1), _worldBounds.Max);
            var filtro = new BoundingBoxIntersectsFilter(zona);
            var categorias = new[] {
                BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns, BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation
            };
            foreach (var cat in categorias) {
                try {
                    foreach (Element e in new FilteredElementCollector(_doc)
                        .OfCategory(cat).WhereElementIsNotElementType().WherePasses(filtro).ToElements()) {
                        Solid s = GetElementSolid(e);
                        // Elements with no usable solid, a volume within TOLERANCE, or no bounding
                        // box are left out.
                        if (s == null || s.Volume <= TOLERANCE) continue;
                        BoundingBoxXYZ bb = e.get_BoundingBox(null);
                        if (bb == null) continue;
                        // Solid, box and structural flag are appended together so the indices stay
                        // aligned.
                        _obstacleSolidsCache.Add(s);
                        _obstacleBoundsCache.Add(bb);
                        // Los pilares arquitectónicos no cuentan como estructurales;
                        // los muros sólo si son portantes.
                        _obstacleEstructural.Add(cat != BuiltInCategory.OST_Columns
                            && (!(e is Wall muro) || muro.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1));
                    }
                } catch (Exception ex) {
                    // A failure in one category is logged, and the remaining categories are still
                    // collected.
                    Diagnostics2.ErrorLogger.LogException(
                        StringTable.DecodedString258(), StringTable.GetString5384(), ex);
                }
            }
            Logger2.LogInfo(string.Format(StringTable.GetString5385(), _obstacleSolidsCache.Count));
        }

        /// <summary>
        /// Folds the solids into one by pairwise union; an empty sequence gives null and a single
        /// solid is returned as it is. When a union throws, the running result is replaced by the
        /// new solid only if that solid is larger, so the smaller part is dropped.
        /// </summary>
        private static Solid UnionSolids(IEnumerable<Solid> sols) {
            Solid b = null;
            foreach (var s in sols) {
                if (b == null) b = s; else {
                    try { b = BooleanOperationsUtils.ExecuteBooleanOperation(b, s, BooleanOperationsType.Union); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString5386(), ex); if (s.Volume > b.Volume) b = s; }
                }
            }
            return b;
        }

        /// <summary>
        /// Any failure while enumerating or uniting the element's solids yields null, which
        /// LoadObstacleCache skips.
        /// </summary>
        private Solid GetElementSolid(Element e) { try { return UnionSolids(EnumerateSolids(e)); } catch { return null; } }

        /// <summary>
        /// Coloca todas las bloquetas de la malla en Revit.
        /// Devuelve (colocadas, cerca_de_borde, rechazadas).
        /// </summary>
        private (int, int, int) PlaceBricks(PlacementReport resultado)
        {
            int colocadas = 0, enBorde = 0, rechazadas = 0;
            // Without a grid nothing is placed and all counts are zero.
            if (_malla == null) return (0, 0, 0);

            Logger2.LogInfo(string.Format(StringTable.GetString5387(), _params.BrickLength, _params.BrickWidth, _params.BrickHeight));
            Logger2.LogInfo(string.Format(StringTable.GetString5388(), _params.JoistSpacing, _direccionTexto));

            int progressCounter = 0;
            int familiasExternas = 0;
            foreach (var a in _malla.Piezas)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                Autodesk.Revit.DB.ElementId id = null;
                try {
                    // Con la malla ya recortada se usan las piezas sin lugar; si no,
                    // la pieza se valida contra la estructura.
                    if ((_recortadas ? _sinLugar.Contains(a) : !TrimAgainstObstacles(a))) {
                        rechazadas++;
                        continue;
                    }

                    // With a symbol set, the overload taking familiasExternas by reference is
                    // used, and its total feeds the warning after the loop.
                    if (_simbolo != null)
                    {
                        id = PlaceBrick(a, ref familiasExternas);
                    }
                    else
                    {
                        id = PlaceBrick(a);
                    }
                } catch (Exception ex) {
                    // An exception leaves id null, so the piece counts as rejected below instead
                    // of stopping the loop. Cancellation is raised before the try and does stop
                    // it.
                    Logger2.LogDebug(string.Format(StringTable.GetString5389(), a.Fila, a.Columna, ex.Message));
                }

                if (id == null) {
                    rechazadas++;
                } else {
                    colocadas++;
                    if (a.Estado == EstadoPieza.Borde) enBorde++;
                    // The recorded id and its piece are what CutSlabWithBricks later works from.
                    _placedBricks.Add(id);
                    _piezaDe[id] = a;

                    progressCounter++;
                    // Progress is reported after every PROGRESS_REPORT_INTERVAL placed pieces;
                    // rejected pieces do not advance the counter.
                    if (progressCounter >= PROGRESS_REPORT_INTERVAL)
                    {
                        progressCounter = 0;
                        ReportProgress(colocadas, _totalBricksEstimate, string.Format(StringTable.GetString5390(), colocadas));
                    }
                }
            }

            _colocadorAU?.ClearReferencePlanes();
            ReleaseCutPlacers();
            ReleaseColocadores();

            if (familiasExternas > 0)
                resultado.Avisos.Add(string.Format(StringTable.GetString5391(), familiasExternas, _simbolo?.FamilyName) + StringTable.GetString5392());

            // Un único resumen al final.
            Logger2.LogInfo(string.Format(StringTable.GetString5393(), colocadas, enBorde, rechazadas));
            return (colocadas, enBorde, rechazadas);
        }

        /// <summary>
        /// Devuelve el RebarBarType más próximo al diámetro indicado en pies (cacheado por mm).
        /// </summary>
        private Autodesk.Revit.DB.Structure.RebarBarType FindRebarBarType(double diametro) {
            // Feet become millimetres rounded to 0.1, with FEET_TO_METERS as the feet-to-metres
            // factor, so the key matches the cache. For example, 0.0328084 ft gives 10.0 mm.
            double diamMM = Math.Round(diametro * FEET_TO_METERS * 1000, 1);
            if (_rebarTypeCache.TryGetValue(diamMM, out var t)) return t;
            // Without an exact key, the cached type whose nominal diameter in mm is nearest wins,
            // so 11.4 mm picks a 12 mm type over a 10 mm one. An empty cache returns null.
            return _rebarTypeCache.Values.OrderBy(rt => Math.Abs(ModelExtensions.GetBarNominalDiameter(rt) * FEET_TO_METERS * 1000.0 - diamMM)).FirstOrDefault();
        }
    }
}
