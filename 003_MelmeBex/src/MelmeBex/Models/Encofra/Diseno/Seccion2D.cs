/*
 * Turns the rings of a column cross-section into a formwork layout. The first pass merges each
 * ring's segments and builds one concrete polygon per ring. The second pass walks every ring
 * again, after all polygons exist, because the outward side of each ring is tested against all of
 * them. For each ring it classifies the sides, then sets layers, end adjustments and yoke
 * crossings, in that order. Last, every curve is cut into staves, stud pieces, joints and props,
 * all stored in the shared lists of the section. TramosLibres finds the unblocked intervals along
 * a side, and VigaContinua gives the maximum support spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>Sección de una columna: lados rectos y curvos del contorno del concreto, con los cruces
    /// de yugos y las piezas fijas que resultan de ellos.</summary>
    public sealed class SeccionColumna
    {
        /// <summary>
        /// A curve sweeping at least this angle gets a stud only if its radius is large enough; at
        /// BARRIDO_SIEMPRE_CURVO or more, the radius is not checked.
        /// </summary>
        const double BARRIDO_MINIMO_CURVO = Math.PI / 3.0;            // 60 °
        const double BARRIDO_SIEMPRE_CURVO = 5.0 * Math.PI / 6.0;     // 150 °
        const double RADIO_CURVO_EN_YUGOS = 4.0;                      // veces separación de forro + correa
        const double LIMITE_SUAVE = 0.99;                             // cos entre lados: ~8 °

        public List<LadoColumna> Rectos { get; } = new List<LadoColumna>();
        public List<LadoCurvo> Curvos { get; } = new List<LadoCurvo>();
        /// <summary>
        /// One closed polygon per ring; the closing edge back to the first vertex is implicit.
        /// </summary>
        public List<IReadOnlyList<Punto2>> Concreto { get; } = new List<IReadOnlyList<Punto2>>();
        /// <summary>
        /// Index pairs refer to positions in Rectos, which accumulate across all rings.
        /// </summary>
        public List<CruceYugo> Cruces { get; } = new List<CruceYugo>();
        public List<PiezaFija> Fijas { get; } = new List<PiezaFija>();

        /// <summary>Todo el contorno aceptado como curva: lo que queda de una columna circular.</summary>
        public bool EsCircular => Rectos.Count == 0 && Curvos.Count == 1 && Curvos[0].CierraCirculo;

        /// <summary>
        /// <paramref name = "anillos" /> son las secciones de cada tajada de concreto
        /// (en coordenadas de pies respecto del plano de la cara).
        /// El concreto de cada anillo define su lado exterior.
        /// </summary>
        public static SeccionColumna Construir(IReadOnlyList<IReadOnlyList<SegmentoSeccion>> anillos,
                                               ParametrosYugo p, double anchoDuela)
        {
            var sec = new SeccionColumna();
            // Null input yields an empty section with empty lists, never null ones.
            if (anillos == null || p == null) return sec;

            // Rings that Fusionar empties, because every segment was null or shorter than 1e-9,
            // are dropped here.
            var secuencias = anillos
                .Where(a => a != null && a.Count > 0)
                .Select(Fusionar)
                .Where(a => a.Count > 0)
                .ToList();
            foreach (var anillo in secuencias)
            {
                var poligono = new List<Punto2>();
                foreach (var seg in anillo)
                    for (int i = 0; i < seg.Puntos.Count - 1; i++) poligono.Add(seg.Puntos[i]);
                if (poligono.Count >= 3) sec.Concreto.Add(poligono);
            }
            // Without any polygon there is nothing to test the outward sign against, so no sides
            // are built.
            if (sec.Concreto.Count == 0) return sec;

            double t = p.EspesorTablon, e = p.EspesorBarrote;
            double separacion = t + e / 2.0;                   // centro del forro a centro de la correa
            // Serves as the margin added to crossing overhangs, for example e = 0.15 and Holgura =
            // 0.01 give 0.15.
            double holgura = Math.Max(e, p.Holgura * 4.0);
            double vueloMax = Math.Max(p.Vuelo, 8.0 * separacion);
            // Probe distance for SignoExterior, kept above zero so the probe point leaves the
            // contour.
            double sonda = Math.Max(p.Holgura * 5.0, 1e-4);

            foreach (var anillo in secuencias)
            {
                int signoExterior = SignoExterior(anillo, sec.Concreto, sonda);

                var tramos = new List<Tramo2>();
                foreach (var seg in anillo)
                {
                    var tramo = new Tramo2 { Seg = seg };
                    if (seg.EsRecto)
                    {
                        Punto2 dir = (seg.Fin - seg.Inicio).Unitario();
                        // The direction is rotated clockwise, the same rotation as in
                        // SignoExterior, and the sign flips it away from the concrete; for
                        // direction (1,0) and sign 1 the normal is (0,-1).
                        Punto2 normal = new Punto2(dir.Y, -dir.X) * signoExterior;
                        // Straight sides start with no plank extension and overhang p.Vuelo at
                        // both ends; PrepararExtremos and PrepararCruces adjust these later.
                        sec.Rectos.Add(new LadoColumna(seg.Inicio, seg.Fin, normal, 0)
                        { ExtTablonIni = 0, ExtTablonFin = 0, VueloIni = p.Vuelo, VueloFin = p.Vuelo });
                        tramo.Recto = sec.Rectos.Count - 1;
                        tramo.Portador = true;
                    }
                    else
                    {
                        var curvo = new LadoCurvo(seg, signoExterior);
                        // A curve closes a circle only when it is the ring's sole segment and its
                        // ends meet within max(1e-6, 1e-4 of its length).
                        curvo.CierraCirculo = anillo.Count == 1
                            && seg.Inicio.Distancia(seg.Fin) <= Math.Max(1e-6, seg.Longitud * 1e-4);
                        // Non-arc curves use length over sweep as an average radius; a sweep near
                        // zero counts as an infinite radius.
                        double radioTangente = curvo.EsArco ? curvo.Radio
                            : curvo.Barrido > 1e-9 ? curvo.Longitud / curvo.Barrido : double.MaxValue;
                        // With t = 0.1 and e = 0.15 the radius threshold is 1.0, so a 90° arc of
                        // radius 1.2 gets a stud, one of radius 0.8 does not, and a 150° arc
                        // always does unless SoloForro is set.
                        curvo.ConBarrote = !p.SoloForro
                            && ((curvo.CierraCirculo || curvo.Barrido >= BARRIDO_SIEMPRE_CURVO)
                                || (curvo.Barrido >= BARRIDO_MINIMO_CURVO
                                    && radioTangente >= RADIO_CURVO_EN_YUGOS * (t + e)));
                        sec.Curvos.Add(curvo);
                        tramo.Curvo = sec.Curvos.Count - 1;
                        // Only carrying tramos take part in layer alternation, and a carrying
                        // curve blocks crossings across it.
                        tramo.Portador = curvo.ConBarrote;
                    }
                    tramos.Add(tramo);
                }

                // Order matters: ends and crossings both compare layers, and PrepararCruces only
                // raises overhangs that PrepararExtremos may have set to zero.
                AsignarCapas(sec, tramos);
                PrepararExtremos(sec, tramos, t);
                PrepararCruces(sec, tramos, separacion, holgura, vueloMax);
            }

            // Curves are processed once every ring is done; PrepararCurvo needs only each curve's
            // own layer and stud flag.
            foreach (var curvo in sec.Curvos)
                PrepararCurvo(sec, curvo, t, e, anchoDuela);

            return sec;
        }

        /// <summary>
        /// Reúne los segmentos consecutivos que forman un mismo lado: rectos colineales o arcos del mismo
        /// centro y radio que siguen tangentes. Se reúnen antes de formar yugos: no hay un cruce
        /// ortogonal entre ellos.
        /// </summary>
        private static List<SegmentoSeccion> Fusionar(IReadOnlyList<SegmentoSeccion> anillo)
        {
            var res = new List<SegmentoSeccion>();
            foreach (var s in anillo)
            {
                // Null and degenerate segments are skipped, so they never split a side.
                if (s == null || s.Longitud <= 1e-9) continue;
                if (res.Count > 0 && SeUnen(res[res.Count - 1], s))
                    res[res.Count - 1] = Unir(res[res.Count - 1], s);
                else res.Add(s);
            }
            // The ring is closed, so the last segment may continue the first; the loop repeats
            // because the merged first segment may also join the new last one.
            while (res.Count > 1 && SeUnen(res[res.Count - 1], res[0]))
            {
                res[0] = Unir(res[res.Count - 1], res[0]);
                res.RemoveAt(res.Count - 1);
            }
            return res;
        }
        private static bool SeUnen(SegmentoSeccion a, SegmentoSeccion b)
        {
            if (a.EsRecto && b.EsRecto)
                return (a.Fin - a.Inicio).Unitario().Escalar((b.Fin - b.Inicio).Unitario()) > 0.99999;
            if (a.EsArco && b.EsArco)
            {
                // Centre and radius tolerance scales with the radius, with a floor of 1e-6.
                double h = Math.Max(1e-6, a.Radio * 1e-4);
                return a.Centro.Distancia(b.Centro) <= h
                    && Math.Abs(a.Radio - b.Radio) <= h
                    && a.TangenteFin.Escalar(b.TangenteInicio) > LIMITE_SUAVE;
            }
            // Mixed kinds, and curves that are not arcs, never merge.
            return false;
        }
        private static SegmentoSeccion Unir(SegmentoSeccion a, SegmentoSeccion b)
        {
            // The merged straight keeps a's start and b's end.
            if (a.EsRecto) return SegmentoSeccion.Recto(a.Inicio, b.Fin);
            // Skip(1) drops b's first point, which repeats a's last.
            var puntos = a.Puntos.Concat(b.Puntos.Skip(1)).ToList();
            return SegmentoSeccion.Arco(a.Centro, a.Radio, puntos);
        }

        /// <summary>
        /// Cada anillo recibe su propio signo. Se prueba desde el punto medio de su segmento más largo,
        /// un poco hacia la normal izquierda: si ese punto cae dentro del concreto, el exterior está
        /// del otro lado.
        /// </summary>
        private static int SignoExterior(List<SegmentoSeccion> anillo,
                                         IReadOnlyList<IReadOnlyList<Punto2>> concreto, double sonda)
        {
            // The longest segment gives the clearest probe away from corners.
            var s = anillo.OrderByDescending(x => x.Longitud).First();
            int m = s.Puntos.Count / 2;
            // Takes the two middle sample points; for a two-point straight segment, m = 1 gives
            // its start and end.
            Punto2 a = s.Puntos[Math.Max(0, m - 1)], b = s.Puntos[Math.Min(s.Puntos.Count - 1, m)];
            // Falls back to the segment ends when the middle samples coincide.
            if (a.Distancia(b) < 1e-12) { a = s.Inicio; b = s.Fin; }
            Punto2 dir = (b - a).Unitario();
            Punto2 medio = (a + b) * 0.5;
            Punto2 n = new Punto2(dir.Y, -dir.X);

            // A probe landing inside concrete means the clockwise normal points inward, so -1
            // flips it.
            return Plano2D.Dentro(concreto, medio + n * sonda) ? -1 : 1;
        }

        /// <summary>
        /// La sección se reparte en dos capas que se alternan a lo largo del contorno, empezando por el
        /// lado portador más largo. Dos portadores siguen en la misma capa solo si se suceden, son
        /// tangentes y no son ambos rectos; si no, cambian de capa.
        /// </summary>
        private static void AsignarCapas(SeccionColumna sec, List<Tramo2> tramos)
        {
            var tramosPortadores = Enumerable.Range(0, tramos.Count).Where(i => tramos[i].Portador).ToList();
            if (tramosPortadores.Count == 0) return;
            // The longest carrier starts in layer 0; carriers are then visited cyclically from it.
            int inicio = tramosPortadores.OrderByDescending(i => tramos[i].Seg.Longitud).First();
            int pos = tramosPortadores.IndexOf(inicio);
            tramos[inicio].Capa = 0;
            for (int k = 1; k < tramosPortadores.Count; k++)
            {
                int anterior = tramosPortadores[(pos + k - 1) % tramosPortadores.Count];
                int actual = tramosPortadores[(pos + k) % tramosPortadores.Count];
                // Adjacent in ring order, including the wrap from last to first.
                bool seguidos = (anterior + 1) % tramos.Count == actual;
                // A straight side followed by a tangent carrying arc keeps the layer; two straight
                // sides at a corner always switch.
                bool suaves = seguidos && Suave(tramos[anterior].Seg, tramos[actual].Seg)
                    && !(tramos[anterior].Curvo < 0 && tramos[actual].Curvo < 0);
                tramos[actual].Capa = suaves ? tramos[anterior].Capa : 1 - tramos[anterior].Capa;
            }
            // Non-carrying curves keep the default layer 0.
            foreach (var tramo in tramos)
            {
                if (tramo.Recto >= 0) sec.Rectos[tramo.Recto].Capa = tramo.Capa;
                else if (tramo.Curvo >= 0) sec.Curvos[tramo.Curvo].Capa = tramo.Capa;
            }
        }
        private static bool Suave(SegmentoSeccion a, SegmentoSeccion b)
            => a.TangenteFin.Escalar(b.TangenteInicio) > LIMITE_SUAVE;

        /// <summary>
        /// Ajusta los extremos de cada lado recto frente a sus vecinos: junto a una curva portadora
        /// tangente el vuelo se anula, y donde el tablón debe cubrir el canto del vecino se alarga lo
        /// necesario, calculado con su normal contra la del vecino.
        /// </summary>
        private static void PrepararExtremos(SeccionColumna sec, List<Tramo2> tramos, double t)
        {
            int n = tramos.Count;
            for (int i = 0; i < n; i++)
            {
                var tramo = tramos[i];
                // Only straight sides are adjusted; neighbours are taken cyclically in the ring.
                if (tramo.Recto < 0) continue;
                var lado = sec.Rectos[tramo.Recto];
                var alFinal = tramos[(i + 1) % n];
                var alIni = tramos[(i - 1 + n) % n];

                AjustarExtremo(sec, lado, tramo, alFinal, true, t);
                AjustarExtremo(sec, lado, tramo, alIni, false, t);
            }
        }
        private static void AjustarExtremo(SeccionColumna sec, LadoColumna lado, Tramo2 propio, Tramo2 vecino, bool alFinal, double t)
        {
            // In a one-segment ring the neighbour is the side itself.
            if (ReferenceEquals(propio, vecino)) return;

            // Tangency is tested in ring order: this side then its neighbour at the end, the
            // neighbour then this side at the start.
            bool esquina = alFinal ? Suave(propio.Seg, vecino.Seg) : Suave(vecino.Seg, propio.Seg);

            // Against a tangent curve nothing is extended; if that curve carries a stud, the
            // overhang at this end becomes zero.
            if (vecino.Curvo >= 0 && esquina)
            {
                if (vecino.Portador)
                {
                    if (alFinal) lado.VueloFin = 0;
                    else lado.VueloIni = 0;
                }
                return;
            }

            // A curved neighbour's normal is taken at its start when it follows this side, and at
            // its end when it precedes it.
            Punto2 nVec = vecino.Recto >= 0 ? sec.Rectos[vecino.Recto].Normal
                                            : sec.Curvos[vecino.Curvo].Normal(alFinal ? 0 : sec.Curvos[vecino.Curvo].Longitud);
            Punto2 miOut = alFinal ? lado.Direccion : lado.Direccion * -1;
            // Continues only at a corner where the neighbour's outward normal points along this
            // side's outward direction with a cosine above 0.2.
            if (miOut.Escalar(nVec) <= 0.2) return;

            // This side gives way to a straight neighbour when its layer is higher, or when the
            // layers are equal and its index is not lower.
            bool laCantaDaOtraCara = vecino.Recto >= 0 && lado.Capa >= vecino.Capa
                && !(lado.Capa == vecino.Capa && propio.Recto < vecino.Recto);
            if (laCantaDaOtraCara) return;

            // At a square corner, avance = 1 and solapeOpuesto = 0, so the extension is t. With
            // avance = 0.5 and solapeOpuesto = 0.866, paraLlegar is 2t and paraLibrar about
            // 0.268t, and the smaller one is taken.
            double avance = miOut.Escalar(nVec);
            double paraLlegar = t / avance;
            double solapeOpuesto = lado.Normal.Escalar(nVec);
            double paraLibrar = (t - t * solapeOpuesto) / avance;
            double extremo = Math.Min(paraLlegar, paraLibrar);
            // Extensions that are non-positive or longer than 20 plank thicknesses are ignored.
            if (extremo <= 0 || extremo > 20 * t) return;
            if (alFinal) lado.ExtTablonFin = extremo;
            else lado.ExtTablonIni = extremo;
        }

        /// <summary>
        /// Cada lado recto se cruza con el siguiente lado recto de otra capa. La intersección de sus
        /// líneas de correa da la posición del encuentro; de ahí sale el vuelo que necesita cada lado.
        /// Los lados casi paralelos y los vuelos fuera de rango no forman cruce.
        /// </summary>
        private static void PrepararCruces(SeccionColumna sec, List<Tramo2> tramos, double c,
                                           double margen, double vueloMax)
        {
            int n = tramos.Count;
            // Tramo indices that hold straight sides.
            var rectos = Enumerable.Range(0, n).Where(i => tramos[i].Recto >= 0).ToList();
            if (rectos.Count < 2) return;

            foreach (int ai in rectos)
            {
                // Los tramos curvos sin barrote se saltan hasta la siguiente arista recta.
                int bi = (ai + 1) % n;
                bool cierra = true;
                while (bi != ai && tramos[bi].Recto < 0)
                {
                    if (tramos[bi].Portador) { cierra = false; break; }   // un barrote plano se arruga en la curva
                    bi = (bi + 1) % n;
                }
                // Also skipped when the walk wraps back to the same side.
                if (!cierra || bi == ai) continue;

                var A = sec.Rectos[tramos[ai].Recto];
                var B = sec.Rectos[tramos[bi].Recto];
                // Dos lados de la misma capa no se cruzan.
                if (A.Capa == B.Capa) continue;
                // The cross product of the unit directions is the sine of the angle between them;
                // below 0.17 means under about 10°.
                if (Math.Abs(A.Direccion.X * B.Direccion.Y - A.Direccion.Y * B.Direccion.X) < 0.17) continue;

                // Both stud lines are offset by c along their normals; tA and tB are distances
                // from each side's start.
                if (!Cortar(A.Inicio + A.Normal * c, A.Direccion, B.Inicio + B.Normal * c, B.Direccion, out double tA, out double tB))
                    continue;

                // Square of side 2 with A from (0,0) to (2,0), B from (2,0) to (2,2), c = 0.175
                // and margin 0.15: tA = 2.175 and tB = -0.175, so both overhangs come to 0.325.
                double vueloA = tA - A.Longitud + margen;
                double vueloB = -tB + margen;
                // Un vuelo enorme no aparea una esquina: queda fuera de rango.
                if (vueloA > vueloMax || vueloB > vueloMax) continue;

                // Overhangs are only raised, never lowered, so the largest demand wins.
                if (vueloA > A.VueloFin) A.VueloFin = vueloA;
                if (vueloB > B.VueloIni) B.VueloIni = vueloB;

                var pA = A.Inicio + A.Direccion * tA + A.Normal * c;
                // The last flag marks a meeting point beyond A's end.
                sec.Cruces.Add(new CruceYugo(tramos[ai].Recto, tramos[bi].Recto, pA, tA > A.Longitud));
            }
        }

        private static void PrepararCurvo(SeccionColumna sec, LadoCurvo curvo, double t, double e, double anchoDuela)
        {
            double L = curvo.Longitud;
            // Stave count is the rounded ratio to the stave width, at least 1, and 1 when the
            // width is not positive; L = 1.0 with width 0.3 gives 3 staves of 0.333.
            int numDuelas = anchoDuela > 1e-9 ? Math.Max(1, (int)Math.Round(L / anchoDuela)) : 1;
            // Caps the count at 180.
            numDuelas = Math.Min(numDuelas, 180);
            for (int i = 0; i < numDuelas; i++)
                curvo.Duelas.Add(new Tramo(L * i / numDuelas, L * (i + 1) / numDuelas));

            // Paso de muestreo del contorno de cada pieza.
            double paso = Math.Max(L / 400.0, 1e-4);
            foreach (var d in curvo.Duelas)
                sec.Fijas.Add(new PiezaFija(curvo.Contorno(d.Desde, d.Hasta, 0, t, paso), true, -1));

            // Sin barrote el arco solo lleva forro.
            if (!curvo.ConBarrote) return;

            // Un círculo completo o un arco de más de media vuelta lleva el barrote en dos piezas,
            // con junta entre ellas; en el círculo también en el origen.
            int partes = (curvo.CierraCirculo || curvo.Barrido > Math.PI + 1e-6) ? 2 : 1;
            // Equal stud parts; for two parts the joint sits at L/2.
            for (int i = 0; i < partes; i++)
                curvo.Barrotes.Add(new Tramo(L * i / partes, L * (i + 1) / partes));
            for (int i = 1; i < partes; i++) curvo.Juntas.Add(L * i / partes);
            if (curvo.CierraCirculo) curvo.Juntas.Add(0);

            foreach (var b in curvo.Barrotes)
                sec.Fijas.Add(new PiezaFija(curvo.Contorno(b.Desde, b.Hasta, t, t + e, paso), true, curvo.Capa));

            // En un círculo entero van cuatro puntales equiespaciados, fuera de las juntas;
            // en un arco, uno en la mitad.
            if (curvo.CierraCirculo)
            {
                // The props fall at L/8, 3L/8, 5L/8 and 7L/8, between the joints at 0 and L/2.
                for (int k = 0; k < 4; k++) curvo.Puntales.Add(L * (1 + 2 * k) / 8.0);
            }
            else curvo.Puntales.Add(L / 2.0);
        }

        /// <summary>p + s·d = q + u·e. false si son paralelas.</summary>
        internal static bool Cortar(Punto2 pA, Punto2 dA, Punto2 pB, Punto2 dB, out double s, out double u)
        {
            // Cramer's rule on s·dA − u·dB = pB − pA.
            double det = dA.X * -dB.Y - dA.Y * -dB.X;
            s = u = 0;
            if (Math.Abs(det) < 1e-12) return false;
            var d = pB - pA;
            s = (d.X * -dB.Y - d.Y * -dB.X) / det;
            u = (dA.X * d.Y - dA.Y * d.X) / det;
            return true;
        }

        /// <summary>Tramo del contorno con su portador, para la asignación de capas.</summary>
        sealed class Tramo2
        {
            public SegmentoSeccion Seg;
            /// <summary>
            /// -1 marks that the tramo is not of that kind; exactly one of Recto and Curvo is set.
            /// </summary>
            public int Recto = -1;
            public int Curvo = -1;
            public bool Portador;
            /// <summary>
            /// Defaults to 0, which non-carriers keep.
            /// </summary>
            public int Capa;
        }
    }

    /// <summary>
    /// Reparto de los tramos no bloqueados a lo largo de un lado.
    /// </summary>
    public static class TramosLibres
    {
        /// <summary>Todos los tramos libres del lado, en orden, de más de
        /// <paramref name = "minLongitud" />.</summary>
        public static List<(double Desde, double Hasta)> Todos(double ini, double fin,
            IEnumerable<(double Desde, double Hasta)> bloqueados,
            double minLongitud = 0)
        {
            var resultado = new List<(double Desde, double Hasta)>();
            // An empty or inverted side has no free intervals.
            if (fin <= ini) return resultado;
            var mezclados = Fusionar(ini, fin, bloqueados);
            if (mezclados.Count == 0)
            {
                if (fin - ini > minLongitud) resultado.Add((ini, fin));
                return resultado;
            }
            double desde = ini;
            foreach (var b in mezclados)
            {
                // Keeps the gap before each merged block only if it is longer than minLongitud;
                // the side 0–10 with blocks (2,3), (2.5,4) and (8,12) gives (0,2) and (4,8).
                if (b.Desde - desde > minLongitud) resultado.Add((desde, b.Desde));
                // Blocks are merged and sorted, so this only moves forward.
                desde = Math.Max(desde, b.Hasta);
            }
            if (fin - desde > minLongitud) resultado.Add((desde, fin));
            return resultado;
        }

        private static List<(double Desde, double Hasta)> Fusionar(double ini, double fin,
            IEnumerable<(double Desde, double Hasta)> bloqueados)
        {
            var res = new List<(double Desde, double Hasta)>();
            if (bloqueados == null) return res;
            // Blocks are clipped to the side, empty ones dropped, then sorted; overlapping or
            // touching blocks merge.
            var ord = bloqueados
                .Select(b => (Desde: Math.Max(b.Desde, ini), Hasta: Math.Min(b.Hasta, fin)))
                .Where(b => b.Hasta > b.Desde)
                .OrderBy(b => b.Desde)
                .ToList();
            if (ord.Count == 0) return res;
            var actual = ord[0];
            for (int i = 1; i < ord.Count; i++)
            {
                if (ord[i].Desde <= actual.Hasta) actual = (actual.Desde, Math.Max(actual.Hasta, ord[i].Hasta));
                else { res.Add(actual); actual = ord[i]; }
            }
            res.Add(actual);
            return res;
        }

        /// <summary>El tramo libre más largo, o todo el lado si no hay bloqueos.
        /// No se exige un largo mínimo: un tramo de 2 cm es igual de válido que uno de 20.</summary>
        public static (double Desde, double Hasta) Mayor(double zBase, double zTop,
            IEnumerable<(double Desde, double Hasta)> bloqueados)
        {
            // An inverted range comes back unchanged.
            if (zTop <= zBase) return (zBase, zTop);
            if (bloqueados == null) return (zBase, zTop);

            var ord = bloqueados
                .Select(b => (Desde: Math.Max(b.Desde, zBase), Hasta: Math.Min(b.Hasta, zTop)))
                .Where(b => b.Hasta > b.Desde)
                .OrderBy(b => b.Desde)
                .ToList();
            if (ord.Count == 0) return (zBase, zTop);

            // Se mezclan primero: dos bloqueos que se tocan no dejan un tramo entre medio.
            var mezclados = new List<(double Desde, double Hasta)>();
            var actual = ord[0];
            for (int i = 1; i < ord.Count; i++)
            {
                if (ord[i].Desde <= actual.Hasta) actual = (actual.Desde, Math.Max(actual.Hasta, ord[i].Hasta));
                else { mezclados.Add(actual); actual = ord[i]; }
            }
            mezclados.Add(actual);

            // Tracks the longest gap so far; on a tie the earlier gap stays, since the test is
            // strict.
            double mejorD = zBase, mejorH = zBase, ultimo = zBase;
            foreach (var b in mezclados)
            {
                if (b.Desde - ultimo > mejorH - mejorD) { mejorD = ultimo; mejorH = b.Desde; }
                ultimo = Math.Max(ultimo, b.Hasta);
            }
            // The gap after the last block competes too; if everything is blocked the result is
            // (zBase, zBase).
            if (zTop - ultimo > mejorH - mejorD) { mejorD = ultimo; mejorH = zTop; }
            return (mejorD, mejorH);
        }
    }

    /// <summary>Resultado del cálculo: la separación máxima que cumple y qué la gobierna.</summary>
    public sealed class ResultadoTramo
    {
        /// <summary>
        /// The smallest of the three spacings.
        /// </summary>
        public double SeparacionMaxM { get; set; }
        public CriterioGobierna Gobierna { get; set; }
        public double SepFlexionM { get; set; }
        public double SepCorteM { get; set; }
        public double SepDeflexionM { get; set; }
    }

    /// <summary>Separación máxima entre apoyos de un elemento continuo. El resultado es consistente
    /// siempre que se entreguen carga, resistencias, módulos y sección en unidades homogéneas.</summary>
    public static class VigaContinua
    {
        /// <summary>
        /// Tres condiciones:
        /// * flexión: M = w·L²/10 ≤ Fb·S, L = sqrt(10·Fb·S/w);
        /// * corte: 0.6·w·L ≤ (2/3)·Fv·A;
        /// * deflexión: w·L⁴/(145·E·I) ≤ L/relación.</summary>
        public static ResultadoTramo SeparacionMaxima(double cargaNM, SeccionRectangular seccion,
                                                      MaderaEstructural madera,
                                                      double relacionDeflexion = 360.0)
        {
            // A non-positive load would divide by zero or give a negative square root.
            if (cargaNM <= 0) throw new ArgumentOutOfRangeException("cargaNM");
            if (relacionDeflexion <= 0) throw new ArgumentOutOfRangeException("relacionDeflexion");

            double w = cargaNM;
            double sFlexion = Math.Sqrt(10.0 * madera.FlexionPa * seccion.ModuloSeccionM3 / w);
            double ap = (2.0 / 3.0) * madera.CortePa * seccion.AreaM2;
            // Shear spacing from 0.6·w·L = (2/3)·Fv·A.
            double sCorte = ap / (0.6 * w);
            // From w·L⁴/(145·E·I) ≤ L/relación, so L³ ≤ 145·E·I/(relación·w).
            double sDef = Math.Pow(145.0 * madera.ElasticidadPa * seccion.InerciaM4
                                   / (relacionDeflexion * w), 1.0 / 3.0);

            double gob = Math.Min(sFlexion, Math.Min(sCorte, sDef));
            // Exact comparison against the minimum; on a tie bending is named first, then shear.
            var gobierna = gob == sFlexion ? CriterioGobierna.Flexion
                         : gob == sCorte ? CriterioGobierna.Corte
                         : CriterioGobierna.Deflexion;

            return new ResultadoTramo
            {
                SeparacionMaxM = gob,
                Gobierna = gobierna,
                SepFlexionM = sFlexion,
                SepCorteM = sCorte,
                SepDeflexionM = sDef
            };
        }
    }
}
