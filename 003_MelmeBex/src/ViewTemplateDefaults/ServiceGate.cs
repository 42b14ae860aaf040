/*
 * Builds plan-view footprints of Revit elements from their solid geometry and places a straight
 * strip of given width between two of them. It also holds the licensing gate's status and runs
 * queued work from a Revit external event. FromElement collects the solids and flattens their edge
 * points to z = 0. It then picks an in-plane direction Mano, and the constructor projects the
 * points onto Mano and Frente to get Centro and Medio. WallStrip.Create picks an axis from the two
 * footprints, overlaps their ranges across that axis and shifts the strip within the overlap by
 * side. Spans then test three lines across the strip against each footprint's solids.
 * ServiceGate.Initialize must run before IsServiceActive can be true or ShowPortal can use a core.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using App.Resources;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;

namespace ViewTemplateDefaults
{
    public partial class ServiceGate
    {
        private static Diagnostics2.ServiceCore _systemCore;
        private const string MODULE_NAME = "ParedDivididaPorCapa";

        private static CheckResult _serviceStatus;

        /// <summary>
        /// When Initialize supplies this callback, ShowPortal calls it and opens no dialog of its
        /// own.
        /// </summary>
        private static Action _showSuitePortal;

        /// <summary>
        /// Stays false until Initialize stores a non-null core.
        /// </summary>
        public static bool IsServiceActive => _systemCore != null && _systemCore.IsActive();

        public static CheckResult ServiceStatus
        {
             get => _serviceStatus;
             private set => _serviceStatus = value;
        }

        /// <summary>
        /// Falls back to a modal portal on the stored core, and keeps the previous status when the
        /// dialog returns no result.
        /// </summary>
        public static void ShowPortal() {
            if (_showSuitePortal != null) {
                _showSuitePortal();
                return;
            }
            var wd = new ServicePortal(_systemCore, StringTable.DecodedString278(), false);
            wd.ShowDialog();
            if (wd.Result != null) ServiceStatus = wd.Result;
        }

        /// <summary>
        /// showPortal may be null, which makes ShowPortal use its own dialog.
        /// </summary>
        public static void Initialize(ServiceCore core, CheckResult status, Action showPortal) {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showPortal;
        }
    }

    /// <summary>
    /// Plan outline of one element: z = 0 points for extents, solids for exact hits, a unit
    /// in-plane direction Mano, and a centre and half-size measured in the Mano/Frente frame.
    /// </summary>
    public sealed class ElementFootprint
    {
        private readonly Autodesk.Revit.DB.Element _elemento;

        private readonly Autodesk.Revit.DB.BoundingBoxXYZ _caja;

        private readonly Autodesk.Revit.DB.XYZ _centro;

        private readonly Autodesk.Revit.DB.XYZ _mano;

        private readonly double _medio;

        private readonly System.Collections.Generic.List<Autodesk.Revit.DB.Solid> _solidos;

        /// <summary>
        /// Never empty after FromElement, because bounding box corners are added when the solids
        /// give no points.
        /// </summary>
        private readonly System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> _planta;

        public Autodesk.Revit.DB.Element Elemento => _elemento;

        public Autodesk.Revit.DB.BoundingBoxXYZ Caja => _caja;

        public Autodesk.Revit.DB.XYZ Centro => _centro;

        public Autodesk.Revit.DB.XYZ Mano => _mano;

        /// <summary>
        /// Mano rotated a quarter turn counter-clockwise in plan, so Mano (1,0,0) gives (0,1,0);
        /// both are unit length because Mano is normalised and flat.
        /// </summary>
        public Autodesk.Revit.DB.XYZ Frente => new Autodesk.Revit.DB.XYZ(-Mano.Y, Mano.X, 0.0);

        public double Medio => _medio;

        private ElementFootprint(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.BoundingBoxXYZ box, System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solids, System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> plan, Autodesk.Revit.DB.XYZ hand) {
            _elemento = element;
            _caja = box;
            _solidos = solids;
            _planta = plan;
            _mano = hand;
            var minHand = 0.0;
            var maxHand = 0.0;
            (minHand, maxHand) = this.ProjectRange(Autodesk.Revit.DB.XYZ.Zero, hand);
            var minFront = 0.0;
            var maxFront = 0.0;
            (minFront, maxFront) = this.ProjectRange(Autodesk.Revit.DB.XYZ.Zero, Frente);
            _centro = hand * ((minHand + maxHand) / 2.0) + Frente * ((minFront + maxFront) / 2.0);
            _medio = System.Math.Max(maxHand - minHand, maxFront - minFront) / 2.0;
        }

        public static ElementFootprint FromElement(Autodesk.Revit.DB.Element element) {
            Autodesk.Revit.DB.BoundingBoxXYZ box = element?.get_BoundingBox((Autodesk.Revit.DB.View)null);
            if (element == null || box == null) return null;
            System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solids = new System.Collections.Generic.List<Autodesk.Revit.DB.Solid>();
            // Geometry errors are logged and swallowed, leaving solids empty so the bounding box
            // fallback below takes over.
            try {
                CollectSolids(element.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine }), solids);
            } catch (System.Exception ex) {
                ErrorLogger.LogException(StringTable.GetString1247(), StringTable.GetString4808(), ex);
            }
            System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> plan = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            // Flattening all edge points to z = 0 merges every height into one plan outline.
            foreach (Autodesk.Revit.DB.Solid solid in solids) foreach (Autodesk.Revit.DB.Edge edge in solid.Edges) foreach (Autodesk.Revit.DB.XYZ point in edge.Tessellate()) plan.Add(new Autodesk.Revit.DB.XYZ(point.X, point.Y, 0.0));
            // With this fallback IntersectRange still returns null, because _solidos stays empty.
            if (plan.Count == 0)
                foreach (double x in new[] { box.Min.X, box.Max.X })
                    foreach (double y in new[] { box.Min.Y, box.Max.Y })
                        plan.Add(new Autodesk.Revit.DB.XYZ(x, y, 0.0));
            return new ElementFootprint(element, box, solids, plan, ResolveHand(element, solids));
        }

        /// <summary>
        /// Signed distances of the plan points along direction, measured from origin with Z
        /// ignored; with no points min stays above max and (0,0) is returned.
        /// </summary>
        public (double, double) ProjectRange(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ direction) {
            var min = double.MaxValue;
            var max = double.MinValue;
            foreach (Autodesk.Revit.DB.XYZ point in _planta) {
                var t = (point.X - origin.X) * direction.X + (point.Y - origin.Y) * direction.Y;
                if (t < min) min = t;
                if (t > max) max = t;
            }
            return min <= max ? (min, max) : (0.0, 0.0);
        }

        /// <summary>
        /// Casts a horizontal line at height z through origin along direction. The line reaches one
        /// unit past the projected extent at each end, so it starts and ends outside the solids.
        /// The result is the lowest and highest parameter of the segments inside any solid.
        /// </summary>
        public (double, double)? IntersectRange(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ direction, double z) {
            if (_solidos.Count == 0) return null;
            var min = 0.0;
            var max = 0.0;
            (min, max) = this.ProjectRange(origin, direction);
            Autodesk.Revit.DB.XYZ start = new Autodesk.Revit.DB.XYZ(origin.X, origin.Y, z) + direction * (min - 1.0);
            Autodesk.Revit.DB.XYZ end = new Autodesk.Revit.DB.XYZ(origin.X, origin.Y, z) + direction * (max + 1.0);
            // Since the ends are at least two units apart times the direction's length, only a
            // zero direction gets here.
            if (start.DistanceTo(end) < 0.000001) return null;
            var line = Autodesk.Revit.DB.Line.CreateBound(start, end);
            var options = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            var lo = double.MaxValue;
            var hi = double.MinValue;
            foreach (Autodesk.Revit.DB.Solid solid in _solidos) {
                Autodesk.Revit.DB.SolidCurveIntersection hits;
                // A solid whose intersection throws is skipped rather than failing the whole
                // query.
                try { hits = solid.IntersectWithCurve(line, options); } catch { continue; }
                if (hits == null) continue;
                for (var n = 0; n < hits.SegmentCount; n++) {
                    Autodesk.Revit.DB.Curve segment = hits.GetCurveSegment(n);
                    foreach (Autodesk.Revit.DB.XYZ point in new[] { segment.GetEndPoint(0), segment.GetEndPoint(1) }) {
                        var t = (point.X - origin.X) * direction.X + (point.Y - origin.Y) * direction.Y;
                        if (t < lo) lo = t;
                        if (t > hi) hi = t;
                    }
                }
            }
            // With no segments, lo and hi keep their start values and fail this test, so a miss
            // and a near-zero span both return null.
            return hi - lo > 0.000001 ? (lo, hi) : ((double, double)?)null;
        }

        /// <summary>
        /// Uses a family instance's hand orientation when it lies mostly in plan (|Z| &lt; 0.5).
        /// Otherwise it takes the direction of the longest near-horizontal straight edge, and
        /// BasisX last, so the result is always a unit plan vector.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ ResolveHand(Autodesk.Revit.DB.Element element, System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solids) {
            if (element is Autodesk.Revit.DB.FamilyInstance instance)
            {
                Autodesk.Revit.DB.XYZ hand = instance.HandOrientation;
                if (hand != null && System.Math.Abs(hand.Z) < 0.5 && new Autodesk.Revit.DB.XYZ(hand.X, hand.Y, 0.0).GetLength() > 0.000001)
                    return new Autodesk.Revit.DB.XYZ(hand.X, hand.Y, 0.0).Normalize();
            }

            Autodesk.Revit.DB.XYZ best = null;
            var bestLength = 0.0;
            foreach (Autodesk.Revit.DB.Solid solid in solids) {
                foreach (Autodesk.Revit.DB.Edge edge in solid.Edges) {
                    // Because the length test is strict, the first of several equally long edges
                    // is kept.
                    if (!(edge.AsCurve() is Autodesk.Revit.DB.Line line) || System.Math.Abs(line.Direction.Z) > 0.01 || line.Length <= bestLength) continue;
                    bestLength = line.Length;
                    best = new Autodesk.Revit.DB.XYZ(line.Direction.X, line.Direction.Y, 0.0).Normalize();
                }
            }
            return best ?? Autodesk.Revit.DB.XYZ.BasisX;
        }

        /// <summary>
        /// Recurses into geometry instances and keeps only solids with volume above 1e-9.
        /// </summary>
        private static void CollectSolids(Autodesk.Revit.DB.GeometryElement geo, System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solids) {
            if (geo == null) return;
            foreach (Autodesk.Revit.DB.GeometryObject item in geo) {
                switch (item) {
                    case Autodesk.Revit.DB.Solid solid when solid.Volume > 1e-09:
                        solids.Add(solid); break;
                    case Autodesk.Revit.DB.GeometryInstance instance:
                        CollectSolids(instance.GetInstanceGeometry(), solids); break;
                }
            }
        }
    }

    public sealed class WallStrip
    {
        /// <summary>
        /// About 0.966, the cosine of π/12 (15 degrees); an element direction must be within this
        /// angle of the centre line, either way round, to be chosen.
        /// </summary>
        private static readonly double Alineado = System.Math.Cos(0.2617993877991494);

        private readonly Autodesk.Revit.DB.XYZ _origen;

        private readonly Autodesk.Revit.DB.XYZ _eje;

        private readonly Autodesk.Revit.DB.XYZ _normal;

        private readonly double _z;

        private readonly double _ancho;

        /// <summary>
        /// Width of the overlap of the two footprints across the axis, clamped to zero when they do
        /// not overlap.
        /// </summary>
        private readonly double _franjaComun;

        public Autodesk.Revit.DB.XYZ Origen => _origen;

        public Autodesk.Revit.DB.XYZ Eje => _eje;

        public Autodesk.Revit.DB.XYZ Normal => _normal;

        public double ZLevel => _z;

        public double Ancho => _ancho;

        public double FranjaComun => _franjaComun;

        private WallStrip(Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ axis, double z, double width, double common) {
            _origen = origin;
            _eje = axis;
            _normal = new Autodesk.Revit.DB.XYZ(-axis.Y, axis.X, 0.0);
            _z = z;
            _ancho = width;
            _franjaComun = common;
        }

        /// <summary>
        /// Returns null when the two centres coincide in plan, as no direction can be formed.
        /// </summary>
        public static WallStrip Create(ElementFootprint first, ElementFootprint second, double width, WallSide side, double z) {
            var dir = new Autodesk.Revit.DB.XYZ(second.Centro.X - first.Centro.X, second.Centro.Y - first.Centro.Y, 0.0);
            if (dir.GetLength() < 0.000001) return null;
            dir = dir.Normalize();
            var axis = ChooseAxis(dir, first, second);
            var lo = 0.0;
            var hi = 0.0;
            (lo, hi) = CommonRange(first, second, axis);
            // If the element-based axis leaves under 0.01 of common width, the raw
            // centre-to-centre line is tried, which may still overlap when the elements are
            // offset.
            if (hi - lo < 0.01 && !axis.IsAlmostEqualTo(dir)) {
                axis = dir;
                (lo, hi) = CommonRange(first, second, axis);
            }
            var offset = 0.0;
            if (hi > lo) {
                var mid = (lo + hi) / 2.0;
                // With lo = -1, hi = 3 and width 1: mid = 1 and slack = 1.5, so Izquierda gives
                // 2.5 (strip spans 2 to 3, flush with hi), Derecha gives -0.5 and other sides 1. A
                // width wider than the overlap gives slack 0 and centres every side.
                var slack = System.Math.Max(0.0, (hi - lo - width) / 2.0);
                offset = side switch { WallSide.Izquierda => mid + slack, WallSide.Derecha => mid - slack, _ => mid };
            }
            var normal = new Autodesk.Revit.DB.XYZ(-axis.Y, axis.X, 0.0);
            // Without overlap, offset stays 0 and the strip runs through first.Centro.
            return new WallStrip(first.Centro + normal * offset, axis, z, width, System.Math.Max(0.0, hi - lo));
        }

        /// <summary>
        /// PointAt inverts this for points on the centre line.
        /// </summary>
        public double ProjectOffset(Autodesk.Revit.DB.XYZ point) => (point.X - Origen.X) * Eje.X + (point.Y - Origen.Y) * Eje.Y;

        public Autodesk.Revit.DB.XYZ PointAt(double offset) => Origen + Eje * offset;

        /// <summary>
        /// Takes the smallest far end among the sampled lines that hit, so every hitting line
        /// reaches it. With no hit it falls back to the plan projection's far end.
        /// </summary>
        public double FarthestOffset(ElementFootprint footprint) {
            double? best = null;
            foreach ((double, double) span in Spans(footprint)) {
                if (best == null || span.Item2 < best) best = span.Item2;
            }
            return best ?? footprint.ProjectRange(Origen, Eje).Item2;
        }

        /// <summary>
        /// Mirror of FarthestOffset: the largest near end among hitting lines.
        /// </summary>
        public double NearestOffset(ElementFootprint footprint) {
            double? best = null;
            foreach ((double, double) span in Spans(footprint)) {
                if (best == null || span.Item1 > best) best = span.Item1;
            }
            return best ?? footprint.ProjectRange(Origen, Eje).Item1;
        }

        /// <summary>
        /// Footprints without solids never overlap, since IntersectRange returns null for them.
        /// </summary>
        public bool Overlaps(ElementFootprint footprint) => System.Linq.Enumerable.Any(Spans(footprint));

        /// <summary>
        /// Samples the two long edges and the centre line of the strip, each at ZLevel.
        /// </summary>
        private System.Collections.Generic.IEnumerable<(double, double)> Spans(ElementFootprint footprint) {
            var half = _ancho / 2.0;
            var offsets = new[] { -half, 0.0, half };
            foreach (var offset in offsets) {
                (double, double)? span = footprint.IntersectRange(Origen + Normal * offset, Eje, ZLevel);
                if (span == null) continue;
                yield return span.Value;
            }
        }

        /// <summary>
        /// Among both footprints' Mano and Frente, keeps the one most parallel to direction,
        /// flipped to point the same way. Because the skip test is strict, a later equal candidate
        /// replaces an earlier one, and direction itself stays when none reaches Alineado.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ ChooseAxis(Autodesk.Revit.DB.XYZ direction, ElementFootprint first, ElementFootprint second) {
            var best = direction;
            var bestDot = Alineado;
            foreach (Autodesk.Revit.DB.XYZ candidate in new[] { first.Mano, first.Frente, second.Mano, second.Frente }) {
                var dot = candidate.DotProduct(direction);
                if (System.Math.Abs(dot) < bestDot) continue;
                bestDot = System.Math.Abs(dot);
                best = dot >= 0.0 ? candidate : candidate.Negate();
            }
            return best;
        }

        /// <summary>
        /// Both footprints are measured from first.Centro, so ranges are comparable. First -1..1
        /// and second 0.5..3 give (0.5, 1), while hi below lo means no overlap.
        /// </summary>
        private static (double, double) CommonRange(ElementFootprint first, ElementFootprint second, Autodesk.Revit.DB.XYZ axis) {
            var normal = new Autodesk.Revit.DB.XYZ(-axis.Y, axis.X, 0.0);
            var (firstMin, firstMax) = first.ProjectRange(first.Centro, normal);
            var (secondMin, secondMax) = second.ProjectRange(first.Centro, normal);
            return (System.Math.Max(firstMin, secondMin), System.Math.Min(firstMax, secondMax));
        }
    }

    /// <summary>
    /// Runs the single action stored in Pending when Revit raises the external event.
    /// </summary>
    public sealed class ExternalEventDispatcher2 : Autodesk.Revit.UI.IExternalEventHandler
    {
        private System.Action<Autodesk.Revit.UI.UIApplication> _pending;

        public System.Action<Autodesk.Revit.UI.UIApplication> Pending
        {
             get => _pending;
             set => _pending = value;
        }

        public void Execute(Autodesk.Revit.UI.UIApplication app) {
            using (ExecutionScope.Begin((string)null, false, 250, false, false)) {
                var action = Pending;
                // Clearing before invoking lets the action queue a new one without it being wiped.
                // Exceptions are logged, not rethrown.
                Pending = null;
                try { action?.Invoke(app); } catch (System.Exception ex) { Logger.Error(ex, StringTable.GetString4809()); }
            }
        }

        public string GetName() => StringTable.GetString4810();
    }
}
