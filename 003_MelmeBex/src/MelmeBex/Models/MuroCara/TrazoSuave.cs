/*
 * Turns a closed polygon of PuntoUV vertices, some flagged Suave, into a list of TramoSuave
 * pieces, and provides operations on such lists. Tramos walks from one non-smooth vertex to the
 * next. Each smooth run goes to Elipse, which tries a circle or a least-squares conic through
 * Conica, Resolver and BaseConica. When that fails, the run becomes a Hermite curve whose end
 * tangents come from Tangentes and Extremo. EnArcos rebuilds those curves as chains of circular
 * arcs through Biarco and ArcoTangente, testing the fit with Distancia, while Muestrear and
 * MuestrearCurva turn any piece list back into a point ring that Area measures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.PatronMuro;

namespace MelmeBex.Models.MuroCara
{
    /// <summary>
    /// Reconstruye el trazo de un muro a partir de su poligono, en el que los vertices marcados como
    /// suaves forman curvas. Las corridas suaves se ajustan a arcos de elipse y, si no caben, a curvas
    /// de Hermite; las aristas entre vertices no suaves quedan rectas. Tambien convierte los tramos a
    /// biarcos, los muestrea en poligono y mide su area.
    /// </summary>
    public static class TrazoSuave
    {
        /// <summary>Tolerancia relativa del ajuste conico (residuo maximo relativo al tamano de la curva).</summary>
        private const double ToleranciaRelativa = 1e-6;

        /// <summary>Maxima relacion de semiejes tolerada: acota los arcos degenerados.</summary>
        private const double ProporcionMaxima  = 1000d;

        /// <summary>Pasos entre nodos al muestrear un tramo curvo en poligono.</summary>
        private const int    PasosPorCurva     = 8;

        /// <summary>
        /// Tramos parametrizados del poligono, leidos a partir del PRIMER vertice no suave. Cada corrida
        /// de vertices suaves entre dos vertices no suaves se ajusta como arco o curva; dos vertices no
        /// suaves seguidos dan una recta. Sin ningun vertice no suave el contorno es una curva cerrada.
        /// </summary>
        public static List<TramoSuave> Tramos(IReadOnlyList<PuntoUV> poligono)
        {
            var salida = new List<TramoSuave>();
            // A null polygon, or one with fewer than three vertices, gives an empty list rather
            // than an error, since three vertices are the fewest that enclose an area.
            int n = poligono != null ? poligono.Count : 0;
            if (n < 3) return salida;

            // The walk starts at a non-smooth vertex so that every run it collects has a hard
            // corner at both ends. arranque stays -1 only when every vertex is smooth.
            int arranque = -1;
            for (int i = 0; i < n; i++) if (!poligono[i].Suave) { arranque = i; break; }

            if (arranque < 0) { Cerrado(poligono, salida); return salida; }

            // origen always holds a non-smooth vertex and each pass jumps it to the next one. The
            // do-while therefore visits every run once and stops when it returns to arranque.
            int origen = arranque;
            do
            {
                int fin = (origen + 1) % n;
                var corrida = new List<PuntoUV> { poligono[origen] };

                // Corrida suave hasta el siguiente vertice no suave, incluidos ambos extremos.
                while (poligono[fin].Suave) { corrida.Add(poligono[fin]); fin = (fin + 1) % n; }
                corrida.Add(poligono[fin]);

                // Two entries mean two adjacent non-smooth vertices with nothing between them,
                // which always gives a straight edge.
                if (corrida.Count == 2) salida.Add(Recta(corrida[0], corrida[1]));
                else if (fin == origen)
                {
                    // La corrida recorre todo el contorno: se divide en dos por su nodo de indice medio,
                    // con la tangente central como union entre ambas mitades.
                    int k = corrida.Count / 2;
                    // Reached only when arranque is the sole non-smooth vertex, so the run holds
                    // all n vertices plus arranque again. For n = 3 the run is p0,p1,p2,p0, k = 2
                    // and the join tangent is p0 - p1. The half p0,p1,p2 is fitted, while p2,p0
                    // has two points and becomes a line in Abierto.
                    var union = Central(corrida, k);
                    Abierto(corrida.GetRange(0, k + 1), null, union, salida);
                    Abierto(corrida.GetRange(k, corrida.Count - k), union, null, salida);
                }
                else
                {
                    Abierto(corrida, null, null, salida);
                }

                origen = fin;
            }
            while (origen != arranque);

            return salida;
        }

        /// <summary>True si alguno de los tramos (muro o hueco) tiene una curva real (elipse o suave).</summary>
        public static bool TieneCurvas(IReadOnlyList<TramoSuave> tramos)
        {
            // Anything other than Recta counts, so the circular arcs EnArcos emits with Tipo
            // Elipse also report true.
            foreach (var t in tramos)
                if (t.Tipo != TipoTramo.Recta) return true;
            return false;
        }

        /// <summary>
        /// Reemplaza cada tramo suave (Hermite) por una cadena de BIARCOS tangentes. Desde cada nodo se
        /// busca el nodo mas lejano cuyo biarco pasa a menos de <paramref name="tolerancia"/> de todos
        /// los nodos intermedios; si ninguno vale, se usa el biarco hasta el nodo vecino. Las rectas y
        /// las elipses se devuelven sin cambios.
        /// </summary>
        public static List<TramoSuave> EnArcos(IReadOnlyList<TramoSuave> tramos, double tolerancia = 0)
        {
            // Only Curva pieces change. Each is replaced from left to right by the biarcs the
            // greedy search below finds, and the output keeps the input order.
            var salida = new List<TramoSuave>(tramos.Count);
            foreach (var t in tramos)
            {
                if (t.Tipo != TipoTramo.Curva) { salida.Add(t); continue; }

                var puntos     = t.Puntos;
                // These are the same node tangents MuestrearCurva uses, so the arcs leave each
                // node in the sampled Hermite curve's direction.
                var tangentes  = Tangentes(t);
                int ultimo     = puntos.Count - 1;
                for (int i = 0, j; i < ultimo; i = j)
                {
                    var real = new List<TramoSuave>(2);
                    // Tries the farthest node first and steps back towards i. With the default
                    // tolerance of 0, only a biarc passing exactly through every intermediate node
                    // is accepted.
                    for (j = ultimo; j > i + 1; j--)
                    {
                        real.Clear();
                        Biarco(puntos[i], tangentes[i], puntos[j], tangentes[j], real);

                        // El biarco de i a j solo vale si pasa cerca de cada nodo intermedio.
                        bool vale = true;
                        // Each node is measured against the nearer of the biarc's pieces, and the
                        // loop stops at the first node that misses.
                        for (int k = i + 1; k < j && vale; k++)
                            vale = real.Min(a => Distancia(a, puntos[k])) <= tolerancia;
                        if (vale) break;
                    }
                    // Sin tramo largo valido queda el biarco hasta el nodo vecino.
                    if (j == i + 1) { real.Clear(); Biarco(puntos[i], tangentes[i], puntos[j], tangentes[j], real); }
                    // When the inner loop runs out, j equals i + 1 and the outer loop resumes
                    // there, so i always advances and every node span is covered once.
                    salida.AddRange(real);
                }
            }
            return salida;
        }

        /// <summary>
        /// Distancia de un punto a un tramo recto o de arco circular; fuera del segmento degenerado o
        /// del arco, la distancia al extremo mas cercano.
        /// </summary>
        private static double Distancia(TramoSuave t, PuntoUV p)
        {
            // Handles the two shapes Biarco emits: segments, and ArcoTangente circles whose EjeP
            // and EjeQ are perpendicular and of equal length.
            if (t.Tipo == TipoTramo.Recta)
            {
                var a = t.Puntos[0]; var b = t.Puntos[t.Puntos.Count - 1];
                double dx = b.U - a.U; double dy = b.V - a.V;
                double l2 = dx * dx + dy * dy;
                if (l2 < 1e-24) return DistanciaExtremos(p, t);
                // k is the projection parameter clamped to [0,1], so points past either end
                // measure to that end. For a = (0,0), b = (2,0) and p = (3,1), k clamps from 1.5
                // to 1 and the distance is √2, measured to b.
                double k = Math.Max(0, Math.Min(1, ((p.U - a.U) * dx + (p.V - a.V) * dy) / l2));
                return Hipot(a.U + k * dx - p.U, a.V + k * dy - p.V);
            }
            // aa is the radius. Dividing by its square gives cosine and sine scaled by the same
            // factor, which is enough for Atan2 to recover the arc parameter, including the sign
            // flip of a clockwise EjeQ.
            double aa = Hipot(t.EjeP.U, t.EjeP.V);
            double dd = p.U - t.Centro.U; double ee = p.V - t.Centro.V;
            double uu = (dd * t.EjeP.U + ee * t.EjeP.V) / (aa * aa);
            double vv = (dd * t.EjeQ.U + ee * t.EjeQ.V) / (aa * aa);
            // The loops move th into [Desde, Desde + 2π], so that one comparison with Hasta tells
            // whether the point's direction lies inside the swept arc.
            double th = Math.Atan2(vv, uu);
            while (th < t.Desde) th += 2 * Math.PI;
            while (th > t.Desde + 2 * Math.PI) th -= 2 * Math.PI;
            // Inside the arc the radial gap is the distance. Outside it, the distance is to the
            // nearer of the piece's Inicio and Fin.
            return th <= t.Hasta ? Math.Abs(Hipot(dd, ee) - aa) : DistanciaExtremos(p, t);
        }

        private static double Hipot(double a, double b) => Math.Sqrt(a * a + b * b);

        /// <summary>
        /// Discretiza los tramos en un poligono cerrado: cada tramo aporta su punto inicial y no el
        /// final. Las rectas dan solo ese punto; las elipses, un punto cada 7,5 grados y al menos
        /// <paramref name="pasosPorCurva"/>; las curvas suaves, <paramref name="pasosPorCurva"/> puntos
        /// por vano entre nodos.
        /// </summary>
        public static List<PuntoUV> Muestrear(IReadOnlyList<TramoSuave> tramos, int pasosPorCurva = PasosPorCurva)
        {
            var salida = new List<PuntoUV>();
            int pasos  = Math.Max(1, pasosPorCurva);
            foreach (var t in tramos)
            {
                switch (t.Tipo)
                {
                    case TipoTramo.Elipse:
                    {
                        // π/24 is 7.5 degrees, so a half-turn piece gives n = 24, which Area's 48
                        // raises to 48. Points are placed at even parameter steps from Desde up
                        // to, but not including, Hasta.
                        double paso = Math.PI / 24; int n = (int)Math.Ceiling((t.Hasta - t.Desde) / paso);
                        n = Math.Max(pasos, n);
                        for (int i = 0; i < n; i++) salida.Add(t.EnElipse(t.Desde + (t.Hasta - t.Desde) * i / n));
                        break;
                    }
                    case TipoTramo.Curva: MuestrearCurva(t, pasos, salida); break;
                    // A straight piece adds only its start. Its end comes in as the next piece's
                    // start, which keeps repeated points out of the ring when consecutive pieces
                    // share ends.
                    default:    salida.Add(t.Puntos[0]); break;
                }
            }
            return salida;
        }

        /// <summary>Area del trazo por la formula de la poligonal (shoelace), sobre la muestra fina.</summary>
        public static double Area(IReadOnlyList<TramoSuave> tramos)
        {
            // Sampling at 48 instead of the default 8 shrinks the area lost on the chords of
            // curved pieces, while straight pieces add only their exact corners.
            var p = Muestrear(tramos, 48);
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                // Each term is the cross product of consecutive points, and the wrap index closes
                // the ring. An empty list skips the loop, and the absolute value below makes the
                // sign of the winding irrelevant.
                s += a.U * b.V - b.U * a.V;
            }
            return Math.Abs(s) / 2;
        }

        private static TramoSuave Recta(PuntoUV a, PuntoUV b)
            => new TramoSuave { Tipo = TipoTramo.Recta, Puntos = new[] { a, b } };

        /// <summary>
        /// Corrida abierta: con menos de tres puntos, segmento recto de extremo a extremo; si no, arco
        /// eliptico si la elipse ajusta los puntos y, en otro caso, curva suave con las tangentes dadas
        /// en sus extremos.
        /// </summary>
        private static void Abierto(List<PuntoUV> corrida, PuntoUV? tInicio, PuntoUV? tFin, List<TramoSuave> salida)
        {
            // From Tramos this happens for the two-point second half of a split run, such as p2,p0
            // when n is 3.
            if (corrida.Count < 3) { salida.Add(Recta(corrida[0], corrida[corrida.Count - 1])); return; }
            // tInicio and tFin matter only when this fit fails, because an accepted ellipse arc
            // does not use them.
            var elipse = Elipse(corrida, false);
            if (elipse != null) salida.Add(elipse);
            else salida.Add(new TramoSuave { Tipo = TipoTramo.Curva, Puntos = corrida, TangenteInicio = tInicio, TangenteFin = tFin });
        }

        /// <summary>
        /// Contorno cerrado sin vertices no suaves: si una elipse lo ajusta, se parte en dos medias
        /// vueltas; si no, en dos curvas suaves unidas en el vertice de indice medio y en el arranque.
        /// </summary>
        private static void Cerrado(IReadOnlyList<PuntoUV> poligono, List<TramoSuave> salida)
        {
            int n = poligono.Count;
            var puntos = new List<PuntoUV>(poligono);
            var elipse = Elipse(puntos, true);
            if (elipse != null)
            {
                // The split is half a turn past the first point's angle, so each half spans π.
                double desde = elipse.Desde + Math.PI;
                salida.Add(Partir(elipse, elipse.Desde, desde));
                salida.Add(Partir(elipse, desde, elipse.Desde + 2 * Math.PI));
                return;
            }
            // Without a fit, the ring is cut at index 0 and at index n/2. For n = 4 the halves are
            // p0,p1,p2 and p2,p3,p0, with tangents p1 - p3 at p0 and p3 - p1 at p2.
            int mitad    = n / 2;
            // Central differences taken across each cut give both curves the same vector at a
            // join, which keeps the direction continuous there.
            var tDesde   = Resta(poligono[1], poligono[n - 1]);
            var tMitad   = Resta(poligono[mitad + 1], poligono[mitad - 1]);
            var primera  = puntos.GetRange(0, mitad + 1);
            var segunda  = puntos.GetRange(mitad, n - mitad) ; segunda.Add(poligono[0]);
            salida.Add(new TramoSuave { Tipo = TipoTramo.Curva, Puntos = primera, TangenteInicio = tDesde, TangenteFin = tMitad });
            salida.Add(new TramoSuave { Tipo = TipoTramo.Curva, Puntos = segunda, TangenteInicio = tMitad, TangenteFin = tDesde });
        }

        /// <summary>Parte de una elipse entre dos angulos parametricos, con sus puntos extremos.</summary>
        private static TramoSuave Partir(TramoSuave e, double desde, double hasta)
            => new TramoSuave
            {
                Tipo = TipoTramo.Elipse, Centro = e.Centro, EjeP = e.EjeP, EjeQ = e.EjeQ,
                Desde = desde, Hasta = hasta, Puntos = new[] { e.EnElipse(desde), e.EnElipse(hasta) }
            };

        /// <summary>
        /// The difference is not halved. Its callers pass it on as a given end tangent, whose
        /// length Extremo replaces.
        /// </summary>
        private static PuntoUV Central(List<PuntoUV> puntos, int i) => Resta(puntos[i + 1], puntos[i - 1]);

        private static PuntoUV Resta(PuntoUV a, PuntoUV b) => new PuntoUV(a.U - b.U, a.V - b.V);

        /// <summary>
        /// Ajusta una elipse a la corrida: conica por minimos cuadrados con cinco puntos o mas, circulo
        /// por tres de sus puntos con menos. Devuelve el arco solo si todos los puntos caen sobre la
        /// elipse dentro de la tolerancia y la recorren en un unico sentido; null en otro caso.
        /// </summary>
        private static TramoSuave? Elipse(List<PuntoUV> puntos, bool cerrada)
        {
            // At least three points are needed, and the bounding box below also rejects runs whose
            // points all coincide.
            int n = puntos.Count;
            if (n < 3) return null;

            // Envolvente: tamano y resolucion del trazo. Sin ella la tolerancia relativa y el corte por
            // proporcion valen para un circulo de una unidad igual que para uno de 50.
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (var p in puntos)
            {
                minU = Math.Min(minU, p.U); maxU = Math.Max(maxU, p.U);
                minV = Math.Min(minV, p.V); maxV = Math.Max(maxV, p.V);
            }
            double tamano = Math.Max(maxU - minU, maxV - minV);
            if (tamano < 1e-12) return null;

            // Con tres o cuatro puntos no hay rango para los cinco coeficientes: el circulo es el unico ajuste que cabe.
            if (n < 5)
            {
                // For three points this circle passes through all of them. For four it uses
                // indices 0, 2 and 3, and BaseConica then tests the unused point against it.
                if (!Circulo(puntos[0], puntos[n / 2], puntos[n - 1], out var c, out var radio))
                    return null;
                return BaseConica(puntos, cerrada, c, tamano, new PuntoUV(radio, 0), new PuntoUV(0, radio));
            }

            if (!Conica(puntos, out var centro, out var ejeP, out var ejeQ))
                return null;
            return BaseConica(puntos, cerrada, centro, tamano, ejeP, ejeQ);
        }

        /// <summary>Ajuste comun de los puntos sobre la elipse: residuo maximo, sentido de recorrido y arco.</summary>
        private static TramoSuave? BaseConica(List<PuntoUV> puntos, bool cerrada,
                                              PuntoUV centro, double tamano,
                                              PuntoUV ejeP, PuntoUV ejeQ)
        {
            int n = puntos.Count;
            // p2 and q2 are the squared semi-axis lengths. Axes of near-zero length give no usable
            // parametrisation.
            double p2 = ejeP.U * ejeP.U + ejeP.V * ejeP.V;
            double q2 = ejeQ.U * ejeQ.U + ejeQ.V * ejeQ.V;
            if (p2 < 1e-24 || q2 < 1e-24) return null;

            double mayor  = Math.Sqrt(Math.Max(p2, q2));
            double menor  = Math.Sqrt(Math.Min(p2, q2));
            // Rejects fits whose major axis is more than 1000 times the minor one, or more than
            // 1000 times the run's extent, such as the giant ellipse that nearly straight points
            // can fit.
            if (mayor > ProporcionMaxima * tamano || mayor > ProporcionMaxima * menor) return null;

            // Cada punto debe quedar sobre la elipse a menos de una tolerancia proporcional al tamano
            // del trazo.
            double residuo   = tamano * ToleranciaRelativa + 1e-12;
            double[] angulos = new double[n];
            for (int i = 0; i < n; i++)
            {
                double dx = puntos[i].U - centro.U, dy = puntos[i].V - centro.V;
                // In every caller ejeP and ejeQ are perpendicular. Projecting onto each and
                // dividing by its squared length gives cos a and sin a for a point on the ellipse,
                // so Atan2 returns its parameter a.
                double a  = Math.Atan2((dx * ejeQ.U + dy * ejeQ.V) / q2, (dx * ejeP.U + dy * ejeP.V) / p2);
                double ex = centro.U + ejeP.U * Math.Cos(a) + ejeQ.U * Math.Sin(a);
                double ey = centro.V + ejeP.V * Math.Cos(a) + ejeQ.V * Math.Sin(a);
                // The point is rebuilt from a and compared with the input point. For a run 50
                // units wide, residuo is about 5e-5.
                if (Math.Sqrt((ex - puntos[i].U) * (ex - puntos[i].U) + (ey - puntos[i].V) * (ey - puntos[i].V)) > residuo)
                    return null;
                angulos[i] = a;
            }

            // Los angulos avanzan en un unico sentido y menos de media vuelta por paso; el lazo
            // cerrado suma una vuelta exacta y el arco abierto, menos de una.
            double signo   = 0, suma = 0;
            var desviados  = new double[n];
            desviados[0]   = angulos[0];
            // A closed loop also checks the step from the last point back to the first.
            int res        = cerrada ? n : n - 1;
            for (int i = 0; i < res; i++)
            {
                // Normalizar maps each step into (-π, π], so the raw angle jumping across ±π is
                // not read as a near full turn.
                double delta = Normalizar(angulos[(i + 1) % n] - angulos[i]);
                // Coincident consecutive points are refused, and so are steps near half a turn,
                // whose direction of travel is ambiguous.
                if (Math.Abs(delta) < 1e-12 || Math.Abs(delta) > 0.95 * Math.PI) return null;
                if (signo == 0) signo = Math.Sign(delta);
                else if (Math.Sign(delta) != signo) return null;
                suma += delta;
                // desviados accumulates unwrapped angles, so they stay monotonic even where the
                // Atan2 values jump.
                if (i + 1 < n) desviados[i + 1] = desviados[i] + delta;
            }
            // A quarter circle sampled at 0, 45 and 90 degrees gives two steps of π/4 and a sum of
            // π/2, which passes the open test. A closed fit must sum to ±2π within
            // ToleranciaRelativa.
            if (cerrada && Math.Abs(Math.Abs(suma) - 2 * Math.PI) > ToleranciaRelativa) return null;
            if (!cerrada && Math.Abs(suma) >= 2 * Math.PI - 1e-9) return null;

            // Angulos crecientes: el sentido negativo se absorbe en el signo del eje secundario.
            if (signo < 0)
            {
                // Since centre + P·cos a + Q·sin a equals centre + P·cos(-a) + (-Q)·sin(-a),
                // negating Q and the angles keeps every point in place while making the angles
                // increase.
                ejeQ = new PuntoUV(-ejeQ.U, -ejeQ.V);
                for (int i = 0; i < n; i++) desviados[i] = -desviados[i];
            }
            double desde = desviados[0];
            // A closed arc runs one full turn from the first point's angle, which is why its
            // Puntos repeat the first point.
            double hasta = cerrada ? desde + 2 * Math.PI : desviados[n - 1];
            return new TramoSuave
            {
                Tipo    = TipoTramo.Elipse, Centro = centro, EjeP = ejeP, EjeQ = ejeQ,
                Desde   = desde,            Hasta  = hasta,
                Puntos  = cerrada ? new[] { puntos[0], puntos[0] } : new[] { puntos[0], puntos[n - 1] }
            };
        }

        /// <summary>
        /// Ajuste por minimos cuadrados de la conica Au^2+Buv+Cv^2+Du+Ev=1 sobre los puntos centrados
        /// en su centroide y escalados. La matriz normal se resuelve con eliminacion gaussiana y
        /// pivoteo parcial. Devuelve false si el sistema es casi singular o la conica no es una elipse.
        /// </summary>
        private static bool Conica(List<PuntoUV> puntos, out PuntoUV centro, out PuntoUV ejeP, out PuntoUV ejeQ)
        {
            centro = ejeP = ejeQ = default;

            int n = puntos.Count;
            // Centring on the centroid and dividing by the RMS distance escala keeps the normal
            // matrix's columns of similar size at any drawing scale, so Resolver's fixed pivot
            // limit acts the same for all drawings.
            double cu = 0, cv = 0;
            foreach (var p in puntos) { cu += p.U; cv += p.V; }
            cu /= n; cv /= n;

            double escala = 0;
            foreach (var p in puntos) escala += (p.U - cu) * (p.U - cu) + (p.V - cv) * (p.V - cv);
            escala = Math.Sqrt(escala / n);
            if (escala < 1e-15) return false;

            // Columns 0 to 4 of row i sum fila[i]·fila[j], and column 5 sums fila[i]. Together
            // they form the least-squares normal system for fila·x = 1.
            var m = new double[5, 6];
            foreach (var p in puntos)
            {
                double u = (p.U - cu) / escala, v = (p.V - cv) / escala;
                var fila = new[] { u * u, u * v, v * v, u, v };
                for (int i = 0; i < 5; i++)
                {
                    for (int j = 0; j < 5; j++) m[i, j] += fila[i] * fila[j];
                    m[i, 5] += fila[i];
                }
            }

            // A false here means the points do not fix the five coefficients, as happens with
            // collinear runs.
            if (!Resolver(m, out double[] x)) return false;
            double a = x[0], b = x[1], c = x[2], d = x[3], e = x[4];

            // 4ac - b² > 0 is the condition for the quadratic part to be an ellipse. The limit is
            // relative to the coefficients, so it does not depend on their overall size.
            double det = 4 * a * c - b * b;
            if (det <= 1e-12 * (a * a + c * c + b * b)) return false;

            // The centre is where the gradient vanishes. It is found by solving 2a·x + b·y = -d
            // and b·x + 2c·y = -e with Cramer's rule.
            double xc = (b * e - 2 * c * d) / det;
            double yc = (b * d - 2 * a * e) / det;
            // f is the conic's value at the centre, so around that centre the equation reads a·X²
            // + b·XY + c·Y² = -f.
            double f  = (d * xc + e * yc) / 2 - 1;

            // Rotating by theta removes the cross term, and coef1 and coef2 are the coefficients
            // along the rotated axes.
            double theta = 0.5 * Math.Atan2(b, a - c);
            double ct = Math.Cos(theta), st = Math.Sin(theta);
            double coef1 = a * ct * ct + b * ct * st + c * st * st;
            double coef2 = a * st * st - b * ct * st + c * ct * ct;
            if (Math.Abs(coef1) < 1e-15 || Math.Abs(coef2) < 1e-15) return false;

            // A non-positive ratio leaves no real ellipse along that axis.
            double r1 = -f / coef1, r2 = -f / coef2;
            if (r1 <= 0 || r2 <= 0) return false;

            // Semi-axes are scaled back by escala and the centre is shifted back by the centroid,
            // which undoes the normalisation.
            double semi1 = Math.Sqrt(r1) * escala;
            double semi2 = Math.Sqrt(r2) * escala;

            centro = new PuntoUV(cu + xc * escala, cv + yc * escala);
            // ejeQ is ejeP's direction turned 90 degrees counterclockwise, giving the
            // perpendicular pair BaseConica expects.
            ejeP   = new PuntoUV(ct * semi1, st * semi1);
            ejeQ   = new PuntoUV(-st * semi2, ct * semi2);
            return true;
        }

        /// <summary>Circulo circunscrito a tres puntos por determinante; false si son colineales.</summary>
        private static bool Circulo(PuntoUV a, PuntoUV b, PuntoUV c, out PuntoUV centro, out double radio)
        {
            centro = default; radio = 0;
            // d is twice the cross product of b - a and c - a, so it is zero when the three points
            // are collinear.
            double d = 2 * (a.U * (b.V - c.V) + b.U * (c.V - a.V) + c.U * (a.V - b.V));
            // escala is the larger L1 distance from a, so the collinearity limit grows with the
            // square of the triangle's size.
            double escala = Math.Max(Math.Abs(b.U - a.U) + Math.Abs(b.V - a.V),
                                     Math.Abs(c.U - a.U) + Math.Abs(c.V - a.V));
            if (Math.Abs(d) < 1e-9 * escala * escala) return false;

            double a2 = a.U * a.U + a.V * a.V;
            double b2 = b.U * b.U + b.V * b.V;
            double c2 = c.U * c.U + c.V * c.V;
            double u = (a2 * (b.V - c.V) + b2 * (c.V - a.V) + c2 * (a.V - b.V)) / d;
            double v = (a2 * (c.U - b.U) + b2 * (a.U - c.U) + c2 * (b.U - a.U)) / d;
            centro = new PuntoUV(u, v);
            radio  = Math.Sqrt((a.U - u) * (a.U - u) + (a.V - v) * (a.V - v));
            return radio > 0;
        }

        /// <summary>Eliminacion gaussiana con pivoteo parcial sobre una matriz aumentada 5x6.</summary>
        private static bool Resolver(double[,] n, out double[] x)
        {
            x = new double[5];
            for (int col = 0; col < 5; col++)
            {
                int pivote = col;
                for (int fila = col + 1; fila < 5; fila++)
                    if (Math.Abs(n[fila, col]) > Math.Abs(n[pivote, col])) pivote = fila;
                // A pivot below 1e-14 even after taking the largest magnitude counts as singular.
                // Rows are reduced in place in the caller's array.
                if (Math.Abs(n[pivote, col]) < 1e-14) return false;
                if (pivote != col)
                    for (int k = 0; k <= 5; k++) { (n[col, k], n[pivote, k]) = (n[pivote, k], n[col, k]); }

                for (int fila = col + 1; fila < 5; fila++)
                {
                    double factor = n[fila, col] / n[col, col];
                    for (int k = col; k <= 5; k++) n[fila, k] -= factor * n[col, k];
                }
            }
            // Back substitution on the upper triangle, where every diagonal entry has already
            // passed the pivot check.
            for (int fila = 4; fila >= 0; fila--)
            {
                double s = n[fila, 5];
                for (int k = fila + 1; k < 5; k++) s -= n[fila, k] * x[k];
                x[fila] = s / n[fila, fila];
            }
            return true;
        }

        /// <summary>
        /// Tangente de cada nodo de un tramo suave: la diferencia central en los nodos interiores; en
        /// los extremos, la que resuelve <see cref="Extremo"/>.
        /// </summary>
        private static PuntoUV[] Tangentes(TramoSuave t)
        {
            var p = t.Puntos;
            int n = p.Count;
            var tan = new PuntoUV[n];
            // Half the central difference is the Catmull-Rom tangent, sized to the node spacing as
            // the Hermite basis in MuestrearCurva expects.
            for (int i = 1; i < n - 1; i++)
                tan[i] = new PuntoUV((p[i + 1].U - p[i - 1].U) / 2, (p[i + 1].V - p[i - 1].V) / 2);

            // With only two nodes there is no interior tangent, so Extremo uses the edge itself
            // unless a tangent was given.
            tan[0]     = Extremo(p[0], p[1], n > 2 ? tan[1] : (PuntoUV?)null, t.TangenteInicio);
            tan[n - 1] = Extremo(p[n - 2], p[n - 1], n > 2 ? tan[n - 2] : (PuntoUV?)null, t.TangenteFin);
            return tan;
        }

        /// <summary>
        /// Biarco entre dos nodos con sus tangentes: dos arcos circulares unidos en un punto de control,
        /// tangentes entre si y a la tangente dada en cada nodo. Con tangentes nulas o nodos coincidentes
        /// queda una recta; con tangentes paralelas se usa la formula limite del radio de control.
        /// </summary>
        private static void Biarco(PuntoUV a0, PuntoUV t0, PuntoUV a1, PuntoUV t1, List<TramoSuave> salida)
        {
            // Tangent lengths matter only for the zero test, since both are reduced to the unit
            // directions (f,g) and (h,k).
            double l0 = Math.Sqrt(t0.U * t0.U + t0.V * t0.V);
            double l1 = Math.Sqrt(t1.U * t1.U + t1.V * t1.V);
            double dx = a1.U - a0.U;
            double dy = a1.V - a0.V;
            double l2 = dx * dx + dy * dy;

            if (l0 < 1e-15 || l1 < 1e-15 || l2 < 1e-24) { salida.Add(Recta(a0, a1)); return; }

            double f = t0.U / l0, g = t0.V / l0;
            double h = t1.U / l1, k = t1.V / l1;
            // radio is the shared length d of the control legs a0 + d·t0 and a1 - d·t1. Requiring
            // those two points to be 2d apart gives C·d² + 2A·d - l2 = 0, and the positive root is
            // taken.
            double A = dx * (f + h)   + dy * (g + k);
            double B = f * h          + g * k;
            double C = 2 * (1 - B);

            double radio;
            // C near zero means the tangents point the same way. The quadratic then reduces to
            // 2A·d = l2, and A equals twice torcida, which explains the 4.
            if (C < 1e-12)
            {
                // Tangentes paralelas: si la cuerda es perpendicular a ellas no hay biarco y queda la recta.
                double torcida = dx * h + dy * k;
                if (Math.Abs(torcida) < 1e-12 * Math.Sqrt(l2)) { salida.Add(Recta(a0, a1)); return; }
                // For t0 = t1 = (1,0) and a1 = (2,0), torcida = 2 and radio = 0.5. ctrl is then
                // (1,0), and ArcoTangente makes both halves straight.
                radio = l2 / (4 * torcida);
            }
            else radio = (-A + Math.Sqrt(A * A + C * l2)) / C;

            // ctrl is the midpoint of the two control points. With a0 = (0,0), t0 = (0,1), a1 =
            // (2,0) and t1 = (0,-1), A = 0, C = 4 and radio = 1, so ctrl = (1,1), the top of the
            // semicircle centred at (1,0).
            var ctrl = new PuntoUV((a0.U + a1.U + radio * (f - h)) / 2,
                                   (a0.V + a1.V + radio * (g - k)) / 2);
            // The first arc's exit tangent m becomes the second arc's entry tangent, which makes
            // the join smooth.
            var arco1 = ArcoTangente(a0, new PuntoUV(f, g), ctrl, out var m);
            salida.Add(arco1);
            salida.Add(ArcoTangente(ctrl, m, a1, out _));
        }

        /// <summary>
        /// Arco circular tangente a una recta de direccion unitaria dada. Si la recta es paralela a la
        /// cuerda el radio explotaria; en ese caso se retrocede a recta. Devuelve tambien la tangente de
        /// salida del arco, que alimenta al siguiente.
        /// </summary>
        private static TramoSuave ArcoTangente(PuntoUV a, PuntoUV ta, PuntoUV b, out PuntoUV tb)
        {
            double dx = b.U - a.U, dy = b.V - a.V;
            double cuerda = dx * dx + dy * dy;
            double lado   = Math.Sqrt(cuerda);

            // (nx, ny) is ta turned 90 degrees left, and den is the chord's component along it.
            double nx = -ta.V, ny = ta.U;
            double den = dx * nx + dy * ny;

            double ux = lado > 1e-15 ? dx / lado : 0, uy = lado > 1e-15 ? dy / lado : 0;
            double escala = ta.U * ux + ta.V * uy;
            // tb is ta reflected across the chord, which is the exit tangent of a circular arc
            // leaving along ta. It is computed before the straight fallback, so a straight result
            // whose chord lies along ta returns ta itself.
            tb = new PuntoUV(2 * escala * ux - ta.U, 2 * escala * uy - ta.V);

            if (lado < 1e-15 || Math.Abs(den) < 1e-9 * lado) return Recta(a, b);

            // r is the signed radius, with the centre to the left of ta when r > 0. For a = (0,0),
            // ta = (0,1) and b = (1,1), den = -1 and r = -1, which puts the centre at (1,0).
            double r = cuerda / (2 * den);
            var c = new PuntoUV(a.U + nx * r, a.V + ny * r);
            double radio = Math.Abs(r);
            double a0 = Math.Atan2(a.V - c.V, a.U - c.U);
            double a1 = Math.Atan2(b.V - c.V, b.U - c.U);
            // Clockwise arcs flip EjeQ and negate the start angle, so Desde to Hasta always
            // increases. In the example a0 = π and a1 = π/2, giving delta = π/2, Desde = -π and
            // Hasta = -π/2.
            bool pos = r > 0;
            double delta = pos ? a1 - a0 : a0 - a1;
            while (delta <= 0) delta += 2 * Math.PI;
            while (delta > 2 * Math.PI) delta -= 2 * Math.PI;
            double inicio = pos ? a0 : -a0;
            return new TramoSuave
            {
                Tipo   = TipoTramo.Elipse, Centro = c,
                EjeP   = new PuntoUV(radio, 0), EjeQ = new PuntoUV(0, pos ? radio : -radio),
                Desde  = inicio, Hasta = inicio + delta,
                Puntos = new[] { a, b }
            };
        }

        /// <summary>
        /// Muestrea un tramo suave como cubicas de Hermite entre nodos consecutivos:
        /// <paramref name="pasos"/> puntos por vano, sin el nodo final del vano.
        /// </summary>
        private static void MuestrearCurva(TramoSuave t, int pasos, List<PuntoUV> salida)
        {
            var p   = t.Puntos;
            int n   = p.Count;
            var tan = Tangentes(t);
            for (int i = 0; i < n - 1; i++)
            {
                for (int k = 0; k < pasos; k++)
                {
                    // s runs over [0, 1) in steps of 1/pasos, so the node shared by two spans is
                    // emitted only once, as the next span's start.
                    double s  = (double)k / pasos;
                    double s2 = s * s, s3 = s2 * s;

                    // Cubic Hermite basis in which h00 and h01 weight the nodes and h10 and h11
                    // the tangents. The tangents are already sized to one span, so they enter
                    // unscaled.
                    double h00 =  2 * s3 - 3 * s2 + 1, h10 = s3 - 2 * s2 + s;
                    double h01 = -2 * s3 + 3 * s2,     h11 = s3 - s2;

                    salida.Add(new PuntoUV(
                        h00 * p[i].U     + h10 * tan[i].U + h01 * p[i + 1].U     + h11 * tan[i + 1].U,
                        h00 * p[i].V     + h10 * tan[i].V + h01 * p[i + 1].V     + h11 * tan[i + 1].V));
                }
            }
        }

        /// <summary>
        /// Tangente en un extremo de un tramo suave: la dada, escalada a la longitud de la arista
        /// extrema; si no hay, la extrapolada desde la tangente del nodo vecino; con solo dos nodos, la
        /// propia arista.
        /// </summary>
        private static PuntoUV Extremo(PuntoUV a, PuntoUV b, PuntoUV? vecina, PuntoUV? dada)
        {
            // A given tangent counts only for its direction. Its length is set to the end edge's
            // length, comparable to the interior tangents.
            double dx = b.U - a.U, dy = b.V - a.V;
            if (dada != null)
            {
                double l1 = Math.Sqrt(dx * dx + dy * dy);
                double l2 = Math.Sqrt(dada.Value.U * dada.Value.U + dada.Value.V * dada.Value.V);
                // A given tangent shorter than 1e-15 is ignored, and the rules below apply.
                if (l2 > 1e-15) return new PuntoUV(dada.Value.U / l2 * l1, dada.Value.V / l2 * l1);
            }
            if (vecina == null) return new PuntoUV(dx, dy);

            // The result is the edge plus half the amount by which it differs from the neighbour's
            // tangent. For p0 = (0,0), p1 = (1,1) and p2 = (2,0), the neighbour is (1,0) and the
            // start tangent is (1, 1.5).
            return new PuntoUV((3 * dx - vecina.Value.U) / 2, (3 * dy - vecina.Value.V) / 2);
        }

        /// <summary>
        /// Maps any angle into (-π, π].
        /// </summary>
        private static double Normalizar(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }

        private static double DistanciaExtremos(PuntoUV p, TramoSuave t) => Math.Min(Hipot(p.U - t.Inicio.U, p.V - t.Inicio.V), Hipot(p.U - t.Fin.U, p.V - t.Fin.V));
    }
}
