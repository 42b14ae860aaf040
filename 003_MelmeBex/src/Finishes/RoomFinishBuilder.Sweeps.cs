/*
 * Turns room outline loops into swept baseboard and trim solids, then counts and clash-checks the
 * created elements. BuildRuns samples a loop by distance and splits it into runs, each tied to one
 * level index and scale. It then merges runs across short gaps and convex corners and joins runs
 * across the loop seam. BuildFinish lifts a run to an elevation, simplifies it, sweeps the profile
 * and cuts doors or beams. CreateDirectShape then saves the result under a shared shape type.
 * TallyCreatedElements and CheckClashes run afterwards over report.CreatedElementIds, reading the
 * _superficie labels and the _zocalos set filled during creation.
 */
using App.Resources;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finishes
{
    public partial class RoomFinishBuilder
    {
        /// <summary>
        /// Splits one outline loop into CurveChain runs. Each run carries a level index (Nivel) and
        /// the smallest scale (Escala) read along it, and Cerrado marks a run that covers the whole
        /// loop. Distances are measured along the loop from the start of its first curve, so they
        /// range from 0 to context.total.
        /// </summary>
        private static List<CurveChain> BuildRuns(CurveLoop loop, double setback, List<ElementBounds> structure, FinishProfile profile, List<LevelInfo> levels)
        {
            // The context carries the loop, its curve lengths and the sample readings that the
            // FindLevelAndScale, BisectHeight, IsClearAt and convex-corner helpers read.
            OutlineContext context = new OutlineContext();
            context.perfil = profile;
            context.niveles = levels;
            context.retiro = setback;
            context.estructura = structure;
            List<CurveChain> runs = new List<CurveChain>();
            context.curvas = loop.ToList();
            context.largos = context.curvas.Select((Curve x) => x.Length).ToList();
            context.total = context.largos.Sum();
            // Loops shorter than 0.5/3.048 (about 0.164 ft) give an empty list.
            if (context.total < 0.5 / 3.048)
            {
                return runs;
            }
            context.fondo = context.perfil.Fondo;
            // Sampling uses about one reading per 0.25/3.048 ft, with at least 4 intervals. For a
            // 10 ft loop, 10/0.082 = 121.9 rounds up to 122 intervals, giving 123 readings from
            // distance 0 to 10.
            int samples = Math.Max(4, (int)Math.Ceiling(context.total / (0.25 / 3.048)));
            context.lecturas = new ValueTuple<int, double>[samples + 1];
            for (int j = 0; j <= samples; j++)
            {
                context.lecturas[j] = context.FindLevelAndScale(context.total * j / samples);
            }
            // When every reading matches the first, the whole loop becomes one closed chain of
            // cloned curves with the smallest scale seen.
            if (context.lecturas.All(new Func<ValueTuple<int, double>, bool>(context.MatchesFirstReading)))
            {
                runs.Add(new CurveChain
                {
                    Cadena = context.curvas.Select((Curve x) => x.Clone()).ToList(),
                    Nivel = context.lecturas[0].Item1,
                    Escala = context.lecturas.Min((ValueTuple<int, double> x) => x.Item2),
                    Cerrado = true
                });
                return runs;
            }
            // Each span is (start distance, end distance, level index, minimum scale). Readings
            // with a negative level open no span, so those stretches get no finish.
            List<ValueTuple<double, double, int, double>> spans = new List<ValueTuple<double, double, int, double>>();
            int currentLevel = context.lecturas[0].Item1;
            double spanStart = 0.0;
            double spanScale = context.lecturas[0].Item2;
            for (int k = 1; k <= samples; k++)
            {
                // A level change between readings k-1 and k is located more exactly by
                // BisectHeight within that one sample interval. The result becomes the shared
                // boundary of the closing and opening spans.
                if (context.lecturas[k].Item1 == currentLevel)
                {
                    if (currentLevel >= 0)
                    {
                        spanScale = Math.Min(spanScale, context.lecturas[k].Item2);
                    }
                }
                else
                {
                    double low = context.total * (k - 1) / samples;
                    double high = context.total * k / samples;
                    double boundary = context.BisectHeight(low, high, currentLevel);
                    if (currentLevel >= 0)
                    {
                        spans.Add(new ValueTuple<double, double, int, double>(spanStart, boundary, currentLevel, spanScale));
                    }
                    currentLevel = context.lecturas[k].Item1;
                    spanStart = boundary;
                    spanScale = context.lecturas[k].Item2;
                }
            }
            // The last open span always ends at the loop's total length.
            if (currentLevel >= 0)
            {
                spans.Add(new ValueTuple<double, double, int, double>(spanStart, context.total, currentLevel, spanScale));
            }
            // Records the distance of every corner where the tangent turns with a negative
            // cross-product Z. The corner at the end of the last curve is the loop seam and is
            // stored as 0 instead of total.
            context.convexos = new List<double>();
            double walked = 0.0;
            int index = 0;
            while (index < context.curvas.Count)
            {
                walked += context.largos[index];
                XYZ outgoing = context.curvas[index].ComputeDerivatives(1.0, true).BasisX;
                Transform nextDerivatives = context.curvas[(index + 1) % context.curvas.Count].ComputeDerivatives(0.0, true);
                XYZ incoming = nextDerivatives.BasisX;
                if (outgoing.CrossProduct(incoming).Z < -1E-06)
                {
                    context.convexos.Add((walked >= context.total - 1E-09) ? 0.0 : walked);
                }
                index++;
            }
            // This is the largest gap bridged at a convex corner. With a setback of 0 it is
            // 2*0.0984 + 0.0656 = 0.2625 ft.
            double gapLimit = 2.0 * (context.retiro + 0.3 / 3.048) + 0.2 / 3.048;
            // This pass only runs with more than two spans. It re-levels a short span lying
            // between two spans of the same lower level, so the run does not step up for a short
            // stretch. Updates are written back into spans, so later iterations see the new level
            // of the previous span.
            for (int l = 0; l < spans.Count && spans.Count > 2; l++)
            {
                int previousIndex = (l - 1 + spans.Count) % spans.Count;
                int nextIndex = (l + 1) % spans.Count;
                double start = spans[l].Item1;
                double end = spans[l].Item2;
                int level = spans[l].Item3;
                ValueTuple<double, double, int, double> previous = spans[previousIndex];
                (double, double, int, double) next = spans[nextIndex];
                // Adjacency also counts across the seam: span 0 joins the last span when that span
                // ends at total, and the last span joins span 0 when span 0 starts at 0.
                bool joinsPrevious = Math.Abs(previous.Item2 - start) < 1E-06 || (previousIndex == spans.Count - 1 && l == 0 && start < 1E-06 && Math.Abs(previous.Item2 - context.total) < 1E-06);
                bool joinsNext = Math.Abs(next.Item1 - end) < 1E-06 || (nextIndex == 0 && Math.Abs(end - context.total) < 1E-06 && next.Item1 < 1E-06);
                // The span is skipped unless it is joined on both sides and both neighbours share
                // a level. That level's Z must also be strictly lower than this span's level Z,
                // and the span must be no longer than 3.937 ft.
                if (!joinsPrevious || !joinsNext || previous.Item3 != next.Item3 || previous.Item3 == level || context.niveles[previous.Item3].Z >= context.niveles[level].Z || end - start > 3.9370078740157473)
                {
                    continue;
                }
                double escala = Math.Min(previous.Item4, next.Item4);
                // The span is checked at about every 0.25/3.048 ft, using at least 2 intervals.
                // Positions past total wrap back to the loop start.
                int steps = Math.Max(2, (int)Math.Ceiling((end - start) / (0.25 / 3.048)));
                bool clear = true;
                for (int m = 0; m <= steps && clear; m++)
                {
                    double position = start + (end - start) * m / steps;
                    double wrapped = ((position >= context.total) ? (position - context.total) : position);
                    // Each sample must lie near a convex corner or be clear at the neighbour
                    // level. The first failing sample ends the check.
                    clear = context.IsNearConvex(wrapped) || context.IsClearAt(wrapped, previous.Item3, escala);
                }
                if (clear)
                {
                    spans[l] = new ValueTuple<double, double, int, double>(start, end, previous.Item3, escala);
                }
            }
            // Consecutive same-level spans merge when the gap is under 0.3/3.048 ft, or up to
            // gapLimit when a convex corner lies in the gap. The merged span keeps the smaller
            // scale.
            List<ValueTuple<double, double, int, double>> merged = new List<ValueTuple<double, double, int, double>>();
            foreach (ValueTuple<double, double, int, double> span in spans)
            {
                if (merged.Count > 0)
                {
                    ValueTuple<double, double, int, double> last = merged[merged.Count - 1];
                    double gap = span.Item1 - last.Item2;
                    if (last.Item3 == span.Item3 && (gap < 0.3 / 3.048 || (gap <= gapLimit && context.IsInConvexRange(last.Item2, span.Item1))))
                    {
                        merged[merged.Count - 1] = new ValueTuple<double, double, int, double>(last.Item1, span.Item2, last.Item3, Math.Min(last.Item4, span.Item4));
                        continue;
                    }
                }
                merged.Add(span);
            }
            if (merged.Count > 0)
            {
                EndpointCheck ends = new EndpointCheck();
                ends.primero = merged[0];
                ends.ultimo = merged[merged.Count - 1];
                // The gap across the seam is the first span's start plus total minus the last
                // span's end. For example, first starting at 0.1 with last ending at total - 0.05
                // gives 0.15.
                double wrapGap = ends.primero.Item1 + context.total - ends.ultimo.Item2;
                if (ends.primero.Item3 == ends.ultimo.Item3 && (wrapGap < 0.3 / 3.048 || (wrapGap <= gapLimit && context.convexos.Any(new Func<double, bool>(ends.IsAtEnds)))))
                {
                    // A single span bridging its own seam gap covers the loop, so it becomes one
                    // closed chain.
                    if (merged.Count == 1)
                    {
                        runs.Add(new CurveChain
                        {
                            Cadena = context.curvas.Select((Curve x) => x.Clone()).ToList(),
                            Nivel = ends.primero.Item3,
                            Escala = ends.primero.Item4,
                            Cerrado = true
                        });
                        return runs;
                    }
                    // Otherwise the last span is folded into the first. The first span then starts
                    // at the last span's start and ends beyond total, at first end + total.
                    merged[0] = new ValueTuple<double, double, int, double>(ends.ultimo.Item1, ends.primero.Item2 + context.total, ends.primero.Item3, Math.Min(ends.primero.Item4, ends.ultimo.Item4));
                    merged.RemoveAt(merged.Count - 1);
                }
            }
            foreach (var run in merged)
            {
                double runStart = run.Item1;
                double runEnd = run.Item2;
                int runLevel = run.Item3;
                double runScale = run.Item4;
                // Runs shorter than 0.5/3.048 ft are dropped after merging.
                if (runEnd - runStart < 0.5 / 3.048)
                {
                    continue;
                }
                List<Curve> pieces = new List<Curve>();
                AppendSubChain(pieces, context.curvas, context.largos, runStart, Math.Min(runEnd, context.total));
                // A run that passes total is cut in two. One part runs from its start to total,
                // and the other from 0 to the overflow.
                if (runEnd > context.total)
                {
                    AppendSubChain(pieces, context.curvas, context.largos, 0.0, runEnd - context.total);
                }
                if (pieces.Count > 0)
                {
                    runs.Add(new CurveChain
                    {
                        Cadena = pieces,
                        Nivel = runLevel,
                        Escala = runScale
                    });
                }
            }
            return runs;
        }

        /// <summary>
        /// Walks the cumulative lengths to find the curve holding a distance. It returns that curve
        /// and a normalized parameter clamped to [0, 1], which is 0 for a curve of near-zero
        /// length. Distances past the end land on the last curve.
        /// </summary>
        private static ValueTuple<Curve, double> LocateOnChain(List<Curve> curves, List<double> lengths, double distance)
        {
            for (int i = 0; i < curves.Count; i++)
            {
                if (distance <= lengths[i] || i == curves.Count - 1)
                {
                    return new ValueTuple<Curve, double>(curves[i], Math.Max(0.0, Math.Min(1.0, (lengths[i] > 1E-09) ? (distance / lengths[i]) : 0.0)));
                }
                distance -= lengths[i];
            }
            return new ValueTuple<Curve, double>(curves[curves.Count - 1], 1.0);
        }

        /// <summary>
        /// Appends the pieces of the chain lying between distances from and to, as trimmed copies.
        /// With lengths [4, 6] and range 3 to 7, curve 0 is trimmed to parameters 0.75..1 and curve
        /// 1 to 0..0.5.
        /// </summary>
        private static void AppendSubChain(List<Curve> target, List<Curve> curves, List<double> lengths, double from, double to)
        {
            double walked = 0.0;
            for (int i = 0; i < curves.Count; i++)
            {
                double curveStart = walked;
                double curveEnd = (walked += lengths[i]);
                double clippedStart = Math.Max(from, curveStart);
                double clippedEnd = Math.Min(to, curveEnd);
                // Overlaps shorter than 0.00328 ft (one millimetre in feet) are skipped, as are
                // pieces that TrimCurve could not build.
                if (!(clippedEnd - clippedStart < 0.0032808398950131233))
                {
                    Curve piece = TrimCurve(curves[i], (clippedStart - curveStart) / lengths[i], (clippedEnd - curveStart) / lengths[i]);
                    if (piece != null)
                    {
                        target.Add(piece);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds part of a curve between two normalized parameters. A full range returns a
        /// clone, and an arc is rebuilt through its start, end and mid-parameter points. Any other
        /// curve becomes the straight line between the two points. Failures are logged and return
        /// null.
        /// </summary>
        private static Curve TrimCurve(Curve curve, double startParameter, double endParameter)
        {
            try
            {
                if (startParameter <= 1E-09 && endParameter >= 0.999999999)
                {
                    return curve.Clone();
                }
                XYZ startPoint = curve.Evaluate(startParameter, true);
                XYZ endPoint = curve.Evaluate(endParameter, true);
                if (curve is Arc)
                {
                    XYZ thirdPoint = curve.Evaluate((startParameter + endParameter) / 2.0, true);
                    return Arc.Create(startPoint, endPoint, thirdPoint);
                }
                return Line.CreateBound(startPoint, endPoint);
            }
            catch (Exception ex)
            {
                FileLogger.LogDebug(StringTable.LookupString6431() + ex.Message, StringTable.LookupString6432());
                return null;
            }
        }

        /// <summary>
        /// Reduces an all-line chain with a polyline simplifier and returns new lines at the given
        /// elevation. Chains containing any non-line curve, or with fewer than two curves, are
        /// returned unchanged.
        /// </summary>
        private static List<Curve> SimplifyOutline(List<Curve> curves, bool closed, double tolerance, double elevation)
        {
            if (curves.Count < 2 || curves.Any((Curve x) => !(x is Line)))
            {
                return curves;
            }
            // Only start points are taken. A closed chain's last end point equals its first start,
            // while an open chain needs its final end point added.
            List<Point2D> points = (from x in curves
                                    select SolidBuilder.ToPoint2D(x.GetEndPoint(0))).ToList();
            if (!closed)
            {
                points.Add(SolidBuilder.ToPoint2D(curves[curves.Count - 1].GetEndPoint(1)));
            }
            // The simplifier tolerance is 1.2 times the caller's value but never below 0.2/3.048
            // ft. BuildFinish passes profile depth times scale.
            List<Point2D> simplified = GeometryUtils.SimplifyPolyline(points, closed, Math.Max(1.2 * tolerance, 0.2 / 3.048), 0.15 / 3.048);
            // If too few points survive to form a chain, the original curves are kept.
            if (simplified.Count < (closed ? 3 : 2))
            {
                return curves;
            }
            List<Curve> lines = new List<Curve>();
            int count = (closed ? simplified.Count : (simplified.Count - 1));
            for (int i = 0; i < count; i++)
            {
                Point2D from = simplified[i];
                Point2D to = simplified[(i + 1) % simplified.Count];
                // A closed result also builds the closing segment back to the first point.
                // Segments under a millimetre are left out.
                if (!((to - from).Largo < 0.0032808398950131233))
                {
                    lines.Add(Line.CreateBound(new XYZ(from.X, from.Y, elevation), new XYZ(to.X, to.Y, elevation)));
                }
            }
            if (lines.Count <= 0)
            {
                return curves;
            }
            return lines;
        }

        /// <summary>
        /// Sweeps the profile section along the path. The section is laid out in a frame at the
        /// start of the first curve.
        /// </summary>
        private Solid SweepProfile(List<Curve> path, FinishProfile profile, double scale)
        {
            PlanMapping mapping = default(PlanMapping);
            mapping.escala = scale;
            Curve first = path[0];
            double startParameter = first.GetEndParameter(0);
            Transform derivatives = first.ComputeDerivatives(startParameter, false);
            mapping.origen = derivatives.Origin;
            // hacia is the horizontal direction perpendicular to the start tangent, from Z cross
            // tangent. PointOnPlane maps profile X/Y through this frame and the scale.
            mapping.hacia = XYZ.BasisZ.CrossProduct(derivatives.BasisX.Normalize()).Normalize();
            CurveLoop section = new CurveLoop();
            foreach (ArcSegment item in profile.Seccion)
            {
                ArcSegment segment = item;
                // Arc segments need MidX and MidY values, read with .Value. Other segments become
                // straight lines.
                section.Append(segment.EsArco ? ((Curve)Arc.Create(PointOnPlane(segment.StartX, segment.StartY, ref mapping), PointOnPlane(segment.EndX, segment.EndY, ref mapping), PointOnPlane(segment.MidX.Value, segment.MidY.Value, ref mapping))) : ((Curve)Line.CreateBound(PointOnPlane(segment.StartX, segment.StartY, ref mapping), PointOnPlane(segment.EndX, segment.EndY, ref mapping))));
            }
            // The path must form a continuous CurveLoop. The section is placed on curve 0 at its
            // start parameter.
            return GeometryCreationUtilities.CreateSweptGeometry(CurveLoop.Create(path), 0, startParameter, new List<CurveLoop>
            {
                section
            }, new SolidOptions(profile.Material, ElementId.InvalidElementId));
        }

        /// <summary>
        /// Builds one finish from a run at a given elevation and hands the solids to
        /// CreateDirectShape. Any failure is added to report.Errors and logged, so one bad run does not
        /// stop the others.
        /// </summary>
        private void BuildFinish(SlabProfile slab, FinishProfile profile, CurveChain chain, double elevation)
        {
            LevelShift shift = new LevelShift();
            shift.Elevation = elevation;
            string label = (profile.EsZocalo ? StringTable.LookupString6358() : StringTable.GetString1255());
            try
            {
                List<Curve> shifted = chain.Cadena.Select(new Func<Curve, Curve>(shift.ShiftCurveToLevel)).ToList();
                // Simplification follows the shift, so the rebuilt lines already sit at
                // shift.Elevation.
                List<Curve> path = SimplifyOutline(shifted, chain.Cerrado, profile.Fondo * chain.Escala, shift.Elevation);
                List<Solid> solids = new List<Solid>();
                try
                {
                    Solid swept = SweepProfile(path, profile, chain.Escala);
                    if (swept != null)
                    {
                        solids.Add(swept);
                    }
                }
                catch (Exception ex)
                {
                    // If the whole path fails to sweep, each curve of at least 0.2/3.048 ft is
                    // swept on its own. Failed pieces are logged and skipped, so the finish may
                    // come out in separate segments.
                    FileLogger.LogWarning(StringTable.LookupString6362() + label + StringTable.LookupString6370() + slab.Entrada.Etiqueta + StringTable.DecodedString368() + ex.Message + StringTable.LookupString6433(), StringTable.LookupString6434());
                    foreach (Curve item in path)
                    {
                        if (!(item.Length < 0.2 / 3.048))
                        {
                            try
                            {
                                Solid piece = SweepProfile(new List<Curve>
                                {
                                    item
                                }, profile, chain.Escala);
                                if (piece != null)
                                {
                                    solids.Add(piece);
                                }
                            }
                            catch (Exception ex2)
                            {
                                FileLogger.LogDebug(StringTable.LookupString6435() + label + StringTable.DecodedString180() + ex2.Message, StringTable.LookupString6434());
                            }
                        }
                    }
                }
                List<GeometryObject> geometry = new List<GeometryObject>();
                foreach (Solid swept in solids)
                {
                    Solid piece = swept;
                    // Baseboards have door solids cut out. Other profiles have the volume of each
                    // beam that passes IsBelowTop subtracted. A failed boolean (null) keeps the
                    // solid unchanged.
                    if (profile.EsZocalo)
                    {
                        piece = CutOpenings(piece);
                    }
                    else
                    {
                        foreach (PieceVolume beam in slab.Vigas.Where(new Func<PieceVolume, bool>(shift.IsBelowTop)))
                        {
                            // The beam cutter is an extrusion of the beam's envelope loops. It is
                            // given ZEnvolvente less 1/30.48 and a height that depends on the
                            // finish elevation.
                            piece = SolidBuilder.ApplyBoolean(piece, SolidBuilder.ExtrudeLoops(beam.Envolvente, beam.ZEnvolvente - CentimetreInFeet, shift.Elevation - beam.ZEnvolvente + 0.2 / 3.048), BooleanOperationsType.Difference) ?? piece;
                        }
                    }
                    // Solids with no real volume left after cutting are dropped.
                    if (piece != null && piece.Volume > 1E-07)
                    {
                        geometry.Add(piece);
                    }
                }
                // The summed length of the simplified path is passed on, not the original run
                // length.
                CreateDirectShape(slab, profile, geometry, chain.Escala, path.Sum((Curve x) => x.Length));
            }
            catch (Exception ex3)
            {
                report.Errors.Add(StringTable.DecodedString221() + slab.Entrada.Etiqueta + StringTable.LookupString6360() + label + StringTable.DecodedString398() + ex3.Message + StringTable.LookupString6361());
                FileLogger.LogWarning(StringTable.LookupString6362() + label + StringTable.LookupString6370() + slab.Entrada.Etiqueta + StringTable.DecodedString368() + ex3.Message, StringTable.LookupString6434());
            }
        }

        private void CreateDirectShape(SlabProfile slab, FinishProfile profile, List<GeometryObject> geometry, double scale, double length)
        {
            // No element is made when every solid was lost.
            if (geometry.Count != 0)
            {
                DirectShape shape = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                shape.ApplicationId = StringTable.DecodedString202();
                shape.ApplicationDataId = StringTable.DecodedString259();
                shape.SetShape(geometry);
                // A scaled profile (scale below 0.999) gets a type name built from its scaled
                // height and thickness, so it does not share a type with the full-size profile.
                string nombre = ((scale < 0.999) ? DescribeLayer(profile.Diseno, profile.Alto * scale, profile.Espesor * scale, profile.Material) : profile.Nombre);
                shape.SetTypeId(GetOrCreateShapeType(nombre));
                // The surface label given here is what TallyCreatedElements later compares against
                // to tell trim from baseboards.
                RegisterFinish(shape, slab, profile.EsZocalo ? StringTable.GetString1244() : StringTable.GetString1245(), profile.EsZocalo);
                FinishHelpers.SetHeightParameter(shape, length);
            }
        }

        /// <summary>
        /// Subtracts every door solid whose door's bounding box intersects the solid's box. Each
        /// failed boolean keeps the last good solid, and a null input returns null.
        /// </summary>
        private Solid CutOpenings(Solid solid)
        {
            if (solid == null)
            {
                return null;
            }
            BoundingBoxXYZ box = solid.GetBoundingBox();
            // The box corners are moved into model space, and min/max are taken per axis because
            // the transform can swap corner order.
            XYZ min = box.Transform.OfPoint(box.Min);
            XYZ max = box.Transform.OfPoint(box.Max);
            BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(new Outline(new XYZ(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z)), new XYZ(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z))));
            FilteredElementCollector doors = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().WherePasses(filter);
            foreach (Element item in doors)
            {
                Element door = item;
                foreach (Solid doorSolid in SolidBuilder.GetElementSolids(door, null))
                {
                    solid = SolidBuilder.ApplyBoolean(solid, doorSolid, BooleanOperationsType.Difference) ?? solid;
                }
            }
            return solid;
        }

        /// <summary>
        /// Reuses the first generic-model DirectShapeType that passes MatchesShapeType for the
        /// name, or creates one. Equal names therefore share a type across calls.
        /// </summary>
        private ElementId GetOrCreateShapeType(string name)
        {
            ShapeTypeFilter filter = new ShapeTypeFilter();
            filter.nombre = name;
            filter.categoria = new ElementId(BuiltInCategory.OST_GenericModel);
            DirectShapeType existing = new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>().FirstOrDefault(new Func<DirectShapeType, bool>(filter.MatchesShapeType));
            return ((Element)existing)?.Id ?? DirectShapeType.Create(_doc, filter.nombre, filter.categoria).Id;
        }

        /// <summary>
        /// Counts created elements by kind and by the surface label stored in _superficie. Only the
        /// wall, ceiling and floor totals are reset here.
        /// </summary>
        private void TallyCreatedElements()
        {
            report.WallsCreated = (report.CeilingsCreated = (report.FloorsCreated = 0));
            foreach (ElementId item in report.CreatedElementIds)
            {
                Element element = _doc.GetElement(item);
                // Ids with no stored label leave surface null, which falls into the default branch
                // of each kind.
                _superficie.TryGetValue(item, out var surface);
                if (element is Ceiling)
                {
                    report.CeilingsCreated++;
                    report.CielosRasos++;
                }
                else if (element is Floor)
                {
                    report.FloorsCreated++;
                    if (surface == StringTable.GetString1241())
                    {
                        report.Techos++;
                    }
                    else if (surface == StringTable.GetString1243())
                    {
                        report.VigasFondo++;
                    }
                    else
                    {
                        report.Pisos++;
                    }
                }
                else if (element is DirectShape)
                {
                    // A DirectShape whose label is the trim label counts as trim (Molduras). Every
                    // other DirectShape counts as a baseboard.
                    if (surface == StringTable.GetString1245())
                    {
                        report.Molduras++;
                    }
                    else
                    {
                        report.Zocalos++;
                    }
                }
                else
                {
                    // Elements that are not walls are skipped, including ids that no longer
                    // resolve to an element.
                    if (!(element is Wall))
                    {
                        continue;
                    }
                    report.WallsCreated++;
                    // Walls recorded in _zocalos count as baseboards before their surface label is
                    // checked.
                    if (_zocalos.Contains(item))
                    {
                        report.Zocalos++;
                    }
                    else if (surface == StringTable.GetString1243())
                    {
                        report.VigasCostado++;
                    }
                    else if (surface == StringTable.GetString1242())
                    {
                        report.Columnas++;
                    }
                    else
                    {
                        report.Muros++;
                    }
                }
            }
        }

        /// <summary>
        /// Tests created finishes for solid overlaps with each other and with the nearby structure
        /// of their zone. Elements are grouped by zone, and elements that fail IsZoned are left
        /// out.
        /// </summary>
        private void CheckClashes(List<SlabProfile> slabs)
        {
            BooleanOverlapCheck check = new BooleanOverlapCheck();
            check.Owner = this;
            // Every loop stops once presupuesto is no longer positive. In that case Verificado
            // ends false and a warning is added.
            check.presupuesto = 8000;
            foreach (IGrouping<SlabProfile, Element> group in report.CreatedElementIds.Select(new Func<ElementId, Element>(check.ResolveElement)).Where(new Func<Element, bool>(check.IsZoned)).GroupBy(new Func<Element, SlabProfile>(check.GetZone)))
            {
                SlabProfile key = group.Key;
                List<ValueTuple<Element, List<Solid>, XYZ, XYZ>> list = new List<ValueTuple<Element, List<Solid>, XYZ, XYZ>>();
                foreach (Element element in group)
                {
                    BoundingBoxXYZ box = element.get_BoundingBox(null);
                    if (box == null)
                    {
                        continue;
                    }
                    // Each box is shrunk by 1/304.8 ft (one millimetre) per side, so finishes that
                    // only touch are not treated as candidates.
                    XYZ shrink = new XYZ(MillimetreInFeet, MillimetreInFeet, MillimetreInFeet);
                    list.Add(new ValueTuple<Element, List<Solid>, XYZ, XYZ>(element, SolidBuilder.GetElementSolids(element, null), box.Min + shrink, box.Max - shrink));
                }
                // Sorting by min X allows a sweep. Once a later element starts at or beyond
                // element i's max X, no following element can overlap i, so the inner loop breaks.
                List<(Element, List<Solid>, XYZ, XYZ)> sorted = list.OrderBy(((Element, List<Solid>, XYZ, XYZ) x) => x.Item3.X).ToList();
                for (int i = 0; i < sorted.Count && check.presupuesto > 0; i++)
                {
                    for (int j = i + 1; j < sorted.Count && check.presupuesto > 0; j++)
                    {
                        if (sorted[j].Item3.X >= sorted[i].Item4.X)
                        {
                            break;
                        }
                        // Pairs whose shrunken boxes fail IsInsideBox are skipped before the
                        // costlier solid test.
                        if (!IsInsideBox(sorted[i].Item3, sorted[i].Item4, sorted[j].Item3, sorted[j].Item4))
                        {
                            continue;
                        }
                        if (check.HasSolidOverlap(sorted[i].Item2, sorted[j].Item2))
                        {
                            report.CrucesEntreAcabados++;
                            FileLogger.LogWarning(string.Format(StringTable.LookupString6436(), key.Entrada.Etiqueta, sorted[i].Item1.Id, sorted[j].Item1.Id), StringTable.LookupString6437());
                        }
                    }
                    // Each finish is also tested against the zone's Cercanas, using their unshrunk
                    // boxes.
                    foreach (ElementBounds cercana in key.Cercanas)
                    {
                        if (!(check.presupuesto > 0))
                        {
                            break;
                        }
                        if (IsInsideBox(sorted[i].Item3, sorted[i].Item4, cercana.Min, cercana.Max) && check.HasSolidOverlap(sorted[i].Item2, cercana.Solidos))
                        {
                            report.CrucesConEstructura++;
                            FileLogger.LogWarning(string.Format(StringTable.LookupString6438(), sorted[i].Item1.Id, cercana.Clase, cercana.Elemento.Id, key.Entrada.Etiqueta), StringTable.LookupString6437());
                        }
                    }
                }
            }
            report.Verificado = check.presupuesto > 0;
            if (!report.Verificado)
            {
                report.Avisos.Add(StringTable.LookupString6439());
            }
            FileLogger.LogInfo(string.Format(StringTable.LookupString6440(), report.CrucesEntreAcabados, report.CrucesConEstructura), StringTable.LookupString6437());
        }

        private CurveLoop NormalizeLoop(CurveLoop loop)
        {
            // Moves the loop to elevation 0 and simplifies it with _tolerancia. NormalizeBoundary
            // does exactly the same.
            return SolidBuilder.SimplifyLoop(SolidBuilder.MoveLoopToElevation(loop, 0.0), _tolerancia);
        }

        private CurveLoop NormalizeBoundary(CurveLoop loop)
        {
            return SolidBuilder.SimplifyLoop(SolidBuilder.MoveLoopToElevation(loop, 0.0), _tolerancia);
        }
    }
}
