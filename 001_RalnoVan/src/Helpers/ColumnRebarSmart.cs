/*
 * Groups stacked structural columns, finds each column's axis, the foundation below it, the
 * heights of framing beams at it and the side its top beams come from, and chooses the bars that
 * get hooks toward those beams. Most searches pad the column's bounding box by fixed foot
 * tolerances and query with a BoundingBoxIntersectsFilter. Linked models are searched through
 * CollectFromLinks, which hands back each element with its link transform so that callers can
 * bring its geometry into host coordinates. The methods share no state beyond the constants, so
 * they can be called in any order. A caller typically feeds GetTopBeamApproachVector's result into
 * Pick2HookBarsByBeam.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public static class ColumnRebarSmart
    {
        /// <summary>
        /// Horizontal padding, in feet, added on each side of a column box when searching for
        /// foundations, beams and link elements.
        /// </summary>
        const double XyTolFt      = 0.5;
        /// <summary>
        /// Largest X and Y offset, each checked on its own, between a column centre and a stack's
        /// running centre for the column to join that stack; the test region is a square, not a
        /// circle.
        /// </summary>
        const double XyStackTolFt = 0.33;
        const double FootingMaxGapCapFt = 4.0;

        /// <summary>
        /// Greedy single pass: each column joins the first stack whose anchor is within tolerance,
        /// otherwise it starts a new stack, so the result can depend on the input order.
        /// </summary>
        public static List<List<Element>> GroupColumnsIntoStacks(Document doc, IEnumerable<ElementId> columnIds)
        {
            // Centres are flattened to Z = 0 because only plan position decides stacking; ids with
            // no element or no bounding box are dropped silently.
            var items = new List<(Element el, XYZ center, double zMin, double zMax)>();
            foreach (var id in columnIds)
            {
                var el = doc.GetElement(id);
                if (el == null) continue;
                var bb = el.get_BoundingBox(null);
                if (bb == null) continue;
                var c = new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0);
                items.Add((el, c, bb.Min.Z, bb.Max.Z));
            }

            var clusters = new List<List<(Element el, double zMin, double zMax)>>();
            var anchors  = new List<XYZ>();
            foreach (var it in items)
            {
                int match = -1;
                // Only the first matching anchor is used, even if a later one is closer.
                for (int i = 0; i < anchors.Count; i++)
                {
                    var a = anchors[i];
                    if (Math.Abs(a.X - it.center.X) <= XyStackTolFt && Math.Abs(a.Y - it.center.Y) <= XyStackTolFt)
                    { match = i; break; }
                }

                if (match < 0)
                {
                    clusters.Add(new List<(Element, double, double)> {(it.el, it.zMin, it.zMax)});
                    anchors.Add(it.center);
                }
                else
                {
                    // The anchor becomes the running mean of all member centres, e.g. anchor (0,0)
                    // with one member plus a column at (0.2,0) gives the new anchor (0.1,0).
                    int n = clusters[match].Count;
                    anchors[match] = new XYZ((anchors[match].X * n + it.center.X) / (n + 1),
                                             (anchors[match].Y * n + it.center.Y) / (n + 1), 0);
                    clusters[match].Add((it.el, it.zMin, it.zMax));
                }
            }

            // Each stack is returned bottom to top, sorted by the lowest Z of each member's box.
            return clusters
                .Select(s => s.OrderBy(t => t.zMin).Select(t => t.el).ToList())
                .ToList();
        }

        /// <summary>
        /// Returns the axis endpoints with the lower one first, taken from a straight location
        /// curve when there is one, otherwise from a vertical line through the centre of the
        /// bounding box; null only when neither exists.
        /// </summary>
        public static (XYZ zBase, XYZ zTop, bool isSlanted)? GetColumnAxis(Element column)
        {
            if (column.Location is LocationCurve lc && lc.Curve is Line line)
            {
                var p0 = line.GetEndPoint(0);
                var p1 = line.GetEndPoint(1);
                XYZ zb, zt;
                // Endpoints are swapped if needed so that zBase is always the lower point,
                // whatever the curve's direction.
                if (p0.Z <= p1.Z) { zb = p0; zt = p1; } else { zb = p1; zt = p0; }
                var axis = (zt - zb).Normalize();
                // The axis counts as slanted when its unit vector's Z part is below 0.999, i.e.
                // when it tilts more than about 2.6 degrees from vertical.
                bool slanted = Math.Abs(axis.Z) < 0.999;
                return (zb, zt, slanted);
            }

            var bb = column.get_BoundingBox(null);
            if (bb == null)
            {
                Log.Warn($"GetColumnAxis: element {column?.Id} has neither LocationCurve nor BoundingBox.");
                return null;
            }
            double cx = (bb.Min.X + bb.Max.X) * 0.5;
            double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
            // The bounding-box fallback always reports a vertical, non-slanted axis.
            return (new XYZ(cx, cy, bb.Min.Z), new XYZ(cx, cy, bb.Max.Z), false);
        }

        /// <summary>
        /// Vertical padding, in feet, for the beam intersection prism and for the depth of the
        /// foundation search below a column.
        /// </summary>
        const double BeamPrismPadFt = 10.0;

        /// <summary>
        /// The Z of the given point is ignored; the point is projected onto the beam's location
        /// curve from the middle height of the beam's box.
        /// </summary>
        public static double GetBeamBottomZAtXY(Element beam, XYZ xy)
        {
            var bb = beam.get_BoundingBox(null);
            if (bb == null) return double.NaN;
            double bbMinZ = bb.Min.Z;

            try
            {
                // Without a location curve, or if projection throws, the lowest Z of the bounding
                // box is returned.
                if (beam.Location is LocationCurve lc && lc.Curve != null)
                {
                    var curve = lc.Curve;
                    var probe = new XYZ(xy.X, xy.Y, (bb.Min.Z + bb.Max.Z) * 0.5);
                    var res = curve.Project(probe);
                    if (res != null && res.XYZPoint != null)
                    {
                        double axisZ = res.XYZPoint.Z;
                        double computedDepth = bb.Max.Z - bb.Min.Z;
                        double sectionDepth = TryGetBeamSectionDepth(beam);
                        // With a known section depth the bottom is the axis height minus half the
                        // depth, e.g. axis at Z 10.0 and depth 2.0 give 9.0.
                        if (sectionDepth > 0.0)
                            return axisZ - sectionDepth * 0.5;
                        // With no depth found, bbMinZ plus the box height equals the top of the
                        // box, so the result is the axis height capped at the box top.
                        return Math.Min(axisZ, bbMinZ + computedDepth);
                    }
                }
            }
            catch (Exception ex) { Log.Debug($"ColumnRebarSmart.GetBeamBottomZAtXY: {ex.GetType().Name}: {ex.Message}"); }

            return bbMinZ;
        }

        /// <summary>
        /// Returns the first positive double-valued type parameter from the name list, checked in
        /// list order, then the built-in section height; 0 means no depth was found, and callers
        /// treat it that way.
        /// </summary>
        static double TryGetBeamSectionDepth(Element beam)
        {
            try
            {
                var typeId = beam.GetTypeId();
                if (typeId == ElementId.InvalidElementId) return 0.0;
                var type = beam.Document.GetElement(typeId);
                if (type == null) return 0.0;
                // The order matters: a name earlier in the list wins over any later one on the
                // same type.
                foreach (var name in new[] { "h", "Height", "Altura", "Peralte", "Alto",
                                             "Canto", "Canto Total", "d", "Depth", "Profundidad",
                                             "Section Height" })
                {
                    var p = type.LookupParameter(name);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        var v = p.AsDouble();
                        if (v > 0.0) return v;
                    }
                }
                var sectionHeight = type.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_HEIGHT);
                // Unlike the named parameters, this value is returned without checking that it is
                // positive.
                if (sectionHeight != null && sectionHeight.HasValue) return sectionHeight.AsDouble();
            }
            catch (Exception ex) { Log.Debug($"ColumnRebarSmart.TryGetBeamSectionDepth: {ex.GetType().Name}: {ex.Message}"); }
            return 0.0;
        }

        /// <summary>
        /// Elements are found in each loaded link's own coordinates and returned with that link's
        /// total transform, which maps link coordinates to host coordinates; callers must apply it
        /// before comparing with host geometry.
        /// </summary>
        public static List<(Element elem, Transform xform)> CollectFromLinks(
            Document hostDoc, BuiltInCategory bic, BoundingBoxXYZ searchHostBb, double xyTolFt = XyTolFt)
        {
            var results = new List<(Element, Transform)>();
            var links = new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
            foreach (var li in links)
            {
                var linkDoc = li.GetLinkDocument();
                // Links whose document is not loaded yield nothing.
                if (linkDoc == null) continue;
                var xForm = li.GetTotalTransform();
                // The inverse transform brings the host search box into the link's coordinate
                // system so the filter can run inside the link document.
                var inv = xForm.Inverse;
                var linkBb = TransformBoundingBox(searchHostBb, inv, xyTolFt);
                var outline = new Outline(linkBb.Min, linkBb.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);
                var coll = new FilteredElementCollector(linkDoc).OfCategory(bic)
                              .WhereElementIsNotElementType().WherePasses(filter).ToList();
                foreach (var e in coll) results.Add((e, xForm));
            }
            return results;
        }

        /// <summary>
        /// All eight corners are transformed because a rotation can move the extremes to any
        /// corner; the result is the axis-aligned box around them, padded by tol on every axis, Z
        /// included.
        /// </summary>
        static BoundingBoxXYZ TransformBoundingBox(BoundingBoxXYZ bb, Transform t, double tol)
        {
            var pts = new[] {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
            double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
            foreach (var p in pts)
            {
                var r = t.OfPoint(p);
                if (r.X < mnx) mnx = r.X;
                if (r.Y < mny) mny = r.Y;
                if (r.Z < mnz) mnz = r.Z;
                if (r.X > mxx) mxx = r.X;
                if (r.Y > mxy) mxy = r.Y;
                if (r.Z > mxz) mxz = r.Z;
            }
            return new BoundingBoxXYZ { Min = new XYZ(mnx - tol, mny - tol, mnz - tol), Max = new XYZ(mxx + tol, mxy + tol, mxz + tol) };
        }

        /// <summary>
        /// Accepts foundations that overlap the padded column plan and whose top lies between
        /// zBottom minus zTol and zBottom plus 0.5 ft; of these, the one with the lowest bottom
        /// wins.
        /// </summary>
        public static (bool found, double zTopFoundation, double cover, XYZ heroCenter) FindFoundationBelow(
            Document hostDoc, BoundingBoxXYZ colBb, double zBottom, bool includeLinks, double coverFt)
        {
            double bestZ = double.NaN;
            double bestBottom = double.NaN;
            bool foundAny = false;
            XYZ heroCenter = null;
            double colH  = colBb.Max.Z - colBb.Min.Z;
            // The allowed drop of a foundation top below the column base is half the column
            // height, capped at 4 ft, e.g. 3 ft for a 6 ft column and 4 ft for a 10 ft one.
            double zTol  = Math.Min(colH * 0.5, 4.0);

            // The query box reaches 10 ft below the column base and 0.5 ft above it, so deep
            // footings still intersect it.
            var outline = new Outline(
                new XYZ(colBb.Min.X - XyTolFt, colBb.Min.Y - XyTolFt, zBottom - BeamPrismPadFt),
                new XYZ(colBb.Max.X + XyTolFt, colBb.Max.Y + XyTolFt, zBottom + 0.5));
            var filter = new BoundingBoxIntersectsFilter(outline);
            var hits = new FilteredElementCollector(hostDoc)
                          .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                          .WhereElementIsNotElementType()
                          .WherePasses(filter).ToList();

            foreach (var cand in hits)
            {
                var bb = cand.get_BoundingBox(null);
                if (bb == null) continue;
                // The filter only tests box overlap, so the plan overlap and the two top-height
                // limits are checked again here on each candidate's own box.
                if (bb.Max.X < colBb.Min.X - XyTolFt || bb.Min.X > colBb.Max.X + XyTolFt) continue;
                if (bb.Max.Y < colBb.Min.Y - XyTolFt || bb.Min.Y > colBb.Max.Y + XyTolFt) continue;
                if (bb.Max.Z > zBottom + 0.5) continue;
                if (bb.Max.Z < zBottom - zTol) continue;

                // The second returned value is the top Z of the accepted candidate with the lowest
                // bottom Z, and heroCenter is that candidate's plan centre.
                if (double.IsNaN(bestBottom) || bb.Min.Z < bestBottom)
                {
                    bestBottom = bb.Min.Z;
                    bestZ = bb.Max.Z;
                    heroCenter = new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0);
                }
                foundAny = true;
            }

            if (includeLinks)
            {
                // Link candidates are searched with the column plan extended down to the same depth
                // as the host query and padded by XyTolFt, then checked with the same rules after
                // mapping the two box corners to host coordinates.
                var linkSearchBb = new BoundingBoxXYZ
                {
                    Min = new XYZ(colBb.Min.X, colBb.Min.Y, zBottom - BeamPrismPadFt),
                    Max = new XYZ(colBb.Max.X, colBb.Max.Y, zBottom)
                };
                var linkCands = CollectFromLinks(hostDoc, BuiltInCategory.OST_StructuralFoundation, linkSearchBb, XyTolFt);
                foreach (var (elem, xform) in linkCands)
                {
                    var bb = elem.get_BoundingBox(null);
                    if (bb == null) continue;
                    var a = xform.OfPoint(bb.Min);
                    var b = xform.OfPoint(bb.Max);
                    double lb_min_Z = Math.Min(a.Z, b.Z);
                    double lb_max_Z = Math.Max(a.Z, b.Z);
                    double lb_min_X = Math.Min(a.X, b.X);
                    double lb_max_X = Math.Max(a.X, b.X);
                    double lb_min_Y = Math.Min(a.Y, b.Y);
                    double lb_max_Y = Math.Max(a.Y, b.Y);
                    if (lb_max_X < colBb.Min.X - XyTolFt || lb_min_X > colBb.Max.X + XyTolFt) continue;
                    if (lb_max_Y < colBb.Min.Y - XyTolFt || lb_min_Y > colBb.Max.Y + XyTolFt) continue;
                    if (lb_max_Z > zBottom + 0.5) continue;
                    if (lb_max_Z < zBottom - zTol) continue;
                    if (double.IsNaN(bestBottom) || lb_min_Z < bestBottom)
                    {
                        bestBottom = lb_min_Z;
                        bestZ = lb_max_Z;
                        heroCenter = new XYZ((lb_min_X + lb_max_X) * 0.5, (lb_min_Y + lb_max_Y) * 0.5, 0);
                    }
                    foundAny = true;
                }
            }

            // When nothing qualifies, found is false, the Z is NaN and heroCenter is null; the
            // cover is passed back unchanged.
            return (foundAny, bestZ, coverFt, heroCenter);
        }

        /// <summary>
        /// Returns one Z range per framing element that overlaps the column plan, from host and
        /// optionally linked models, unsorted and possibly overlapping.
        /// </summary>
        public static List<(double zMin, double zMax)> CollectBeamElevationsAtColumn(
            Document hostDoc, BoundingBoxXYZ colBb, bool includeLinks)
        {
            var result = new List<(double, double)>();
            double colH = colBb.Max.Z - colBb.Min.Z;
            // The vertical search margin is 15 percent of the column height clamped to between 0.3
            // and 2 ft, e.g. 1.5 ft for a 10 ft column and 0.3 ft for a 1 ft column.
            double zTol = Math.Min(2.0, colH * 0.15);
            zTol = Math.Max(zTol, 0.3);

            var outline = new Outline(
                new XYZ(colBb.Min.X - XyTolFt, colBb.Min.Y - XyTolFt, colBb.Min.Z - zTol),
                new XYZ(colBb.Max.X + XyTolFt, colBb.Max.Y + XyTolFt, colBb.Max.Z + zTol));
            var filter = new BoundingBoxIntersectsFilter(outline);
            var hits = new FilteredElementCollector(hostDoc)
                          .OfCategory(BuiltInCategory.OST_StructuralFraming)
                          .WhereElementIsNotElementType()
                          .WherePasses(filter).ToList();

            foreach (var cand in hits)
            {
                var bb = cand.get_BoundingBox(null);
                if (bb == null) continue;
                if (bb.Max.X < colBb.Min.X - XyTolFt || bb.Min.X > colBb.Max.X + XyTolFt) continue;
                if (bb.Max.Y < colBb.Min.Y - XyTolFt || bb.Min.Y > colBb.Max.Y + XyTolFt) continue;
                // The solid-intersection range is preferred; when it cannot be found, the whole
                // bounding-box height is used.
                result.Add(BeamZRangeOverColumn(cand, colBb, null) ?? (bb.Min.Z, bb.Max.Z));
            }

            if (includeLinks)
            {
                var linkCands = CollectFromLinks(hostDoc, BuiltInCategory.OST_StructuralFraming, colBb, XyTolFt);
                foreach (var (elem, xform) in linkCands)
                {
                    var bb = elem.get_BoundingBox(null);
                    if (bb == null) continue;
                    var min = xform.OfPoint(bb.Min);
                    var max = xform.OfPoint(bb.Max);
                    double lb_min_X = Math.Min(min.X, max.X);
                    double lb_max_X = Math.Max(min.X, max.X);
                    double lb_min_Y = Math.Min(min.Y, max.Y);
                    double lb_max_Y = Math.Max(min.Y, max.Y);
                    double lb_min_Z = Math.Min(min.Z, max.Z);
                    double lb_max_Z = Math.Max(min.Z, max.Z);
                    if (lb_max_X < colBb.Min.X - XyTolFt || lb_min_X > colBb.Max.X + XyTolFt) continue;
                    if (lb_max_Y < colBb.Min.Y - XyTolFt || lb_min_Y > colBb.Max.Y + XyTolFt) continue;
                    // For link beams the fallback range comes from the box corners already mapped
                    // to host coordinates.
                    result.Add(BeamZRangeOverColumn(elem, colBb, xform) ?? (lb_min_Z, lb_max_Z));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the lowest and highest Z of the beam solids inside a prism around the column, or
        /// null when there is no geometry, no usable solid, no intersection or only a flat one, or
        /// when anything throws.
        /// </summary>
        static (double zMin, double zMax)? BeamZRangeOverColumn(Element beam, BoundingBoxXYZ colBb, Transform linkXform)
        {
            try
            {
                var opts = new Options { DetailLevel = ViewDetailLevel.Medium, ComputeReferences = false, IncludeNonVisibleObjects = false };
                var geo = beam.get_Geometry(opts);
                if (geo == null) return null;

                var solids = new List<Solid>();
                CollectSolids(geo, linkXform, solids);
                if (solids.Count == 0) return null;

                // The prism extends BeamPrismPadFt beyond the column box both below and above, so
                // beams near the column ends are still cut.
                double prismBase = colBb.Min.Z - BeamPrismPadFt;
                double prismH    = (colBb.Max.Z - colBb.Min.Z) + 2 * BeamPrismPadFt;
                var prism = CreateColumnPrism(colBb, prismBase, prismH);
                if (prism == null) return null;

                double zMin = double.MaxValue;
                double zMax = double.MinValue;
                foreach (var sol in solids)
                {
                    Solid isect;
                    try
                    {
                        // A solid whose Boolean operation fails is skipped rather than ending the
                        // whole measurement.
                        isect = BooleanOperationsUtils.ExecuteBooleanOperation(sol, prism, BooleanOperationsType.Intersect);
                    }
                    catch { continue; }
                    if (isect == null || isect.Volume < 1e-9) continue;
                    // The Z extremes come from the tessellated edge points of the intersection,
                    // which include its top and bottom faces.
                    foreach (Edge e in isect.Edges)
                    {
                        var pts = e.Tessellate();
                        foreach (var p in pts)
                        {
                            if (p.Z < zMin) zMin = p.Z;
                            if (p.Z > zMax) zMax = p.Z;
                        }
                    }
                }
                // zMin stays above zMax only when no intersection produced any point.
                if (zMin > zMax) return null;
                if (zMax - zMin < 1e-6) return null;
                return (zMin, zMax);
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a rectangular extrusion upward from zBase over the column plan padded by XyTolFt
        /// on each side; null for a non-positive height, a degenerate footprint or a failing
        /// geometry call.
        /// </summary>
        static Solid CreateColumnPrism(BoundingBoxXYZ colBb, double zBase, double height)
        {
            try
            {
                if (height <= 1e-6) return null;
                double x0 = colBb.Min.X - XyTolFt;
                double x1 = colBb.Max.X + XyTolFt;
                double y0 = colBb.Min.Y - XyTolFt;
                double y1 = colBb.Max.Y + XyTolFt;
                if (x1 - x0 < 1e-6 || y1 - y0 < 1e-6) return null;

                var p0 = new XYZ(x0, y0, zBase);
                var p1 = new XYZ(x1, y0, zBase);
                var p2 = new XYZ(x1, y1, zBase);
                var p3 = new XYZ(x0, y1, zBase);
                var loop = CurveLoop.Create(new List<Curve> {
                    Line.CreateBound(p0, p1), Line.CreateBound(p1, p2),
                    Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) });
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, XYZ.BasisZ, height);
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks the geometry recursively, descending into instances, and keeps only solids with
        /// volume and faces, so empty solids do not reach the Boolean operations.
        /// </summary>
        static void CollectSolids(GeometryElement geo, Transform linkXform, List<Solid> outSolids)
        {
            foreach (GeometryObject go in geo)
            {
                var sol = go as Solid;
                if (sol != null)
                {
                    if (sol.Volume > 1e-9 && sol.Faces.Size > 0)
                        outSolids.Add(linkXform != null ? SolidUtils.CreateTransformed(sol, linkXform) : sol);
                    continue;
                }
                if (go is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst != null) CollectSolids(inst, linkXform, outSolids);
                }
            }
        }

        /// <summary>
        /// Returns an unnormalised plan vector from the column centre to the mean plan centre of
        /// beams near height zNear, or null when no beam qualifies or the vector is zero.
        /// </summary>
        public static XYZ GetTopBeamApproachVector(Document hostDoc, BoundingBoxXYZ colBb, double zNear, bool includeLinks)
        {
            var searchPt    = new XYZ((colBb.Min.X + colBb.Max.X) * 0.5, (colBb.Min.Y + colBb.Max.Y) * 0.5, zNear);
            var sampleZLow  = zNear - 3.0;
            var sampleZHigh = zNear + 3.0;

            // Host beams are queried in a box padded 1 ft in plan and 3 ft above and below zNear.
            var outline = new Outline(
                new XYZ(colBb.Min.X - 1.0, colBb.Min.Y - 1.0, sampleZLow),
                new XYZ(colBb.Max.X + 1.0, colBb.Max.Y + 1.0, sampleZHigh));
            var filter = new BoundingBoxIntersectsFilter(outline);
            var beamCands = new List<XYZ>();

            var hosts = new FilteredElementCollector(hostDoc)
                          .OfCategory(BuiltInCategory.OST_StructuralFraming)
                          .WhereElementIsNotElementType()
                          .WherePasses(filter).ToList();
            foreach (var cand in hosts)
            {
                var bb = cand.get_BoundingBox(null);
                if (bb == null) continue;
                // For host beams the height tested is the beam bottom under the column centre,
                // falling back to the box bottom.
                double centerZ = GetBeamBottomZAtXY(cand, new XYZ(searchPt.X, searchPt.Y, (bb.Min.Z + bb.Max.Z) * 0.5));
                if (double.IsNaN(centerZ)) centerZ = bb.Min.Z;
                if (Math.Abs(centerZ - zNear) > 3.0) continue;
                beamCands.Add(new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0));
            }

            if (includeLinks)
            {
                var linkCands = CollectFromLinks(hostDoc, BuiltInCategory.OST_StructuralFraming, colBb, XyTolFt);
                foreach (var (elem, xform) in linkCands)
                {
                    var bb = elem.get_BoundingBox(null);
                    if (bb == null) continue;
                    var a = xform.OfPoint(bb.Min);
                    var b = xform.OfPoint(bb.Max);
                    // For link beams the lowest Z of the mapped box corners stands in for the
                    // bottom height.
                    double centerZ = Math.Min(a.Z, b.Z);
                    if (Math.Abs(centerZ - zNear) > 3.0) continue;
                    double cx = (a.X + b.X) * 0.5;
                    double cy = (a.Y + b.Y) * 0.5;
                    beamCands.Add(new XYZ(cx, cy, 0));
                }
            }

            if (beamCands.Count == 0) return null;

            double sx = 0, sy = 0;
            foreach (var p in beamCands) { sx += p.X; sy += p.Y; }
            // Example: beams centred at (5,0) and (0,5) around a column at the origin average to
            // (2.5,2.5), the returned vector; two equal beams on opposite sides cancel out and
            // give null.
            var avg = new XYZ(sx / beamCands.Count, sy / beamCands.Count, 0);
            var ap  = new XYZ(avg.X - searchPt.X, avg.Y - searchPt.Y, 0);
            return ap.IsZeroLength() ? null : ap;
        }

        /// <summary>
        /// Returns the indices of up to two bar positions nearest the point at the column centre
        /// plus the approach vector; with no approach vector it returns the first four indices, or
        /// fewer when there are fewer bars.
        /// </summary>
        public static HashSet<int> Pick2HookBarsByBeam(IList<XYZ> positions, double cx, double cy, XYZ approach)
        {
            var picks = new HashSet<int>();
            if (positions == null || positions.Count == 0) return picks;
            if (approach == null || approach.IsZeroLength())
            {
                for (int i = 0; i < Math.Min(4, positions.Count); i++) picks.Add(i);
                return picks;
            }
            // The approach vector is added at full length, so a longer vector puts the target
            // further out on the beam side.
            var target = new XYZ(cx + approach.X, cy + approach.Y, 0);

            // Ties keep input order because OrderBy is stable. Example: centre (0,0), approach
            // (3,0), bars at (1,1), (1,-1), (-1,1), (-1,-1) give distances of about 2.24, 2.24,
            // 4.12 and 4.12, so indices 0 and 1 are picked.
            var ordered = positions
                .Select((p, i) => (idx: i, d: Math.Sqrt((p.X - target.X) * (p.X - target.X) + (p.Y - target.Y) * (p.Y - target.Y))))
                .OrderBy(t => t.d)
                .Take(Math.Min(2, positions.Count))
                .Select(t => t.idx);
            foreach (var i in ordered) picks.Add(i);
            return picks;
        }
    }
}
