/*
 * Inserts points of known height into an existing terrain triangulation while keeping every
 * original edge. BuildMesh can first sample a design function along the mesh edges, adding points
 * only where the design profile bends. Each point is then either written onto a matching vertex or
 * inserted into TriangulationBuilder, a half-edge copy of the input mesh. An insertion splits the
 * containing triangle, or the edge the point lies on, and flips that test the circumcircle then
 * adjust only the new edges. Original edges are marked fixed and never flip, and each output
 * triangle records the input triangle it came from.
 */
using System;
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Fija en la malla puntos con cota conocida (contornos de cota) sin deformar el resto.
    /// </summary>
    public static class TerrainMesher
    {
        /// <summary>
        /// Points closer than this in both x and y count as the same vertex. It is also the cell
        /// size used by ToGridKey.
        /// </summary>
        private const double TolVertice = 1e-4;
        /// <summary>
        /// Tolerance for a point lying on an edge, scaled up for edges longer than 1.
        /// </summary>
        private const double TolArista = 1e-7;

        /// <summary>
        /// The sampled design points are queued before the given points. Points handled later
        /// overwrite Z at the same position, so the given points win. Points outside the mesh are
        /// dropped. paso is the sampling step in plan units.
        /// </summary>
        public static TriangleMesh2 BuildMesh(TriangleMesh2 malla, System.Collections.Generic.IReadOnlyList<Vertex3D> puntos, Func<double, double, double> diseno = null, double paso = 0.02)
        {
            var todos = new List<Vertex3D>();

            // Sobre las aristas que cortan el relieve se muestrea el diseño: el terreno final pasa por la cubierta.
            if (diseno != null)
            {
                todos.AddRange(Muestrear(malla, diseno, paso));
            }

            todos.AddRange(puntos);
            puntos = todos;

            var trabajo = new TriangulationBuilder(malla);
            // Maps grid cells to vertex indices so that repeated positions are matched without
            // walking the mesh. Near points that fall in different cells drop through to
            // InsertPoint, which also matches the vertices of the triangle it finds.
            var porPosicion = new Dictionary<(long, long), int>();

            for (int i = 0; i < trabajo.Xs.Count; i++)
            {
                porPosicion[ToGridKey(trabajo.Xs[i], trabajo.Ys[i])] = i;
            }

            foreach (var punto in puntos)
            {
                if (porPosicion.TryGetValue(ToGridKey(punto.X, punto.Y), out int indice)
                    && Math.Abs(trabajo.Xs[indice] - punto.X) < TolVertice
                    && Math.Abs(trabajo.Ys[indice] - punto.Y) < TolVertice)
                {
                    trabajo.Zs[indice] = punto.Z;
                    continue;
                }

                // InsertPoint returns -1 when no triangle contains the point. Such points are
                // skipped and get no key.
                int nuevo = trabajo.InsertPoint(punto.X, punto.Y, punto.Z);

                if (nuevo >= 0)
                {
                    porPosicion[ToGridKey(punto.X, punto.Y)] = nuevo;
                }
            }

            // Padre holds, for each triangle, the index of the input triangle that contains it.
            return TriangleMesh2.CreateWithParents(trabajo.Xs.ToArray(), trabajo.Ys.ToArray(), trabajo.Zs.ToArray(), trabajo.Triangles.ToArray(), trabajo.Padre.ToArray());
        }

        /// <summary>
        /// Each undirected edge is handled once. Take an edge whose heights along its samples run
        /// 10, 10, 10, 10.5, 11. Only the middle sample, where the slope changes, is added; the
        /// straight runs on either side need no points.
        /// </summary>
        private static List<Vertex3D> Muestrear(TriangleMesh2 malla, Func<double, double, double> diseno, double paso)
        {
            var puntos = new List<Vertex3D>();
            var vistas = new HashSet<(int, int)>();

            for (int t = 0; t < malla.CantidadTriangulos; t++)
            {
                malla.GetTriangleVertices(t, out int a, out int b, out int c);

                foreach (var (i, j) in new[] { (a, b), (b, c), (c, a) })
                {
                    var par = i < j ? (i, j) : (j, i);

                    if (!vistas.Add(par))
                    {
                        // Arista ya muestreada desde el triángulo vecino.
                        continue;
                    }

                    var desde = malla.VertexAt(i);
                    var hasta = malla.VertexAt(j);
                    double largo = Math.Sqrt((hasta.X - desde.X) * (hasta.X - desde.X) + (hasta.Y - desde.Y) * (hasta.Y - desde.Y));
                    // An edge 0.1 long with paso 0.02 gives 5 segments and 6 samples. Edges up to
                    // paso long give at most one segment and are skipped.
                    int tramos = (int)Math.Ceiling(largo / paso);

                    if (tramos < 2)
                    {
                        continue;
                    }

                    var diffs = new double[tramos + 1];
                    bool cambia = false;

                    for (int k = 0; k <= tramos; k++)
                    {
                        double x = (double)k / tramos, px = desde.X + x * (hasta.X - desde.X), py = desde.Y + x * (hasta.Y - desde.Y), pz = desde.Z + x * (hasta.Z - desde.Z);
                        double d = diseno(px, py);
                        // Where the design is NaN the edge's own interpolated height is used, so
                        // that sample matches the mesh.
                        diffs[k] = double.IsNaN(d) ? pz : d;

                        if (Math.Abs(diffs[k] - pz) > 1e-6) cambia = true;
                    }

                    if (!cambia)
                    {
                        continue;
                    }

                    // Only interior samples are added, because the two ends are existing vertices
                    // and keep their height here. The test is a second difference: for the heights
                    // above, k=2 gives 10 - 20 + 10.5 = 0.5 and is kept, while k=1 and k=3 give 0.
                    for (int k = 1; k < tramos; k++)
                    {
                        // Donde la diferencia es plana (la cara del talud) basta con sus extremidades.
                        if (Math.Abs(diffs[k - 1] - 2.0 * diffs[k] + diffs[k + 1]) < 1e-5)
                        {
                            continue;
                        }

                        double x = (double)k / tramos;
                        puntos.Add(new Vertex3D(desde.X + x * (hasta.X - desde.X), desde.Y + x * (hasta.Y - desde.Y), diffs[k]));
                    }
                }
            }

            return puntos;
        }

        /// <summary>
        /// Rounds to the TolVertice grid. For example, x = 12.34567 gives the key 123457.
        /// </summary>
        internal static (long, long) ToGridKey(double x, double y) => ((long)Math.Round(x / TolVertice), (long)Math.Round(y / TolVertice));

        /// <summary>
        /// Flat half-edge mesh. Triangle t owns entries 3t to 3t+2 of Triangles, and half-edge e
        /// runs from Triangles[e] to Triangles[Siguiente(e)]. All triangles are kept
        /// counterclockwise.
        /// </summary>
        private sealed class TriangulationBuilder
        {
            /// <summary>
            /// Triangle found last. The next search starts its walk there, which is quick when
            /// points arrive close together.
            /// </summary>
            private int _ultimo;
            public readonly List<double> Xs = new List<double>();
            public readonly List<double> Ys = new List<double>();
            public readonly List<double> Zs = new List<double>();
            public readonly List<int> Triangles = new List<int>();
            /// <summary>
            /// Index of the reverse half-edge in the neighbouring triangle, or -1 on the mesh
            /// boundary.
            /// </summary>
            public readonly List<int> Opposite = new List<int>();
            /// <summary>
            /// Fixed half-edges are never flipped. Every edge of the input mesh starts out fixed.
            /// </summary>
            public readonly List<bool> Fija = new List<bool>();
            /// <summary>
            /// Input triangle index for each triangle. Both a split and a flip keep it.
            /// </summary>
            public readonly List<int> Padre = new List<int>();
            private readonly Stack<int> _pila = new Stack<int>();

            /// <summary>
            /// Clockwise input triangles are reordered to counterclockwise, because Localizar and
            /// the flips depend on this. Twins are found by looking up each directed edge reversed.
            /// </summary>
            public TriangulationBuilder(TriangleMesh2 malla)
            {
                for (int i = 0; i < malla.CantidadVertices; i++)
                {
                    var vertice = malla.VertexAt(i);

                    Xs.Add(vertice.X);
                    Ys.Add(vertice.Y);
                    Zs.Add(vertice.Z);
                }

                for (int t = 0; t < malla.CantidadTriangulos; t++)
                {
                    malla.GetTriangleVertices(t, out int a, out int b, out int c);

                    if (Orientar(a, b, c) < 0.0)
                    {
                        int intercambio = c;
                        c = b;
                        b = intercambio;
                    }

                    Triangles.Add(a);
                    Triangles.Add(b);
                    Triangles.Add(c);
                    Padre.Add(t);
                }

                var aristas = new Dictionary<(int, int), int>();

                for (int i = 0; i < Triangles.Count; i++)
                {
                    Opposite.Add(-1);
                    Fija.Add(true);
                    aristas[(Triangles[i], Triangles[Siguiente(i)])] = i;
                }

                for (int e = 0; e < Triangles.Count; e++)
                {
                    if (aristas.TryGetValue((Triangles[Siguiente(e)], Triangles[e]), out int gemelo))
                    {
                        Opposite[e] = gemelo;
                    }
                }
            }

            /// <summary>
            /// Next half-edge within the same triangle. For example, e = 5 gives 3, and Previo(3)
            /// gives 5.
            /// </summary>
            private static int Siguiente(int e) => e - e % 3 + (e + 1) % 3;

            private static int Previo(int e) => e - e % 3 + (e + 2) % 3;

            /// <summary>
            /// Twice the signed area. It is positive when a, b, c turn counterclockwise.
            /// </summary>
            private double Orientar(int a, int b, int c) => (Xs[b] - Xs[a]) * (Ys[c] - Ys[a]) - (Ys[b] - Ys[a]) * (Xs[c] - Xs[a]);

            /// <summary>
            /// Positive when (x, y) lies to the left of a→b, which is the inside for a
            /// counterclockwise triangle.
            /// </summary>
            private double OrientarR(int a, int b, double x, double y) => (Xs[b] - Xs[a]) * (y - Ys[a]) - (Ys[b] - Ys[a]) * (x - Xs[a]);

            /// <summary>
            /// Returns the index of the vertex at (x, y), or -1 when the point lies outside the
            /// mesh. A vertex of the containing triangle within TolVertice only has its Z updated.
            /// </summary>
            public int InsertPoint(double x, double y, double z)
            {
                int triangulo = Localizar(x, y);

                if (triangulo < 0)
                {
                    return -1;
                }

                int arista = -1;

                for (int i = 0; i < 3; i++)
                {
                    int e = 3 * triangulo + i;
                    int vertice = Triangles[e];

                    if (Math.Abs(Xs[vertice] - x) < TolVertice && Math.Abs(Ys[vertice] - y) < TolVertice)
                    {
                        Zs[vertice] = z;
                        return vertice;
                    }

                    double largo = Math.Sqrt((Xs[Triangles[Siguiente(e)]] - Xs[vertice]) * (Xs[Triangles[Siguiente(e)]] - Xs[vertice]) + (Ys[Triangles[Siguiente(e)]] - Ys[vertice]) * (Ys[Triangles[Siguiente(e)]] - Ys[vertice]));

                    // |OrientarR| / largo is the point's perpendicular distance from the edge
                    // line. For an edge 10 long the limit is 1e-6. If several edges match, the
                    // last one wins.
                    if (largo > 0.0 && Math.Abs(OrientarR(vertice, Triangles[Siguiente(e)], x, y)) / largo < TolArista * Math.Max(1.0, largo))
                    {
                        arista = e;
                    }
                }

                int nuevo = Xs.Count;

                Xs.Add(x);
                Ys.Add(y);
                Zs.Add(z);

                // Splitting the edge avoids a flat sliver triangle. The split returns the edges
                // opposite the new vertex, which are the only ones Corregir may flip.
                Corregir(nuevo, arista >= 0 ? Dividir(arista, nuevo) : Partir(triangulo, nuevo));

                return nuevo;
            }

            /// <summary>
            /// Walks toward the point, crossing any edge the point lies clearly to the right of.
            /// The small negative tolerance lets points on an edge count as inside.
            /// </summary>
            private int Localizar(double x, double y)
            {
                int total = Triangles.Count / 3;

                if (total == 0)
                {
                    return -1;
                }

                int actual = Math.Min(_ultimo, total - 1);

                // The step cap stops a walk that cycles. Running out of steps or reaching the
                // boundary falls back to checking every triangle.
                for (int paso = 0; paso < total + 10; paso++)
                {
                    int cruza = -1;

                    for (int i = 0; i < 3; i++)
                    {
                        int e = 3 * actual + i;

                        if (OrientarR(Triangles[e], Triangles[Siguiente(e)], x, y) < -1e-12)
                        {
                            cruza = e;
                            break;
                        }
                    }

                    if (cruza < 0)
                    {
                        _ultimo = actual;
                        return actual;
                    }

                    int vecino = Opposite[cruza];

                    if (vecino < 0)
                    {
                        // Borde del mallado: recorrido exhaustivo como red de seguridad.
                        break;
                    }

                    actual = vecino / 3;
                }

                for (int t = 0; t < total; t++)
                {
                    int e = 3 * t;

                    if (OrientarR(Triangles[e], Triangles[e + 1], x, y) >= -1e-12 && OrientarR(Triangles[e + 1], Triangles[e + 2], x, y) >= -1e-12 && OrientarR(Triangles[e + 2], Triangles[e], x, y) >= -1e-12)
                    {
                        _ultimo = t;
                        return t;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Triangle (a, b, c) becomes (a, b, new), and (b, c, new) and (c, a, new) are added.
            /// The old outer edges keep their twins and fixed flags, and the three spokes to the
            /// new vertex are not fixed.
            /// </summary>
            private int[] Partir(int triangulo, int nuevo)
            {
                int baseT = 3 * triangulo;
                int e1 = baseT + 1;
                int e2 = baseT + 2;
                int a = Triangles[baseT];
                int b = Triangles[e1];
                int c = Triangles[e2];
                int permutaE = Opposite[e1];
                int permutaD = Opposite[e2];
                bool fijaEb = Fija[e1];
                bool fijaDb = Fija[e2];
                int padre = Padre[triangulo];

                Triangles[e2] = nuevo;

                int izq = Rellenar(b, c, nuevo, padre);
                int der = Rellenar(c, a, nuevo, padre);

                Enlazar(e1, 3 * izq + 2);
                Enlazar(e2, 3 * der + 1);
                Enlazar(3 * izq + 1, 3 * der + 2);
                Enlazar(3 * izq, permutaE);
                Fija[3 * izq] = fijaEb;
                Enlazar(3 * der, permutaD);
                Fija[3 * der] = fijaDb;
                Fija[e1] = Fija[e2] = false;

                // These are the outer edges (a→b, b→c, c→a), each one opposite the new vertex.
                return new int[] { baseT, 3 * izq, 3 * der };
            }

            /// <summary>
            /// Splits the edge a→b of triangle (a, b, c) into (a, new, c) and (new, b, c). If there
            /// is a neighbour across the edge, it becomes (b, new, d) and (new, a, d), and the
            /// halves are then linked across.
            /// </summary>
            private int[] Dividir(int arista, int nuevo)
            {
                int opuestaA = Opposite[arista];
                bool fijaA = Fija[arista];
                int t = arista / 3;
                int a = Triangles[arista];
                int b = Triangles[Siguiente(arista)];
                int c = Triangles[Previo(arista)];
                int permutaE = Opposite[Siguiente(arista)];
                int permutaD = Opposite[Previo(arista)];
                bool fijaEb = Fija[Siguiente(arista)];
                bool fijaDb = Fija[Previo(arista)];
                int baseA = 3 * t;

                Triangles[baseA] = a;
                Triangles[baseA + 1] = nuevo;
                Triangles[baseA + 2] = c;

                int izq = Rellenar(nuevo, b, c, Padre[t]);

                Enlazar(baseA + 1, 3 * izq + 2);
                Enlazar(baseA + 2, permutaD);
                Fija[baseA + 2] = fijaDb;
                Enlazar(3 * izq + 1, permutaE);
                Fija[3 * izq + 1] = fijaEb;
                Fija[baseA + 1] = false;

                // Las mitades de la arista cortada heredan su condición de fija.
                Fija[baseA] = fijaA;
                Fija[3 * izq] = fijaA;

                // On a boundary edge only one side exists, and both halves stay without a twin.
                if (opuestaA < 0)
                {
                    Opposite[baseA] = -1;
                    Opposite[3 * izq] = -1;
                    return new int[] { baseA + 2, 3 * izq + 1 };
                }

                int o = opuestaA / 3;
                int d = Triangles[Previo(opuestaA)];
                int permutaEo = Opposite[Siguiente(opuestaA)];
                int permutaDo = Opposite[Previo(opuestaA)];
                bool fijaEo = Fija[Siguiente(opuestaA)];
                bool fijaDo = Fija[Previo(opuestaA)];
                int baseO = 3 * o;

                Triangles[baseO] = b;
                Triangles[baseO + 1] = nuevo;
                Triangles[baseO + 2] = d;

                int der = Rellenar(nuevo, a, d, Padre[o]);

                Enlazar(baseO + 1, 3 * der + 2);
                Enlazar(baseO + 2, permutaDo);
                Fija[baseO + 2] = fijaDo;
                Enlazar(3 * der + 1, permutaEo);
                Fija[3 * der + 1] = fijaEo;
                Fija[baseO + 1] = false;
                Fija[baseO] = fijaA;
                Fija[3 * der] = fijaA;
                // The half a→new pairs with new→a in the neighbour's new triangle, and new→b pairs
                // with b→new.
                Enlazar(baseA, 3 * der);
                Enlazar(3 * izq, baseO);

                return new int[] { baseA + 2, 3 * izq + 1, baseO + 2, 3 * der + 1 };
            }

            /// <summary>
            /// Appends a triangle with no twins and no fixed edges, and copies the parent index. It
            /// returns the new triangle's index.
            /// </summary>
            private int Rellenar(int a, int b, int c, int padre)
            {
                int triangulo = Triangles.Count / 3;

                Triangles.Add(a);
                Triangles.Add(b);
                Triangles.Add(c);
                Opposite.Add(-1);
                Opposite.Add(-1);
                Opposite.Add(-1);
                Fija.Add(false);
                Fija.Add(false);
                Fija.Add(false);
                Padre.Add(padre);

                return triangulo;
            }

            /// <summary>
            /// Links both directions. When gemelo is -1, only e is cleared.
            /// </summary>
            private void Enlazar(int e, int gemelo) { Opposite[e] = gemelo; if (gemelo >= 0) Opposite[gemelo] = e; }
            /// <summary>
            /// Flips each queued edge opposite the new vertex when the vertex across lies inside
            /// the circumcircle, then queues the two new outer edges. A non-fixed edge always lies
            /// inside a single input triangle, so a flip never crosses an original edge. The loop
            /// is capped at 100000 iterations.
            /// </summary>
            private void Corregir(int vertice, int[] nuevos)
            {
                _pila.Clear();

                foreach (int e in nuevos) _pila.Push(e);

                int vueltas = 0;

                while (_pila.Count > 0 && vueltas++ < 100000)
                {
                    int arista2 = _pila.Pop();
                    int gemelo = Opposite[arista2];

                    if (gemelo < 0 || Fija[arista2]) continue;    // Las fijas forman el contorno exigido: no se giran
                    if (Triangles[Previo(arista2)] != vertice) continue;   // Solo aristas opuestas al punto nuevo

                    int opuestoA = Triangles[arista2];
                    int b = Triangles[Siguiente(arista2)];
                    int c = Triangles[Previo(arista2)];
                    int opuestoB = Triangles[Previo(gemelo)];

                    // Here c is the new vertex and opuestoB is the vertex across the shared edge.
                    if (!Apto(opuestoA, b, c, opuestoB)) continue;
                    // The flip is made only when both new triangles come out counterclockwise,
                    // which means the quadrilateral is convex.
                    if (Orientar(c, opuestoA, opuestoB) <= 1e-14 || Orientar(opuestoB, b, c) <= 1e-14) continue;

                    int origA = arista2 / 3, origB = gemelo / 3;
                    int fuera1 = Siguiente(gemelo), fuera2 = Previo(gemelo), fuera3 = Siguiente(arista2), fuera4 = Previo(arista2);
                    int vecino1 = Opposite[fuera1], vecino2 = Opposite[fuera2], vecino3 = Opposite[fuera3], vecino4 = Opposite[fuera4];
                    bool f1 = Fija[fuera1], f2 = Fija[fuera2], f3 = Fija[fuera3], f4 = Fija[fuera4];
                    int a1 = 3 * origA, a2 = 3 * origB;

                    // Half-edges are reused in place: the first triangle becomes (opuestoA,
                    // opuestoB, c) and the second (opuestoB, b, c), with opuestoB→c as the new
                    // diagonal.
                    Triangles[a1] = opuestoA;
                    Triangles[a1 + 1] = opuestoB;
                    Triangles[a1 + 2] = c;
                    Triangles[a2] = opuestoB;
                    Triangles[a2 + 1] = b;
                    Triangles[a2 + 2] = c;
                    Enlazar(a1, vecino1); Fija[a1] = f1;
                    Enlazar(a1 + 2, vecino4); Fija[a1 + 2] = f4;
                    Enlazar(a2, vecino2); Fija[a2] = f2;
                    Enlazar(a2 + 1, vecino3); Fija[a2 + 1] = f3;
                    Enlazar(a1 + 1, a2 + 2);
                    Fija[a1 + 1] = Fija[a2 + 2] = false;

                    foreach (int e in new[] { a1, a2 }) _pila.Push(e);
                }
            }

            /// <summary>
            /// Circumcircle determinant with d as the origin. For a counterclockwise triangle a, b,
            /// c it is positive when d lies strictly inside the circle.
            /// </summary>
            private bool Apto(int a, int b, int c, int d)
            {
                double dax = Xs[a] - Xs[d], day = Ys[a] - Ys[d], dbx = Xs[b] - Xs[d], dby = Ys[b] - Ys[d], dcx = Xs[c] - Xs[d], dcy = Ys[c] - Ys[d];
                double ca = dax * dax + day * day, cb = dbx * dbx + dby * dby, cc = dcx * dcx + dcy * dcy;
                double determinante = dax * (dby * cc - cb * dcy) - day * (dbx * cc - cb * dcx) + ca * (dbx * dcy - dby * dcx);

                return determinante > 1e-12;
            }
        }
    }
}
