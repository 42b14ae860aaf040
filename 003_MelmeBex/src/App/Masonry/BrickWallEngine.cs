/*
 * Turns a wall request into placed bricks and quantities. BrickWallEngine runs on a worker task:
 * it checks the axis and brick size, then looks up and validates the bond strategy. It next asks
 * CourseLayoutEngine to stack course patterns up to a height limit and spread their pieces along
 * the axis. Finally BrickQuantityCalculator counts units and derives area, mortar and weight.
 * Progress is reported at fixed fractions, and cancellation or any exception becomes a failed
 * result rather than a thrown one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelmeBex.Models.SmartBrick;
using App.BrickEdges;
using App.Resources;

#nullable enable

namespace App.Masonry
{
    /// <summary>
    /// Proyección del request a geometría de eje.
    /// FR-2 / AP-2: Z (elevación vertical) es una cota ABSOLUTA, no intermedia entre los extremos.
    /// </summary>
    public sealed class WallGeometryCalculator : IWallGeometryCalculator
    {
        /// <summary>
        /// Both ends are flattened to anchorZ, and direction and length come from the horizontal
        /// difference, so a sloping start-to-end line is measured in plan.
        /// </summary>
        public WallAxis BuildWallAxis(Pt3 start, Pt3 end, double anchorZ, Pt3 normal)
        {
            var d = new Pt3(end.X - start.X, end.Y - start.Y, 0);
            var length = d.Length;
            var dir = d.Normalized();
            // A near-zero normal falls back to the direction turned 90° in the horizontal plane;
            // for example, direction (1,0,0) gives normal (0,1,0).
            var n = normal.Length > 1e-9 ? normal.Normalized()
                                         : new Pt3(-dir.Y, dir.X, 0).Normalized();
            return new WallAxis
            {
                Start = new Pt3(start.X, start.Y, anchorZ),
                End = new Pt3(end.X, end.Y, anchorZ),
                Direction = dir,
                Normal = n,
                Length = length,
                BaseZ = anchorZ,
            };
        }

        /// <summary>
        /// Negative custom heights clamp to 0. The engine passes this value on as the height limit,
        /// named espesor, for course layout.
        /// </summary>
        public double GetRequestedHeight(BrickWallRequest r) => Math.Max(0, r.CustomHeight);
    }

    /// <summary>
    /// Reparto de hiladas a lo largo del eje según la estrategia de aparejo registrada.
    /// </summary>
    public sealed class CourseLayoutEngine : ICourseLayoutEngine
    {
        /// <summary>
        /// Hard cap on the number of courses built, bounding the loop even if the height test never
        /// fails.
        /// </summary>
        private const int TopeHiladas = 20000;
        private readonly System.Collections.Generic.IReadOnlyDictionary<BrickBond, IBondStrategy> _strategies;

        public CourseLayoutEngine(System.Collections.Generic.IEnumerable<IBondStrategy> strategies)
        {
            var map = new System.Collections.Generic.Dictionary<BrickBond, IBondStrategy>();
            // A later strategy with the same Bond replaces an earlier one.
            foreach (var s in strategies) map[s.Bond] = s;
            _strategies = map;
        }

        /// <summary>Estrategia del aparejo; si no está registrada, la de soga.</summary>
        public IBondStrategy? FindStrategy(BrickBond bond) =>
            _strategies.TryGetValue(bond, out var s) ? s
          : _strategies.TryGetValue(BrickBond.Soga, out var fb) ? fb
          : null;

        /// <summary>
        /// Builds courses bottom-up. juntaV starts at one vertical joint and grows by each course's
        /// height plus a joint. Each course's pattern is requested by index, and its pieces are
        /// laid along the whole axis from 0. An empty list is returned when there is no strategy or
        /// the axis is near-zero in length.
        /// </summary>
        public System.Collections.Generic.List<BrickCourse> BuildCourses(
            WallAxis eje, BrickWallRequest r, double espesor)
        {
            var cursos = new System.Collections.Generic.List<BrickCourse>();
            var s = FindStrategy(r.Bond);
            if (s == null) return cursos;

            var longitud = eje.Length;
            if (longitud <= 1e-6) return cursos;

            // Ladrillo gets the horizontal joint, which patterns use between bricks along the
            // wall; the vertical joint is kept apart and used only between courses.
            var l = new Ladrillo(r.BrickLength, r.BrickWidth, r.BrickHeight, r.JointHorizontal);
            var juntaV = r.JointVertical;

            for (var i = 0; i < TopeHiladas; i++)
            {
                var pat = s.BuildCourse(i, l);
                // A missing or degenerate pattern ends the layout rather than failing it.
                if (pat == null || pat.Alto <= 1e-6 || pat.Modulo <= 1e-6) break;

                // Embedded walls keep a course whenever its bottom is below the limit, so the top
                // course may overrun by up to its height. Otherwise a course is kept only if its
                // mid-height fits. Example with limit 1.0, height 0.05 and joint 0.01: the course
                // at 0.97 is kept (0.995 ≤ 1.0), and the one at 1.03 stops the loop.
                bool dentro = r.EmbedInHostWall
                    ? (juntaV < espesor)
                    : (juntaV + pat.Alto / 2.0 <= espesor + 1e-9);
                if (!dentro) break;

                var curso = new BrickCourse
                {
                    Index = i,
                    Elevation = eje.BaseZ + juntaV,
                    Patron = pat,
                };

                // Anchor 0 means every course's pattern is measured from the axis start.
                foreach (var (desde, pieza) in EnumeratePieces(pat, 0, longitud))
                    curso.Units.Add(CreateUnit(eje, desde, curso.Elevation, pieza));

                cursos.Add(curso);
                juntaV += pat.Alto + r.JointVertical;
            }

            return cursos;
        }

        /// <summary>
        /// Lugares (desde, pieza) de una hilada dentro de [0, L]. Determinista por
        /// formulación: el arranque retrocede por módulos hasta quedar un módulo y el
        /// alcance de las piezas antes de <paramref name="anclaje"/>, y no depende de
        /// la longitud del muro.
        /// </summary>
        public static IEnumerable<(double desde, PiezaHilada pieza)> EnumeratePieces(
            HiladaPatron patron, double anclaje, double largoMuro)
        {
            if (patron.Modulo <= 1e-6) yield break;

            // The start walks back in whole modules until it lies more than a module plus the
            // furthest piece end before the anchor. Example: module 0.25, start 0.125 and reach
            // 0.24 give a limit of −0.49, so the start steps to −0.625. The pieces at −0.625 and
            // −0.375 are skipped, and the one at −0.125 is the first returned.
            var arranque = anclaje + patron.Arranque;
            double offsetPieza = 0;
            foreach (var p in patron.Piezas)
                if (p.Desde + p.Largo > offsetPieza) offsetPieza = p.Desde + p.Largo;
            while (arranque > anclaje - patron.Modulo - offsetPieza) arranque -= patron.Modulo;

            // Steps run to one module past the wall end. Pieces that lie wholly before 0 or start
            // at or after L are skipped, so a piece straddling either end is still returned.
            for (double paso = arranque; paso < largoMuro + patron.Modulo; paso += patron.Modulo)
            {
                foreach (var p in patron.Piezas)
                {
                    var desde = paso + p.Desde;
                    if (desde + p.Largo <= 0 || desde >= largoMuro) continue;
                    yield return (desde, p);
                }
            }
        }

        private static BrickUnit CreateUnit(WallAxis eje, double desde, double cota, PiezaHilada p)
        {
            // Position is the axis start plus desde along the direction, with Z replaced by the
            // course elevation. The across-wall offset stays in Perp, and rotation is always 0.
            var pos = eje.Start + eje.Direction * desde;
            return new BrickUnit
            {
                Origin = new Pt3(pos.X, pos.Y, cota),
                Rotation = 0.0,
                Colocacion = p.Colocacion,
                Perp = p.Perp,
            };
        }
    }

    /// <summary>Cantidades del muro: piezas, hiladas, área, mortero y peso.</summary>
    public sealed class BrickQuantityCalculator : IBrickQuantityCalculator
    {
        private const double BrickDensity = 1800; // kg/m³

        /// <summary>
        /// Falls back to the brick width when no strategy is found.
        /// </summary>
        private static double GetBondThickness(BrickWallRequest r)
        {
            var l = new Ladrillo(r.BrickLength, r.BrickWidth, r.BrickHeight, r.JointHorizontal);
            var strategy = BondStrategyRegistry.FindStrategy(r.Bond);
            return strategy?.GetThickness(l) ?? r.BrickWidth;
        }

        public BrickQuantities CalculateQuantities(
            List<BrickCourse> cursos, WallAxis eje, BrickWallRequest r, double espesor)
        {
            var total = 0;
            foreach (var c in cursos) total += c.Units.Count;

            // Brick volume uses the nominal brick dimensions for every unit, whatever its
            // placement.
            var brickVol = total * r.BrickLength * r.BrickWidth * r.BrickHeight;
            // espesor is the requested height from the engine, so area is the wall face: axis
            // length times height.
            var area = Math.Max(0, eje.Length) * Math.Max(0, espesor);

            double mortarVol = 0;
            // Mortar is computed only for embedded walls; otherwise it stays 0.
            if (r.EmbedInHostWall)
            {
                // Depth is the axis column width when set, or else the bond thickness. Mortar is
                // what remains of area × depth after the bricks, floored at 0; for example, 2 m² ×
                // 0.24 − 0.3 m³ = 0.18 m³.
                var anchura = eje.ColumnWidth > 1e-6 ? eje.ColumnWidth : GetBondThickness(r);
                mortarVol = Math.Max(0, area * anchura - brickVol);
            }

            return new BrickQuantities
            {
                TotalBricks = total,
                Courses = cursos.Count,
                AreaM2 = area,
                MortarM3 = mortarVol,
                WeightKg = brickVol * BrickDensity,
            };
        }
    }

    /// <summary>
    /// Pipeline completo. Ejecución pura: sin estado mutable, sin tocar la API
    /// (NFR-4).
    /// </summary>
    public sealed class BrickWallEngine : IBrickWallEngine
    {
        private readonly IWallGeometryCalculator _geometry;
        private readonly ICourseLayoutEngine _bond;
        private readonly IBrickQuantityCalculator _quantities;

        public BrickWallEngine(IWallGeometryCalculator geometry, ICourseLayoutEngine bond, IBrickQuantityCalculator quantities)
        {
            _geometry = geometry;
            _bond = bond;
            _quantities = quantities;
        }

        /// <summary>
        /// Runs the pipeline on the thread pool. Because ct is also passed to Task.Run,
        /// cancellation before the task starts cancels the task itself, while later cancellation
        /// comes back as a failed result.
        /// </summary>
        public Task<BrickResult<BrickLayoutResult>> BuildAsync(
            BrickWallRequest request,
            System.IProgress<EngineProgress>? progress,
            CancellationToken ct) => Task.Run(() =>
        {
            try
            {
                if (request?.Axis == null || request.Axis.Length <= 1e-6)
                    return BrickResult<BrickLayoutResult>.Fail(StringTable.GetString9386());
                if (request.BrickLength <= 0 || request.BrickHeight <= 0)
                    return BrickResult<BrickLayoutResult>.Fail(StringTable.GetString9387());

                // Existencia claramente antes de la primera hilada.
                var strategy = BondStrategyRegistry.FindStrategy(request.Bond);
                if (strategy == null)
                    return BrickResult<BrickLayoutResult>.Fail(StringTable.GetString9388());

                // Máximo ANTES del bucle: rechazo total (NFR-9). INV-21.
                var l = new Ladrillo(request.BrickLength, request.BrickWidth,
                                     request.BrickHeight, request.JointHorizontal);
                // Validation runs before any layout, so an unsuitable brick rejects the whole wall
                // instead of yielding partial courses.
                var maxMsg = strategy.Validate(l);
                if (maxMsg != null) return BrickResult<BrickLayoutResult>.Fail(maxMsg);

                progress?.Report(new EngineProgress(StringTable.GetString9389(), 0.2));
                // The requested height becomes the course height limit and the second factor of
                // the area.
                var espesor = _geometry.GetRequestedHeight(request);
                // Cancellation is checked only between stages, not inside course layout.
                ct.ThrowIfCancellationRequested();

                progress?.Report(new EngineProgress(StringTable.GetString9390(), 0.55));
                var cursos = _bond.BuildCourses(request.Axis, request, espesor);
                ct.ThrowIfCancellationRequested();

                progress?.Report(new EngineProgress(StringTable.GetString9391(), 0.9));
                var quant = _quantities.CalculateQuantities(cursos, request.Axis, request, espesor);

                progress?.Report(new EngineProgress(StringTable.GetString9392(), 1));

                // El espesor reportado es el real del aparejo (no el nominal del
                // request).
                var lr = new Ladrillo(request.BrickLength, request.BrickWidth,
                                      request.BrickHeight, request.JointHorizontal);
                var strat = BondStrategyRegistry.FindStrategy(request.Bond);
                return BrickResult<BrickLayoutResult>.Ok(new BrickLayoutResult
                {
                    CoursesList = cursos,
                    Quantities = quant,
                    EspesorMuroM = strat?.GetThickness(lr) ?? request.BrickWidth,
                });
            }
            catch (OperationCanceledException)
            {
                return BrickResult<BrickLayoutResult>.Fail(StringTable.GetString9393());
            }
            catch (Exception ex)
            {
                // Any other exception's message becomes the failure text.
                return BrickResult<BrickLayoutResult>.Fail(ex.Message);
            }
        }, ct);
    }
}
