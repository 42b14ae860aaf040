/*
 * Plan-view checks for placing a column inside a footing, all working on Pt2 points and Poly2
 * outlines. Cabe accepts a column outline when every vertex lies inside the footing at least the
 * cover away from its boundary and no outline edge crosses a footing edge. SePisan tests whether
 * two outlines overlap, and AjustarDentro moves a column centre inward pass by pass until Cabe
 * accepts it. Centroide, Area, EsSimple and Dentro are standalone polygon helpers; SePisan also
 * uses Centroide.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Reglas en planta del colocador: detección de solape y cabida de una
/// columna dentro de una zapata (el recubrimiento como distancia a cada
/// borde en planta). Funciones puras de <see cref="Pt2"/>.
/// </summary>
public static class PlantaColumnas
{
    /// <summary>
    /// Shared tolerance for the containment, cover and bounding-box comparisons, in the same length
    /// units as the points.
    /// </summary>
    private const double Tol = 1e-4;

    /// <summary>
    /// Una columna cabe en una zapata si todo su contorno queda dentro de la
    /// zapata y a distancia >= recubrimiento de cualquiera de sus bordes.
    /// </summary>
    public static bool Cabe(Poly2 zapata, IReadOnlyList<Pt2> contorno, double recubrimiento)
    {
        foreach (var p in contorno)
            if (!zapata.Contains(p, Tol) || zapata.DistanceToBoundary(p) < recubrimiento - Tol)
                return false;
        // Checking vertices is not enough for a non-convex footing: two vertices can sit inside
        // while the edge between them crosses a notch, so every column edge is also tested against
        // every footing edge.
        for (int i = 0; i < contorno.Count; i++)
        {
            var a = contorno[i];
            var b = contorno[(i + 1) % contorno.Count];
            foreach (var edge in zapata.Edges)
                if (Poly2.SegmentsProperlyCross(a, b, edge.A, edge.B)) return false;
        }
        return true;
    }

    /// <summary>
    /// Solape propio de dos contornos: se cruzan sus aristas o uno queda
    /// estrictamente dentro del otro. Las cajas envolventes descartan antes
    /// los casos separados.
    /// </summary>
    public static bool SePisan(IReadOnlyList<Pt2> a, IReadOnlyList<Pt2> b)
    {
        if (a.Count < 3 || b.Count < 3) return false;
        // Bounding boxes that only touch (within Tol) count as separate, so two columns sharing an
        // edge are not reported as overlapping.
        if (a.Max(p => p.X) <= b.Min(p => p.X) + Tol
            || b.Max(p => p.X) <= a.Min(p => p.X) + Tol
            || a.Max(p => p.Y) <= b.Min(p => p.Y) + Tol
            || b.Max(p => p.Y) <= a.Min(p => p.Y) + Tol) return false;

        for (int i = 0; i < a.Count; i++)
            for (int j = 0; j < b.Count; j++)
                if (Poly2.SegmentsProperlyCross(a[i], a[(i + 1) % a.Count],
                        b[j], b[(j + 1) % b.Count])) return true;

        // Sin cruce de aristas, solape real=estar uno dentro del otro.
        var pa = Poligono(a);
        // An outline that Poly2 rejects with ArgumentException becomes null here, and the pair is
        // then treated as not overlapping.
        var pb = Poligono(b);
        if (pa is null || pb is null) return false;
        // The centroid tests catch identical or coincident outlines: two equal squares have no
        // proper edge crossing and no vertex strictly inside the other, yet each centroid is
        // strictly inside the other.
        return DentroEstricto(pb, Centroide(a)) || DentroEstricto(pa, Centroide(b))
            || a.Any(p => DentroEstricto(pb, p)) || b.Any(p => DentroEstricto(pa, p));
    }

    /// <summary>
    /// Busca, partiendo de <paramref name="columna"/>.<see cref="ColumnaDiseno.Centro"/>,
    /// una posición donde <paramref name="columna"/> cabe en
    /// <paramref name="zapata"/> con el recubrimiento mínimo. Cada pasada
    /// empuja el centro hacia dentro desde el borde más infringido y se
    /// detiene en cuanto no hay infracción. Si no converge en 30 pasadas o el
    /// contorno resultante no cabe, devuelve null.
    /// </summary>
    public static Pt2? AjustarDentro(Poly2 zapata, ColumnaDiseno columna,
        double recubrimiento)
    {
        var local = columna.ContornoLocal();
        // Largest distance from the local origin to a vertex; it widens each edge's range in the
        // projection filter below.
        double semi = local.Count == 0 ? 0 : local.Max(p => p.Length);
        Pt2 centro = columna.Centro;
        for (int iter = 0; iter < 30; iter++)
        {
            // The local outline is rebuilt around the current centre on every pass, using EjeU and
            // EjeV as the column's rotated axes.
            var contorno = local.Select(p => centro + columna.EjeU * p.X + columna.EjeV * p.Y).ToList();
            double peorPen = 0;
            Pt2 peorDir = Pt2.Zero;
            foreach (var edge in zapata.Edges)
                foreach (var p in contorno)
                {
                    double s = (p - edge.A).Dot(edge.Dir);
                    // Skips vertices whose projection falls outside the edge extended by semi at
                    // each end, so an edge of a non-convex footing does not push from far along
                    // its infinite line.
                    if (s < -semi || s > edge.Length + semi) continue;
                    double d = edge.SignedDistance(p);
                    // Penetration is how much the vertex is short of the cover. With cover 0.10
                    // and distance 0.04 it is 0.06. Since peorPen starts at 0, only vertices that
                    // break the cover count.
                    double pen = recubrimiento - d;
                    if (pen > peorPen) { peorPen = pen; peorDir = edge.InwardNormal; }
                }
            if (peorPen <= Tol)
                return Cabe(zapata, contorno, recubrimiento - Tol) ? centro : null;
            // Each pass only corrects the worst edge; at a corner the second edge is handled in a
            // later pass.
            centro += peorDir * peorPen;
        }
        return null;
    }

    /// <summary>
    /// Centroide de área de la huella (polígono simple, no necesita ser
    /// convexo) — promedio ponderado por área, no el promedio de los
    /// vértices.
    /// </summary>
    public static Pt2 Centroide(IReadOnlyList<Pt2> pts)
    {
        // Shoelace sums: a is twice the signed area, so cx/(3a) is the area centroid in either
        // winding. Square (0,0),(2,0),(2,2),(0,2) gives a=8, cx=cy=24, centroid (1,1).
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            a += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }
        // For a degenerate, zero-area outline, the vertex average is returned instead to avoid
        // dividing by zero; an empty list gives Pt2.Zero.
        if (Math.Abs(a) < 1e-12)
            return pts.Count == 0 ? Pt2.Zero : new Pt2(pts.Average(p => p.X), pts.Average(p => p.Y));
        return new Pt2(cx / (3 * a), cy / (3 * a));
    }

    /// <summary>Área sin signo de la huella.</summary>
    public static double Area(IReadOnlyList<Pt2> pts) => Math.Abs(Poly2.SignedArea(pts));

    /// <summary>
    /// Una huella es simple si tiene al menos tres vértices, área no nula y
    /// ningún par de aristas no contiguas se cruza.
    /// </summary>
    public static bool EsSimple(IReadOnlyList<Pt2> pts)
    {
        int n = pts.Count;
        if (n < 3 || Area(pts) < 1e-6) return false;
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                // Adjacent edges share a vertex, so they are skipped, including the wrap-around
                // pair of the last and first edges.
                if (j == i || (j + 1) % n == i || (i + 1) % n == j) continue;
                if (Poly2.SegmentsProperlyCross(pts[i], pts[(i + 1) % n], pts[j], pts[(j + 1) % n]))
                    return false;
            }
        return true;
    }

    /// <summary>Punto-en-polígono por rayo (regla par-impar).</summary>
    public static bool Dentro(IReadOnlyList<Pt2> poligono, Pt2 p)
    {
        bool dentro = false;
        for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
        {
            var a = poligono[i]; var b = poligono[j];
            // The first condition only holds when the edge straddles the ray's height, so
            // horizontal edges are skipped and the division never has b.Y equal to a.Y.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                dentro = !dentro;
        }
        return dentro;
    }

    private static Poly2? Poligono(IReadOnlyList<Pt2> pts)
    {
        try { return new Poly2(pts); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Strict means inside and more than Tol from the boundary, so points lying on an edge do not
    /// count as overlap.
    /// </summary>
    private static bool DentroEstricto(Poly2 poligono, Pt2 p)
        => poligono.Contains(p, Tol) && poligono.DistanceToBoundary(p) > Tol;
}
