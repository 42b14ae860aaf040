/*
 * Shared geometric and code-level helpers for the reinforcement commands, all static and
 * stateless. They read an element's largest solid to classify a column section, extract its plan
 * profile and break it into tie rectangles, then spread longitudinal bars over those rectangles or
 * over a plain rectangle. Bar and hook types are looked up in the document, and hook types are
 * created when none match. Stirrup heights come from a text spacing pattern parsed into segments,
 * placed along the column and split around beam intervals found by bounding-box queries. Other
 * helpers shape hooked bar centerlines, locate a wall's structural core axis, and convert units,
 * weights and lap lengths. Lengths are in feet unless a name says millimetres or metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers;

/// <summary>
/// Rebar placement helpers: footing bar grid with perimeter corners, column cross-sections,
/// hook type management, spacing pattern parsing, beam intersection detection.
/// </summary>
public static class RebarUtils
{
    // ─── Unit constants ────────────────────────────────────────────────────────
    public const double MmToFt = 0.0032808398950131233;
    /// <summary>
    /// Used to turn feet into millimetres for log messages and for the splice call; MmToFt is its
    /// reciprocal.
    /// </summary>
    public const double FtToMm = 304.8;
    /// <summary>
    /// Spacing patterns are in metres, and dividing by this converts each spacing to feet, so 0.20
    /// m becomes about 0.656 ft.
    /// </summary>
    public const double FtToM = 0.3048;
    /// <summary>
    /// BarWeightPerMeter multiplies a bar's cross-section area in m² by this density to get kg per
    /// metre; a 12 mm bar has about 113.1 mm², which gives about 0.888 kg/m.
    /// </summary>
    public const double SteelDensityKgM3 = 7850.0;
    public const int LapMultiplier = 40; // 40 × db (NSR-10 §C.7.2.2)

    public const double CrankSlopeRatio = 6.0;

    /// <summary>Class B tension lap splice length in feet.</summary>
    public static double TensionLapSpliceFt(double barDiaFt, bool topBar = false,
                                            double fcMpa = 21, double fyMpa = 420)
    {
        // Aci318 computes the splice length in millimetres, so the diameter is converted from feet
        // first and the result is converted back at the end.
        double barDiaMm = barDiaFt * FtToMm;
        // The splice is always Class B; topBar picks the casting-position factor, and true selects
        // Top.
        double lapMm = Aci318.TensionLapSplice(
            barDiaMm, fy: fyMpa, fc: fcMpa,
            cls: TensionSpliceClass.B,
            pos: topBar ? CastingPosition.Top : CastingPosition.Other);
        return lapMm * MmToFt;
    }

    /// <inheritdoc cref="TensionLapSpliceFt"/>
    public static double TensionLapSpliceM(double barDiaMm, bool topBar = false,
                                           double fcMpa = 21, double fyMpa = 420)
        => Aci318.TensionLapSplice(barDiaMm, fy: fyMpa, fc: fcMpa,
                                   cls: TensionSpliceClass.B,
                                   pos: topBar ? CastingPosition.Top
                                               : CastingPosition.Other) / 1000.0;

    /// <summary>
    /// ParseBarDiameterFt divides inch values by this constant, and its value of 12.0 makes that an
    /// inches-to-feet conversion.
    /// </summary>
    public const double StockLengthM = 12.0;

    // ───── Tolerance constants ──────────────────────────────────────────────────
    public const double ZTolerance = 0.003;
    /// <summary>
    /// Used in feet as the gap below which stirrup heights count as duplicates and beam or
    /// exclusion intervals are joined.
    /// </summary>
    public const double BBoxTolerance = 0.01;     // ~3 mm
    public const double MinSolidVolume = 1e-9;    // ft³ floor to consider a Solid non-degenerate
    /// <summary>
    /// Guards strict comparisons of lengths and heights in feet against rounding noise, and sets
    /// the minimum width and height a tie rectangle must keep after cover.
    /// </summary>
    public const double Epsilon = 1e-9;
    public const double CubicFtToM3 = 0.0283168;
    /// <summary>
    /// Plan tolerance in feet (about 1.5 mm) for merging profile coordinates and for treating bar
    /// points, corners and edges as the same.
    /// </summary>
    private const double CoordTolerance = 0.005;

    // ─── 1. Get largest solid from a Revit element ───
    public static Solid? GetLargestSolid(Element element)
    {
        // Default geometry options are used; an element with no geometry yields null and so no
        // solid.
        Options opts = new();
        GeometryElement? ge = element.get_Geometry(opts);
        if (ge == null) return null;

        // best and bestVol are passed through the recursive walk by reference, so nested instance
        // geometry competes with top-level solids for the largest volume.
        Solid? best = null;
        double bestVol = 0;

        CollectSolids(ge, ref best, ref bestVol);
        return best;
    }

    /// <summary>
    /// Walks the geometry tree depth-first and recurses into instances. A solid replaces the
    /// current best only when its volume is strictly larger, so the first of several equal solids
    /// wins, and solids without faces are skipped.
    /// </summary>
    private static void CollectSolids(GeometryElement ge, ref Solid? best, ref double bestVol)
    {
        foreach (GeometryObject obj in ge)
        {
            if (obj is Solid s && s.Volume > bestVol && s.Faces.Size > 0)
            {
                best = s;
                bestVol = s.Volume;
            }
            else if (obj is GeometryInstance gi)
            {
                // GetInstanceGeometry returns nested geometry already placed in model coordinates,
                // so the chosen solid is in world space.
                CollectSolids(gi.GetInstanceGeometry(), ref best, ref bestVol);
            }
        }
    }

    // ─── 2. Detect column cross-section shape ────────────────────────────────
    public enum ColumnCrossShape { Rectangular, Circular, Other }

    /// <summary>
    /// Classifies the section by cutting at 40 % of the solid's height. Cylindrical faces crossing
    /// that level with at most one distinct vertical planar face mean Circular, and more than four
    /// distinct vertical planar faces mean Other. Everything else, including a missing solid or any
    /// exception, falls back to Rectangular.
    /// </summary>
    public static ColumnCrossShape DetectColumnShape(Element column)
    {
        try
        {
            Solid? solid = GetLargestSolid(column);
            if (solid == null) return ColumnCrossShape.Rectangular;

            BoundingBoxXYZ bb = solid.GetBoundingBox();
            // The bounding box Min and Max are in the box's own frame, so both are mapped through
            // its Transform before Z is read.
            double zMin = bb.Transform.OfPoint(bb.Min).Z;
            double zMax = bb.Transform.OfPoint(bb.Max).Z;
            // A cut partway up keeps the level away from the end caps; for Z from 0 to 10 ft the
            // cut is at 4 ft.
            double cotaCorte = zMin + (zMax - zMin) * 0.4;

            int cylindricFaces = 0;
            // Each side face is keyed by its normal's X and Y and its signed distance along that
            // normal, all rounded to hundredths. Opposite faces of a rectangle therefore give four
            // keys, while coplanar face pieces collapse into one.
            var planarNormals = new HashSet<(long nx, long ny, long sign)>();

            foreach (Face face in solid.Faces)
            {
                if (!CruzaCota(face, cotaCorte)) continue; // ignore caps / faces off the cut level

                if (face is CylindricalFace)
                {
                    cylindricFaces++;
                    continue;
                }

                // A normal Z below 0.2 in size admits only near-vertical faces; sloped and
                // horizontal faces are not counted.
                if (face is PlanarFace pf && Math.Abs(pf.FaceNormal.Z) < 0.2)
                {
                    // Vertical planar face → side face; key: normal direction + signed offset.
                    XYZ n = pf.FaceNormal.Normalize();
                    planarNormals.Add(((long)Math.Round(n.X * 100), (long)Math.Round(n.Y * 100),
                                       (long)Math.Round(pf.Origin.DotProduct(n) * 100)));
                }
            }

            // One planar key is tolerated alongside cylindrical faces before the section stops
            // counting as circular.
            if (cylindricFaces > 0 && planarNormals.Count <= 1)
                return ColumnCrossShape.Circular;

            // A rectangle yields exactly four keys, and an L or T section yields six or more,
            // which is reported as Other.
            if (planarNormals.Count > 4)
                return ColumnCrossShape.Other;

            return ColumnCrossShape.Rectangular;
        }
        catch
        {
            return ColumnCrossShape.Rectangular;
        }
    }

    /// <summary>
    /// Returns true only when the face's tessellated edge points lie both strictly below and
    /// strictly above the height, so a face that only touches the level does not count.
    /// </summary>
    private static bool CruzaCota(Face cara, double cota)
    {
        double minZ = double.MaxValue, maxZ = double.MinValue;
        foreach (EdgeArray ea in cara.EdgeLoops)
            foreach (Edge e in ea)
                foreach (XYZ p in e.Tessellate())
                {
                    if (p.Z < minZ) minZ = p.Z;
                    if (p.Z > maxZ) maxZ = p.Z;
                }
        return minZ < cota && maxZ > cota;
    }

    // ─── 3. Extract column circle (center and inner radius) ───────────────
    public static (double cx, double cy, double r) ExtractColumnCircle(
        Element column, BoundingBoxXYZ bb, double coverFt)
    {
        // The solid gives the true extents; the supplied bounding box is used only when no solid
        // is found.
        Solid? solid = GetLargestSolid(column);
        if (solid != null)
        {
            // Center and radius from the solid's bounding box in world coordinates
            BoundingBoxXYZ solidBb = solid.GetBoundingBox();
            Transform t = solidBb.Transform;
            XYZ wzMin = t.OfPoint(solidBb.Min);
            XYZ wzMax = t.OfPoint(solidBb.Max);
            double cx = (wzMin.X + wzMax.X) * 0.5;
            double cy = (wzMin.Y + wzMax.Y) * 0.5;
            // The radius is half of the smaller plan extent minus cover, so an unequal box still
            // yields a circle inside the column. For example, a 0.984 ft extent with 0.131 ft
            // cover gives r ≈ 0.361 ft.
            double outer = Math.Min(Math.Abs(wzMax.X - wzMin.X), Math.Abs(wzMax.Y - wzMin.Y)) * 0.5;
            return (cx, cy, outer - coverFt);
        }

        // The fallback reads the supplied box directly, without its Transform.
        double cx2 = (bb.Min.X + bb.Max.X) * 0.5;
        double cy2 = (bb.Min.Y + bb.Max.Y) * 0.5;
        double outer2 = Math.Min(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) * 0.5;
        return (cx2, cy2, outer2 - coverFt);
    }

    // ─── 3b. Compute circular stirrup curves at a given height ───────────
    public static IList<Curve> CircularStirrupLoop(
        double cx, double cy, double r, double z, int segments = 24)
    {
        // The circle is approximated by straight chords between equally spaced points. With the
        // default 24 segments each chord spans 15°, and the last chord ends where the first
        // begins, which closes the loop.
        List<Curve> curves = new(segments);
        for (int i = 0; i < segments; i++)
        {
            double a0 = 2 * Math.PI * i / segments;
            double a1 = 2 * Math.PI * (i + 1) / segments;
            XYZ p0 = new(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0), z);
            XYZ p1 = new(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1), z);
            curves.Add(Line.CreateBound(p0, p1));
        }
        return curves;
    }

    // ─── Unified profile-based stirrup extraction (handles T, L, any shape) ───

    public static List<XYZ> GetColumnProfile(Element column)
    {
        Solid? solid = GetLargestSolid(column);
        if (solid == null) return new List<XYZ>();

        // Find the bottom planar face, or else the first top planar face
        PlanarFace? planar = null;
        // A downward-facing horizontal face stops the search at once. Otherwise the first
        // upward-facing one seen is kept, so the bottom face takes priority over the top.
        foreach (Face face in solid.Faces)
        {
            if (face is PlanarFace pf && Math.Abs(pf.FaceNormal.Z) > 0.9)
            {
                if (pf.FaceNormal.Z < -0.9) { planar = pf; break; }
                if (planar == null && pf.FaceNormal.Z > 0.9) planar = pf;
            }
        }

        if (planar == null) return new List<XYZ>();

        // A face can carry several loops; the one with the largest XY bounding-box area is taken
        // as the outer boundary.
        var edgeLoops = planar.GetEdgesAsCurveLoops();
        if (edgeLoops.Count == 0) return new List<XYZ>();

        // Use the largest outer loop as the profile boundary
        CurveLoop outerLoop = edgeLoops[0];
        if (edgeLoops.Count > 1)
        {
            double area = 0;
            foreach (CurveLoop cl in edgeLoops)
            {
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                foreach (Curve c in cl)
                {
                    XYZ p = c.GetEndPoint(0);
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
                // This is the area of the loop's bounding rectangle, not of the loop itself, which
                // is enough to tell the outer boundary from loops lying inside it.
                double a = (maxX - minX) * (maxY - minY);
                if (a > area) { area = a; outerLoop = cl; }
            }
        }

        var pts = new List<XYZ>();
        // Only the start point of each curve is kept, so an arc becomes a single vertex. The
        // profile is the loop's vertices in loop order, at the face's height.
        foreach (Curve c in outerLoop)
            pts.Add(c.GetEndPoint(0));

        return pts;
    }

    /// <summary>
    /// Breaks an orthogonal profile into tie rectangles. The distinct X and Y values form a grid
    /// and each cell is tested against the profile; full rows become horizontal bands, full columns
    /// become vertical bands, and cover is applied inward. For an L with X {0,1,2} and Y {0,1,2}
    /// missing the top-right cell, row 0 gives (0,0,2,1) and column 0 gives (0,0,1,2).
    /// </summary>
    public static List<(double, double, double, double)> GetStirrupRects(
        List<XYZ> profile, double coverFt)
    {
        // Fewer than four vertices cannot describe a rectangle, so no ties are produced.
        if (profile.Count < 4) return new();

        // Coordinates closer than CoordTolerance are averaged into one grid line, so vertices that
        // differ only by rounding do not create sliver cells.
        var rawX = MergeCloseValues(profile.Select(p => p.X).OrderBy(v => v).ToList(), CoordTolerance);
        var rawY = MergeCloseValues(profile.Select(p => p.Y).OrderBy(v => v).ToList(), CoordTolerance);

        int nx = rawX.Count - 1;
        int ny = rawY.Count - 1;
        // A profile with no extent in X or Y gives no ties.
        if (nx < 1 || ny < 1) return new();

        // Simple case: rectangular profile — one stirrup with cover
        if (nx == 1 && ny == 1)
            return new List<(double, double, double, double)> {
                (rawX[0] + coverFt, rawY[0] + coverFt,
                 rawX[1] - coverFt, rawY[1] - coverFt)
            };

        // Each cell is classified by its centre point, which never lies on a grid line, so the ray
        // test avoids boundary cases.
        bool[,] tileInPoly = new bool[nx, ny];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                tileInPoly[i, j] = PointInPolygon2D(
                    (rawX[i] + rawX[i + 1]) / 2, (rawY[j] + rawY[j + 1]) / 2, profile);

        var result = new List<(double, double, double, double)>();

        // Horizontal arms (row bands)
        for (int j = 0; j < ny; j++)
        {
            bool row = true;
            // A row counts only when every cell across the full width is inside; partial rows
            // produce no band.
            for (int i = 0; i < nx && row; i++) row = tileInPoly[i, j];
            if (!row) continue;

            // A full row stacked directly on the previous band, starting from the same left edge,
            // extends that band upward instead of adding a second one, so consecutive full rows
            // merge into one rectangle.
            if (result.Count > 0 &&
                Math.Abs(result[result.Count - 1].Item4 - rawY[j]) < CoordTolerance &&
                Math.Abs(result[result.Count - 1].Item1 - rawX[0]) < CoordTolerance)
                result[result.Count - 1] = (
                    result[result.Count - 1].Item1, result[result.Count - 1].Item2,
                    result[result.Count - 1].Item3, rawY[j + 1]);
            else
                result.Add((rawX[0], rawY[j], rawX[rawX.Count - 1], rawY[j + 1]));
        }

        // Vertical arms
        for (int i = 0; i < nx; i++)
        {
            bool col = true;
            for (int j = 0; j < ny && col; j++) col = tileInPoly[i, j];
            if (!col) continue;

            var vertRect = (rawX[i], rawY[0], rawX[i + 1], rawY[rawY.Count - 1]);
            // A full column whose rectangle already matches an existing one within CoordTolerance
            // is not added again.
            bool dup = result.Any(r => Math.Abs(r.Item1 - vertRect.Item1) < CoordTolerance &&
                                       Math.Abs(r.Item2 - vertRect.Item2) < CoordTolerance &&
                                       Math.Abs(r.Item3 - vertRect.Item3) < CoordTolerance &&
                                       Math.Abs(r.Item4 - vertRect.Item4) < CoordTolerance);
            if (!dup)
            {
                // Adjacent full columns are merged: when the last rectangle spans the full height
                // and ends where this column starts, its right edge moves to this column's right
                // edge.
                if (result.Count > 0 &&
                    result[result.Count - 1].Item2 == rawY[0] &&
                    result[result.Count - 1].Item4 == rawY[rawY.Count - 1] &&
                    Math.Abs(result[result.Count - 1].Item3 - rawX[i]) < CoordTolerance)
                {
                    result[result.Count - 1] = (
                        result[result.Count - 1].Item1, result[result.Count - 1].Item2,
                        rawX[i + 1], result[result.Count - 1].Item4);
                }
                else
                    result.Add(vertRect);
            }
        }

        // Apply cover and filter degenerate rects
        return result
            .Select(r => (r.Item1 + coverFt, r.Item2 + coverFt, r.Item3 - coverFt, r.Item4 - coverFt))
            .Where(r => r.Item3 > r.Item1 + Epsilon && r.Item4 > r.Item2 + Epsilon)
            .ToList();
    }

    /// <summary>
    /// Even-odd ray casting. For each edge that straddles the horizontal line through the point,
    /// the crossing X is computed, and the flag toggles when that crossing lies to the right of the
    /// point. The half-open test counts a vertex on the ray once and skips horizontal edges, so the
    /// division never sees yj equal to yi.
    /// </summary>
    public static bool PointInPolygon2D(double px, double py, List<XYZ> polygon)
    {
        int n = polygon.Count;
        bool inside = false;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double yi = polygon[i].Y, yj = polygon[j].Y;
            double xi = polygon[i].X, xj = polygon[j].X;
            if (((yi > py) != (yj > py)) &&
                (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Places bars at every distinct tie corner not buried inside another tie rectangle, then adds
    /// bars along tie edges in proportion to edge length. For one 2 × 1 rectangle with totalBars 8,
    /// four corners are kept and the four missing bars go one per edge (round(4·2/6) = 1,
    /// round(4·1/6) = 1), each at its edge's midpoint.
    /// </summary>
    public static List<XYZ> DistributeBarsForProfile(
        List<(double, double, double, double)> stirrupRects, int totalBars, double z = 0)
    {
        // No ties or no bars requested gives an empty list.
        if (stirrupRects.Count == 0 || totalBars <= 0) return new();

        // 1. Collect corner points
        var pts = new List<(double, double)>();
        foreach (var sr in stirrupRects)
        {
            double x0 = sr.Item1, y0 = sr.Item2, x1 = sr.Item3, y1 = sr.Item4;
            pts.Add((x0, y0)); pts.Add((x1, y0));
            pts.Add((x1, y1)); pts.Add((x0, y1));
        }

        // Corners shared by touching or overlapping rectangles are kept once.
        var corners = new List<(double, double)>();
        foreach (var p in pts)
            if (!corners.Any(u => Math.Abs(u.Item1 - p.Item1) < CoordTolerance && Math.Abs(u.Item2 - p.Item2) < CoordTolerance))
                corners.Add(p);

        // 2. Filter out points strictly inside any stirrup rectangle
        bool skipInterior(double x, double y)
        {
            foreach (var r in stirrupRects)
            {
                if (x > r.Item1 + CoordTolerance && x < r.Item3 - CoordTolerance &&
                    y > r.Item2 + CoordTolerance && y < r.Item4 - CoordTolerance)
                    return true;
            }
            return false;
        }

        // If more corners survive than totalBars, all of them are still returned; the count is
        // never trimmed.
        var enhanced = corners.Where(p => !skipInterior(p.Item1, p.Item2)).ToList();

        // 3. Spread the remaining bars along the edges in proportion to their length
        int remainingBarsNeeded = totalBars - enhanced.Count;
        if (remainingBarsNeeded > 0)
        {
            // AddEdge removes duplicates in either direction, so a side shared by two rectangles
            // receives bars only once.
            var edges = new List<(double, double, double, double, double)>();
            foreach (var sr in stirrupRects)
            {
                double x0 = sr.Item1, y0 = sr.Item2, x1 = sr.Item3, y1 = sr.Item4;
                AddEdge(edges, x0, y0, x1, y0);
                AddEdge(edges, x1, y0, x1, y1);
                AddEdge(edges, x1, y1, x0, y1);
                AddEdge(edges, x0, y1, x0, y0);
            }

            double totalLength = edges.Sum(e => e.Item5);
            foreach (var edge in edges)
            {
                double x0 = edge.Item1, y0 = edge.Item2, x1 = edge.Item3, y1 = edge.Item4, len = edge.Item5;
                // Each edge's share is rounded to a whole number, so the added total can differ
                // from remainingBarsNeeded by a bar or two.
                int extra = (int)Math.Round((double)remainingBarsNeeded * len / totalLength);
                for (int i = 1; i <= extra; i++)
                {
                    // The extra bars split the edge into extra + 1 equal parts, leaving the end
                    // corners to the corner pass; with extra 2 on an edge of length 3 they sit at
                    // 1 and 2 along it.
                    double t = (double)i / (extra + 1);
                    var pt = (x0 + (x1 - x0) * t, y0 + (y1 - y0) * t);
                    // A point that lands inside another rectangle or on an existing bar is
                    // discarded rather than moved.
                    if (skipInterior(pt.Item1, pt.Item2)) continue;
                    bool dup = enhanced.Any(u => Math.Abs(u.Item1 - pt.Item1) < CoordTolerance && Math.Abs(u.Item2 - pt.Item2) < CoordTolerance);
                    if (!dup) enhanced.Add(pt);
                }
            }
        }

        // All points share the given height z.
        return enhanced.Select(p => new XYZ(p.Item1, p.Item2, z)).ToList();
    }

    /// <summary>
    /// Stores an edge together with its length. Edges shorter than CoordTolerance and edges already
    /// present in either direction are ignored.
    /// </summary>
    private static void AddEdge(List<(double, double, double, double, double)> edges, double ax, double ay, double bx, double by)
    {
        double len = Math.Sqrt((bx - ax)*(bx - ax) + (by - ay)*(by - ay));
        if (len < CoordTolerance) return;
        bool dup = edges.Any(e =>
            (Math.Abs(e.Item1 - ax) < CoordTolerance && Math.Abs(e.Item2 - ay) < CoordTolerance &&
             Math.Abs(e.Item3 - bx) < CoordTolerance && Math.Abs(e.Item4 - by) < CoordTolerance) ||
            (Math.Abs(e.Item1 - bx) < CoordTolerance && Math.Abs(e.Item2 - by) < CoordTolerance &&
             Math.Abs(e.Item3 - ax) < CoordTolerance && Math.Abs(e.Item4 - ay) < CoordTolerance));
        if (!dup) edges.Add((ax, ay, bx, by, len));
    }

    /// <summary>
    /// Expects ascending input. Each value within tol of the current merged value is averaged into
    /// it, so [0, 0.003, 1.0] with tol 0.005 becomes [0.0015, 1.0]. Because each comparison is
    /// against the running average, a chain of close values can merge across more than tol in
    /// total.
    /// </summary>
    public static List<double> MergeCloseValues(List<double> sorted, double tol)
    {
        if (sorted.Count == 0) return new();
        var merged = new List<double> { sorted[0] };
        for (int i = 1; i < sorted.Count; i++)
        {
            if (sorted[i] - merged[merged.Count - 1] < tol)
                merged[merged.Count - 1] = (merged[merged.Count - 1] + sorted[i]) / 2;
            else
                merged.Add(sorted[i]);
        }
        return merged;
    }

    // ─── 7. Find RebarBarType by name, falling back to closest diameter ───────
    public static RebarBarType? FindBarType(Document doc, string name)
    {
        // Resolution order is exact name, then the type whose BarDiameterFt is nearest the
        // diameter parsed from the name, then the type with the smallest BarDiameterFt. Null is
        // returned only for a document with no bar types.
        var allTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();
        if (allTypes.Count == 0) return null;

        if (!string.IsNullOrEmpty(name))
        {
            // Try exact name match first
            var exact = allTypes.FirstOrDefault(bt => bt.Name == name);
            if (exact != null) return exact;

            // Parse the diameter from the name and pick the closest
            double wantDiaFt = ParseBarDiameterFt(name);
            if (wantDiaFt > 0)
            {
                // OrderBy is stable, so when two types are equally near, the one collected first
                // wins.
                return allTypes
                    .OrderBy(bt => Math.Abs(bt.BarDiameterFt() - wantDiaFt))
                    .First();
            }
        }

        // Fallback: return first type sorted by diameter (smallest)
        return allTypes.OrderBy(bt => bt.BarDiameterFt()).First();
    }

    /// <summary>Shows a window modally over Revit's main window; null when it could not be shown.</summary>
    public static bool? ShowRevitDialog(this System.Windows.Window dialog) => RebarPlacement.DialogExtensions.ShowDialogSafe(dialog);

    /// <summary>Nominal diameter of a bar type, in feet.</summary>
    public static double BarDiameterFt(this RebarBarType barType) => barType.BarNominalDiameter;

    /// <summary>
    /// Extrae el diámetro nominal de una barra desde su nombre imperial o métrico:
    /// "3/8\"" → 0.375 in → ft.   "#2" → US bar #2 → 2/8".   "10mm" → 10 mm → ft.
    /// Devuelve diámetro en pies, o <c>0</c> si no se puede determinar.
    /// </summary>
    public static double ParseBarDiameterFt(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        // Lowercasing lets "NO.4" and "MM" match the lowercase patterns below.
        string n = name.ToLowerInvariant();

        // Pattern 1: "N/M" — fractional inches ("3/8\"", "3/8in").
        Match m = Regex.Match(n, @"(\d+)\s*/\s*(\d+)");
        // The first fraction anywhere in the name wins, so "3/8\"" gives 3 / 8 / 12 = 0.03125 ft.
        // A zero denominator falls through to the next pattern.
        if (m.Success
            && double.TryParse(m.Groups[1].Value, out double num)
            && double.TryParse(m.Groups[2].Value, out double den) && den != 0)
            return num / den / StockLengthM;

        // Pattern 2: "#N" or "no.N" — US bar number (#3 = 3/8", #4 = 4/8", etc.)
        Match m2 = Regex.Match(n, @"(?:#|no\.?\s*)(\d+)");
        // Bar numbers 1 to 18 are read as eighths of an inch, so "#4" gives 4 / 8 / 12 ≈ 0.0417
        // ft. Numbers outside that range fall through.
        if (m2.Success && double.TryParse(m2.Groups[1].Value, out double barNo)
            && barNo > 0 && barNo <= 18)
            return barNo / 8.0 / StockLengthM;  // US bar number = diameter in eighths

        // Pattern 3: "Xmm" or "øX" — metric millimetres.
        Match m3 = Regex.Match(n, @"(\d+(?:[.,]\d+)?)\s*mm");
        // Without an "mm" suffix, a diameter-sign prefix is tried instead.
        if (!m3.Success)
            m3 = Regex.Match(n, @"[ø⌀ø]\s*(\d+(?:[.,]\d+)?)");
        // A comma decimal separator is normalised, so "12,5mm" parses as 12.5 mm, about 0.041 ft.
        if (m3.Success && double.TryParse(m3.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
            return mm * MmToFt;

        // A name with none of these forms gives 0, which FindBarType treats as no usable diameter.
        return 0;
    }

    // ─── 8. Distribute bars on a rectangular perimeter ───────────
    public static List<XYZ> DistributePerimeterBars(
        double xMin, double xMax, double yMin, double yMax, int total)
    {
        if (total <= 0) return new();
        var pts = new List<XYZ>();

        // Corner-only mode: for totals ≤4 the corners are the layout.
        if (total <= 4)
        {
            // Up to four bars go on corners in the order bottom-left, bottom-right, top-right,
            // top-left. Two bars therefore lie along the bottom side, and three leave the top-left
            // corner empty.
            pts.Add(new XYZ(xMin, yMin, 0));
            if (total > 1) pts.Add(new XYZ(xMax, yMin, 0));
            if (total > 2) pts.Add(new XYZ(xMax, yMax, 0));
            if (total > 3) pts.Add(new XYZ(xMin, yMax, 0));
            return pts;
        }

        // Always include 4 corners
        double lenX = xMax - xMin;
        double lenY = yMax - yMin;
        double perimeter = 2 * lenX + 2 * lenY;
        int remaining = total - 4;

        // Interior bars are shared by length: nright bars go on each of the bottom and top sides,
        // and ntop on each of the left and right sides. For a 1 × 1 square with total 8, remaining
        // is 4, nright = round(4·1/4) = 1 and ntop = ceil((4 − 2)/2) = 1, giving 4 corners plus 2
        // + 2 bars. Each count is placed on two opposite sides, so interior bars come in pairs;
        // with an odd total the last bar on the right side is left out.
        int nright = Math.Max(0, (int)Math.Round(remaining * lenX / perimeter));
        int ntop = Math.Max(0, (int)Math.Ceiling((remaining - 2 * nright) / 2.0));

        // Adjust if rounding left bars unassigned
        int currentInterior = 2 * nright + 2 * ntop;
        if (currentInterior < remaining)
        {
            int deficit = remaining - currentInterior;
            nright += (deficit + 1) / 2;
            ntop += deficit / 2;
        }

        // All points carry Z = 0.
        pts.Add(new XYZ(xMin, yMin, 0));
        pts.Add(new XYZ(xMax, yMin, 0));
        pts.Add(new XYZ(xMax, yMax, 0));
        pts.Add(new XYZ(xMin, yMax, 0));

        // Bars are evenly spaced strictly between corners; with nright 2 on a side of length 3
        // they sit at xMin + 1 and xMin + 2.
        for (int j = 1; j <= nright; j++)
        {
            double x = xMin + lenX * j / (nright + 1);
            pts.Add(new XYZ(x, yMin, 0));
            pts.Add(new XYZ(x, yMax, 0));
        }

        for (int i = 1; i <= ntop; i++)
        {
            double y = yMin + lenY * i / (ntop + 1);
            pts.Add(new XYZ(xMin, y, 0));
            if (pts.Count < total) pts.Add(new XYZ(xMax, y, 0));
        }

        return pts;
    }

    // ─── 9. Check if a column is seated on a footing ──────────────────────────
    public static bool IsColumnOnFooting(FamilyInstance column, BoundingBoxXYZ fbb)
    {
        // A column without a point location is never treated as seated on a footing.
        var lp = column.Location as LocationPoint;
        if (lp == null) return false;
        // Column location is a single XY point in world space — no transform needed.
        XYZ p = lp.Point;
        // Only plan position is tested, with inclusive boundaries; the column's height relative to
        // the footing is not checked.
        return p.X >= fbb.Min.X && p.X <= fbb.Max.X &&
               p.Y >= fbb.Min.Y && p.Y <= fbb.Max.Y;
    }

    // ─── 10. Steel weight calculation ───────────────────────────────────────
    public static double BarWeightPerMeter(double diameterMm) =>
        Math.PI * diameterMm * diameterMm / 4.0 / 1e6 * SteelDensityKgM3;

    // ─── 11. Hook type management ───────────────────────────────────────────
    public static RebarHookType? GetOrCreateHookTypeExacto(
        Document doc, double angleDegrees, double prolongacion)
    {
        // Nombre incluye la prolongación — distintos largos de pata tienen hooks distintos.
        string nombre = $"Evvilin {angleDegrees:0} x{prolongacion:0.0}";

        // An existing type whose name is built from both the angle and the extension is reused, so
        // repeated calls for the same pair return the same type.
        RebarHookType? existente = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>()
            .FirstOrDefault(h => h.Name == nombre);

        if (existente != null) return existente;

        try
        {
            // RebarHookType.Create modifies the document, so the caller must hold an open
            // transaction. The angle is converted to radians, and the extension argument is passed
            // through unchanged.
            RebarHookType? nuevo = RebarHookType.Create(
                doc,
                angleDegrees * Math.PI / 180.0,
                prolongacion);

            // If creation yields nothing, or throws, the call falls back to GetOrCreateHookType,
            // which may return a type with the same angle but a different extension.
            if (nuevo == null) return GetOrCreateHookType(doc, angleDegrees, prolongacion);

            // A rename failure is only logged, and the new type is still returned under the name
            // it was created with.
            try { nuevo.Name = nombre; }
            catch (Exception ex) { Log.Debug("RebarUtils.GetOrCreateHookTypeExacto nombre: " + ex.Message); }

            return nuevo;
        }
        catch (Exception ex)
        {
            Log.Debug("RebarUtils.GetOrCreateHookTypeExacto: " + ex.GetType().Name + ": " + ex.Message);
            // Reusar un hook existente del mismo ángulo como último recurso
            return GetOrCreateHookType(doc, angleDegrees, prolongacion);
        }
    }


    public static RebarHookType? GetOrCreateHookType(
        Document doc, double angleDegrees, double prolongacion)
    {

        // Any existing type matching the angle is reused whatever its extension. A new type is
        // created only when neither the angle lookup nor the plain angle-based name finds one.
        RebarHookType? found = FindHookType(doc, angleDegrees);
        if (found != null) return found;

        // RebarHookType.Create puede lanzar DuplicateTypeNameException si ya existe
        // un hook con el mismo nombre (ej: "Evvilin 90"). Lo buscamos primero.
        string nombre = $"Evvilin {angleDegrees:0}";
        RebarHookType? porNombre = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>()
            .FirstOrDefault(h => h.Name == nombre);
        if (porNombre != null) return porNombre;

        try
        {
            RebarHookType? nuevo = RebarHookType.Create(
                doc,
                angleDegrees * Math.PI / 180.0,
                prolongacion);

            // A null result or an exception ends in one more angle lookup, so null comes back only
            // when FindHookType also finds nothing.
            if (nuevo == null)
                return FindHookType(doc, angleDegrees);

            try
            {
                nuevo.Name = nombre;
            }
            catch (Exception ex)
            {
                Log.Debug("RebarUtils.GetOrCreateHookType nombre: " + ex.Message);
            }

            return nuevo;
        }
        catch (Exception ex)
        {
            Log.Debug("RebarUtils.GetOrCreateHookType: " + ex.GetType().Name + ": " + ex.Message);
            return FindHookType(doc, angleDegrees);
        }
    }

    /// <summary>
    /// Works in two passes. The first takes the first type whose hook-angle parameter, stored in
    /// radians, is within toleranceDeg of the target. If none matches, the second takes the first
    /// type whose name contains the angle rounded to whole degrees as text, such as "90".
    /// </summary>
    public static RebarHookType? FindHookType(Document doc, double angleDegrees, double toleranceDeg = 1.0)
    {
        // For 90° the target is π/2 ≈ 1.5708 rad.
        double targetRad = angleDegrees * Math.PI / 180.0;

        // Pass 1: parámetro de ángulo del hook dentro de tolerancia
        RebarHookType? found = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>()
            .FirstOrDefault(h =>
            {
                Parameter? p = h.get_Parameter(BuiltInParameter.REBAR_HOOK_ANGLE);
                if (p == null || !p.HasValue) return false;
                // The tolerance is converted to radians too; the default of 1° is about 0.01745
                // rad.
                return Math.Abs(p.AsDouble() - targetRad) < toleranceDeg * Math.PI / 180.0;
            });

        // Pass 2: solo por nombre
        found ??= new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>()
            .FirstOrDefault(h => h.Name.Contains(angleDegrees.ToString("0")));

        return found;
    }

    /// <summary>
    /// Pattern block of a stirrup spacing pattern.
    /// - <see cref="IsRest"/>=false: <see cref="Count"/> consecutive stirrups at the
    ///   given spacing (e.g. <c>5@0.10</c>).
    /// - <see cref="IsRest"/>=true: the remaining length is filled at the given
    ///   spacing (e.g. <c>R@0.20</c>).
    /// </summary>
    public record SpacingSegment(int Count, double SpacingM, bool IsRest);

    /// <summary>
    /// Parses a pattern string like "5@0.10, R@0.20, 7@0.15".
    /// Returns ordered list of segments. Ignores invalid tokens silently.
    /// </summary>
    public static List<SpacingSegment> ParseSpacingPattern(string pattern)
    {
        var result = new List<SpacingSegment>();
        if (string.IsNullOrWhiteSpace(pattern)) return result;

        // Tokens are split on commas only, so decimals must use a dot; "5@0,10" splits into "5@0"
        // and "10", and both are then rejected.
        string[] tokens = pattern.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

        foreach (string token in tokens)
        {
            var parts = token.Split(new[] { '@' });
            if (parts.Length != 2) continue;
            string countStr = parts[0].Trim();
            // Spacing is parsed in invariant culture as metres and must be positive.
            if (!double.TryParse(parts[1].Trim(), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double spacing) || spacing <= 0)
                continue;
            if (spacing < 0.05)
            {
                // Reject spacings below 5 cm.
                Log.Warn($"ParseSpacingPattern: spacing {spacing * 100:F1}cm < 5cm — skipped.");
                continue;
            }

            // R in either case marks the rest segment, and its Count stays 0.
            if (countStr.Equals("R", StringComparison.OrdinalIgnoreCase))
            {
                // Rest segment — fills the remaining length at this spacing.
                result.Add(new SpacingSegment(0, spacing, true));
                continue;
            }

            if (int.TryParse(countStr, out int count) && count > 0)
            {
                result.Add(new SpacingSegment(count, spacing, false));
            }
        }

        return result;
    }

    /// <summary>
    /// A pattern is valid when at least one token survives parsing, even if others were dropped.
    /// </summary>
    public static bool IsValidSpacingPattern(string pattern) =>
        ParseSpacingPattern(pattern).Count > 0;

    // ─── 13. Beam exclusion intervals ───────────────────────────────────────

    /// <summary>
    /// Finds beams intersecting a column and returns Z-exclusion intervals where
    /// stirrups should NOT be placed because they'd thread through the beam.
    ///
    /// Strategy per beam:
    ///   beam top-joint (beam above column) → exclude [beamZMin, colZMax]
    ///   beam bottom-joint (beam below column) → exclude [colZMin, beamZMax]
    ///   beam mid-column → exclude [beamZMin, beamZMax]
    /// </summary>
    public static List<(double Z0, double Z1)> FindBeamExclusions(
        Document doc, Element column, BoundingBoxXYZ colBb)
    {
        var exclusions = new List<(double Z0, double Z1)>();

        double colWidth = colBb.Max.X - colBb.Min.X;
        double colDepth = colBb.Max.Y - colBb.Min.Y;
        // The plan search padding grows with the column's larger side but stays between 0.1 and
        // 0.5 ft: a 1 ft column gets 0.3 ft, a 2 ft column gets 0.5 ft, and a 0.2 ft column gets
        // 0.1 ft.
        double padding = Math.Min(0.5, Math.Max(colWidth, colDepth) * 0.3);
        padding = Math.Max(padding, 0.1);

        // The search box spans only the column's own Z range, so beams lying entirely above or
        // below it are not collected.
        var searchOutline = new Outline(
            new XYZ(colBb.Min.X - padding, colBb.Min.Y - padding, colBb.Min.Z),
            new XYZ(colBb.Max.X + padding, colBb.Max.Y + padding, colBb.Max.Z));
        var filter = new BoundingBoxIntersectsFilter(searchOutline);

        // BoundingBoxIntersectsFilter tests element bounding boxes, so a beam whose box merely
        // reaches the padded footprint is a candidate even if its solid does not touch the column.
        var beams = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType()
            .WherePasses(filter)
            .ToList();

        Log.Info($"BeamExclusions: found {beams.Count} candidate beam(s) near column {column.Id}");

        double colTotalZ = colBb.Max.Z - colBb.Min.Z;

        foreach (Element beam in beams)
        {
            BoundingBoxXYZ beamBb = beam.get_BoundingBox(null);
            if (beamBb == null) continue;

            // The padded plan test is repeated on each beam's own box before the beam is
            // classified.
            if (beamBb.Max.X < colBb.Min.X - padding || beamBb.Min.X > colBb.Max.X + padding)
                continue;
            if (beamBb.Max.Y < colBb.Min.Y - padding || beamBb.Min.Y > colBb.Max.Y + padding)
                continue;

            // midZ is the beam's top as a fraction of column height, and topZ is its bottom as a
            // fraction. For a column from 0 to 10 ft and a beam from 8.5 to 10 ft, midZ is 1.0 and
            // topZ is 0.85.
            double midZ = (beamBb.Max.Z - colBb.Min.Z) / colTotalZ;
            double topZ = (beamBb.Min.Z - colBb.Min.Z) / colTotalZ;

            // A beam reaching above 65 % of the height is a top joint, and everything from the
            // beam bottom to the column top is excluded, e.g. [8.5, 10]. Otherwise a beam starting
            // below 35 % is a bottom joint, which excludes from the column bottom to the beam top.
            // Any other beam excludes only its own depth.
            if (midZ > 0.65)
            {
                exclusions.Add((beamBb.Min.Z, colBb.Max.Z));
                Log.Info($"BeamExclusions: beam {beam.Id} top joint → exclude Z=[{beamBb.Min.Z * FtToMm:F0}mm, {colBb.Max.Z * FtToMm:F0}mm]");
            }
            else if (topZ < 0.35)
            {
                exclusions.Add((colBb.Min.Z, beamBb.Max.Z));
                Log.Info($"BeamExclusions: beam {beam.Id} bottom joint → exclude Z=[{colBb.Min.Z * FtToMm:F0}mm, {beamBb.Max.Z * FtToMm:F0}mm]");
            }
            else
            {
                exclusions.Add((beamBb.Min.Z, beamBb.Max.Z));
                Log.Info($"BeamExclusions: beam {beam.Id} mid → exclude Z=[{beamBb.Min.Z * FtToMm:F0}mm, {beamBb.Max.Z * FtToMm:F0}mm]");
            }
        }

        if (exclusions.Count <= 1) return exclusions;

        // Intervals are sorted by start and merged when the next one starts within BBoxTolerance
        // of the previous end, so [1, 2] and [2.005, 3] become [1, 3].
        exclusions.Sort((a, b) => a.Z0.CompareTo(b.Z0));
        var merged = new List<(double Z0, double Z1)> { exclusions[0] };
        for (int i = 1; i < exclusions.Count; i++)
        {
            var prev = merged[merged.Count - 1];
            if (exclusions[i].Z0 <= prev.Z1 + BBoxTolerance)
                merged[merged.Count - 1] = (prev.Z0, Math.Max(prev.Z1, exclusions[i].Z1));
            else
                merged.Add(exclusions[i]);
        }
        return merged;
    }

    /// <summary>
    /// Computes the Z-range over which column rebar should be emitted, trimmed by
    /// beams near the column: a beam centred above mid-height lowers the top to its
    /// bottom face, a beam centred below mid-height raises the bottom to its top face.
    /// Falls back to the default range when the trimmed range is empty.
    /// </summary>
    public static (double zBot, double zTop) ComputeColumnRebarRange(Document doc, BoundingBoxXYZ colBb, double defaultBot, double defaultTop)
    {
        // An empty or inverted default range is returned unchanged, without querying the document.
        if (defaultTop <= defaultBot)
            return (defaultBot, defaultTop);

        // Each beam is assigned to the upper or lower end by comparing its centre with the middle
        // of the default range.
        double midZ = (defaultBot + defaultTop) / 2.0;
        const double tol = 0.5; // half-foot search padding

        // The search box is the column footprint grown by 0.5 ft in every direction, including
        // above and below the default range.
        var searchOutline = new Outline(
            new XYZ(colBb.Min.X - tol, colBb.Min.Y - tol, defaultBot - tol),
            new XYZ(colBb.Max.X + tol, colBb.Max.Y + tol, defaultTop + tol));
        var filter = new BoundingBoxIntersectsFilter(searchOutline);

        var cands = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType()
            .WherePasses(filter)
            .ToList();

        double zStart = defaultBot;
        double zEnd = defaultTop;

        foreach (Element beam in cands)
        {
            BoundingBoxXYZ beamBb = beam.get_BoundingBox(null);
            if (beamBb == null) continue;
            if (beamBb.Max.X < colBb.Min.X - tol || beamBb.Min.X > colBb.Max.X + tol) continue;
            if (beamBb.Max.Y < colBb.Min.Y - tol || beamBb.Min.Y > colBb.Max.Y + tol) continue;

            double bcz = (beamBb.Min.Z + beamBb.Max.Z) / 2.0;
            // Among beams above the middle, the lowest bottom face wins, but only if it lies
            // strictly inside the range; among beams below, the highest top face wins. For a
            // default range of 0 to 10 ft with beams at 9..10 and 0..1, the result is (1, 9).
            if (bcz >= midZ)
            {
                // beam is above mid → its bottom face is the upper limit.
                if (beamBb.Min.Z < zEnd && beamBb.Min.Z > defaultBot) zEnd = beamBb.Min.Z;
            }
            else
            {
                // beam is below mid → its top face is the lower limit.
                if (beamBb.Max.Z > zStart && beamBb.Max.Z < defaultTop) zStart = beamBb.Max.Z;
            }
        }

        // If the trimmed range is empty, fall back to the default range.
        if (zEnd <= zStart) return (defaultBot, defaultTop);
        return (zStart, zEnd);
    }

    /// <summary>
    /// Returns the (zMin, zMax) intervals where beams near the column footprint
    /// cross the requested column band, each clipped to [zMin, zMax].
    /// </summary>
    public static List<(double zMin, double zMax)> GetCrossingBeamIntervals(
        Document doc, BoundingBoxXYZ colBb, double zMin, double zMax)
    {
        var outRanges = new List<(double, double)>();
        if (zMax <= zMin) return outRanges;

        const double tol = 0.5;
        // The search box spans the column footprint and the requested band, both padded by 0.5 ft.
        var outline = new Outline(
            new XYZ(colBb.Min.X - tol, colBb.Min.Y - tol, zMin - tol),
            new XYZ(colBb.Max.X + tol, colBb.Max.Y + tol, zMax + tol));
        var filter = new BoundingBoxIntersectsFilter(outline);

        var cands = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType()
            .WherePasses(filter)
            .ToList();

        foreach (Element beam in cands)
        {
            BoundingBoxXYZ beamBb = beam.get_BoundingBox(null);
            if (beamBb == null) continue;

            // Quick reject only — beam must overlap the column's X-Y footprint
            // (with `tol` padding).
            if (beamBb.Max.X < colBb.Min.X - tol || beamBb.Min.X > colBb.Max.X + tol)
                continue;
            if (beamBb.Max.Y < colBb.Min.Y - tol || beamBb.Min.Y > colBb.Max.Y + tol)
                continue;

            // top holds the larger of zMin and the beam bottom, and bot holds the smaller of zMax
            // and the beam top, so each interval is the beam depth clipped to the band: a band of
            // 0..10 with a beam at 9..11 gives (9, 10). Beams that only touch the band give no
            // interval, and overlapping intervals are not merged here.
            double top = Math.Max(zMin, beamBb.Min.Z);
            double bot = Math.Min(zMax, beamBb.Max.Z);
            if (bot > top)
                outRanges.Add((top, bot));
        }
        return outRanges;
    }

    /// <summary>
    /// Subtracts the given exclusion intervals from <c>[start, end]</c> and returns
    /// the remaining sub-ranges (allowed zones).
    /// </summary>
    public static List<(double, double)> SubtractIntervals(double start, double end,
                                                           List<(double, double)> intervals)
    {
        var allowed = new List<(double, double)>();
        if (end <= start) return allowed;

        // Intervals lying outside [start, end] are discarded and the rest are sorted by start;
        // overlaps among them are allowed.
        var sorted = intervals
            .Where(iv => iv.Item2 > start && iv.Item1 < end)
            .OrderBy(iv => iv.Item1)
            .ToList();

        // cursor marks the end of the covered region so far. For [0, 10] minus (2,3), (2.5,4) and
        // (8,12), the sweep yields (0,2) and (4,8): the second interval only moves cursor from 3
        // to 4, and the third reaches past end.
        double cursor = start;
        foreach (var iv in sorted)
        {
            double iv0 = Math.Max(start, iv.Item1);
            if (iv0 > cursor)
                allowed.Add((cursor, iv0));
            // Taking the maximum means an interval nested inside an earlier one never moves the
            // cursor back.
            cursor = Math.Max(cursor, Math.Min(end, iv.Item2));
        }
        if (cursor < end)
            allowed.Add((cursor, end));
        return allowed;
    }

    /// <summary>
    /// Computes stirrup Z-positions along a column based on a spacing pattern.
    /// Pattern "5@0.10, R@0.20" on a 3m column:
    ///   cursor=cover: place 5 stirrups at 0.10m intervals
    ///   R@0.20: fill the remaining length with evenly spaced stirrups close to 0.20m
    /// When bothSides is true, the counted segments are placed from both ends and the
    /// rest segment fills the middle.
    /// totalLengthFt = Z_end - Z_start (full Z range of the column to arm).
    /// </summary>
    public static List<double> ComputeStirrupPositions(string pattern, bool bothSides,
                                                       double totalLengthFt, double coverFt)
    {
        // Returned heights are relative to the bottom of the length, in feet, and lie between
        // coverFt and totalLengthFt − coverFt.
        var segments = ParseSpacingPattern(pattern);
        if (segments.Count == 0) return new List<double>();

        double start = coverFt;
        double end = totalLengthFt - coverFt;
        // When cover takes up the whole length, no stirrups are returned.
        if (end <= start) return new List<double>();

        // One-sided placement walks the segments in order from the bottom, using PlacePattern.
        if (!bothSides)
        {
            return PlacePattern(segments, start, end);
        }

        // With bothSides, only counted segments are mirrored; if several rest segments are given,
        // only the first is used.
        var normalSegments = segments.Where(s => !s.IsRest).ToList();
        var restSegment = segments.FirstOrDefault(s => s.IsRest);

        // Place from bottom upwards
        var bottomPos = new List<double>();
        // Counted stirrups rise from the bottom and stop once past mid-length; cur normally ends
        // one spacing above the last one placed, which is where the rest zone begins.
        double cur = start;
        foreach (var seg in normalSegments)
        {
            double spacingFt = seg.SpacingM / FtToM;
            for (int i = 0; i < seg.Count; i++)
            {
                if (cur > (totalLengthFt / 2.0) + Epsilon) break;
                bottomPos.Add(cur);
                cur += spacingFt;
            }
        }

        // Place from top downwards
        var topPos = new List<double>();
        // The same counted segments are placed downward from the top and stop below mid-length, so
        // both ends of the column get matching dense zones.
        double curTop = end;
        foreach (var seg in normalSegments)
        {
            double spacingFt = seg.SpacingM / FtToM;
            for (int i = 0; i < seg.Count; i++)
            {
                if (curTop < (totalLengthFt / 2.0) - Epsilon) break;
                topPos.Add(curTop);
                curTop -= spacingFt;
            }
        }

        // Place the rest segment exactly spanning the uncovered middle part
        if (restSegment != null)
        {
            double spacingFt = restSegment.SpacingM / FtToM;
            double gapStart = cur;
            double gapEnd = curTop;
            double gapLength = gapEnd - gapStart;

            if (gapLength > Epsilon)
            {
                // Math.Round uses banker's rounding, so a ratio of exactly 2.5 becomes 2. At least
                // one interval is always used, and the step is stretched to fit the gap.
                int interiorCount = Math.Max(1, (int)Math.Round(gapLength / spacingFt));
                double step = gapLength / interiorCount;
                for (int i = 0; i <= interiorCount; i++)
                    bottomPos.Add(gapStart + i * step);
            }
            else if (gapLength >= -Epsilon)
            {
                // If the cursors meet within Epsilon, a single stirrup marks the joint; a negative
                // gap, where the dense zones overlap, adds nothing.
                bottomPos.Add(gapStart);
            }
        }

        // SortedSet merges exact duplicates from both ends and puts the heights in order.
        var positions = new SortedSet<double>(bottomPos);
        foreach (double p in topPos) positions.Add(p);

        var dedup = new List<double>();
        double prev = double.MinValue;
        foreach (double p in positions)
        {
            // Heights outside the covered range are dropped. A height within BBoxTolerance (0.01
            // ft) of the last kept one is skipped, which removes near-duplicates where the bottom
            // and top zones meet.
            if (p < start - Epsilon || p > end + Epsilon) continue;
            if (p - prev < BBoxTolerance) continue;
            dedup.Add(p);
            prev = p;
        }
        return dedup;
    }

    private static List<double> PlacePattern(
        List<SpacingSegment> segments, double start, double end)
    {
        var positions = new List<double>();
        double cur = start;

        foreach (var seg in segments)
        {
            double spacingFt = seg.SpacingM / FtToM;
            if (seg.IsRest)
            {
                // Fill the remaining length with evenly spaced stirrups so the last
                // stirrup lands at `end`.
                double gapLength = end - cur;
                if (gapLength > Epsilon)
                {
                    // At least one step is used, so even a gap shorter than half a spacing gets a
                    // stirrup at each of its ends.
                    int interiorCount = Math.Max(1, (int)Math.Round(gapLength / spacingFt));
                    double step = gapLength / interiorCount;
                    for (int i = 0; i <= interiorCount; i++)
                    {
                        // Clamping to end stops rounding in the step from pushing the last stirrup
                        // past it.
                        double pos = Math.Min(cur + (i * step), end);
                        if (pos <= end + Epsilon) positions.Add(pos);
                    }
                }
                else
                {
                    // Gap is already at or past end — emit one boundary stirrup.
                    positions.Add(cur);
                }
                cur = end + spacingFt; // force loop break for the next segment
                continue;
            }
            // A counted segment places up to Count stirrups and stops early once cur passes end,
            // so a pattern longer than the column is cut short. After a rest segment this loop
            // does not run at all.
            for (int i = 0; i < seg.Count && cur <= end + Epsilon; i++)
            {
                positions.Add(cur);
                cur += spacingFt;
            }
        }
        return positions;
    }

    /// <summary>
    /// Computes stirrup Z-positions for a column crossed by beams: the column is split
    /// into the zones between the crossing beams and the pattern from
    /// <see cref="ComputeStirrupPositions"/> is applied to each zone on its own.
    /// Cover is applied only at the column's bottom and top ends.
    /// </summary>
    public static List<double> ComputeColumnStirrupZsAtBeams(
        string pattern, bool bothSides,
        double zBot, double zTop, double coverFt,
        List<(double z0, double z1)> beamRanges)
    {
        double totalLen = zTop - zBot;
        // A column no longer than both covers together gets no stirrups.
        if (totalLen <= coverFt * 2 + Epsilon) return new List<double>();

        // Beam ranges are clipped to the column, and those thinner than BBoxTolerance after
        // clipping are dropped. The rest are sorted, then merged wherever they overlap or nearly
        // touch.
        var crossings = beamRanges
            .Where(b => b.z1 > zBot + Epsilon && b.z0 < zTop - Epsilon)
            .Select(b => (z0: Math.Max(b.z0, zBot), z1: Math.Min(b.z1, zTop)))
            .Where(b => b.z1 - b.z0 > BBoxTolerance)
            .OrderBy(b => b.z0)
            .ToList();

        var mergedCr = new List<(double, double)>();
        foreach (var cr in crossings)
        {
            if (mergedCr.Count > 0 && cr.Item1 <= mergedCr[mergedCr.Count - 1].Item2 + BBoxTolerance)
                mergedCr[mergedCr.Count - 1] = (mergedCr[mergedCr.Count - 1].Item1, Math.Max(mergedCr[mergedCr.Count - 1].Item2, cr.Item2));
            else mergedCr.Add(cr);
        }
        crossings = mergedCr;

        Log.Info($"ColumnStirrups: zBot={zBot * FtToMm:F0}mm, zTop={zTop * FtToMm:F0}mm, rawBeams={beamRanges.Count}, kept={crossings.Count}");
        foreach (var cr in crossings)
            Log.Info($"  beam: [{cr.Item1 * FtToMm:F0}mm .. {cr.Item2 * FtToMm:F0}mm]");

        // Without crossings the whole column is one zone, and the relative heights are shifted by
        // zBot to absolute Z.
        if (crossings.Count == 0)
        {
            // No beams: original placement.
            var rel0 = ComputeStirrupPositions(pattern, bothSides, totalLen, coverFt);
            return rel0.Select(p => zBot + p).ToList();
        }

        // Zones between beams; the first and last zone touch the column ends.
        var zones = new List<(double z0, double z1, bool isFirst, bool isLast)>
        {
            (zBot, crossings[0].Item1, true, false)
        };
        // Zones are the gaps between consecutive merged beams, plus the stretch from zBot to the
        // first beam and from the last beam to zTop. A beam reaching zBot makes the first zone
        // zero length, and that zone is then skipped.
        for (int i = 0; i < crossings.Count - 1; i++)
            zones.Add((crossings[i].Item2, crossings[i + 1].Item1, false, false));
        zones.Add((crossings[crossings.Count - 1].Item2, zTop, false, true));

        var positions = new List<double>();
        foreach (var zone in zones)
        {
            // Cover applies only at the column ends; inner zones start and end at beam faces, and
            // the pattern runs with zero cover, so a zone's first stirrup sits at its lower face.
            // With zBot 0, zTop 10, cover 0.1 and a beam at [4, 5], stirrups fall within 0.1..4
            // and 5..9.9.
            double padBot = zone.isFirst ? coverFt : 0.0;
            double padTop = zone.isLast ? coverFt : 0.0;
            double zoneLen = zone.z1 - zone.z0 - padBot - padTop;
            // Zones no longer than BBoxTolerance are skipped.
            if (zoneLen <= BBoxTolerance) continue;

            foreach (double p in ComputeStirrupPositions(pattern, bothSides, zoneLen, 0.0))
                positions.Add(zone.z0 + padBot + p);
        }

        // After sorting, heights outside the column or within BBoxTolerance of the previous kept
        // height are dropped, so near-coincident results from neighbouring zones collapse to one.
        positions.Sort();
        var result = new List<double>();
        double prevZ = double.NegativeInfinity;
        foreach (double z in positions)
        {
            if (z < zBot - Epsilon || z > zTop + Epsilon) continue;
            if (z - prevZ < BBoxTolerance) continue;
            result.Add(z);
            prevZ = z;
        }
        return result;
    }

    /// <summary>
    /// Resolves which leg of a 90° hook points toward the center, given a bar's
    /// world position in the rectangle's frame. Returns the unit inward vector
    /// (along <paramref name="dirLong"/> or <paramref name="dirShort"/>), the bar's
    /// offset from center along that same axis (<paramref name="toCenterFt"/>) and the
    /// max usable leg length for that axis (<paramref name="maxLegFt"/> = 2 × half).
    /// All inputs must be in world XY.
    /// </summary>
    public static XYZ InwardHookDir(
        XYZ barWorldXY, XYZ centerXY, XYZ dirLong, XYZ dirShort,
        double halfLong, double halfShort,
        out double toCenterFt, out double maxLegFt)
    {
        // Projects the bar's offset from the centre onto both rectangle axes. The axis with the
        // larger absolute projection is chosen, and ties go to dirLong.
        double dotLong = (barWorldXY.X - centerXY.X) * dirLong.X
                       + (barWorldXY.Y - centerXY.Y) * dirLong.Y;
        double dotShort = (barWorldXY.X - centerXY.X) * dirShort.X
                        + (barWorldXY.Y - centerXY.Y) * dirShort.Y;

        if (Math.Abs(dotLong) >= Math.Abs(dotShort))
        {
            toCenterFt = Math.Abs(dotLong);
            maxLegFt = 2.0 * halfLong;
            // The returned vector points against the offset, toward the centre, and a bar exactly
            // at the centre gets −dirLong. For example, with centre (0,0), dirLong X, dirShort Y
            // and a bar at (0.8, 0.3), the result is −X, with toCenterFt 0.8 and maxLegFt
            // 2·halfLong.
            return dirLong * (dotLong >= 0 ? -1.0 : 1.0);
        }
        toCenterFt = Math.Abs(dotShort);
        maxLegFt = 2.0 * halfShort;
        return dirShort * (dotShort >= 0 ? -1.0 : 1.0);
    }

    /// <summary>
    /// Picks the leg length: user's custom (mm → ft) when enabled, otherwise
    /// <c>max(0, toCenterFt - barDiaFt*0.5)</c>.
    /// </summary>
    public static double ResolveHookLegFt(bool useCustom, double customMm, double toCenterFt, double barDiaFt)
    {
        // A custom length is used only when it is enabled and positive, converted from
        // millimetres; 150 mm gives about 0.492 ft.
        if (useCustom && customMm > 0) return customMm * MmToFt;
        // Otherwise the leg reaches the centre less half a bar diameter: toCenterFt 0.8 with a
        // 0.05 ft bar gives 0.775 ft, and a negative result is clamped to 0.
        return Math.Max(0.0, toCenterFt - barDiaFt * 0.5);
    }

    /// <summary>
    /// Builds a bar centerline with one 90° leg at the top, ready for
    /// <c>Rebar.CreateFromCurves</c>. The leg runs from <paramref name="pTop"/> toward
    /// <paramref name="inwardDir"/>, limited to 90 % of <paramref name="maxLegFt"/>.
    /// </summary>
    public static IList<Curve> BuildBarWith90Leg(
        XYZ pBot, XYZ pTop, XYZ inwardDir, double legFt, double maxLegFt,
        out XYZ planeNormal)
    {
        // A zero direction is kept as zero rather than normalised, which leads to the straight-bar
        // branch below.
        XYZ inward = inwardDir.IsZeroLength() ? XYZ.Zero : inwardDir.Normalize();
        // The leg is capped at 90 % of maxLegFt, so with maxLegFt 2 a requested 2.5 becomes 1.8; a
        // negative maxLegFt caps it at 0.
        double leg = Math.Min(legFt, Math.Max(0.0, maxLegFt) * 0.9);
        // A leg under 0.0001 ft gives a single straight bar, with BasisX as a nominal plane
        // normal.
        if (inward.IsZeroLength() || leg < 0.0001)
        {
            planeNormal = XYZ.BasisX;
            return new List<Curve> { Line.CreateBound(pBot, pTop) };
        }

        // The normal is perpendicular to both the leg direction and the vertical, so a vertical
        // bar and its leg lie in the plane it defines; inward +X gives a normal of −Y. A vertical
        // inward direction would give zero, hence the BasisX fallback.
        planeNormal = inward.CrossProduct(XYZ.BasisZ);
        if (planeNormal.IsZeroLength()) planeNormal = XYZ.BasisX;
        planeNormal = planeNormal.Normalize();

        // The leg starts where the bar ends, so the two curves form one connected chain.
        return new List<Curve>
        {
            Line.CreateBound(pBot, pTop),
            Line.CreateBound(pTop,  pTop + inward * leg)
        };
    }

    /// <summary>
    /// Builds a single bar centerline with independent bottom and top hook legs,
    /// drawn inward toward the center.
    /// </summary>
    public static IList<Curve> BuildBarWithHooks(
        XYZ pBot, XYZ pTop, XYZ inwardDir,
        double botLegFt, double topLegFt, double maxLegFt,
        out XYZ planeNormal)
    {
        XYZ inward = inwardDir.IsZeroLength() ? XYZ.Zero : inwardDir.Normalize();
        // Both legs share the same 90 % cap, negative requests are treated as zero, and each leg
        // is dropped on its own if it falls below 0.0001 ft.
        double maxUsable = Math.Max(0.0, maxLegFt) * 0.9;
        double botLeg = Math.Min(Math.Max(0.0, botLegFt), maxUsable);
        double topLeg = Math.Min(Math.Max(0.0, topLegFt), maxUsable);

        // The bar becomes a single straight line only when both legs vanish.
        if (inward.IsZeroLength() || (botLeg < 0.0001 && topLeg < 0.0001))
        {
            planeNormal = XYZ.BasisX;
            return new List<Curve> { Line.CreateBound(pBot, pTop) };
        }

        planeNormal = inward.CrossProduct(XYZ.BasisZ);
        if (planeNormal.IsZeroLength()) planeNormal = XYZ.BasisX;
        planeNormal = planeNormal.Normalize();

        var curves = new List<Curve>();

        // 1. Bottom hook (from the leg tip back to pBot)
        if (botLeg >= 0.0001)
        {
            // The bottom leg runs from its tip to pBot, so each curve starts where the previous
            // one ends and the chain stays continuous and ordered.
            curves.Add(Line.CreateBound(pBot + inward * botLeg, pBot));
        }

        // 2. Main vertical bar
        curves.Add(Line.CreateBound(pBot, pTop));

        // 3. Top hook
        if (topLeg >= 0.0001)
        {
            curves.Add(Line.CreateBound(pTop, pTop + inward * topLeg));
        }

        return curves;
    }

    /// <summary>Looks up the wall's core line and core half-width.
    /// Returns <c>null</c> if the wall has no straight location line.</summary>
    public static Line? GetWallCoreLine(Wall wall, out double coreHalfWidth, out XYZ extNormal)
    {
        // The out values are set first, so every early null return still leaves defined outputs: a
        // zero half-width and BasisX.
        coreHalfWidth = 0;
        extNormal = XYZ.BasisX;

        // Walls without a straight location line give null.
        if (wall?.Location is not LocationCurve lc) return null;
        if (lc.Curve is not Line coreLine) return null;

        WallType wt = wall.WallType;
        if (wt == null) return null;

        // Without a compound structure, or if reading it throws, the whole wall width is treated
        // as core.
        double totalWidth = wt.Width;
        double extOffset = 0, intOffset = 0;
        double coreWidth = totalWidth;

        try
        {
            CompoundStructure cs = wt.GetCompoundStructure();
            if (cs != null)
            {
                int first = cs.GetFirstCoreLayerIndex();
                int last = cs.GetLastCoreLayerIndex();
                int count = cs.LayerCount;
                // Layers before the first core layer are summed as the exterior-side offset, and
                // layers after the last as the interior-side offset. For a 0.8 ft wall with 0.1 ft
                // outside and 0.2 ft inside the core, coreWidth is 0.5 and coreHalfWidth is 0.25.
                for (int i = 0; i < first && i < count; i++) extOffset += cs.GetLayerWidth(i);
                for (int i = last + 1; i < count; i++) intOffset += cs.GetLayerWidth(i);
                coreWidth = totalWidth - extOffset - intOffset;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("SpacingSegment.GetWallCoreLine: " + ex.GetType().Name + ": " + ex.Message);
        }

        // A non-positive core width falls back to the full width with no offsets, and only a wall
        // of zero width then returns null.
        if (coreWidth <= 1e-6)
        {
            coreWidth = totalWidth;
            extOffset = intOffset = 0;
        }
        if (coreWidth <= 1e-6) return null;

        coreHalfWidth = coreWidth / 2.0;

        // Normal externo en el plano: orientation del muro. Si falta, se usa la
        // perpendicular a la dirección del eje.
        XYZ? orientation;
        try { orientation = wall.Orientation; }
        catch { orientation = null; }

        if (orientation == null || orientation.GetLength() < 1e-9)
        {
            // The fallback normal is the axis direction turned 90° counterclockwise in plan.
            XYZ d = (coreLine.GetEndPoint(1) - coreLine.GetEndPoint(0));
            if (d.GetLength() < 1e-9) return null;
            d = d.Normalize();
            orientation = new XYZ(-d.Y, d.X, 0);
        }

        // Only the plan part of the orientation is kept and normalised, and a purely vertical
        // orientation gives null.
        XYZ orient2D = new XYZ(orientation.X, orientation.Y, 0);
        if (orient2D.GetLength() < 1e-9) return null;
        orient2D = orient2D.Normalize();
        extNormal = orient2D;

        // Desplazamiento del eje del núcleo respecto de la LocationCurve, medido sobre
        // el sólido; el offset del núcleo respecto del centro es (INT − EXT) / 2.
        double off = (intOffset - extOffset) / 2.0;
        // MedirEjeDelNucleo adds off to the measured offset of the wall's physical centre from the
        // location line; with the example layers off is (0.2 − 0.1)/2 = 0.05 ft. A zero result
        // returns the location line itself.
        double axisOff = MedirEjeDelNucleo(wall, coreLine, extNormal, totalWidth, off);
        if (Math.Abs(axisOff) < 1e-9) return coreLine;
        // The shifted line keeps the location line's length and is moved along extNormal.
        XYZ shift = extNormal * axisOff;
        return Line.CreateBound(
            coreLine.GetEndPoint(0) + shift,
            coreLine.GetEndPoint(1) + shift);
    }

    /// <summary>
    /// Mide el desplazamiento desde la Location Curve del muro hasta el eje del núcleo
    /// sondeando la geometría sólida con líneas perpendiculares al muro a tres alturas.
    /// Toma el tramo cuyo largo se acerca más al espesor total. Devuelve 0 si no se
    /// puede medir.
    /// </summary>
    private static double MedirEjeDelNucleo(Wall wall, Line line, XYZ ext,
                                            double total, double desdeElCentro)
    {
        try
        {
            Solid? solid = GetLargestSolid(wall);
            // A missing or near-empty solid gives 0, which means no shift.
            if (solid == null || solid.Volume < MinSolidVolume) return 0;

            BoundingBoxXYZ bb = wall.get_BoundingBox(null);
            // Probe heights are fractions of the wall's bounding-box height, measured up from the
            // location line's midpoint.
            double zh = (bb == null) ? 0 : bb.Max.Z - bb.Min.Z;
            XYZ cPhys = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
            // Each probe reaches four times the wall thickness (taken as at least 0.1 ft) on each
            // side of the centre, so it fully crosses the wall.
            double probe = Math.Max(total, 0.1) * 4;

            // Tramos de la sonda que quedan dentro del sólido.
            var so = new SolidCurveIntersectionOptions
            {
                ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
            };

            double mejorEps = double.MaxValue;
            double mejorAxial = 0;
            // Probing at 15 %, 50 % and 85 % of the height gives three chances to cross a
            // full-thickness section, in case one height misses the solid or crosses it only
            // partly.
            foreach (double f in new[] { 0.15, 0.5, 0.85 })
            {
                XYZ cz = cPhys + XYZ.BasisZ * (zh * f);
                var sca = Line.CreateBound(cz - ext * probe, cz + ext * probe);
                SolidCurveIntersection inter = solid.IntersectWithCurve(sca, so);
                if (inter == null) continue;

                for (int i = 0; i < inter.SegmentCount; i++)
                {
                    Curve seg = inter.GetCurveSegment(i);
                    if (seg == null) continue;
                    // The inside segment whose length is closest to the full thickness wins, so
                    // shorter partial crossings lose to a full one.
                    double eps = Math.Abs(seg.Length - total);
                    if (eps >= mejorEps) continue;
                    mejorEps = eps;
                    XYZ segCenter = (seg.GetEndPoint(0) + seg.GetEndPoint(1)) * 0.5;
                    // This is the offset of the segment's midpoint from the probe centre along
                    // ext, plus desdeElCentro; a segment centred 0.02 ft toward ext with
                    // desdeElCentro 0.05 gives 0.07 ft.
                    mejorAxial = (segCenter - cz).DotProduct(ext) + desdeElCentro;
                }
            }
            // If no probe crossed the solid, 0 is returned and the location line is used
            // unchanged.
            return mejorEps == double.MaxValue ? 0 : mejorAxial;
        }
        catch (Exception ex)
        {
            Log.Debug("RebarUtils.MedirEjeDelNucleo: " + ex.GetType().Name + ": " + ex.Message);
            // Any API failure is logged and treated as no shift.
            return 0;
        }
    }

    /// <summary>Categorías estructurales de los elementos de concreto.</summary>
    public static readonly BuiltInCategory[] StructuralCategories = new[]
    {
        BuiltInCategory.OST_StructuralFoundation,
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Walls,
    };

    /// <summary>Categorías de armadura.</summary>
    public static readonly BuiltInCategory[] ReinforcementCategories = new[]
    {
        BuiltInCategory.OST_Rebar,
        BuiltInCategory.OST_AreaRein,
        BuiltInCategory.OST_PathRein,
        BuiltInCategory.OST_FabricReinforcement,
        BuiltInCategory.OST_FabricAreas,
        BuiltInCategory.OST_Coupler,
    };
}
