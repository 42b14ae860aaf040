/*
 * Builds a terrain surface from surveyed 3D points in several passes. BuildMesh merges
 * near-duplicate points and triangulates them in plan. It then peels overlong or flat triangles
 * off the border and traces the boundary rings. When a grid step is given, it adds interpolated
 * grid nodes, retriangulates and clips back to those rings, then compacts the vertices and reports
 * counts and plan area. UtmZone and UtmProjection convert between geographic and UTM coordinates
 * on WGS84. DebouncedRefresh runs a callback once after Revit document changes stop; Subscribe
 * starts listening and Dispose ends it for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;

namespace Finishes
{
    public static class TerrainMesher
    {
        /// <summary>
        /// Multiplier on the local edge scale of a border edge's two vertices; a border edge longer
        /// than this many times their geometric-mean scale marks its triangle as a bridge.
        /// </summary>
        private const double FactorPuente = 3.5;

        /// <summary>
        /// Throws when fewer than 3 distinct points remain or every triangle is degenerate. A paso
        /// of zero or less skips grid densification and keeps only the trimmed original
        /// triangulation.
        /// </summary>
        public static InterpolatedSurface BuildMesh(IReadOnlyList<Vertex3D> puntos, double paso)
        {
            // Passes a tolerance of 0.005 in the points' own units; every later index refers to
            // this list, not to the caller's list.
            List<Vertex3D> distintos = TriangleMesh2.DeduplicatePoints(puntos, 0.005);
            if (distintos.Count < 3) throw new InvalidOperationException("Se necesitan al menos 3 puntos distintos para triangular el terreno.");
            List<int> triangulos = DelaunayTriangles(distintos);
            if (triangulos.Count == 0) throw new InvalidOperationException("Los puntos son colineales; no forman un área de terreno.");
            // Bridge removal runs before contour extraction, so the rings follow the trimmed
            // border rather than the convex hull.
            triangulos = RemoveBridges(distintos, triangulos);
            List<List<(double X, double Y)>> contornos = ExtractContours(distintos, triangulos);
            List<Vertex3D> todos = new List<Vertex3D>(distintos);
            if (paso > 0.0)
            {
                List<Vertex3D> extra = InterpolateGridPoints(distintos, triangulos, paso);
                todos.AddRange(extra);
                // A fresh Delaunay pass over all points fills the convex hull again, refilling the
                // bridges removed earlier. The clip below trims them back out; if no clean rings
                // were found, the full hull triangulation is kept.
                List<int> retriangulados = DelaunayTriangles(todos);
                triangulos = contornos.Count > 0 ? ClipToContours(todos, retriangulados, contornos) : retriangulados;
            }
            Dictionary<int, int> indices = new Dictionary<int, int>();
            InterpolatedSurface superficie = new InterpolatedSurface
            {
                PasoM = paso,
                Repetidos = puntos.Count - distintos.Count
            };
            List<int> remapeados = new List<int>(triangulos.Count);
            foreach (int original in triangulos)
            {
                if (!indices.TryGetValue(original, out int nuevo))
                {
                    nuevo = superficie.Puntos.Count;
                    indices[original] = nuevo;
                    superficie.Puntos.Add(todos[original]);

                    if (original < distintos.Count) superficie.Nativos++;
                    else superficie.Interpolados++;
                }
                remapeados.Add(nuevo);
            }
            // Original points no triangle references any more, for example 10 distinct points with
            // only 8 used gives 2.
            superficie.Recortados = distintos.Count - superficie.Nativos;
            superficie.Triangulos = remapeados;
            superficie.Contornos.AddRange(contornos);
            superficie.AreaM2 = TotalArea(superficie.Puntos, remapeados);
            // This check runs after the area is computed, so a degenerate result still throws
            // rather than returning.
            if (superficie.Puntos.Count < 3) throw new InvalidOperationException("La triangulación resulta degenerada (puntos colineales).");
            return superficie;
        }

        /// <summary>
        /// Triangula sólo la región dentro de los contornos dados.
        /// </summary>
        public static List<int> TriangulateInside(IReadOnlyList<Vertex3D> puntos, IReadOnlyList<List<(double X, double Y)>> contornos) => ClipToContours(puntos, DelaunayTriangles(puntos), contornos);

        /// <summary>
        /// Triangula los puntos en planta (Delaunay) y descarta los triángulos degenerados.
        /// </summary>
        public static List<int> DelaunayTriangles(IReadOnlyList<Vertex3D> puntos)
        {
            double[] xs = new double[puntos.Count];
            double[] ys = new double[puntos.Count];
            for (int i = 0; i < puntos.Count; i++)
            {
                xs[i] = puntos[i].X;
                ys[i] = puntos[i].Y;
            }
            DelaunayTriangulator delaunay = new DelaunayTriangulator(xs, ys);
            List<int> resultado = new List<int>(delaunay.Triangulos.Length);
            // The triangulator returns a flat array of vertex triples; any trailing partial triple
            // is ignored.
            for (int i = 0; i + 2 < delaunay.Triangulos.Length; i += 3)
            {
                int v0 = delaunay.Triangulos[i], v1 = delaunay.Triangulos[i + 1], v2 = delaunay.Triangulos[i + 2];
                // Cross is twice the signed area, so slivers with a doubled area under 1e-9 are
                // skipped; all-collinear input therefore yields an empty list.
                if (Math.Abs(Cross(puntos[v0], puntos[v1], puntos[v2])) < 1e-9) continue;
                resultado.Add(v0); resultado.Add(v1); resultado.Add(v2);
            }
            return resultado;
        }

        /// <summary>
        /// Quita desde el borde los triángulos que hacen de "puente": un triángulo con una
        /// arista de borde se descarta cuando esa arista es mucho más larga que la escala
        /// local de sus dos vértices (mediana de las aristas que los tocan) o cuando el
        /// triángulo es casi plano sobre ella. Los vecinos de cada triángulo quitado se
        /// vuelven a revisar, y siempre queda al menos uno.
        /// </summary>
        private static List<int> RemoveBridges(IReadOnlyList<Vertex3D> puntos, List<int> triangulos)
        {
            int total = triangulos.Count / 3;
            if (total < 3) return triangulos; // con menos de tres triángulos no hay puente posible
            // Per vertex, the plan lengths of every distinct edge touching it, used to derive a
            // local length scale.
            List<double>[] longitudes = new List<double>[puntos.Count];
            HashSet<(int, int)> vistas = new HashSet<(int, int)>();
            for (int t = 0; t < total; t++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int va = triangulos[3 * t + j];
                    int vb = triangulos[3 * t + (j + 1) % 3];
                    // Interior edges appear in two triangles; the set makes each undirected edge
                    // count once for each of its endpoints.
                    if (!vistas.Add(EdgeKey(va, vb))) continue;
                    double largo = Distance(puntos[va], puntos[vb]);
                    (longitudes[va] ?? (longitudes[va] = new List<double>())).Add(largo);
                    (longitudes[vb] ?? (longitudes[vb] = new List<double>())).Add(largo);
                }
            }
            double[] escala = new double[puntos.Count];
            for (int i = 0; i < puntos.Count; i++)
            {
                List<double> lista = longitudes[i];
                if (lista == null || lista.Count == 0) continue;
                lista.Sort();
                // Takes the element at Count/2 after sorting, the upper middle for even counts:
                // lengths 1, 2, 3, 10 give a scale of 3. The scale is computed once from the
                // initial mesh and is not updated as triangles are removed.
                escala[i] = lista[lista.Count / 2];
            }

            bool[] activos = Enumerable.Repeat(true, total).ToArray();
            // Maps each undirected edge to the triangles using it, so border status and neighbours
            // can be looked up as triangles are deactivated.
            Dictionary<(int, int), List<int>> porArista = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < total; t++)
                for (int j = 0; j < 3; j++)
                {
                    (int, int) clave = EdgeKey(triangulos[3 * t + j], triangulos[3 * t + (j + 1) % 3]);
                    if (!porArista.TryGetValue(clave, out List<int> lista)) porArista[clave] = lista = new List<int>(2);
                    lista.Add(t);
                }
            // Every triangle is queued once; triangles beside a removed one are queued again, so
            // removal can eat inward from the border. Already removed entries are skipped when
            // dequeued.
            Queue<int> cola = new Queue<int>(Enumerable.Range(0, total));
            int restantes = total;
            // Stops with one triangle left, so the mesh never becomes empty.
            while (cola.Count > 0 && restantes > 1)
            {
                int t = cola.Dequeue();
                if (!activos[t]) continue;
                bool quitar = false;
                for (int j = 0; j < 3 && !quitar; j++)
                {
                    int va = triangulos[3 * t + j];
                    int vb = triangulos[3 * t + (j + 1) % 3];
                    // Only an edge with at most one active triangle, that is a current border
                    // edge, can make a triangle a bridge.
                    if (CountActive(porArista[EdgeKey(va, vb)], activos) > 1) continue;
                    double largo = Distance(puntos[va], puntos[vb]);
                    int vc = triangulos[3 * t + (j + 2) % 3];
                    // Height of the opposite vertex above the edge, from |cross| being twice the
                    // area divided by the base length.
                    double altura = Math.Abs(Cross(puntos[va], puntos[vb], puntos[vc])) / Math.Max(largo, 1e-9);
                    // Removes on either test. With scales 2 and 8 the limit is 3.5 × √16 = 14, so
                    // an edge of 15 is a bridge. Independently, a triangle whose height is under
                    // 2% of that edge counts as flat.
                    quitar = largo > FactorPuente * Math.Sqrt(Math.Max(escala[va], 1e-9) * Math.Max(escala[vb], 1e-9)) || altura < largo * 0.02;
                }
                if (!quitar) continue;
                activos[t] = false;
                restantes--;
                // Requeues still-active triangles across all three edges, since any of them may
                // now sit on the border.
                for (int j = 0; j < 3; j++)
                    foreach (int vecino in porArista[EdgeKey(triangulos[3 * t + j], triangulos[3 * t + (j + 1) % 3])])
                        if (activos[vecino]) cola.Enqueue(vecino);
            }

            List<int> resultado = new List<int>(restantes * 3);
            for (int t = 0; t < total; t++)
                if (activos[t])
                {
                    resultado.Add(triangulos[3 * t]);
                    resultado.Add(triangulos[3 * t + 1]);
                    resultado.Add(triangulos[3 * t + 2]);
                }
            return resultado;
        }

        /// <summary>Genera los puntos intermedios de una rejilla cuadrada de lado <paramref name="paso"/> dentro de la malla, con su cota interpolada.</summary>
        private static List<Vertex3D> InterpolateGridPoints(IReadOnlyList<Vertex3D> puntos, List<int> triangulos, double paso)
        {
            int total = triangulos.Count / 3;
            // Per-vertex plan slope, averaged over the triangles around the vertex with each
            // triangle's plan area as weight.
            double[] pendienteX = new double[puntos.Count];
            double[] pendienteY = new double[puntos.Count];
            double[] pesos = new double[puntos.Count];
            for (int t = 0; t < total; t++)
            {
                int i0 = triangulos[3 * t], i1 = triangulos[3 * t + 1], i2 = triangulos[3 * t + 2];
                // Triangles for which PlaneSolver.SolvePlane reports false contribute nothing;
                // vertices touched only by such triangles keep a zero slope.
                if (!PlaneSolver.SolvePlane(puntos[i0].X, puntos[i0].Y, puntos[i0].Z, puntos[i1].X, puntos[i1].Y, puntos[i1].Z, puntos[i2].X, puntos[i2].Y, puntos[i2].Z, out double gx, out double gy, out _)) continue;
                double area = Math.Abs(Cross(puntos[i0], puntos[i1], puntos[i2])) / 2.0;
                foreach (int v in new[] { i0, i1, i2 })
                {
                    pendienteX[v] += gx * area;
                    pendienteY[v] += gy * area;
                    pesos[v] += area;
                }
            }
            for (int i = 0; i < puntos.Count; i++)
                if (pesos[i] > 0.0)
                {
                    pendienteX[i] /= pesos[i];
                    pendienteY[i] /= pesos[i];
                }

            List<Vertex3D> nuevos = new List<Vertex3D>();
            HashSet<(long, long)> celdas = new HashSet<(long, long)>();
            // Squared minimum distance (paso/2)² between a new grid node and any vertex of the
            // triangle containing it.
            double distanciaMinima2 = 0.5 * paso * (0.5 * paso);
            for (int t = 0; t < total; t++)
            {
                int i0 = triangulos[3 * t], i1 = triangulos[3 * t + 1], i2 = triangulos[3 * t + 2];
                Vertex3D pa = puntos[i0], pb = puntos[i1], pc = puntos[i2];
                double doble = Cross(pa, pb, pc);
                if (Math.Abs(doble) < 1e-9) continue;
                // Grid nodes lie at integer multiples of paso from the origin and are limited to
                // the triangle's bounding box. With paso 2 and x spanning 3 to 7.5, columns 2 to 3
                // give nodes at x = 4 and 6.
                long colMin = (long)Math.Ceiling(Math.Min(pa.X, Math.Min(pb.X, pc.X)) / paso), colMax = (long)Math.Floor(Math.Max(pa.X, Math.Max(pb.X, pc.X)) / paso);
                long filaMin = (long)Math.Ceiling(Math.Min(pa.Y, Math.Min(pb.Y, pc.Y)) / paso), filaMax = (long)Math.Floor(Math.Max(pa.Y, Math.Max(pb.Y, pc.Y)) / paso);
                double zMin = Math.Min(pa.Z, Math.Min(pb.Z, pc.Z)), zMax = Math.Max(pa.Z, Math.Max(pb.Z, pc.Z));
                // Interpolated heights may exceed the triangle's height range by a quarter of that
                // range each way: z from 10 to 14 allows 9 to 15.
                double margen = 0.25 * (zMax - zMin);
                for (long col = colMin; col <= colMax; col++)
                    for (long fila = filaMin; fila <= filaMax; fila++)
                    {
                        double cx = col * paso, cy = fila * paso;
                        // Barycentric weights of the node, each a sub-triangle's doubled area
                        // divided by the whole triangle's doubled area; the third weight follows
                        // from their sum being 1.
                        double wA = ((pb.X - cx) * (pc.Y - cy) - (pc.X - cx) * (pb.Y - cy)) / doble;
                        double wB = ((pc.X - cx) * (pa.Y - cy) - (pa.X - cx) * (pc.Y - cy)) / doble;
                        double wC = 1.0 - wA - wB;
                        // The small negative tolerance keeps nodes lying exactly on an edge.
                        if (wA < -1e-12 || wB < -1e-12 || wC < -1e-12) continue;
                        // Only this triangle's own vertices are checked, not vertices of
                        // neighbouring triangles.
                        if (DistanceSquared(pa, cx, cy) < distanciaMinima2 || DistanceSquared(pb, cx, cy) < distanciaMinima2 || DistanceSquared(pc, cx, cy) < distanciaMinima2) continue;
                        // A node on a shared edge is inside two triangles; only the first triangle
                        // to reach it adds it.
                        if (!celdas.Add((col, fila))) continue;
                        // Each vertex predicts a height from its own slope, and the predictions
                        // are blended with squared barycentric weights. This favours the nearest
                        // vertex and reproduces that vertex's height exactly at the vertex.
                        double pesoA = wA * wA, pesoB = wB * wB, pesoC = wC * wC, suma = pesoA + pesoB + pesoC;
                        double z = (pesoA * (pa.Z + pendienteX[i0] * (cx - pa.X) + pendienteY[i0] * (cy - pa.Y)) + pesoB * (pb.Z + pendienteX[i1] * (cx - pb.X) + pendienteY[i1] * (cy - pb.Y)) + pesoC * (pc.Z + pendienteX[i2] * (cx - pc.X) + pendienteY[i2] * (cy - pc.Y))) / suma;
                        z = Math.Max(zMin - margen, Math.Min(zMax + margen, z));
                        nuevos.Add(new Vertex3D(cx, cy, z));
                    }
            }
            return nuevos;
        }

        /// <summary>
        /// Returns the boundary rings as plan coordinate lists, or an empty list when the boundary
        /// does not form simple closed loops; BuildMesh then skips clipping.
        /// </summary>
        public static List<List<(double X, double Y)>> ExtractContours(IReadOnlyList<Vertex3D> puntos, List<int> triangulos)
        {
            // For each boundary edge, its start vertex maps to its end vertex in the triangle's
            // winding, so each ring follows the winding of its triangles.
            Dictionary<int, int> siguiente = new Dictionary<int, int>();
            Dictionary<(int, int), int> usos = new Dictionary<(int, int), int>();
            int total = triangulos.Count / 3;
            for (int t = 0; t < total; t++)
                for (int j = 0; j < 3; j++)
                {
                    (int, int) clave = EdgeKey(triangulos[3 * t + j], triangulos[3 * t + (j + 1) % 3]);
                    usos[clave] = usos.TryGetValue(clave, out int veces) ? veces + 1 : 1;
                }
            for (int t = 0; t < total; t++)
                for (int j = 0; j < 3; j++)
                {
                    int va = triangulos[3 * t + j], vb = triangulos[3 * t + (j + 1) % 3];
                    // An edge used by exactly one triangle is a boundary edge.
                    if (usos[EdgeKey(va, vb)] != 1) continue;
                    // A vertex that starts two boundary edges, where two border loops touch at a
                    // point, cannot be followed uniquely, so extraction gives up entirely.
                    if (siguiente.ContainsKey(va)) return new List<List<(double X, double Y)>>();
                    siguiente[va] = vb;
                }
            List<List<(double X, double Y)>> contornos = new List<List<(double X, double Y)>>();
            HashSet<int> visitados = new HashSet<int>();
            foreach (int inicio in siguiente.Keys)
            {
                if (visitados.Contains(inicio)) continue;
                List<(double X, double Y)> anillo = new List<(double X, double Y)>();
                int actual = inicio;
                // Follows next-vertex links until it reaches a vertex already visited, normally
                // the ring's starting vertex.
                while (visitados.Add(actual))
                {
                    anillo.Add((puntos[actual].X, puntos[actual].Y));
                    // A chain that ends before closing makes the whole result empty.
                    if (!siguiente.TryGetValue(actual, out actual)) return new List<List<(double X, double Y)>>();
                }
                // Closing onto a different, earlier vertex, or a loop of fewer than 3 points, also
                // makes the whole result empty.
                if (actual != inicio || anillo.Count < 3) return new List<List<(double X, double Y)>>();
                contornos.Add(anillo);
            }
            return contornos;
        }

        /// <summary>
        /// Deja sólo los triángulos cuyo centroide queda dentro de un número impar de
        /// contornos (regla par-impar), de modo que los huecos interiores se descartan.
        /// </summary>
        private static List<int> ClipToContours(IReadOnlyList<Vertex3D> puntos, List<int> triangulos, IReadOnlyList<List<(double X, double Y)>> contornos)
        {
            // Rings with fewer than 3 points are ignored; each ring becomes a Polygon2D for point
            // containment.
            List<Polygon2D> poligonos = contornos.Where(cn => cn.Count >= 3).Select(cn => new Polygon2D(cn.Select(v => v.X).ToList(), cn.Select(v => v.Y).ToList())).ToList();
            List<int> resultado = new List<int>(triangulos.Count);
            for (int i = 0; i + 2 < triangulos.Count; i += 3)
            {
                Vertex3D pa = puntos[triangulos[i]], pb = puntos[triangulos[i + 1]], pc = puntos[triangulos[i + 2]];
                double cx = (pa.X + pb.X + pc.X) / 3.0, cy = (pa.Y + pb.Y + pc.Y) / 3.0;
                int dentro = 0;
                foreach (Polygon2D poligono in poligonos) if (poligono.ContainsPoint(cx, cy)) dentro++;
                // Even-odd rule: a centroid inside an outer ring and a hole ring counts 2 and is
                // dropped, while one inside only the outer ring counts 1 and is kept.
                if (dentro % 2 == 0) continue;
                resultado.Add(triangulos[i]);
                resultado.Add(triangulos[i + 1]);
                resultado.Add(triangulos[i + 2]);
            }
            return resultado;
        }

        /// <summary>
        /// Plan area only: sums half of each triangle's |cross|, ignoring Z.
        /// </summary>
        private static double TotalArea(IReadOnlyList<Vertex3D> puntos, List<int> triangulos)
        {
            double area = 0.0;
            for (int i = 0; i + 2 < triangulos.Count; i += 3) area += Math.Abs(Cross(puntos[triangulos[i]], puntos[triangulos[i + 1]], puntos[triangulos[i + 2]])) / 2.0;
            return area;
        }

        /// <summary>
        /// Counts how many triangles sharing an edge are still active; a result of 1 or less means
        /// the edge is on the current border.
        /// </summary>
        private static int CountActive(List<int> triangulos, bool[] activos)
        {
            int cuenta = 0;
            foreach (int t in triangulos) if (activos[t]) cuenta++;
            return cuenta;
        }

        /// <summary>
        /// Orders the two indices, so (5, 2) and (2, 5) give the same key for an undirected edge.
        /// </summary>
        private static (int, int) EdgeKey(int va, int vb) => va < vb ? (va, vb) : (vb, va);

        /// <summary>
        /// Z component of (pb−pa)×(pc−pa): twice the signed plan area, positive when pa, pb, pc run
        /// counter-clockwise.
        /// </summary>
        private static double Cross(Vertex3D pa, Vertex3D pb, Vertex3D pc) => (pb.X - pa.X) * (pc.Y - pa.Y) - (pc.X - pa.X) * (pb.Y - pa.Y);

        private static double Distance(Vertex3D pa, Vertex3D pb) => Math.Sqrt((pa.X - pb.X) * (pa.X - pb.X) + (pa.Y - pb.Y) * (pa.Y - pb.Y));

        private static double DistanceSquared(Vertex3D p, double x, double y) => (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
    }

    /// <summary>Huso UTM (1-60, N o S).</summary>
    public readonly struct UtmZone : IEquatable<UtmZone>
    {
        /// <summary>
        /// Out-of-range numbers are clamped rather than rejected: 0 becomes 1 and 61 becomes 60.
        /// </summary>
        public UtmZone(int numero, bool sur)
        {
            Numero = Math.Max(1, Math.Min(60, numero));
            Sur = sur;
        }

        public int Numero { get; }

        public bool Sur { get; }

        /// <summary>
        /// Zones are 6° wide from −180°, with the central meridian 3° in: zone 1 gives −177 and
        /// zone 30 gives −3.
        /// </summary>
        public double MeridianoCentral => (Numero - 1) * 6.0 - 180.0 + 3.0;

        /// <summary>
        /// Longitude is wrapped into [−180, 180) first. −3.7 gives floor(176.3/6)+1 = 30. Latitude
        /// only chooses the hemisphere, and a latitude of exactly 0 counts as north.
        /// </summary>
        public static UtmZone FromLongitude(double latitud, double longitud)
        {
            double lon = longitud;
            while (lon < -180.0) lon += 360.0;
            while (lon >= 180.0) lon -= 360.0;
            return new UtmZone((int)Math.Floor((lon + 180.0) / 6.0) + 1, latitud < 0.0);
        }

        public static bool TryParse(string texto, out UtmZone zona)
        {
            zona = default;
            if (string.IsNullOrWhiteSpace(texto)) return false;
            string limpio = texto.Trim().ToUpperInvariant();
            // The last character must be the hemisphere letter; the rest is parsed as the zone
            // number, so "30n" and " 30S " are accepted, while "N" alone fails on the empty
            // number.
            char hemisferio = limpio[limpio.Length - 1];
            if (hemisferio != 'N' && hemisferio != 'S') return false;
            // Uses the invariant culture with the Integer style, which allows surrounding
            // whitespace and a leading sign, so the text round-trips with ToString.
            if (!int.TryParse(limpio.Substring(0, limpio.Length - 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int numero) || numero < 1 || numero > 60) return false;
            zona = new UtmZone(numero, hemisferio == 'S');
            return true;
        }

        public override string ToString() => Numero.ToString(System.Globalization.CultureInfo.InvariantCulture) + (Sur ? "S" : "N");

        public bool Equals(UtmZone otra) => Numero == otra.Numero && Sur == otra.Sur;

        public override bool Equals(object obj) => obj is UtmZone otra && Equals(otra);

        /// <summary>
        /// Unique for every valid zone, since the number is doubled and the hemisphere adds 0 or 1.
        /// </summary>
        public override int GetHashCode() => Numero * 2 + (Sur ? 1 : 0);
    }

    /// <summary>
    /// Proyección transversa de Mercator (UTM, serie de Krüger) sobre el elipsoide WGS84
    /// con factor de escala 0,9996.
    /// </summary>
    public static class UtmProjection
    {
        private const double A = 6378137.0;
        private const double F = 1.0 / 298.257223563;
        private const double K0 = 0.9996;
        private const double FalsoEste = 500000.0;
        private const double FalsoNorteSur = 10000000.0; // desplazamiento en el hemisferio sur
        /// <summary>
        /// Third flattening n = f/(2−f), the expansion parameter for all three series below.
        /// </summary>
        private static readonly double N = F / (2.0 - F);
        /// <summary>
        /// First eccentricity of the ellipsoid, used in the conformal-latitude step and the
        /// longitude scale.
        /// </summary>
        private static readonly double E = Math.Sqrt(F * (2.0 - F));
        /// <summary>
        /// Rectifying radius, the meridian scale that multiplies the series results to give metres.
        /// </summary>
        private static readonly double AA = A / (1.0 + N) * (1.0 + N * N / 4.0 + N * N * N * N / 64.0);

        /// <summary>
        /// Forward series coefficients, taken to n³, for converting conformal Gauss-Schreiber
        /// coordinates to transverse Mercator.
        /// </summary>
        private static readonly double[] Alfa =
        {
            N / 2 - 2 * N * N / 3 + 5 * N * N * N / 16,
            13 * N * N / 48 - 3 * N * N * N / 5,
            61 * N * N * N / 240,
        };

        /// <summary>
        /// Inverse series coefficients, taken to n³, undoing the Alfa series in FromUtm.
        /// </summary>
        private static readonly double[] Beta =
        {
            N / 2 - 2 * N * N / 3 + 37 * N * N * N / 96,
            N * N / 48 + N * N * N / 15,
            17 * N * N * N / 480,
        };

        /// <summary>
        /// Coefficients, taken to n³, converting conformal latitude back to geodetic latitude.
        /// </summary>
        private static readonly double[] Delta =
        {
            2 * N - 2 * N * N / 3 - 2 * N * N * N,
            7 * N * N / 3 - 8 * N * N * N / 5,
            56 * N * N * N / 15,
        };

        public static (double Este, double Norte) ToUtm(double latitud, double longitud, UtmZone zona)
        {
            // Longitude is measured from the zone's central meridian and wrapped into [−π, π]. The
            // zone is not derived from the point, so points outside it are still projected.
            double phi = latitud * Math.PI / 180.0, lambda = (longitud - zona.MeridianoCentral) * Math.PI / 180.0;
            while (lambda > Math.PI) lambda -= 2 * Math.PI;
            while (lambda < -Math.PI) lambda += 2 * Math.PI;
            // tau is the tangent of the conformal latitude.
            double senoPhi = Math.Sin(phi), tau = Math.Sinh(Atanh(senoPhi) - E * Atanh(E * senoPhi));
            double xi = Math.Atan2(tau, Math.Cos(lambda));
            double eta = Atanh(Math.Sin(lambda) / Math.Sqrt(1 + tau * tau));
            double este = eta, norte = xi;
            // Adds three series terms. A point on the central meridian at the equator gives xi =
            // eta = 0, hence easting 500000 and northing 0, or 10000000 in a southern zone.
            for (int orden = 1; orden <= 3; orden++)
            {
                este += Alfa[orden - 1] * Math.Cos(2 * orden * xi) * Math.Sinh(2 * orden * eta);
                norte += Alfa[orden - 1] * Math.Sin(2 * orden * xi) * Math.Cosh(2 * orden * eta);
            }
            return (FalsoEste + K0 * AA * este, (zona.Sur ? FalsoNorteSur : 0.0) + K0 * AA * norte);
        }

        public static (double Lat, double Lon) FromUtm(double este, double norte, UtmZone zona)
        {
            // Removes the false easting and, for southern zones, the false northing, then
            // normalises by K0·AA. The hemisphere comes only from the zone, not from the northing
            // value.
            double xi = (norte - (zona.Sur ? FalsoNorteSur : 0.0)) / (K0 * AA), eta = (este - FalsoEste) / (K0 * AA);
            double xiPrima = xi, etaPrima = eta;
            for (int orden = 1; orden <= 3; orden++)
            {
                xiPrima -= Beta[orden - 1] * Math.Sin(2 * orden * xi) * Math.Cosh(2 * orden * eta);
                etaPrima -= Beta[orden - 1] * Math.Cos(2 * orden * xi) * Math.Sinh(2 * orden * eta);
            }
            // Latitude on the conformal sphere, refined by the Delta series into geodetic
            // latitude.
            double chi = Math.Asin(Math.Sin(xiPrima) / Math.Cosh(etaPrima));
            double phi = chi;
            for (int orden = 1; orden <= 3; orden++) phi += Delta[orden - 1] * Math.Sin(2 * orden * chi);
            // Longitude offset from the central meridian; the result is then wrapped into [−180,
            // 180].
            double lambda = Math.Atan2(Math.Sinh(etaPrima), Math.Cos(xiPrima));
            double lon = zona.MeridianoCentral + lambda * 180.0 / Math.PI;
            while (lon > 180.0) lon -= 360.0;
            while (lon < -180.0) lon += 360.0;
            return (phi * 180.0 / Math.PI, lon);
        }

        /// <summary>Metros por grado de latitud.</summary>
        public static double MetersPerDegreeLatitude(double latitud)
        {
            double phi = latitud * Math.PI / 180.0;
            // Cosine series in 2φ and 4φ; at the equator it gives 111132.954 − 559.822 + 1.175 =
            // 110574.307.
            return 111132.954 - 559.822 * Math.Cos(2 * phi) + 1.175 * Math.Cos(4 * phi);
        }

        /// <summary>
        /// Scales cos φ by 1/√(1 − e²sin²φ). At the equator this gives about 111319.49, and it
        /// falls to zero at the poles.
        /// </summary>
        public static double MetersPerDegreeLongitude(double latitud)
        {
            double phi = latitud * Math.PI / 180.0;
            return 2.0037508342789244E+07 * Math.Cos(phi) / (180.0 * Math.Sqrt(1.0 - E * E * Math.Sin(phi) * Math.Sin(phi)));
        }

        /// <summary>
        /// Inverse hyperbolic tangent via the logarithm form; it grows without bound as the value
        /// approaches ±1.
        /// </summary>
        private static double Atanh(double valor) => 0.5 * Math.Log((1.0 + valor) / (1.0 - valor));
    }

    /// <summary>
    /// Vigila los cambios del modelo y, tras una ráfaga de cambios, llama una sola vez a la
    /// acción indicada cuando ha pasado el tiempo de espera sin cambios nuevos.
    /// </summary>
    public sealed class DebouncedRefresh : IDisposable
    {
        public const int EsperaPorDefectoMs = 900;

        /// <summary>
        /// Source of the DocumentChanged event; may be null, in which case Subscribe does nothing.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;

        private readonly Action _alCambiar;
        private readonly System.Windows.Threading.DispatcherTimer _reloj;
        /// <summary>
        /// Set by Dispose; once true, Subscribe, change events and ticks all do nothing.
        /// </summary>
        private bool _suelto;

        /// <summary>
        /// True only while the DocumentChanged handler is attached.
        /// </summary>
        public bool Activo { get; private set; }

        /// <summary>
        /// A null callback becomes a no-op. The delay is at least 100 ms, so 50 becomes 100. The
        /// DispatcherTimer is tied to the dispatcher of the constructing thread, and ticks run
        /// there.
        /// </summary>
        public DebouncedRefresh(Autodesk.Revit.UI.UIApplication uiApp, Action alCambiar, int esperaMs = 900)
        {
            _uiApp = uiApp;
            _alCambiar = alCambiar ?? (() => { });
            _reloj = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(esperaMs < 100 ? 100 : esperaMs) };
            _reloj.Tick += OnTick;
        }

        public void Subscribe()
        {
            // Does nothing when already subscribed, after disposal, or without an application. A
            // failure to attach is logged and Activo stays false.
            if (Activo || _suelto || _uiApp?.Application == null) return;
            try
            {
                _uiApp.Application.DocumentChanged += OnDocumentChanged;
                Activo = true;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("vigilar la escena 3D", "no se pudo suscribir el aviso de cambios del modelo", ex); }
        }

        public void Unsubscribe()
        {
            // The timer is stopped even when not subscribed, so a pending refresh is cancelled.
            _reloj.Stop();
            if (!Activo) return;
            try { _uiApp.Application.DocumentChanged -= OnDocumentChanged; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("vigilar la escena 3D", "suelto un documento ya desalojado", ex); }
            Activo = false;
        }

        private void OnDocumentChanged(object remitente, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            if (_suelto) return;
            try
            {
                // Events with no added, deleted or modified elements do not restart the countdown;
                // if reading the change sets throws, the countdown restarts anyway.
                if (args.GetAddedElementIds().Count == 0 && args.GetDeletedElementIds().Count == 0 && args.GetModifiedElementIds().Count == 0) return;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("vigilar la escena 3D", "no pude mirar qué cambió; reubico igual", ex); }
            RestartTimer();
        }

        /// <summary>
        /// Stopping then starting resets the full delay, so each new change pushes the callback
        /// back and a burst yields one call.
        /// </summary>
        private void RestartTimer()
        {
            // Timer calls must run on its dispatcher's thread; from another thread, the method
            // queues itself there with BeginInvoke.
            if (_reloj.Dispatcher.CheckAccess())
            {
                _reloj.Stop();
                _reloj.Start();
            }
            else _reloj.Dispatcher.BeginInvoke(new Action(RestartTimer));
        }

        private void OnTick(object remitente, EventArgs args)
        {
            // Stopped first, so the callback runs once per burst instead of repeating at every
            // interval; callback exceptions are logged and not rethrown.
            _reloj.Stop();
            if (_suelto) return;
            try { _alCambiar(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("vigilar la escena 3D", "no se pudo reubicar la embajada tras un cambio", ex); }
        }

        /// <summary>
        /// Repeated calls do nothing. Detaching Tick before setting the flag means even a restart
        /// already queued by BeginInvoke cannot invoke the callback.
        /// </summary>
        public void Dispose()
        {
            if (_suelto) return;
            Unsubscribe();
            _reloj.Tick -= OnTick;
            _suelto = true;
        }
    }
}
