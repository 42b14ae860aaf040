/*
 * Works out, for one joist strip at a given transversal coordinate, which beams or walls carry it,
 * how wide it is, and what lies past each end. FindJoistSupports starts from GetSupportsInRange
 * and fills in supports missing at the joist ends by probing strips on both sides.
 * GetCurveCrossings turns a support's plan outline, arc or straight axis into intervals along the
 * joist. ResolveNeighborSpans drives the end-of-joist work: FindNeighborAlong probes past each end
 * for neighbours, FindNeighborEdge locates where two inclined surfaces meet, and
 * SearchSupportLimit then walks outward over touching supports and break points. Positions are
 * measured in the plan frame of _direccion (along the joist) and _transversal.
 */
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        /// <summary>
        /// Collects the supports of the strip at transversal coordinate a between offsets b and c,
        /// then checks each end. When an end has no support, strips shifted by num to either side
        /// are probed. If both sides show a support there, one is added over their overlap, so a
        /// joist whose centreline falls in a gap of a support is still treated as resting on it.
        /// </summary>
        private List<ApoyoEnVigueta> FindJoistSupports(double a, double b, double c)
        {
            List<ApoyoEnVigueta> list = GetSupportsInRange(a, b, c, false);
            double num = 0.6561679790026247;
            // End positions are converted with FEET_TO_METERS so they compare directly with
            // support Ini and Fin.
            double[] array = new double[2] {b * FEET_TO_METERS, c * FEET_TO_METERS};
            for (int i = 0; i < array.Length; i++)
            {
                EdgeCheck check = new EdgeCheck();
                check.borde = array[i];
                // An end that already has a support is left alone; only missing ends get the side
                // probes.
                if (list.Any(check.IsOnBorder))
                {
                    continue;
                }

                // Each side probe takes the supports over the same range on a strip shifted by num
                // across the joist and keeps those that pass the end tests.
                List<ApoyoEnVigueta> list2 = GetSupportsInRange(a - num, b, c, false)
                    .Where(check.IsOnBorderAlt).ToList();
                List<ApoyoEnVigueta> list3 = GetSupportsInRange(a + num, b, c, false)
                    .Where(check.IsOnBorderAlt2).ToList();
                // Both sides must show a support; a support on one side only does not add one
                // under the joist.
                if (list2.Count == 0 || list3.Count == 0)
                {
                    continue;
                }

                // The added support covers the intersection of the two sides: latest start and
                // earliest end. Example: left 3.00–3.30 and right 3.10–3.40 give 3.10–3.30.
                double val = Math.Max(list2.Min((ApoyoEnVigueta p) => p.Ini), list3.Min((ApoyoEnVigueta p) => p.Ini));
                double num2 = Math.Min(list2.Max((ApoyoEnVigueta p) => p.Fin), list3.Max((ApoyoEnVigueta p) => p.Fin));
                // When the overlap is shorter than TOQUE_APOYO, or negative because the sides do
                // not meet (left 3.00–3.10, right 3.20–3.30 gives 3.20–3.10), the range is
                // extended so it includes the end position.
                if (num2 - val < TOQUE_APOYO)
                {
                    val = Math.Min(check.borde, val);
                    num2 = Math.Max(check.borde, num2);
                }

                // The shallower of the two sides' depths is used for the added support.
                list.Add(new ApoyoEnVigueta
                {
                    Ini = val, Fin = num2,
                    Profundidad = Math.Min(list2.Min((ApoyoEnVigueta p) => p.Profundidad),
                        list3.Min((ApoyoEnVigueta p) => p.Profundidad))
                });
                Logger2.LogDebug(string.Format(StringTable.GetString5238(), a * FEET_TO_METERS, check.borde));
            }

            return list;
        }

        /// <summary>
        /// True when support a reaches level b within 0.03 on either side; for example Ini 2.00,
        /// Fin 2.50 covers b = 2.52 because 2.50 &gt;= 2.49.
        /// </summary>
        private static bool SupportCoversLevel(ApoyoEnVigueta a, double b) => a.Ini <= b + 0.03 && a.Fin >= b - 0.03;

        /// <summary>
        /// Tests whether transversal coordinate b falls within the plan footprint of box a: the
        /// four XY corners are projected onto _transversal and b must lie between the smallest and
        /// largest projection, with a 1e-6 tolerance. Z is ignored.
        /// </summary>
        private bool IsLevelWithinBox(BoundingBoxXYZ a, double b)
        {
            double num = double.MaxValue;
            double num2 = double.MinValue;
            foreach (double item in new double[2] {a.Min.X, a.Max.X})
            {
                foreach (double item2 in new double[2] {a.Min.Y, a.Max.Y})
                {
                    double num3 = item * _transversal.X + item2 * _transversal.Y;
                    num = Math.Min(num, num3);
                    num2 = Math.Max(num2, num3);
                }
            }

            return b >= num - 1e-06 && b <= num2 + 1e-06;
        }

        /// <summary>
        /// Merges intervals that overlap or are separated by no more than gap a. Intervals are
        /// sorted by start and inverted ones (end before start) are dropped. Example: (0,1),
        /// (1.05,2), (3,4) with a = 0.1 give (0,2) and (3,4). Empty input gives an empty list.
        /// </summary>
        private static List<(double, double)> MergeRanges(List<(double, double)> tramos, double a)
        {
            List<(double Ini, double Fin)> list = new List<(double, double)>();
            foreach ((double, double) item in (from p in tramos
                orderby p.Item1
                select p).Where(p => p.Item2 >= p.Item1))
            {
                // Because input is sorted by start, only the last merged interval can touch the
                // current one; its end is extended, never shrunk, so a contained interval changes
                // nothing.
                if (list.Count > 0 && item.Item1 <= list[list.Count - 1].Fin + a)
                {
                    list[list.Count - 1] =
                        (list[list.Count - 1].Ini, Math.Max(list[list.Count - 1].Fin, item.Item2));
                }
                else
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Finds the lowest Z of material in support a that is connected to level c at plan point
        /// b, by casting a vertical line through the support's solids. Returns null when the
        /// support has no solids or no segment qualifies.
        /// </summary>
        private static double? FindLowestSolidZ(SupportPoint a, XYZ b, double c)
        {
            if (a.Solidos.Count == 0)
            {
                return null;
            }

            // The line runs from just above c down to one unit below the lower of FondoZ and c, so
            // it crosses the whole support beneath the level.
            double num = Math.Min(a.FondoZ, c) - 1.0;
            Line curve = Line.CreateBound(new XYZ(b.X, b.Y, c + TOQUE_APOYO), new XYZ(b.X, b.Y, num));
            SolidCurveIntersectionOptions curveIntersectionOptions = new SolidCurveIntersectionOptions();
            curveIntersectionOptions.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
            double? result = null;
            foreach (Solid solido in a.Solidos)
            {
                try
                {
                    SolidCurveIntersection solidCurveIntersection =
                        solido.IntersectWithCurve(curve, curveIntersectionOptions);
                    for (int i = 0; i < solidCurveIntersection.SegmentCount; i++)
                    {
                        Curve curveSegment = solidCurveIntersection.GetCurveSegment(i);
                        double z = curveSegment.GetEndPoint(0).Z;
                        double z2 = curveSegment.GetEndPoint(1).Z;
                        // Segments whose top lies below c - TOQUE_APOYO - 0.01 are separate
                        // material lower down and are skipped; among the rest the lowest bottom
                        // wins.
                        if (Math.Max(z, z2) < c - TOQUE_APOYO - 0.01)
                        {
                            continue;
                        }

                        double num2 = Math.Min(z, z2);
                        if (!result.HasValue || num2 < result.Value)
                        {
                            result = num2;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A solid that fails to intersect is logged and skipped, so the other solids
                    // can still give a result.
                    Logger2.LogDebug(StringTable.GetString5239() + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// True as soon as a segment of a vertical line through the solids of support a contains
        /// height c - MIN_BRICK_SIZE_FT at plan point b. With no solids, or no segment from any
        /// solid, the answer comes from SpansCoverLevel; when segments exist but all miss that
        /// height, it is false.
        /// </summary>
        private bool IsSpanClear(SupportPoint a, XYZ b, double c)
        {
            if (a.Solidos.Count == 0)
            {
                return SpansCoverLevel(a, c);
            }

            double num = c - MIN_BRICK_SIZE_FT;
            // The line overshoots TopeZ and FondoZ by one unit so segments touching the top or
            // bottom faces are not cut off.
            Line curve = Line.CreateBound(new XYZ(b.X, b.Y, a.TopeZ + 1.0),
                new XYZ(b.X, b.Y, a.FondoZ - 1.0));
            SolidCurveIntersectionOptions curveIntersectionOptions = new SolidCurveIntersectionOptions();
            curveIntersectionOptions.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
            bool flag = false;
            foreach (Solid solido in a.Solidos)
            {
                try
                {
                    SolidCurveIntersection solidCurveIntersection =
                        solido.IntersectWithCurve(curve, curveIntersectionOptions);
                    for (int i = 0; i < solidCurveIntersection.SegmentCount; i++)
                    {
                        // Set on any segment, so a solid that is hit but misses the height gives
                        // false instead of the fallback.
                        flag = true;
                        Curve curveSegment = solidCurveIntersection.GetCurveSegment(i);
                        double z = curveSegment.GetEndPoint(0).Z;
                        double z2 = curveSegment.GetEndPoint(1).Z;
                        if (Math.Min(z, z2) <= num && Math.Max(z, z2) >= num)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger2.LogDebug(StringTable.GetString5240() + ex.Message);
                }
            }

            return !flag && SpansCoverLevel(a, c);
        }

        /// <summary>
        /// Returns the plan outline of element a as XY points taken from the face found by
        /// FindLargestPlanarFace. Returns null when no face or loop is found, when fewer than three
        /// points result, or on any exception, which is logged with the element id.
        /// </summary>
        private static IReadOnlyList<(double, double)> GetFaceOutlinePoints(Element a)
        {
            FaceEntry entry;
            entry.mayor = null;
            try
            {
                FindLargestPlanarFace(a.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine
                }), ref entry);
                if ((GeometryObject)entry.mayor == null)
                {
                    return null;
                }

                // Only the longest loop by exact length is kept; any other loop of the face, such
                // as an inner opening, is ignored.
                CurveLoop curveLoop = ((Face)entry.mayor).GetEdgesAsCurveLoops()
                    .OrderByDescending((CurveLoop c) => c.GetExactLength()).FirstOrDefault();
                if (curveLoop == null)
                {
                    return null;
                }

                List<(double, double)> list = new List<(double, double)>();
                foreach (Curve item in curveLoop)
                {
                    IList<XYZ> list2 = item.Tessellate();
                    // The last tessellated point of each curve is skipped because it is the first
                    // point of the next curve in the loop; Z is discarded.
                    for (int i = 0; i < list2.Count - 1; i++)
                    {
                        list.Add((list2[i].X, list2[i].Y));
                    }
                }

                return (list.Count >= 3) ? list : null;
            }
            catch (Exception ex)
            {
                Logger2.LogDebug(string.Format(StringTable.GetString5241(), ModelExtensions.ElementIdToLong(a.Id), ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Width of joist a: the first Double parameter among the named candidates lying strictly
        /// between MIN_BRICK_SIZE_FT and num2, then the type's structural section width under the
        /// same bounds, otherwise the plan spread of box c across line b, capped at
        /// 4.921259842519684. Returns 0 when b is not a Line or is vertical.
        /// </summary>
        private double GetJoistWidth(Element a, Curve b, BoundingBoxXYZ c)
        {
            double num = MIN_BRICK_SIZE_FT;
            double num2 = 6.561679790026246;
            Element element = _doc.GetElement(a.GetTypeId());
            string[] array = new string[6]
            {
                StringTable.GetStringSlot2815(), StringTable.GetString5107(), StringTable.GetString5105(),
                StringTable.GetString5242(), StringTable.GetString5104(), StringTable.GetString5106()
            };
            foreach (string name in array)
            {
                // Each name is looked up on the type first, and on the instance when there is no
                // type or the type lacks it; array order sets priority.
                Parameter parameter = element?.LookupParameter(name) ?? a.LookupParameter(name);
                if (parameter != null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > num &&
                    parameter.AsDouble() < num2)
                {
                    return parameter.AsDouble();
                }
            }

            Parameter parameter2 = element?.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH);
            if (parameter2 != null && parameter2.StorageType == StorageType.Double && parameter2.AsDouble() > num &&
                parameter2.AsDouble() < num2)
            {
                return parameter2.AsDouble();
            }

            if (!(b is Line line))
            {
                return 0.0;
            }

            XYZ direction = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
            if (direction.IsZeroLength())
            {
                return 0.0;
            }

            direction = direction.Normalize();
            // Rotating the horizontal direction by 90 degrees gives the across-joist axis in plan.
            XYZ perpendicular = new XYZ(0.0 - direction.Y, direction.X, 0.0);
            double num3 = double.MaxValue;
            double num4 = double.MinValue;
            // The box corners are projected on that axis and the spread is the width. Example: a
            // joist along X with box Y from 0 to 0.5 gives axis (0,1) and width 0.5.
            foreach (double x in new double[2] {c.Min.X, c.Max.X})
            {
                foreach (double y in new double[2] {c.Min.Y, c.Max.Y})
                {
                    double num5 = x * perpendicular.X + y * perpendicular.Y;
                    num3 = Math.Min(num3, num5);
                    num4 = Math.Max(num4, num5);
                }
            }

            return Math.Min(num4 - num3, 4.921259842519684);
        }

        private List<ApoyoEnVigueta> GetSupportsInRange(double a, double b, double c, bool d = false)
        {
            SupportRangeContext range = new SupportRangeContext();
            range.todos = d;
            range.owner = this;
            range.startOffset = b;
            range.endOffset = c;
            range.start = range.startOffset * FEET_TO_METERS - SONDA_APOYO;
            range.end = range.endOffset * FEET_TO_METERS + SONDA_APOYO;
            range.largo = (range.endOffset - range.startOffset) * FEET_TO_METERS;
            return GetJoistSupports(a).Where(range.OverlapsRange).Where(range.PassesSupportFilter)
                .Select(DelegateCache.Instance.CopySupport).ToList();
        }

        /// <summary>
        /// Intervals along the joist where support a is crossed by the line at transversal
        /// coordinate b. A plan outline is sliced with SliceContours over c to d widened by num, an
        /// arc (centre and mid point present) goes to ApoyoCurvo.Cruces, and otherwise the straight
        /// axis from StartPoint to EndPoint is used.
        /// </summary>
        private IEnumerable<(double, double)> GetCurveCrossings(SupportPoint a, double b, double c, double d)
        {
            IReadOnlyList<(double X, double Y)> source = a.Planta;
            if (source != null)
            {
                double num = 6.561679790026246;
                return SliceContours(new IReadOnlyList<(double, double)>[1] {source}, _direccion, _transversal, b, c - num,
                    d + num);
            }

            XYZ centro = a.Centro;
            if ((object)centro != null && (object)a.Medio != null)
            {
                XYZ b2 = a.Medio;
                return ApoyoCurvo
                    .Cruces((ProjectOnDirection(centro), ProjectOnTransversal(centro)), a.Radio, a.MedioAncho,
                        (ProjectOnDirection(a.StartPoint), ProjectOnTransversal(a.StartPoint)),
                        (ProjectOnDirection(b2), ProjectOnTransversal(b2)),
                        (ProjectOnDirection(a.EndPoint), ProjectOnTransversal(a.EndPoint)), b);
            }

            List<(double, double)> list = new List<(double, double)>();
            double num2 = ProjectOnDirection(a.StartPoint);
            double num3 = ProjectOnTransversal(a.StartPoint);
            double num4 = ProjectOnDirection(a.EndPoint) - num2;
            double num5 = ProjectOnTransversal(a.EndPoint) - num3;
            double num6 = Math.Sqrt(num4 * num4 + num5 * num5);
            if (num6 < 1e-06)
            {
                return list;
            }

            // num7 is the sine of the angle between the support axis and the joist direction; axes
            // within 30 degrees of parallel give no crossing. This also keeps num5 non-zero for
            // the division below.
            double num7 = Math.Abs(num5) / num6;
            if (num7 < 0.5)
            {
                return list;
            }

            // num8 is the axis parameter at transversal b; it may run past either end by
            // MedioAncho / num6 so a strip grazing the support's end still counts.
            double num8 = (b - num3) / num5;
            double num9 = a.MedioAncho / num6;
            if (num8 < 0.0 - num9 || num8 > 1.0 + num9)
            {
                return list;
            }

            double val = num2 + num8 * num4;
            // The crossing is widened by MedioAncho / sine since an oblique support is cut longer
            // along the joist. Example: start (0,0), end (1,2), b = 1, MedioAncho 0.1: length
            // 2.236, sine 0.894, parameter 0.5, interval about 0.388 to 0.612.
            double num10 = a.MedioAncho / num7;
            list.Add((val - num10, val + num10));
            return list;
        }

        /// <summary>
        /// Fills in what lies past each end of joist a at transversal coordinate b: whether a
        /// neighbour continues it and its span, how far the end supports reach, and the slab edge
        /// sine at Ini and Fin. The start side uses direction -1, the end side +1.
        /// </summary>
        private void ResolveNeighborSpans(ViguetaEnLosa a, double b)
        {
            JoistContext context = new JoistContext();
            context.joist = a;
            // The start-side support with the lowest Ini puts the probe 0.2 before whichever of it
            // and the joist start lies further out; with no such support the joist start alone is
            // used.
            ApoyoEnVigueta apoyoEnVigueta = context.joist.Apoyos.Where(context.StartsNearJoistStart)
                .OrderBy((ApoyoEnVigueta p) => p.Ini).FirstOrDefault();
            double num = Math.Min(apoyoEnVigueta?.Ini ?? context.joist.Ini, context.joist.Ini) - 0.2;
            (NeighborBar, double, bool) tuple = FindNeighborAlong(b, num, -1,
                Math.Min(apoyoEnVigueta?.Ini ?? context.joist.Ini, context.joist.Ini),
                Math.Max(apoyoEnVigueta?.Fin ?? context.joist.Ini, context.joist.Ini));
            // True for any neighbour found, whether directly or through a surface break.
            context.joist.ContinuaAntes = tuple.Item1 != null;
            context.joist.LuzVecinaAntes = tuple.Item2;
            ApoyoEnVigueta apoyoEnVigueta2 = context.joist.Apoyos.Where(context.EndsNearJoistEnd)
                .OrderByDescending((ApoyoEnVigueta p) => p.Fin).FirstOrDefault();
            double num2 = Math.Max(apoyoEnVigueta2?.Fin ?? context.joist.Fin, context.joist.Fin) + 0.2;
            (NeighborBar, double, bool) tuple2 = FindNeighborAlong(b, num2, 1,
                Math.Min(apoyoEnVigueta2?.Ini ?? context.joist.Fin, context.joist.Fin),
                Math.Max(apoyoEnVigueta2?.Fin ?? context.joist.Fin, context.joist.Fin));
            context.joist.ContinuaDespues = tuple2.Item1 != null;
            context.joist.LuzVecinaDespues = tuple2.Item2;
            (context.joist.LimiteAntes, context.joist.FondoAlLimiteAntes, context.joist.SenoAlLimiteAntes) =
                SearchSupportLimit(b, context.joist.Ini, -1, tuple.Item3 ? tuple.Item1 : null);
            (context.joist.LimiteDespues, context.joist.FondoAlLimiteDespues, context.joist.SenoAlLimiteDespues) =
                SearchSupportLimit(b, context.joist.Fin, 1, tuple2.Item3 ? tuple2.Item1 : null);
            // The SearchSupportLimit calls above get a neighbour only when FindNeighborAlong found
            // it through a surface break; they fill the limit, the depth there and the sine there.
            // Edge sines below use joist ends converted with METERS_TO_FEET.
            context.joist.SenoIni = GetEdgeSine(_contornos, b, context.joist.Ini * METERS_TO_FEET);
            context.joist.SenoFin = GetEdgeSine(_contornos, b, context.joist.Fin * METERS_TO_FEET);
        }

        /// <summary>
        /// Sine of the angle between the joist direction and the slab edge crossed by the line at
        /// transversal a nearest to along-position b. Every edge of every loop is visited with a
        /// previous/current vertex walk; only crossings closer than AJUSTE_FASE count, and 1.0 is
        /// returned when none do.
        /// </summary>
        private double GetEdgeSine(IReadOnlyList<IReadOnlyList<(double, double)>> lazos, double a, double b)
        {
            double num = AJUSTE_FASE;
            double result = 1.0;
            foreach (IReadOnlyList<(double, double)> item in lazos)
            {
                int i = 0;
                int num2 = item.Count - 1;
                while (i < item.Count)
                {
                    double num3 = item[num2].Item1 * _direccion.X + item[num2].Item2 * _direccion.Y; // a lo largo
                    double num4 = item[i].Item1 * _direccion.X + item[i].Item2 * _direccion.Y;
                    double num5 = item[num2].Item1 * _transversal.X + item[num2].Item2 * _transversal.Y;
                    double num6 = item[i].Item1 * _transversal.X + item[i].Item2 * _transversal.Y;
                    // Edges with both ends on the same side of a, or almost no transversal extent,
                    // cannot cross the line and are skipped.
                    if (num5 <= a == num6 <= a || Math.Abs(num6 - num5) < 1e-12)
                    {
                        num2 = i++;
                        continue;
                    }

                    // Along-position of the crossing by linear interpolation. Example: an edge
                    // from (0,0) to (1,1) in (along, transversal) with a = 0.5 crosses at 0.5,
                    // with sine 1/√2 ≈ 0.707.
                    double num7 = num3 + (a - num5) / (num6 - num5) * (num4 - num3);
                    if (Math.Abs(num7 - b) < num)
                    {
                        num = Math.Abs(num7 - b);
                        result = Math.Abs(num6 - num5) / Math.Sqrt((num4 - num3) * (num4 - num3) +
                                                                   (num6 - num5) * (num6 - num5));
                    }

                    num2 = i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks for a neighbour at along-position b on the line at transversal a, stepping in
        /// direction c. A candidate passing IsPointOutside is preferred; otherwise the first for
        /// which FindNeighborEdge finds a break over d to e is taken and the break goes into
        /// _quiebres. Returns neighbour, span, and whether it came from a break.
        /// </summary>
        private (NeighborBar Vecina, double Luz, bool Fondo) FindNeighborAlong(double a, double b, int c, double d, double e)
        {
            CrossingContext context = new CrossingContext();
            context.layout = this;
            context.constant = a;
            context.punto = context.ProjectPoint(b);
            List<NeighborBar> list = _vecinas.Where(context.IsPointInside).ToList();
            NeighborBar neighbor = list.FirstOrDefault(context.IsPointOutside);
            double? val = null;
            if (neighbor == null)
            {
                foreach (NeighborBar item in list)
                {
                    double? num = FindNeighborEdge(item, context.constant, d, e);
                    if (num.HasValue)
                    {
                        val = num.Value;
                        neighbor = item;
                        break;
                    }
                }
            }

            if (neighbor == null)
            {
                return (null, 0.0, false);
            }

            double num2 = 0.0;
            // The span grows in 0.1 steps while the next point is inside the neighbour, up to
            // MARGEN_VECINAS, then 0.2 is added. Example: probes at 0.1 to 0.5 inside and 0.6
            // outside give 0.5 and a span of 0.7.
            while (num2 < MARGEN_VECINAS && IsInsideNeighbor(neighbor, context.ProjectPoint(b + (double)c * (num2 + 0.1))))
            {
                num2 += 0.1;
            }

            if (val.HasValue)
            {
                _quiebres.Add(new BreakPoint {Chord = context.constant, Tangent = val.Value, Sentido = c, Vecina = neighbor});
            }

            return (neighbor, num2 + 0.2, val.HasValue);
        }

        /// <summary>
        /// Along-position where the surface under the joist meets neighbour a on the line at
        /// transversal b, treating both as straight around the middle of c to d. Null when Origen
        /// or Normal is missing, when slopes differ by under PASO_CONTORNO or over 45 degrees, or
        /// when the point is outside c to d widened by SONDA_APOYO.
        /// </summary>
        private double? FindNeighborEdge(NeighborBar a, double b, double c, double d)
        {
            NeighborContext context;
            context.owner = this;
            context.Weight = b;
            context.vecina = a;
            if ((object)context.vecina.Origen == null || (object)context.vecina.Normal == null)
            {
                return null;
            }

            double num = (c + d) / 2.0;
            double num2 = GetSurfaceHeight(num + 1.0, ref context) - GetSurfaceHeight(num, ref context);
            double num3 = GetNeighborSurfaceHeight(num + 1.0, ref context) - GetNeighborSurfaceHeight(num, ref context);
            if (Math.Abs(num2 - num3) < PASO_CONTORNO)
            {
                return null;
            }

            if (Math.Abs(Math.Atan(num2) - Math.Atan(num3)) > Math.PI / 4.0)
            {
                return null;
            }

            // Heights are equal at the midpoint plus height difference over slope difference.
            // Example: own height 3.0 with slope 0, neighbour 3.1 with slope -0.1, midpoint 5: 5 +
            // 0.1 / 0.1 = 6.
            double num4 = num + (GetNeighborSurfaceHeight(num, ref context) - GetSurfaceHeight(num, ref context)) / (num2 - num3);
            return (num4 >= c - SONDA_APOYO && num4 <= d + SONDA_APOYO) ? new double?(num4) : null;
        }

        /// <summary>
        /// Walks outward from joist end b in direction c on the line at transversal a, moving the
        /// limit over touching supports and over points from FindBreakPoint. Returns the limit, the
        /// support depth there (0 after a break) and the sine there. Stops after 40 passes, at 8.0
        /// from b, or when a pass moves nothing.
        /// </summary>
        private (double Fondo, double Seno, double SenoReal) SearchSupportLimit(double a, double b, int c,
            NeighborBar quebrada = null)
        {
            double num = b;
            double num2 = 0.0;
            double num3 = GetEdgeSine(_contornos, a, b * METERS_TO_FEET);
            for (int i = 0; i < 40 && Math.Abs(num - b) < 8.0; i++)
            {
                bool flag = false;
                foreach (ApoyoEnVigueta item in GetSupportsInRange(a, (num - 1.0) * METERS_TO_FEET,
                             (num + 1.0) * METERS_TO_FEET, true))
                {
                    // A support must reach the current limit within 0.03; num changes inside this
                    // loop, so later supports in the same pass are tested against the advanced
                    // limit.
                    if (item.Ini > num + 0.03 || item.Fin < num - 0.03)
                    {
                        continue;
                    }

                    // The far end in direction c must pass the limit by more than 0.0001. Example
                    // with c = +1: end 4.00 and support 3.90 to 4.25 move the limit to 4.25; a
                    // support 4.25 to 4.40 then moves it to 4.40; a pass with nothing further
                    // stops.
                    double num4 = (c > 0) ? item.Fin : item.Ini;
                    if ((num4 - num) * (double)c <= 0.0001)
                    {
                        continue;
                    }

                    num = num4;
                    num2 = item.Profundidad;
                    num3 = item.Seno;
                    flag = true;
                }

                (double, double)? tuple = FindBreakPoint(a, num + (double)c * 0.2, c, quebrada);
                // A break point probed 0.2 beyond the limit moves it only when further out; depth
                // resets to 0 and the break's sine is used.
                if (tuple.HasValue && (tuple.Value.Item1 - num) * c > 0.0001)
                {
                    num = tuple.Value.Item1;
                    num2 = 0.0;
                    num3 = tuple.Value.Item2;
                    flag = true;
                }

                if (!flag)
                {
                    break;
                }
            }

            return (num, num2, num3);
        }
    }
}
