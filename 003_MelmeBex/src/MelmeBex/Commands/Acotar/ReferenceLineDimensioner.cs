/*
 * Turns a user-traced line in a view into one chain dimension. Dimension checks the input, derives
 * a measuring direction, a sideways offset direction and a projection into view coordinates, then
 * branches by discipline. Model elements contribute their outermost faces lying roughly square to
 * the line, but only when their view bounding box is crossed. Grids contribute one reference each
 * when their 2D projection meets the line, and levels contribute when their elevation lies within
 * the line's height range. Every branch hands (reference, position along the line) pairs to
 * BuildChain, which sorts them, drops near-duplicates and asks Revit for the dimension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Services;
using Diagnostics2;

namespace MelmeBex.Commands.Acotar
{
    /// <summary>
    /// Creates a chain dimension along a reference line drawn by the user.
    ///
    /// The user first picks a DISCIPLINE — structure, architecture, grids OR levels —
    /// and the tool dimensions only the elements of that discipline crossed by the
    /// line. The dimension line runs along the user's reference line (rectified
    /// onto its direction).
    /// </summary>
    public static class ReferenceLineDimensioner
    {
        /// <summary>
        /// Built-in categories for each discipline.
        /// </summary>
        public static IReadOnlyList<BuiltInCategory> CategoriesFor(AcotarDiscipline d)
        {
            // Walls and floors appear in both the structural and the architectural lists, so those
            // two disciplines overlap on them; any other discipline value gets an empty list,
            // which leaves the model-element branch matching nothing.
            switch (d)
            {
                case AcotarDiscipline.Estructuras:
                    return new[]
                    {
                        BuiltInCategory.OST_Walls,            // -2000011
                        BuiltInCategory.OST_StructuralColumns,// -2001330
                        BuiltInCategory.OST_StructuralFraming,// -2001320
                        BuiltInCategory.OST_StructuralFoundation, // -2001300
                        BuiltInCategory.OST_Floors,           // -2000032
                    };
                case AcotarDiscipline.Arquitectura:
                    return new[]
                    {
                        BuiltInCategory.OST_Walls,            // -2000011
                        BuiltInCategory.OST_Columns,          // -2000100
                        BuiltInCategory.OST_Doors,            // -2000023
                        BuiltInCategory.OST_Windows,          // -2000014
                        BuiltInCategory.OST_Floors,           // -2000032
                        BuiltInCategory.OST_Stairs,           // -2000120
                    };
                case AcotarDiscipline.Grillas:  return new[] { BuiltInCategory.OST_Grids };   // -2000220
                case AcotarDiscipline.Niveles:  return new[] { BuiltInCategory.OST_Levels };  // -2000240
                default:                        return Array.Empty<BuiltInCategory>();
            }
        }

        public static DimResult Dimension(Document doc, View view, Line refLine,
                                          AcotarDiscipline disc,
                                          DimensionType dimType, double distanceMeters)
        {
            if (doc == null || view == null || refLine == null) return DimResult.Fail("Datos insuficientes.");
            if (dimType == null) return DimResult.Fail("Tipo de cota no válido.");

            XYZ p0 = refLine.GetEndPoint(0);
            XYZ p1 = refLine.GetEndPoint(1);
            // Endpoints closer than 1e-6 feet are treated as one point, since their difference
            // would give no usable direction.
            if (p0.DistanceTo(p1) < 1e-6) return DimResult.Fail("La línea de referencia es demasiado corta.");

            // dirM is the unit measuring direction; each reference's position is later its dot
            // product with dirM, so positions grow from the first endpoint towards the second.
            XYZ dirM  = (p1 - p0).Normalize();            // dimension line direction
            XYZ viewD = view.ViewDirection.Normalize();
            // The offset direction lies in the view plane, square to the line: in a plan with view
            // direction (0,0,1) and a line along (1,0,0), the cross product is (0,1,0), so the
            // dimension is pushed towards +Y.
            XYZ perp  = viewD.CrossProduct(dirM).Normalize();  // offset direction
            // When the traced line runs along the view direction the cross product has zero
            // length, and the view's up direction is used as the offset instead.
            if (perp.IsZeroLength()) perp = view.UpDirection.Normalize();

            // Revit works internally in feet: 0.5 m becomes 0.5 / 0.3048 ≈ 1.64 ft between the
            // traced line and the dimension line.
            double distFt = distanceMeters / 0.3048; // meters → feet
            // proj maps a model point to 2D view coordinates, u along the view's right direction
            // and v along its up direction, both measured from the view origin; every crossing
            // test here works in this plane, so depth along the view direction is ignored.
            XYZ origin = view.Origin, right = view.RightDirection, up = view.UpDirection;
            (double u, double v) proj(XYZ p) => ((p - origin).DotProduct(right), (p - origin).DotProduct(up));

            var p0uv = proj(p0);
            var p1uv = proj(p1);

            // Grids and levels take their own branches; every other discipline value, including an
            // unlisted one, falls through to the model-element branch.
            switch (disc)
            {
                case AcotarDiscipline.Grillas:
                    return DimensionGrids(doc, view, refLine, dirM, perp, distFt, dimType,
                                          p0uv, p1uv, proj);
                case AcotarDiscipline.Niveles:
                    return DimensionLevels(doc, view, refLine, dirM, perp, distFt, dimType,
                                           p0uv, p1uv);
                default: // model elements
                    return DimensionModelElements(doc, view, refLine, dirM, perp, distFt, dimType,
                                                  disc, p0uv, p1uv, proj);
            }
        }

        /// <summary>Model-element disciplines (walls/openings/columns/floors).</summary>
        private static DimResult DimensionModelElements(
            Document doc, View view, Line refLine, XYZ dirM, XYZ perp, double distFt,
            DimensionType dimType, AcotarDiscipline disc,
            (double u, double v) p0uv, (double u, double v) p1uv,
            Func<XYZ, (double u, double v)> proj)
        {
            // Categories are held as long ids, so each element's category id, converted the same
            // way, can be checked with a set lookup.
            var cats = new HashSet<long>(CategoriesFor(disc).Select(c => (long)c));

            // Only non-type elements visible in this view are considered; the category filter is
            // lazy and runs as the loop enumerates it.
            var elements = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e =>
                {
                    // An element whose category lookup throws is treated as not matching, rather
                    // than stopping the whole collection.
                    try { return e?.Category != null && cats.Contains(ModelExtensions.ElementIdToLong(e.Category.Id)); }
                    catch { return false; }
                });

            var refData = new List<(Reference ref_, double param)>();
            int crossed = 0;
            foreach (var el in elements)
            {
                try
                {
                    var bb = el.get_BoundingBox(view);
                    if (bb == null) continue;
                    // A cheap 2D test against the view bounding box rules elements out before
                    // their geometry is read; an element that passes counts as crossed even if it
                    // later yields no usable faces.
                    if (!SegmentCrossesBox(p0uv, p1uv, bb, proj)) continue;
                    crossed++;

                    var faces = CollectParallelFaces(el, view, dirM);
                    if (faces.Count == 0) continue;
                    // Only the two extreme faces along the measuring direction are kept, so a 20
                    // cm wall crossed square-on gives its two outer faces, e.g. positions 10.0 and
                    // 10.66 ft; an element with one qualifying face adds the same entry twice, and
                    // BuildChain's duplicate filter drops the second.
                    faces = faces.OrderBy(f => f.param).ToList();
                    refData.Add(faces.First());
                    refData.Add(faces.Last());
                }
                catch (Exception ex)
                {
                    // A failure on one element is logged and the loop moves on, so one bad element
                    // does not cancel the dimension.
                    ErrorLogger.LogException("Acotar", "ReferenceLineDimensioner.DimensionModelElements", ex);
                }
            }

            return BuildChain(doc, view, refLine, dirM, perp, distFt, dimType, refData, crossed,
                              "No se cruzó ningún elemento de la disciplina con la línea de referencia.");
        }

        /// <summary>Grids: each grid crossed by the reference line contributes one reference.</summary>
        private static DimResult DimensionGrids(
            Document doc, View view, Line refLine, XYZ dirM, XYZ perp, double distFt,
            DimensionType dimType,
            (double u, double v) p0uv, (double u, double v) p1uv,
            Func<XYZ, (double u, double v)> proj)
        {
            var grids = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Grid)).Cast<Grid>();

            var refData = new List<(Reference ref_, double param)>();
            int crossed = 0;
            foreach (var g in grids)
            {
                try
                {
                    // Only straight grids are used; curved grids are skipped and not counted as
                    // crossed.
                    var gl = g.Curve as Line;
                    if (gl == null) continue;
                    var a = proj(gl.GetEndPoint(0));
                    var b = proj(gl.GetEndPoint(1));
                    // The crossing test compares the traced line and the grid as projected onto
                    // the view plane, so their heights do not matter.
                    if (!SegmentsIntersect(p0uv, p1uv, a, b, out _)) continue;
                    crossed++;
                    // For a grid square to the line, every point on it has the same dot product
                    // with dirM, so the midpoint gives the grid's position.
                    XYZ mid = (gl.GetEndPoint(0) + gl.GetEndPoint(1)) / 2.0;
                    refData.Add((new Reference(g), mid.DotProduct(dirM)));
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Acotar", "ReferenceLineDimensioner.DimensionGrids", ex);
                }
            }

            return BuildChain(doc, view, refLine, dirM, perp, distFt, dimType, refData, crossed,
                              "La línea de referencia no cruza al menos dos ejes.");
        }

        /// <summary>
        /// Levels: the reference line must SPAN their elevation (or at least be
        /// level-ish); each level's reference is its projection onto the
        /// dimension direction.
        /// </summary>
        private static DimResult DimensionLevels(
            Document doc, View view, Line refLine, XYZ dirM, XYZ perp, double distFt,
            DimensionType dimType,
            (double u, double v) p0uv, (double u, double v) p1uv)
        {
            // Any level whose elevation falls within the line's vertical extent is crossed.
            double zA = refLine.GetEndPoint(0).Z;
            double zB = refLine.GetEndPoint(1).Z;
            // zLo and zHi bound the line's vertical extent whichever endpoint is higher.
            double zLo = Math.Min(zA, zB);
            double zHi = Math.Max(zA, zB);
            // Generous tolerance (50 mm → feet): level-ish in elevation.
            double eps = 50.0 / 304.8;

            // Levels come from the whole document, not just the view; one counts as crossed when
            // its elevation lies within the extent widened by about 0.164 ft on each side, so for
            // endpoints at 0 and 10 ft a level at 10.1 ft is taken and one at 10.2 ft is not.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>();
            var refData = new List<(Reference ref_, double param)>();
            int crossed = 0;
            foreach (var lv in levels)
            {
                try
                {
                    if (lv.Elevation < zLo - eps || lv.Elevation > zHi + eps) continue;
                    crossed++;
                    XYZ rep = new XYZ(0, 0, lv.Elevation);
                    // The position is the elevation times dirM's Z component, so for a vertical
                    // traced line it equals the elevation itself.
                    refData.Add((new Reference(lv), rep.DotProduct(dirM)));
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Acotar", "ReferenceLineDimensioner.DimensionLevels", ex);
                }
            }

            return BuildChain(doc, view, refLine, dirM, perp, distFt, dimType, refData, crossed,
                              "La línea de referencia no cruza al menos dos niveles.");
        }

        /// <summary>Sorts by parameter, drops near-duplicates and creates a linear dimension.</summary>
        private static DimResult BuildChain(
            Document doc, View view, Line refLine, XYZ dirM, XYZ perp, double distFt,
            DimensionType dimType,
            List<(Reference ref_, double param)> refData, int crossed, string nothingMsg)
        {
            // Only zero crossings fails here; a single crossing passes this check and is caught by
            // the reference count below.
            if (crossed == 0) return DimResult.Fail(nothingMsg);
            // Sorting by position puts the references in chain order along dirM, which the
            // duplicate filter relies on.
            var lo = refData.OrderBy(t => t.param).ToList();

            var refs = new ReferenceArray();
            double lastParam = double.NegativeInfinity;
            double tol = 1.0 / 304.8; // near-duplicate faces within 1 mm
            double minP = double.MaxValue, maxP = double.MinValue;
            foreach (var item in lo)
            {
                Reference r = item.ref_;
                double param = item.param;
                // Each entry is compared with the last one kept, not with its neighbour: with
                // positions 2.0, 2.002 and 5.0 ft and a tolerance of about 0.00328 ft, 2.002 is
                // dropped and 2.0 and 5.0 remain.
                if (refs.Size > 0 && Math.Abs(param - lastParam) < tol) continue;
                refs.Append(r);
                lastParam = param;
                if (param < minP) minP = param;
                if (param > maxP) maxP = param;
            }

            // A dimension needs at least two references, so fewer than two after the duplicate
            // filter fails, with the crossed count in the message.
            if (refs.Size < 2)
                return DimResult.Fail(
                    string.Format("Se cruzaron {0} elemento(s), pero no se obtuvieron suficientes " +
                                  "referencias para acotar. Intente trazar la línea más " +
                                  "perpendicular a los elementos.", crossed));

            // Rectified dimension line: origin from the reference line + the offset,
            // spanning from the first to the last reference parameter along dirM.
            XYZ baseLine = refLine.GetEndPoint(0) + perp * distFt;
            // baseLine is the first endpoint moved sideways by the offset; shifting it along dirM
            // by (minP − baseParam) and (maxP − baseParam) gives ends that project onto the first
            // and last references, e.g. start (0,0,0), dirM (1,0,0), perp (0,1,0), offset 1.64,
            // minP 3 and maxP 8 give (3,1.64,0) to (8,1.64,0).
            double baseParam = baseLine.DotProduct(dirM);
            XYZ dimStart = baseLine + dirM * (minP - baseParam);
            XYZ dimEnd   = baseLine + dirM * (maxP - baseParam);

            // Line.CreateBound needs two distinct endpoints, so a zero-length span is reported as
            // a failure first.
            if (dimStart.DistanceTo(dimEnd) < 1e-6)
                return DimResult.Fail("Las referencias quedaron coincidentes; no se puede trazar la cota.");

            Line dimLine = Line.CreateBound(dimStart, dimEnd);
            try
            {
                // NewDimension changes the document, so the caller must have a transaction open;
                // any exception from Revit becomes a failed result carrying its message.
                Dimension dim = doc.Create.NewDimension(view, dimLine, refs, dimType);
                // A null dimension gives Success false and a count of zero instead of an
                // exception.
                return new DimResult
                {
                    Success = dim != null,
                    DimensionsCreated = dim != null ? 1 : 0,
                    ElementsCrossed = crossed,
                    Message = (dim != null)
                        ? string.Format("Cota creada sobre {0} referencia(s) de {1} elemento(s).", refs.Size, crossed)
                        : "Revit no pudo crear la cota con esas referencias."
                };
            }
            catch (Exception ex)
            {
                return DimResult.Fail("No se pudo crear la cota: " + ex.Message);
            }
        }

        // ---------------- Geometry helpers ----------------

        /// <summary>
        /// Faces of <paramref name="el"/> whose normal is near-parallel to the
        /// measurement direction <paramref name="measureDir"/>, as references with
        /// their parameter (dot with measureDir). Walks nested GeometryInstances
        /// (type/family geometry) and aggregates over all visible solids.
        /// </summary>
        private static List<(Reference ref_, double param)> CollectParallelFaces(
            Element el, View view, XYZ measureDir)
        {
            var result = new List<(Reference, double)>();
            try
            {
                // ComputeReferences is needed for faces to carry references a dimension can attach
                // to; setting View returns the geometry as it is shown in that view.
                var opts = new Options { ComputeReferences = true, View = view };
                GeometryElement geom = el.get_Geometry(opts);
                if (geom == null) return result;
                // If the walk throws part-way, the faces gathered so far are still returned after
                // logging.
                CollectParallelFacesRec(geom, measureDir, result);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Acotar", "ReferenceLineDimensioner.CollectParallelFaces", ex);
            }
            return result;
        }

        private static void CollectParallelFacesRec(
            GeometryElement geom, XYZ measureDir, List<(Reference, double)> result)
        {
            foreach (GeometryObject gobj in geom)
            {
                // Solids of zero volume are skipped, so only solids with volume contribute faces.
                if (gobj is Solid solid && solid.Volume > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (!(face is PlanarFace pf)) continue;
                        if (face.Reference == null) continue;
                        // The absolute value accepts normals pointing either way along the line,
                        // and 0.7 is about cos 45.6°; the position is the face origin's dot with
                        // measureDir, which for a face square to the line is the same at any point
                        // on it.
                        double dot = Math.Abs(pf.FaceNormal.DotProduct(measureDir));
                        // "Parallel" within ~45° of the measurement direction.
                        if (dot > 0.7)
                            result.Add((face.Reference, pf.Origin.DotProduct(measureDir)));
                    }
                }
                else if (gobj is GeometryInstance inst)
                {
                    // GetInstanceGeometry returns the family geometry already placed in model
                    // coordinates, so its face positions compare directly with those of the
                    // element's own solids.
                    CollectParallelFacesRec(inst.GetInstanceGeometry(), measureDir, result);
                }
            }
        }

        /// <summary>Does the segment a–b (in view coordinates) cross the element's bbox?</summary>
        private static bool SegmentCrossesBox(
            (double u, double v) a, (double u, double v) b, BoundingBoxXYZ bb,
            Func<XYZ, (double u, double v)> proj)
        {
            XYZ min = bb.Min, max = bb.Max;
            // The eight corners are projected and their u/v extremes taken, giving the box's
            // outline in the view plane as an axis-aligned rectangle.
            XYZ[] corners =
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z), new XYZ(max.X, max.Y, max.Z),
            };
            double umin = double.MaxValue, umax = double.MinValue, vmin = double.MaxValue, vmax = double.MinValue;
            foreach (var c in corners)
            {
                var (u, v) = proj(c);
                if (u < umin) umin = u;
                if (u > umax) umax = u;
                if (v < vmin) vmin = v;
                if (v > vmax) vmax = v;
            }

            // An endpoint inside the rectangle counts as a crossing; this also covers a traced
            // line lying wholly inside the box, which hits no edge.
            if (PointInRect(a, umin, umax, vmin, vmax) || PointInRect(b, umin, umax, vmin, vmax))
                return true;

            // Otherwise the segment must cross one of the four rectangle edges, taken corner to
            // corner around the rectangle.
            var r1 = (umin, vmin);
            var r2 = (umax, vmin);
            var r3 = (umax, vmax);
            var r4 = (umin, vmax);
            return SegmentsIntersect(a, b, r1, r2, out _) ||
                   SegmentsIntersect(a, b, r2, r3, out _) ||
                   SegmentsIntersect(a, b, r3, r4, out _) ||
                   SegmentsIntersect(a, b, r4, r1, out _);
        }

        /// <summary>Point p inside the axis-aligned rect given its u/v ranges.</summary>
        private static bool PointInRect((double u, double v) p,
            double umin, double umax, double vmin, double vmax)
            => p.u >= umin && p.u <= umax && p.v >= vmin && p.v <= vmax;

        /// <summary>
        /// 2D segment–segment intersection (u/v). Sets <paramref name="ip"/> to the
        /// intersection point when proper. Parameter clamp: t1,t2 ∈ [-1e-9, 1+1e-9].
        /// </summary>
        private static bool SegmentsIntersect(
            (double u, double v) p1, (double u, double v) p2,
            (double u, double v) p3, (double u, double v) p4,
            out (double u, double v) ip)
        {
            ip = default;
            double d1x = p2.u - p1.u, d1y = p2.v - p1.v;
            double d2x = p4.u - p3.u, d2y = p4.v - p3.v;
            // den is the 2D cross product of the two directions; when it is near zero the segments
            // are parallel or collinear and are reported as not meeting, even when collinear ones
            // overlap.
            double den = d1x * d2y - d1y * d2x;
            if (Math.Abs(den) < 1e-12) return false; // parallel / collinear

            // t1 is the fraction along p1→p2 and t2 the fraction along p3→p4 where the lines meet,
            // e.g. p1 (0,0), p2 (2,0), p3 (1,−1) and p4 (1,1) give den 4, t1 0.5, t2 0.5 and ip
            // (1,0).
            double t1 = ((p3.u - p1.u) * d2y - (p3.v - p1.v) * d2x) / den;
            double t2 = ((p3.u - p1.u) * d1y - (p3.v - p1.v) * d1x) / den;

            // The 1e-9 slack lets segments that only touch at an endpoint count as meeting.
            if (t1 < -1e-9 || t1 > 1.0 + 1e-9 || t2 < -1e-9 || t2 > 1.0 + 1e-9)
                return false;

            ip = (p1.u + t1 * d1x, p1.v + t1 * d1y);
            return true;
        }
    }
}
