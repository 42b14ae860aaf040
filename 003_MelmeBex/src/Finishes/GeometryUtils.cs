/*
 * Plane-geometry routines on Point2D values and on parameter intervals stored as (start, end)
 * tuples. SegmentInsideIntervals cuts a segment at every crossing with the region loops. It keeps
 * the pieces whose midpoint passes the parity test of IsInsideRegions and normalizes them through
 * MergeIntervals, so its output is sorted and non-overlapping and suits SubtractIntervals or
 * IntersectIntervals. SimplifyPolyline edits a local list of segments in place, using Vecino,
 * Fusionable, Intersectar and PointOnLine, and restarts its scan after every change. All state is
 * local to each call.
 */
namespace Finishes
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Geometria plana: productos, area, pertenencia a regiones con islas, operaciones sobre
    /// tramos de parametro y simplificacion de poligonales.
    /// </summary>
    public static class GeometryUtils
    {
        /// <summary>
        /// The same dot product that is tested against this bound is the divisor in
        /// ClipParameterRange, so the check also keeps those divisions away from near-zero values.
        /// </summary>
        public const double SenoColineal = 5e-2;

        public static double Dot(Point2D u, Point2D v) => u.X * v.X + u.Y * v.Y;

        public static double Cross(Point2D u, Point2D v) => u.X * v.Y - u.Y * v.X;

        /// <summary>
        /// Rango de parametro acotado por dos rectas; cada limite queda en 0 cuando su producto
        /// no alcanza <see cref="SenoColineal"/>.
        /// </summary>
        public static (double, double) ClipParameterRange(
            Point2D dirA, Point2D normalB, Point2D dirB, Point2D normalA, double r1, double r2)
        {
            // Worked case: dirA = normalA = (1,0), normalB = (0,1), r1 = 0, r2 = 2 gives seno = 1,
            // limite = r2 = 2, producto = 0 and salidaMax = min(2/1, 2/1) = 2, while entradaMin
            // stays 0 because Dot(dirB, normalB) depends on dirB.
            double salidaMax = 0.0;
            double entradaMin = 0.0;

            double seno = Dot(dirA, normalA);
            if (Math.Abs(seno) >= SenoColineal)
            {
                // The sign of the dot product picks which of r1 and r2 acts as the limit, so
                // reversing dirA swaps the bound used.
                double limite = seno < 0.0 ? r1 : r2;
                double producto = Dot(normalB, normalA);
                // Taking the minimum over the r1 and r2 candidates keeps the tighter exit value;
                // the second block mirrors this with the maximum for the entry value.
                salidaMax = Math.Min((limite - r1 * producto) / seno, (limite - r2 * producto) / seno);
            }

            double seno2 = Dot(dirB, normalB);
            if (Math.Abs(seno2) >= SenoColineal)
            {
                double limite = seno2 > 0.0 ? r2 : r1;
                double producto = Dot(normalA, normalB);
                entradaMin = Math.Max((limite - r1 * producto) / seno2, (limite - r2 * producto) / seno2);
            }

            return (salidaMax, entradaMin);
        }

        /// <summary>
        /// Shoelace sum over consecutive vertices with wrap-around, so the closing edge needs no
        /// repeated first point. Counterclockwise loops give a positive value:
        /// (0,0),(1,0),(1,1),(0,1) sums 0 + 1 + 1 + 0 = 2 and returns 1. An empty list returns 0.
        /// </summary>
        public static double SignedArea(IReadOnlyList<Point2D> p)
        {
            double area = 0.0;
            for (int i = 0, n = p.Count; i < n; i++)
            {
                Point2D pi = p[i];
                Point2D pj = p[(i + 1) % n];
                area += pi.X * pj.Y - pj.X * pi.Y;
            }
            return area / 2.0;
        }

        /// <summary>Punto dentro de un bucle exterior con islas (Jordan, paridad de cruces).</summary>
        public static bool IsInsideRegions(Point2D punto, IReadOnlyList<IReadOnlyList<Point2D>> bucles)
        {
            // One parity flag is toggled across all loops together, so a point inside an island
            // crosses both the outer loop and the island an odd number of times each and ends up
            // outside. Loop winding does not matter, and an empty list yields false.
            bool dentro = false;
            foreach (IReadOnlyList<Point2D> bucle in bucles)
            {
                for (int i = 0, n = bucle.Count, j = n - 1; i < n; j = i++)
                {
                    Point2D a = bucle[i];
                    Point2D b = bucle[j];
                    // Edges with both ends on the same side of the horizontal through the point,
                    // including horizontal edges, fail the first test, which keeps the division
                    // from getting a zero denominator.
                    if ((a.Y > punto.Y) != (b.Y > punto.Y)
                        && punto.X < (b.X - a.X) * (punto.Y - a.Y) / (b.Y - a.Y) + a.X)
                    {
                        dentro = !dentro;
                    }
                }
            }
            return dentro;
        }

        /// <summary>
        /// Tramos t incluidos en el bucle (con islas): parametros de corte por cada arista de los
        /// bucles y punto medio dentro de un bucle.
        /// </summary>
        public static List<(double, double)> SegmentInsideIntervals(
            Point2D p0, Point2D p1, IReadOnlyList<IReadOnlyList<Point2D>> bucles)
        {
            // The 0 and 1 cuts make the whole segment the starting range, and each crossing adds
            // an interior cut. Worked case: (-1,0.5) to (2,0.5) against the unit square cuts at t
            // = 1/3 and 2/3. Only the middle piece's midpoint (0.5,0.5) is inside, giving [(1/3,
            // 2/3)].
            var cortes = new List<double> { 0.0, 1.0 };
            Point2D dir = p1 - p0;
            foreach (IReadOnlyList<Point2D> bucle in bucles)
            {
                int m = bucle.Count;
                for (int i = 0; i < m; i++)
                {
                    Point2D e0 = bucle[i];
                    Point2D ed = bucle[(i + 1) % m] - e0;
                    // Edges parallel to the segment, including collinear overlaps, add no cut. The
                    // midpoint test on the neighbouring pieces still classifies that stretch.
                    double den = Cross(dir, ed);
                    if (Math.Abs(den) < 1e-12)
                    {
                        continue;
                    }
                    Point2D w = e0 - p0;
                    // t and u solve p0 + t·dir = e0 + u·ed by crossing both sides with ed and with
                    // dir. t must lie strictly inside the segment, while u gets a small tolerance
                    // so hits at edge endpoints are not lost.
                    double t = Cross(w, ed) / den;
                    double u = Cross(w, dir) / den;
                    if (t > 0.0 && t < 1.0 && u >= -1e-9 && u <= 1.0 + 1e-9)
                    {
                        cortes.Add(t);
                    }
                }
            }

            // Duplicate cuts, as when the segment passes through a vertex shared by two edges,
            // produce zero-length pieces that the 1e-9 check skips.
            cortes.Sort();
            var resultado = new List<(double t1, double t2)>();
            for (int i = 0; i + 1 < cortes.Count; i++)
            {
                double t1 = cortes[i];
                double t2 = cortes[i + 1];
                if (t2 - t1 < 1e-9)
                {
                    continue;
                }
                Point2D medio = p0 + dir * ((t1 + t2) / 2.0);
                if (!IsInsideRegions(medio, bucles))
                {
                    continue;
                }
                resultado.Add((t1, t2));
            }
            // Merging rejoins neighbouring inside pieces split by a cut that did not change
            // inside-ness, such as a touch at a vertex.
            return MergeIntervals(resultado, 1e-9);
        }

        /// <summary>Une tramos solapados o contiguos dentro de una tolerancia.</summary>
        public static List<(double, double)> MergeIntervals(
            IEnumerable<(double, double)> tramos, double tolerancia)
        {
            // Sorting by start lets a single pass merge, since each interval can only overlap the
            // last kept one. With tolerance 0, (0,1),(1.5,2),(0.5,1.2) sorts to
            // (0,1),(0.5,1.2),(1.5,2) and yields (0,1.2),(1.5,2).
            var lista = new List<(double t1, double t2)>(tramos);
            lista.Sort((x, y) => x.t1.CompareTo(y.t1));
            var resultado = new List<(double t1, double t2)>();
            foreach (var tramo in lista)
            {
                // Empty or inverted intervals are dropped rather than merged.
                if (tramo.t2 <= tramo.t1)
                {
                    continue;
                }
                if (resultado.Count > 0 && tramo.t1 <= resultado[resultado.Count - 1].t2 + tolerancia)
                {
                    var ultimo = resultado[resultado.Count - 1];
                    // Max keeps the stored end when the new interval lies entirely inside the last
                    // one.
                    resultado[resultado.Count - 1] = (ultimo.t1, Math.Max(ultimo.t2, tramo.t2));
                }
                else
                {
                    resultado.Add(tramo);
                }
            }
            return resultado;
        }

        /// <summary>Resta de cada tramo los tramos a quitar.</summary>
        public static List<(double, double)> SubtractIntervals(
            IEnumerable<(double, double)> tramos, IEnumerable<(double, double)> quitar)
        {
            // Each removal range is applied to the whole current list in turn, so removals
            // compound: (0,10) minus (2,3) gives (0,2),(3,10). The output is neither sorted nor
            // merged.
            var lista = new List<(double t1, double t2)>(tramos);
            foreach ((double t1, double t2) corte in quitar)
            {
                var nuevos = new List<(double t1, double t2)>();
                foreach (var t in lista)
                {
                    // A removal range that only touches an interval at an endpoint leaves it
                    // unchanged.
                    if (corte.t2 <= t.t1 || corte.t1 >= t.t2)
                    {
                        nuevos.Add(t);
                        continue;
                    }
                    if (corte.t1 > t.t1)
                    {
                        nuevos.Add((t.t1, corte.t1));
                    }
                    if (corte.t2 < t.t2)
                    {
                        nuevos.Add((corte.t2, t.t2));
                    }
                }
                lista = nuevos;
            }
            return lista;
        }

        /// <summary>
        /// Every interval in x is paired with every interval in y. Pieces that only touch are
        /// dropped by the strict test, and merging with tolerance 0 sorts the results and joins
        /// those sharing an endpoint.
        /// </summary>
        public static List<(double, double)> IntersectIntervals(
            IReadOnlyList<(double, double)> x, IReadOnlyList<(double, double)> y)
        {
            var resultado = new List<(double t1, double t2)>();
            foreach ((double t1, double t2) a in x)
            {
                foreach ((double t1, double t2) b in y)
                {
                    double t1 = Math.Max(a.t1, b.t1);
                    double t2 = Math.Min(a.t2, b.t2);
                    if (t2 > t1)
                    {
                        resultado.Add((t1, t2));
                    }
                }
            }
            return MergeIntervals(resultado, 0.0);
        }

        /// <summary>
        /// Simplifica una poligonal: fusiona segmentos consecutivos casi colineales y elimina
        /// segmentos mas cortos que la tolerancia de ligamento.
        /// </summary>
        public static List<Point2D> SimplifyPolyline(
            System.Collections.Generic.IReadOnlyList<Point2D> segmentada,
            bool cerrado,
            double toleranciaLigamento,
            double toleranciaColineal)
        {
            // Segments come from consecutive points, plus the segment back to the first point when
            // cerrado. Zero-length steps from repeated points are skipped, so later normalizations
            // never divide by zero.
            var seg = new System.Collections.Generic.List<(Point2D a, Point2D b)>();
            int n = segmentada.Count;
            int tramos = cerrado ? n : n - 1;
            for (int i = 0; i < tramos; i++)
            {
                Point2D origen = segmentada[i];
                Point2D destino = segmentada[(i + 1) % n];
                if ((destino - origen).Largo > 1e-9)
                {
                    seg.Add((origen, destino));
                }
            }

            // A closed outline keeps at least three segments and an open one at least one, so
            // simplification cannot collapse the shape.
            int minimo = cerrado ? 3 : 1;
            bool cambio = true;
            // Each pass makes at most one edit and restarts, because merging or removing shifts
            // the indices. Merges are always tried before any short-segment removal, and the loop
            // ends when a pass changes nothing.
            while (cambio && seg.Count > minimo)
            {
                cambio = false;
                for (int i = 0; i < seg.Count; i++)
                {
                    if (!Fusionable(i, cerrado, seg.Count))
                    {
                        continue;
                    }
                    int j = Vecino(i, cerrado, seg.Count);
                    if (seg.Count <= minimo)
                    {
                        break;
                    }
                    var s0 = seg[i];
                    var s1 = seg[j];
                    Point2D u = (s0.b - s0.a).Normalized();
                    Point2D v = (s1.b - s1.a).Normalized();
                    // Only pairs whose unit directions have a dot product of at least 0.9986 are
                    // candidates, so segments that turn back or bend visibly stay apart.
                    if (Dot(u, v) < 0.9986)
                    {
                        continue;
                    }
                    // Offset of the second segment's start across the first segment's line,
                    // measured along u.PerpendicularLeft() and compared with toleranciaColineal.
                    double desplazamiento = Dot(s1.a - s0.a, u.PerpendicularLeft());
                    if (Math.Abs(desplazamiento) >= toleranciaColineal)
                    {
                        continue;
                    }
                    // The merged line passes through whichever start lies on the positive side and
                    // follows the sum of both segment vectors, so the longer segment weighs more.
                    // Both outer endpoints are projected onto it. Worked case: (0,0)-(1,0) and
                    // (1,0)-(2,0.001) give offset 0, cola (0,0), direction along (2,0.001), and
                    // the merged segment (0,0)-(2,0.001).
                    Point2D cola = desplazamiento > 0.0 ? s1.a : s0.a;     // desplazamiento signado
                    Point2D cabeza = (s0.b - s0.a + (s1.b - s1.a)).Normalized();
                    var fusion = (
                        PointOnLine(s0.a, cola, cabeza),
                        PointOnLine(s1.b, cola, cabeza));
                    // Writing the merge at i before removing j keeps it in place; on a closed
                    // outline where j wraps to 0, the removal shifts it into the new last slot.
                    seg[i] = fusion;
                    seg.RemoveAt(j);
                    cambio = true;
                    break;
                }
                if (cambio)
                {
                    continue;
                }
                // Reached only when no merge applied; segments shorter than toleranciaLigamento
                // are resolved one per pass.
                for (int i = 0; i < seg.Count && seg.Count > minimo; i++)
                {
                    var s = seg[i];
                    if ((s.b - s.a).Largo >= toleranciaLigamento)
                    {
                        continue;
                    }
                    // A short first or last segment of an open polyline is simply dropped, which
                    // moves that end of the polyline to the neighbouring segment.
                    bool extremoAbierto = !cerrado && (i == 0 || i == seg.Count - 1);
                    if (extremoAbierto || !Fusionable(i, cerrado, seg.Count))
                    {
                        seg.RemoveAt(i);
                        cambio = true;
                        break;
                    }
                    int prev = (i - 1 + seg.Count) % seg.Count;
                    int next = Vecino(i, cerrado, seg.Count);
                    // Intersectar works on infinite lines, so its crossing is accepted only within
                    // 3·toleranciaLigamento of the short segment's midpoint. The two neighbours
                    // are then extended or trimmed to meet there.
                    Point2D? cruce = Intersectar(seg[prev], seg[next]);
                    Point2D medio = (s.a + s.b) * 0.5;
                    if (cruce != null
                        && (cruce.Value - medio).Largo <= 3d * toleranciaLigamento)
                    {
                        seg[prev] = (seg[prev].a, cruce.Value);
                        seg[next] = (cruce.Value, seg[next].b);
                        seg.RemoveAt(i);
                        cambio = true;
                        break;
                    }
                    Point2D uPrev = (seg[prev].b - seg[prev].a).Normalized();
                    Point2D uNext = (seg[next].b - seg[next].a).Normalized();
                    // When the neighbours are nearly parallel and offset less than
                    // toleranciaColineal, the short segment is dropped without moving them, and
                    // the output, built from segment starts, bridges the small gap. Otherwise the
                    // short segment stays.
                    if (Dot(uPrev, uNext) > 0.9986
                        && Math.Abs(Dot(seg[next].a - seg[prev].b, uPrev.PerpendicularLeft()))
                            < toleranciaColineal)
                    {
                        seg.RemoveAt(i);
                        cambio = true;
                        break;
                    }
                }
            }

            // The result lists each segment's start, skipping repeats. An open polyline appends
            // the last end, while a closed one does not repeat its first point. Empty input gives
            // an empty list.
            var poly = new System.Collections.Generic.List<Point2D>();
            foreach (var s in seg)
            {
                if (poly.Count == 0 || (s.a - poly[poly.Count - 1]).Largo > 1e-9)
                {
                    poly.Add(s.a);
                }
            }
            if (!cerrado && seg.Count > 0)
            {
                poly.Add(seg[seg.Count - 1].b);
            }
            return poly;
        }

        /// <summary>Inicio y fin acumulados de cada longitud; las negativas cuentan como cero.</summary>
        public static (double[], double[]) CumulativeRanges(IReadOnlyList<double> longitudes)
        {
            // Worked case: [2, -1, 3] gives starts [0, 2, 2] and ends [2, 2, 5], so the clamped
            // entry becomes an empty range at 2.
            var inicios = new double[longitudes.Count];
            var finales = new double[longitudes.Count];
            double acumulado = 0.0;
            for (int i = 0; i < longitudes.Count; i++)
            {
                inicios[i] = acumulado;
                acumulado += Math.Max(0.0, longitudes[i]);
                finales[i] = acumulado;
            }
            return (inicios, finales);
        }

        /// <summary>
        /// Divide los rangos en piezas disjuntas; cada pieza toma la prioridad mas baja de los rangos
        /// que la cubren y las piezas contiguas de igual prioridad se unen.
        /// </summary>
        public static List<(double, double, int)> MergeRangesByPriority(
            IEnumerable<(double, double, int)> rangos, double tolerancia)
        {
            // Empty and inverted ranges are discarded first, and if none remain the empty list is
            // returned. Worked case: (0,10,2) and (4,6,1) cut at 0, 4, 6 and 10, giving (0,4,2),
            // (4,6,1), (6,10,2), where the smaller number wins the overlap.
            var validos = new List<(double inicio, double fin, int prioridad)>();
            foreach ((double inicio, double fin, int prioridad) rango in rangos)
            {
                if (rango.fin > rango.inicio)
                {
                    validos.Add(rango);
                }
            }
            if (validos.Count == 0)
            {
                return validos;
            }

            var cortes = new List<double>();
            foreach (var rango in validos)
            {
                cortes.Add(rango.inicio);
                cortes.Add(rango.fin);
            }
            cortes.Sort();

            var resultado = new List<(double inicio, double fin, int prioridad)>();
            for (int i = 0; i + 1 < cortes.Count; i++)
            {
                double t1 = cortes[i];
                double t2 = cortes[i + 1];
                if (t2 - t1 < 1e-9)
                {
                    continue;
                }
                // Each elementary piece lies between adjacent endpoints, so its midpoint tells
                // which ranges cover all of it. Uncovered pieces keep int.MaxValue and are
                // skipped, which leaves a gap.
                double medio = (t1 + t2) / 2.0;
                int prioridad = int.MaxValue;
                foreach (var rango in validos)
                {
                    if (rango.inicio <= medio && medio <= rango.fin && rango.prioridad < prioridad)
                    {
                        prioridad = rango.prioridad;
                    }
                }
                if (prioridad == int.MaxValue)
                {
                    continue;
                }
                if (resultado.Count > 0)
                {
                    var ultimo = resultado[resultado.Count - 1];
                    // Pieces separated by a gap no larger than tolerancia count as contiguous.
                    // With equal priority they join; otherwise the previous piece is stretched to
                    // close the gap.
                    bool contiguo = t1 - ultimo.fin <= tolerancia;
                    if (contiguo && ultimo.prioridad == prioridad)
                    {
                        resultado[resultado.Count - 1] = (ultimo.inicio, t2, prioridad);
                        continue;
                    }
                    if (contiguo && t1 > ultimo.fin)
                    {
                        resultado[resultado.Count - 1] = (ultimo.inicio, t1, ultimo.prioridad);
                    }
                }
                resultado.Add((t1, t2, prioridad));
            }
            return resultado;
        }

        /// <summary>
        /// For open polylines the index is in range only after Fusionable has confirmed a next
        /// segment; closed ones wrap to index 0.
        /// </summary>
        private static int Vecino(int i, bool cerrado, int total)
            => cerrado ? (i + 1) % total : i + 1;

        private static bool Fusionable(int i, bool cerrado, int total)
            => cerrado || i + 1 < total;

        /// <summary>
        /// Intersection of the two infinite lines through the segments, at parameter Cross(w,
        /// d2)/den along s and not limited to either segment. Parallel or zero-length inputs give
        /// null.
        /// </summary>
        internal static Point2D? Intersectar((Point2D a, Point2D b) s, (Point2D a, Point2D b) t)
        {
            Point2D d1 = s.b - s.a;
            Point2D d2 = t.b - t.a;
            double den = Cross(d1, d2);
            if (Math.Abs(den) < 1e-12)
            {
                return null;
            }
            Point2D w = t.a - s.a;
            return s.a + d1 * (Cross(w, d2) / den);
        }

        /// <summary>
        /// Orthogonal projection of d onto the line through pivote; the result is only correct when
        /// u has unit length.
        /// </summary>
        internal static Point2D PointOnLine(Point2D d, Point2D pivote, Point2D u)
            => pivote + u * Dot(d - pivote, u);
    }
}
