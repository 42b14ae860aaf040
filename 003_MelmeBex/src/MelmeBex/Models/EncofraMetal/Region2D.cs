/*
 * Describes a planar face as loops of points and cuts it into cells for panel layout. Loops enter
 * through Agregar, which cleans them. Normalizar then makes loops that lie inside no other loop
 * counterclockwise and the rest clockwise; Area, Contiene and AreaDentro depend on that order to
 * net holes out. MoverBordeU, MoverBordeV and ExtenderBordeU edit the loops in place to shift or
 * widen the parts lying on a given face line. Celdas sweeps the loops in strips bounded by every
 * vertex coordinate, pairs edge crossings by the even-odd rule into trapezoids, and merges runs of
 * equal rectangles, with Recortar and Limpiar as shared geometry helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.EncofraMetal {

    /// <summary>
    /// Región plana del paño expresada en coordenadas locales (U a lo largo del muro, V vertical),
    /// en metros respecto del origen del muro. Puede ser un polígono simple o un anillo exterior con
    /// huecos; las franjas se generan barriendo en una de las dos direcciones.
    /// </summary>
    public sealed class Region2D
    {
        /// <summary>
        /// Twice this, 2 mm, is the band in which a vertex counts as lying on a face line in
        /// MoverBorde and ExtenderBordeU. It also decides whether a cell's sides are level enough
        /// to be rectangular, and whether two cells line up to merge.
        /// </summary>
        public const double TOL = 0.001;   // 1 mm
        /// <summary>
        /// Smallest gap between two sweep lines that Unicos keeps, and the smallest cell Ancho and
        /// Alto that Celdas returns.
        /// </summary>
        public const double MINIMO = 0.004; // 4 mm

        /// <summary>
        /// Each loop is a closed ring: the last point joins back to the first and is not repeated,
        /// because Limpiar drops a closing duplicate.
        /// </summary>
        public List<List<Point2D>> Bucles { get; } = new List<List<Point2D>>();

        public Region2D() { }

        /// <summary>
        /// Loops are added with whatever orientation they have; call Normalizar before relying on
        /// Area with holes.
        /// </summary>
        public Region2D(IEnumerable<IEnumerable<Point2D>> bucles)
        {
            foreach (var b in bucles) Agregar(b);
        }

        /// <summary>
        /// Counterclockwise when u0 &lt; u1 and v0 &lt; v1. Reversed corners give a clockwise loop
        /// and a negative Area.
        /// </summary>
        public static Region2D Rectangulo(double u0, double v0, double u1, double v1)
        {
            return new Region2D(new[]
            {
                new[] { new Point2D(u0, v0), new Point2D(u1, v0), new Point2D(u1, v1), new Point2D(u0, v1) }
            });
        }

        public void Agregar(IEnumerable<Point2D> bucle)
        {
            var limpio = Limpiar(bucle.ToList());
            // Loops left with fewer than three distinct, non-collinear points after cleaning are
            // dropped silently.
            if (limpio.Count < 3) return;
            Bucles.Add(limpio);
        }

        /// <summary>
        /// Anything below 1e-8 m² counts as empty. Area adds signed loop areas, so holes reduce it
        /// only after Normalizar has made them clockwise.
        /// </summary>
        public bool Vacia => Bucles.Count == 0 || Math.Abs(Area) < 1e-8;

        public double Area => Bucles.Sum(AreaConSigno);

        /// <summary>
        /// With no loops these throw, as LINQ Min and Max do on an empty sequence, so check Vacia
        /// first.
        /// </summary>
        public double UMin => Bucles.SelectMany(b => b).Min(p => p.X);
        public double UMax => Bucles.SelectMany(b => b).Max(p => p.X);
        public double VMin => Bucles.SelectMany(b => b).Min(p => p.Y);
        public double VMax => Bucles.SelectMany(b => b).Max(p => p.Y);

        /// <summary>
        /// Área con signo (positiva en sentido antihorario) de un bucle de puntos.
        /// </summary>
        public static double AreaConSigno(IReadOnlyList<Point2D> b)
        {
            double total = 0.0;
            for (int i = 0; i < b.Count; i++)
            {
                var a = b[i];
                var q = b[(i + 1) % b.Count];
                // Shoelace term. For the square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and
                // 0, so the result is 2/2 = 1.
                total += a.X * q.Y - q.X * a.Y;
            }
            return total / 2.0;
        }

        /// <summary>
        /// Orienta los bucles. El de mayor área se toma como el exterior y debe ir antihorario; el resto
        /// son huecos y van en sentido contrario, para poder decidir qué trozo de fondo pinta cada
        /// franja aplicando simplemente la regla de paridad.
        /// </summary>
        public void Normalizar()
        {
            // Largest first, so every outer loop is already in exteriores before any loop inside
            // it is tested.
            var ordenados = Bucles.OrderByDescending(b => Math.Abs(AreaConSigno(b))).ToList();
            Bucles.Clear();
            var exteriores = new List<List<Point2D>>();

            foreach (var b in ordenados)
            {
                // A loop counts as a hole when a sample interior point from Centro lies in an
                // outer loop already seen. A loop inside a hole is therefore also treated as a
                // hole, not as a new outer island.
                var dentro = exteriores.Any(k => Dentro(k, Centro(b)));
                bool antihorario = AreaConSigno(b) > 0;
                var nuevo = new List<Point2D>(b);
                // Reverses an outer loop that runs clockwise, or a hole that runs
                // counterclockwise.
                if (dentro == antihorario) nuevo.Reverse();
                // Only outer loops are kept for the containment test of later loops.
                if (!dentro) exteriores.Add(nuevo);
                Bucles.Add(nuevo);
            }
        }

        /// <summary>
        /// Un punto robusto en el interior del bucle, probando el centroide del triángulo de cada
        /// vértice convexo (no siempre es el centroide del polígono, que en un anillo con hueco puede
        /// estar en el hueco).
        /// </summary>
        static Point2D Centro(IReadOnlyList<Point2D> b)
        {
            for (int i = 0; i < b.Count; i++)
            {
                var a = b[(i + b.Count - 1) % b.Count];
                var q = b[i];
                var s = b[(i + 1) % b.Count];
                // Cross product of the two edges meeting at q. It has the sign of the loop's
                // orientation at a convex vertex, so multiplying by orden selects convex corners
                // whichever way the loop runs.
                double cruz = (q.X - a.X) * (s.Y - q.Y) - (q.Y - a.Y) * (s.X - q.X);
                double orden = Math.Sign(AreaConSigno(b));
                if (cruz * orden > 1e-12)
                {
                    var p = new Point2D((a.X + q.X + s.X) / 3.0, (a.Y + q.Y + s.Y) / 3.0);
                    // The triangle at a convex corner can still overlap another part of the loop,
                    // so the candidate point is tested before it is used.
                    if (Dentro(b, p)) return p;
                }
            }
            // Vertex average as the last resort; it is not tested, and can fall outside a
            // non-convex loop.
            return new Point2D(b.Average(x => x.X), b.Average(x => x.Y));
        }

        /// <summary>
        /// Regla par-impar (ray casting) sobre un bucle.
        /// </summary>
        public static bool Dentro(IReadOnlyList<Point2D> b, Point2D p)
        {
            bool dentro = false;
            for (int i = 0, j = b.Count - 1; i < b.Count; j = i++)
            {
                // Counts crossings of a ray from p toward +X. The first test skips horizontal
                // edges, so the denominator is never zero, and it counts a vertex exactly at p's
                // height only once.
                if ((b[i].Y > p.Y) != (b[j].Y > p.Y) &&
                    p.X < (b[j].X - b[i].X) * (p.Y - b[i].Y) / (b[j].Y - b[i].Y) + b[i].X)
                    dentro = !dentro;
            }
            return dentro;
        }

        public bool Contiene(Point2D p)
        {
            // A point inside the outer loop and inside one hole lies in two loops, so an even
            // count means outside. This depends only on the number of loops, not on their
            // orientation.
            int cuantos = 0;
            foreach (var b in Bucles)
                if (Dentro(b, p)) cuantos++;
            return cuantos % 2 == 1;
        }

        public Region2D Copia()
        {
            // Builds new point lists, so changing the copy's lists leaves this region unchanged.
            // Each loop is cleaned again through Agregar.
            return new Region2D(Bucles.Select(b => b.ToList()));
        }

        public double AreaDentro(IReadOnlyList<Point2D> convexo)
        {
            var c = convexo.ToList();
            // Recortar needs a counterclockwise clip polygon.
            if (AreaConSigno(c) < 0) c.Reverse();
            double total = 0.0;
            foreach (var b in Bucles)
            {
                // Each loop is clipped on its own. A clockwise hole keeps its order through
                // clipping, so its negative area subtracts from the outer loop's area.
                var r = Recortar(b, c);
                if (r.Count < 3) continue;
                total += AreaConSigno(r);
            }
            // Clamped so that rounding with holes never returns a negative area.
            return Math.Max(0.0, total);
        }

        // ===================================================================
        //  Ajuste del borde perimetral a una cara
        // ===================================================================

        /// <summary>
        /// Traslada por <paramref name="delta"/> en perpendicular todos los vértices que ya están
        /// apoyados sobre el tramo de cara (mismo U dentro de la tolerancia). Deja lo que no
        /// toca la cara sin mover.
        /// </summary>
        public void MoverBordeU(double u, double delta)
        {
            // Acts on every loop, holes included, and on single vertices. An edge with only one
            // end on the line therefore becomes slanted.
            foreach (var b in Bucles)
            {
                for (int i = 0; i < b.Count; i++)
                    if (Math.Abs(b[i].X - u) < 2.0 * TOL)
                        b[i] = new Point2D(b[i].X + delta, b[i].Y);
            }
        }

        /// <summary>Igual que <see cref="MoverBordeU"/>, pero para un tramo horizontal de cara.</summary>
        public void MoverBordeV(double v, double delta)
        {
            foreach (var b in Bucles)
            {
                for (int i = 0; i < b.Count; i++)
                    if (Math.Abs(b[i].Y - v) < 2.0 * TOL)
                        b[i] = new Point2D(b[i].X, b[i].Y + delta);
            }
        }

        /// <summary>
        /// Extiende el perímetro del bucle exterior a través de una cara vertical. Solo se miran los
        /// bucles antihorarios, para que un hueco del paño no se modifique. El lado apoyado sobre dicha
        /// cara (mismo U dentro de la tolerancia, solapado con <c>[v0, v1]</c>) y recorrido en el
        /// sentido de <paramref name="delta"/> se vuelve tres lados: hacia fuera de la cara una
        /// distancia <paramref name="delta"/>, a lo largo del solape y de vuelta a la cara.
        /// </summary>
        public void ExtenderBordeU(double u, double v0, double v1, double delta)
        {
            // Nothing happens for a shift under 1e-6 m or an overlap range under 1 cm.
            if (Math.Abs(delta) < 1e-6 || (v1 - v0) < 10.0 * TOL) return;
            for (int bi = 0; bi < Bucles.Count; bi++)
            {
                var b = Bucles[bi];
                // Clockwise loops, which are the holes after Normalizar, are skipped.
                if (AreaConSigno(b) <= 0) continue;
                var r = new List<Point2D>();
                for (int i = 0; i < b.Count; i++)
                {
                    var a = b[i];
                    var q = b[(i + 1) % b.Count];
                    r.Add(a);
                    if (Math.Abs(a.X - u) > 2.0 * TOL || Math.Abs(q.X - u) > 2.0 * TOL) continue;
                    double d = q.Y - a.Y;
                    // In a counterclockwise loop, an edge going up in V is a right-hand boundary
                    // and one going down is a left-hand boundary. Requiring matching signs means
                    // the notch is always pushed outward.
                    if (Math.Abs(d) < 1e-6 || Math.Sign(d) != Math.Sign(delta)) continue;
                    // ta..tb is the part of the edge inside [v0, v1]. For example, edge
                    // (5,0)→(5,3) with v0=1, v1=2 and delta=0.2 gives ta=1 and tb=2, and inserts
                    // (5,1),(5.2,1),(5.2,2),(5,2) before (5,3).
                    double ta = Math.Max(Math.Min(a.Y, q.Y), v0);
                    double tb = Math.Min(Math.Max(a.Y, q.Y), v1);
                    if (tb - ta < 10.0 * TOL) continue;
                    // pa and pb follow the edge's direction, so the inserted points keep the
                    // loop's order.
                    double pa = d > 0 ? ta : tb;
                    double pb = d > 0 ? tb : ta;
                    r.Add(new Point2D(a.X, pa));
                    r.Add(new Point2D(a.X + delta, pa));
                    r.Add(new Point2D(a.X + delta, pb));
                    r.Add(new Point2D(a.X, pb));
                }
                // Limpiar removes the duplicate point created when the overlap reaches an end of
                // the edge.
                Bucles[bi] = Limpiar(r);
            }
        }

        // ===================================================================
        //  Generación de franjas
        // ===================================================================

        /// <summary>
        /// Recorre la región en franjas horizontales (<paramref name="franjasEnU"/>, que es el caso de
        /// un muro: las filas van en horizontal, a lo largo del muro) o en verticales (para
        /// plataformas y columnas).
        /// </summary>
        public List<Celda> Celdas(bool franjasEnU)
        {
            var celdas = new List<Celda>();
            if (Vacia) return celdas;

            // Se trabaja siempre con "x" en la dirección de barrido e "y" en la transversal;
            // así el algoritmo de franjas es el mismo y cada punto vuelve a su sentido al final.
            Func<Point2D, (double, double)> aU = franjasEnU
                ? (Func<Point2D, (double, double)>)(p => (p.X, p.Y))
                : (p => (p.Y, p.X));
            Func<double, double, Point2D> aP = franjasEnU ? (Func<double, double, Point2D>)((a, b) => new Point2D(a, b)) : (a, b) => new Point2D(b, a);

            // Aristas no paralelas a las franjas de todos los bucles, referidas a esa dirección.
            var aristas = new List<(double ax, double ay, double bx, double by)>();
            var todosU = new List<double>();
            foreach (var b in Bucles)
            {
                for (int i = 0; i < b.Count; i++)
                {
                    var (ax, ay) = aU(b[i]);
                    var (bx, by) = aU(b[(i + 1) % b.Count]);
                    todosU.Add(ax);
                    if (Math.Abs(bx - ax) < 1e-9) continue; // borde paralelo a las franjas, no las corta
                    // Each edge is stored with its smaller sweep coordinate first, so the span
                    // test below can read ax <= um < bx.
                    aristas.Add(ax < bx ? (ax, ay, bx, by) : (bx, by, ax, ay));
                }
            }

            // Every vertex coordinate along the sweep becomes a strip boundary. Apart from
            // vertices merged within MINIMO, no edge bends inside a strip, so each span between
            // two crossings is a trapezoid.
            var franjas = Unicos(todosU, MINIMO);
            // Se calculan todas las franjas antes de nada para poder fusionar un nivel entero con el
            // siguiente cuando el anterior acaba siendo rectangular.
            var niveles = new List<List<Celda>>();

            for (int k = 0; k + 1 < franjas.Count; k++)
            {
                double u0 = franjas[k];
                double u1 = franjas[k + 1];
                if (u1 - u0 < 1e-6)
                {
                    // Franja degenerada entre dos bordes coincidentes: no pinta nada, solo separa
                    // niveles a la hora de fusionar.
                    niveles.Add(new List<Celda>());
                    continue;
                }
                double um = (u0 + u1) / 2.0;

                var cruces = new List<(double ux, double va, double vb)>();
                foreach (var a in aristas)
                {
                    // Only edges spanning the strip's midpoint cross it. Testing at um instead of
                    // at the boundaries skips edges that merely touch u0 or u1.
                    if (!(a.ax <= um && um < a.bx)) continue;
                    double Interpolar(double x) => a.ay + (a.by - a.ay) * (x - a.ax) / (a.bx - a.ax);
                    // The crossing height at the middle orders the edges; the heights at u0 and u1
                    // give the trapezoid's corners.
                    cruces.Add((Interpolar(um), Interpolar(u0), Interpolar(u1)));
                }
                cruces.Sort((x, y) => x.ux.CompareTo(y.ux));

                var celdasNivel = new List<Celda>();
                // Sorted crossings pair up as enter/leave by the even-odd rule: (0,1), (2,3) and
                // so on. With franjasEnU, an outer 0..6 by 0..3 and a hole 2..4 by 1..2, the strip
                // 2..4 has crossings at 0, 1, 2 and 3, and yields cells spanning V 0..1 and 2..3.
                for (int t = 0; t + 1 < cruces.Count; t += 2)
                {
                    var a = cruces[t];
                    var b = cruces[t + 1];
                    if (b.ux - a.ux < 1e-6) continue;

                    // Rectangular when both bounding edges keep the same height across the strip,
                    // within 1 mm.
                    bool rect = Math.Abs(a.va - a.vb) < TOL && Math.Abs(b.va - b.vb) < TOL;
                    var contorno = new List<Point2D>
                    {
                        aP(u0, a.va),
                        aP(u1, a.vb),
                        aP(u1, b.vb),
                        aP(u0, b.va)
                    };
                    // Cells are always stored counterclockwise, whichever sweep direction was
                    // used.
                    if (AreaConSigno(contorno) < 0) contorno.Reverse();

                    var c = new Celda { Contorno = contorno, Rectangular = rect };
                    // Rectangular cells are snapped to their bounding box here, so a slant of up
                    // to 1 mm disappears.
                    Encuadrar(c);
                    celdasNivel.Add(c);
                }
                niveles.Add(celdasNivel);
            }

            // Se fusiona el nivel anterior (los ya emitidos) con el actual cuando las dos celdas solo
            // se diferencian en su longitud a lo largo de las franjas y ambas son rectangulares.
            var anteriores = new List<Celda>();
            // Each rectangular cell of the current level either extends a matching open cell from
            // the previous level or starts a new one. Open cells that found no continuation are
            // emitted before moving on, so an empty level closes all of them. In the hole example
            // the four cells stay separate because their V ranges differ.
            foreach (var actual in niveles)
            {
                var cerrados = new List<Celda>();
                foreach (var c in actual)
                {
                    Celda hermana = null;
                    if (c.Rectangular)
                    {
                        hermana = anteriores.FirstOrDefault(p => p.Rectangular && Mismo(p, c, franjasEnU));
                    }
                    if (hermana != null)
                    {
                        Extender(hermana, c, franjasEnU);
                        // Removed so that a second cell of the same level cannot extend the same
                        // cell.
                        anteriores.Remove(hermana);
                        cerrados.Add(hermana);
                    }
                    else
                    {
                        cerrados.Add(c);
                    }
                }
                celdas.AddRange(anteriores);
                anteriores = cerrados;
            }
            celdas.AddRange(anteriores);

            return celdas.Where(c => c.Ancho > MINIMO && c.Alto > MINIMO).ToList();
        }

        static bool Mismo(Celda a, Celda b, bool franjasEnU)
        {
            // True when the cells share their cross range within 1 mm and the earlier one ends
            // where the later one begins along the sweep.
            return franjasEnU
                ? Math.Abs(a.MinV - b.MinV) < TOL && Math.Abs(a.MaxV - b.MaxV) < TOL && Math.Abs(a.MaxU - b.MinU) < TOL
                : Math.Abs(a.MinU - b.MinU) < TOL && Math.Abs(a.MaxU - b.MaxU) < TOL && Math.Abs(a.MaxV - b.MinV) < TOL;
        }

        static void Extender(Celda a, Celda b, bool franjasEnU)
        {
            if (franjasEnU) a.MaxU = b.MaxU; else a.MaxV = b.MaxV;
            // Rebuilds the rectangle from the new bounds; this is valid because only rectangular
            // cells reach this point.
            a.Contorno = new List<Point2D> { new Point2D(a.MinU, a.MinV), new Point2D(a.MaxU, a.MinV), new Point2D(a.MaxU, a.MaxV), new Point2D(a.MinU, a.MaxV) };
        }

        static void Encuadrar(Celda c)
        {
            c.MinU = c.Contorno.Min(p => p.X);
            c.MaxU = c.Contorno.Max(p => p.X);
            c.MinV = c.Contorno.Min(p => p.Y);
            c.MaxV = c.Contorno.Max(p => p.Y);
            if (c.Rectangular)
                c.Contorno = new List<Point2D> { new Point2D(c.MinU, c.MinV), new Point2D(c.MaxU, c.MinV), new Point2D(c.MaxU, c.MaxV), new Point2D(c.MinU, c.MaxV) };
        }

        static List<double> Unicos(List<double> valores, double tolerancia)
        {
            var ord = valores.OrderBy(x => x).ToList();
            var r = new List<double>();
            foreach (var v in ord)
            {
                // Compares with the last value kept, not the last value seen. With tolerance
                // 0.004, the values 0, 0.003 and 0.006 keep 0 and 0.006.
                if (r.Count == 0 || v - r[r.Count - 1] > tolerancia) r.Add(v);
            }
            return r;
        }

        // ===================================================================
        //  Geometría
        // ===================================================================

        static List<Point2D> Limpiar(List<Point2D> puntos)
        {
            var r = new List<Point2D>();
            foreach (var p in puntos)
            {
                // Drops points within 1e-5 m of the previous kept point.
                if (r.Count == 0 || Dist(r[r.Count - 1], p) > 1e-5) r.Add(p);
            }
            // Drops a closing point that repeats the first one.
            if (r.Count > 1 && Dist(r[0], r[r.Count - 1]) <= 1e-5) r.RemoveAt(r.Count - 1);

            // Elimina vértices casi alineados, que solo añaden ruido y cruces espurios.
            int i = 0;
            // Stops at three points, so a degenerate triangle is never reduced further here.
            while (i < r.Count && r.Count > 3)
            {
                var a = r[(i + r.Count - 1) % r.Count];
                var b = r[i];
                var s = r[(i + 1) % r.Count];
                double cruz = (b.X - a.X) * (s.Y - b.Y) - (b.Y - a.Y) * (s.X - b.X);
                // Near-zero cross product relative to the span a–s. This removes a vertex on a
                // straight run, and also one where the path folds straight back on itself.
                if (Math.Abs(cruz) < 1e-9 * Math.Max(1.0, Dist(a, s)))
                    r.RemoveAt(i);
                else
                    i++;
            }
            return r;
        }

        static double Dist(Point2D a, Point2D b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Recorta un polígono (no necesariamente rectangular) con un convexo que debe venir en sentido
        /// antihorario. Algoritmo clásico de Sutherland-Hodgman.
        /// </summary>
        public static List<Point2D> Recortar(IReadOnlyList<Point2D> sujeto, IReadOnlyList<Point2D> convexo)
        {
            var salida = sujeto.ToList();
            // Clips against one convex edge at a time, and stops early once nothing is left.
            for (int i = 0; i < convexo.Count && salida.Count > 0; i++)
            {
                var a = convexo[i];
                var b = convexo[(i + 1) % convexo.Count];
                var entrada = salida;
                salida = new List<Point2D>();
                for (int k = 0; k < entrada.Count; k++)
                {
                    var p = entrada[k];
                    var q = entrada[(k + 1) % entrada.Count];
                    double dp = Lado(a, b, p);
                    double dq = Lado(a, b, q);
                    // Points within 1e-9 of the clip line count as inside, so points lying on it
                    // are kept.
                    bool dentroP = dp >= -1e-9;
                    bool dentroQ = dq >= -1e-9;
                    if (dentroP) salida.Add(p);
                    if (dentroP != dentroQ)
                    {
                        // dp and dq lie on opposite sides, so dp − dq is never zero. For example,
                        // dp=2 and dq=−1 give t=2/3 along p→q.
                        double t = dp / (dp - dq);
                        salida.Add(new Point2D(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                    }
                }
            }
            return Limpiar(salida);
        }

        static double Lado(Point2D a, Point2D b, Point2D p)
        {
            // Twice the signed area of a, b, p: positive when p lies left of a→b, which for a
            // counterclockwise clip polygon means inside.
            return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        }
    }
}
