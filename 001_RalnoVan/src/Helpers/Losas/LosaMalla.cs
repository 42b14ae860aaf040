/*
 * Computes slab mesh reinforcement geometry from plain numbers, with no Revit types, in Revit
 * internal feet. Barrido picks line positions with Reparto across one extent of the outline, then
 * Cortes crosses each line with the outer loop and every hole and keeps the inside segments, inset
 * by the cover. Partir splits segments longer than the stock length into lapped bars. IndiceFilas
 * and FilaAlterna number rows for alternating bends, while Agrupar and Uniformes pack segments
 * into runs of constant spacing. Bastones reuses the same line placement and cuts, but clips them
 * to merged windows around the supports that Fundir builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.Helpers.Losas
{
    /// <summary>
    /// Motor PURO de la Losa malla: barrido por poligonos con huecos, repartos,
    /// empalmes, agrupacion en corridas y bastones sobre los apoyos.
    /// CERO Revit: se prueba con parametros sueltos.
    /// Unidades: pies internos Revit (1 ft = 30.48 cm); <c>mmAFt</c> las convierte.
    /// </summary>
    public static class LosaMalla
    {
        /// <summary>Tramo minimo utilizable de una barra (~5 cm: por debajo no es mallazo).</summary>
        public const double MinTramoFt = 0.05;
        /// <summary>Paso minimo tocable por el usuario (~1 cm): debajo de esto el barrido
        /// se desboca creando miles de lineas.</summary>
        public const double MinPasoFt = 0.01;
        /// <summary>Cuantia minima de retraccion y temperatura (NSR-10 C.7.12.2).</summary>
        public const double CuantiaMinima = 0.0018;
        /// <summary>Tope absoluto del paso, en mm.</summary>
        public const double PasoTopeMm = 400.0;
        /// <summary>Recubrimiento minimo, NSR-10 7.7.1a: losas protegidas de la
        /// intemperie y no en contacto con el suelo.</summary>
        public const double CoberturaMinimaMm = 20.0;

        /// <summary>
        /// Absorbs floating-point noise when comparing ranges, lengths, rounding results and window
        /// overlaps.
        /// </summary>
        private const double TolFt = 1e-9;

        #region Valores derivados

        /// <summary>Paso tope en pies: el menor entre 3·h (espesor) y 40 cm.</summary>
        public static double PasoTope(double espesorFt, double mmAFt)
            => Math.Min(3.0 * espesorFt, PasoTopeMm * mmAFt);

        /// <summary>Cuantia de la cama: area por ancho sobre el espesor. Con datos no
        /// positivos da 0.</summary>
        public static double Cuantia(double areaPorAncho, double espesorFt)
            => areaPorAncho <= 0 || espesorFt <= 0 ? 0.0 : areaPorAncho / espesorFt;

        /// <summary>Area de la seccion de una barra de diametro dado, en pies².</summary>
        public static double AreaBarra(double diametroFt)
            => diametroFt <= 0 ? 0.0 : Math.PI * diametroFt * diametroFt / 4.0;

        #endregion

        #region Cortes y tramos

        /// <summary>
        /// Clamps v into [min, max]; min is tested first, so if min exceeds max, any v at or above
        /// min returns max.
        /// </summary>
        private static double Acotar(double v, double min, double max)
            => v < min ? min : (v > max ? max : v);

        /// <summary>
        /// Cortes de una linea de la corrida contra todos los lazos (exterior + huecos):
        /// por paridad queda la franja dentro del contorno. Tramos bajo el minimo se
        /// descartan.
        /// </summary>
        public static List<(double S, double E)> Cortes(ContornoLosa c, double v, bool corridaEnU, double recubre)
        {
            // Pooling the crossings of all loops lets the even-odd rule remove the holes: a line
            // is inside between the 1st and 2nd sorted crossing, outside or in a hole between the
            // 2nd and 3rd, and so on.
            var cortes = new List<double>();
            Cruces(c.Exterior, v, corridaEnU, cortes);
            foreach (var hueco in c.Huecos)
                Cruces(hueco, v, corridaEnU, cortes);
            // With fewer than two crossings the line misses the outline or only touches it, so it
            // gets no segment.
            if (cortes.Count < 2) return new List<(double S, double E)>();
            cortes.Sort();
            var tramos = new List<(double S, double E)>();
            // Crossings are taken in pairs (0,1), (2,3)...; with an odd count the last crossing
            // has no partner and is dropped.
            for (int i = 0; i + 1 < cortes.Count; i += 2)
            {
                // The cover is subtracted at both ends of every segment, hole edges included:
                // crossings 0 and 10 with cover 0.1 give (0.1, 9.9). A strip narrower than twice
                // the cover plus MinTramoFt yields nothing.
                double s = cortes[i] + recubre;
                double e = cortes[i + 1] - recubre;
                if (e - s >= MinTramoFt) tramos.Add((s, e));
            }
            return tramos;
        }

        /// <summary>Cruces de un lazo con la linea: coordenadas de la otra corrida donde
        /// el segmento cruza v (extremo inferior incluido, superior excluido, asi un
        /// vertice vale una sola vez).</summary>
        private static void Cruces(List<Pt2> poly, double v, bool corridaEnU, List<double> destino)
        {
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Pt2 a = poly[i];
                // The modulo wraps the last vertex back to the first to close the loop; a repeated
                // closing vertex only adds a zero-length edge, which the side test skips.
                Pt2 b = poly[(i + 1) % n];
                double ea = corridaEnU ? a.Y : a.X;
                double eb = corridaEnU ? b.Y : b.X;
                // Edges whose ends lie on the same side of v are skipped. This includes edges
                // parallel to the line (ea == eb), so the division below never divides by zero. A
                // vertex exactly on v counts as below, so it is counted once.
                if ((ea > v) == (eb > v)) continue;
                // f is the fraction along the edge where it meets v. For a=(0,0), b=(10,4),
                // corridaEnU and v=1: ea=0, eb=4, f=0.25, and the crossing is at X=2.5.
                double f = (v - ea) / (eb - ea);
                double oa = corridaEnU ? a.X : a.Y;
                double ob = corridaEnU ? b.X : b.Y;
                destino.Add(oa + f * (ob - oa));
            }
        }

        #endregion

        #region Repartos

        /// <summary>
        /// Posiciones de las lineas de un reparto: las sueltas que caen dentro de
        /// [lo, hi] si las hay; si no, lineas igualmente espaciadas de punta a punta
        /// con el paso ajustado hacia abajo para que ambas puntas lleven linea.
        /// </summary>
        public static List<double> Reparto(double lo, double hi, double paso, IReadOnlyList<double> sueltas)
        {
            // Any non-null list, even an empty one, switches to manual mode: paso is ignored and
            // positions inside [lo, hi] are kept in their given order, unsorted.
            if (sueltas != null)
                return sueltas.Where(v => v >= lo - TolFt && v <= hi + TolFt).ToList();
            var pos = new List<double>();
            double rango = hi - lo;
            // A negative range or a step below MinPasoFt gives no lines, which stops a near-zero
            // step from producing thousands of them.
            if (rango < -TolFt || paso < MinPasoFt) return pos;
            // Rounding the count up keeps the real spacing at or below paso. For lo 0, hi 10 and
            // paso 3, 10/3 rounds up to 4 gaps at 2.5, giving lines at 0, 2.5, 5, 7.5 and 10.
            // Subtracting TolFt stops 9/3 from rounding up to 4. A zero range gives a single line
            // at lo.
            int huecos = rango <= TolFt ? 0 : Math.Max(1, (int)Math.Ceiling(rango / paso - TolFt));
            double ajustado = huecos == 0 ? 0.0 : rango / huecos;
            for (int i = 0; i <= huecos; i++) pos.Add(lo + ajustado * i);
            return pos;
        }

        #endregion

        #region Barridos

        /// <summary>
        /// Tramos de todas las lineas de una corrida sobre el lazo exterior y sus
        /// huecos. <paramref name="corridaEnU"/>: true para las lineas iguales a U
        /// (se numeran con V) y false para las iguales a V (numeradas con U).
        /// </summary>
        public static List<Tramo> Barrido(ContornoLosa c, bool corridaEnU, double paso, double recubre, IReadOnlyList<double> sueltas)
        {
            var tramos = new List<Tramo>();
            // Lines that run along U are placed across the V extent, and the reverse. The outer
            // lines sit one cover inside the bounding box before Cortes insets the ends.
            double lo = (corridaEnU ? c.MinV : c.MinU) + recubre;
            double hi = (corridaEnU ? c.MaxV : c.MaxU) - recubre;
            foreach (double v in Reparto(lo, hi, paso, sueltas))
                foreach (var (s, e) in Cortes(c, v, corridaEnU, recubre))
                    tramos.Add(new Tramo(v, s, e));
            return tramos;
        }

        #endregion

        #region Empalmes

        /// <summary>
        /// Parte un tramo mas largo que <paramref name="maxLargo"/> en barras
        /// consecutivas sobrepuestas por <paramref name="traslape"/>.
        /// <paramref name="escalonar"/> hace la primera barra de media longitud maxima
        /// para desplazar los empalmes respecto de las filas vecinas.
        /// </summary>
        public static List<(double S, double E)> Partir(double s, double e, double maxLargo, double traslape, bool escalonar)
        {
            double largo = e - s;
            // A segment is kept whole when it fits, or when maxLargo exceeds the lap by no more
            // than MinTramoFt, because then each bar would add almost no new length.
            if (largo <= maxLargo + TolFt || maxLargo <= traslape + MinTramoFt)
                return new List<(double S, double E)> { (s, e) };
            // util is the net advance each bar adds once its lap with the previous bar is taken
            // off.
            double util = maxLargo - traslape;
            if (!escalonar)
                return Repartir(s, largo, maxLargo, traslape, util);
            // The staggered first bar is half the maximum, but never shorter than lap plus
            // MinTramoFt, so the next bar can still overlap it. If that would nearly reach the
            // end, the code falls back to an equal split.
            double primera = Math.Max(traslape + MinTramoFt, maxLargo / 2.0);
            if (primera >= largo - MinTramoFt)
                return Repartir(s, largo, maxLargo, traslape, util);
            var res = new List<(double S, double E)> { (s, s + primera) };
            // The rest starts one lap before the first bar ends. For s 0, e 30, max 12 and lap 1:
            // primera is 6, then 25 ft from 5 gives bars (5,14), (13,22) and (21,30).
            double restante = largo - primera + traslape;
            foreach (var par in Repartir(s + primera - traslape, restante, maxLargo, traslape, util))
                res.Add(par);
            return res;
        }

        /// <summary>
        /// Splits a length into equal bars, each overlapping the next by traslape.
        /// </summary>
        private static List<(double S, double E)> Repartir(double inicio, double largo, double maxLargo, double traslape, double util)
        {
            var res = new List<(double S, double E)>();
            if (largo <= maxLargo + TolFt) { res.Add((inicio, inicio + largo)); return res; }
            // n bars with n-1 laps cover n·ajustado − (n−1)·lap. Rounding n up keeps ajustado at
            // or under maxLargo. For 30 ft, max 12 and lap 1: n = ceil(29/11) = 3, ajustado ≈
            // 10.667, bars (0,10.667), (9.667,20.333), (19.333,30).
            int huecos = Math.Max(2, (int)Math.Ceiling((largo - traslape) / util - TolFt));
            double ajustado = (largo + (huecos - 1) * traslape) / huecos;
            double a = inicio;
            for (int i = 0; i < huecos; i++)
            {
                res.Add((a, a + ajustado));
                a += ajustado - traslape;
            }
            return res;
        }

        #endregion

        #region Curvas del plomo (lineas alternadas)

        /// <summary>
        /// Indice de fila por POSICION en la perpendicular (0..n-1, ordenadas): las
        /// filas alternan y la curva de cada tramo = indice % 2. Tramos sin posicion
        /// quedan fuera del mapa = recto.
        /// </summary>
        public static Dictionary<double, int> IndiceFilas(IReadOnlyList<Tramo> tramos)
        {
            var indice = new Dictionary<double, int>();
            if (tramos == null) return indice;
            // Segments that share a line position get the same index, so every piece of a row cut
            // by a hole bends the same way. Positions are matched by exact double equality.
            var posiciones = tramos.Select(t => t.V).Distinct().OrderBy(v => v).ToList();
            for (int i = 0; i < posiciones.Count; i++) indice[posiciones[i]] = i;
            return indice;
        }

        /// <summary>True si la posicion cae en indice IMPAR de la agrupacion: el plomo
        /// de la fila sale curvo. Fila sin indice = recto.</summary>
        public static bool FilaAlterna(IReadOnlyDictionary<double, int> indice, double v)
            => indice.TryGetValue(v, out int f) && f % 2 == 1;

        #endregion

        #region Agrupacion de corridas

        /// <summary>
        /// Agrupa los tramos en corridas de barras igualmente espaciadas de igual
        /// recorte: barras con mismas puntas se ordenan por su posicion y se parten
        /// en tramos de espaciamiento CONSTANTE.
        /// </summary>
        public static List<Corrida> Agrupar(IReadOnlyList<Tramo> tramos, double tol)
        {
            var corridas = new List<Corrida>();
            if (tramos == null || tramos.Count == 0) return corridas;
            // The bucket is at least TolFt, so a tol of zero never divides by zero.
            double cubo = Math.Max(tol, TolFt);
            // Segments whose ends round to the same multiples of cubo form one group. Ordering by
            // the keys emits runs by start and then end.
            var grupos = tramos
                .GroupBy(t => (Math.Round(t.S / cubo), Math.Round(t.E / cubo)))
                .OrderBy(g => g.Key.Item1).ThenBy(g => g.Key.Item2);
            foreach (var g in grupos)
            {
                var barras = g.OrderBy(t => t.V).ToList();
                // A run's ends are the averages of its members' ends, not any single bar's ends.
                double s = barras.Average(t => t.S);
                double e = barras.Average(t => t.E);
                foreach (var (pos, espag, count) in Uniformes(
                    barras.Select(t => t.V).ToList(), tol))
                    corridas.Add(new Corrida(pos, espag, count, s, e));
            }
            return corridas;
        }

        /// <summary>
        /// Tramos de espaciamiento constante de posiciones ordenadas: cada uno arranca
        /// en una barra; las barras siguientes entran mientras el paso sea igual y
        /// el que no, arranca el tramo nuevo. Una ultima barra suelta queda como
        /// tramo de una barra con paso 0.
        /// </summary>
        public static List<(double Pos, double Espag, int Count)> Uniformes(IReadOnlyList<double> posiciones, double tol)
        {
            var tramos = new List<(double Pos, double Espag, int Count)>();
            int n = posiciones?.Count ?? 0;
            if (n == 0) return tramos;
            // With one position, the result is a single bar with spacing 0.
            if (n == 1) { tramos.Add((posiciones[0], 0.0, 1)); return tramos; }
            int i = 0;
            while (i < n)
            {
                if (i == n - 1) { tramos.Add((posiciones[i], 0.0, 1)); break; }
                // Each run is measured against its first gap, so small errors do not add up. For
                // positions 0, 1, 2, 3.5 and 5 with tol 0.01, the runs are (0,1,3) and
                // (3.5,1.5,2).
                double espag = posiciones[i + 1] - posiciones[i];
                int j = i + 1;
                while (j + 1 < n
                    && Math.Abs((posiciones[j + 1] - posiciones[j]) - espag) <= tol)
                    j++;
                tramos.Add((posiciones[i], espag, j - i + 1));
                // The next run starts on the bar after the last accepted one, so every run except
                // a lone last bar has at least two bars.
                i = j + 1;
            }
            return tramos;
        }

        #endregion

        #region Bastones (nariz en apoyos)

        /// <summary>
        /// Bastones sobre los apoyos: una ventana por apoyo (su ancho mas una
        /// prolongacion a cada lado) y el barrido de la corrida recortado a esas
        /// ventanas, un tramo por corte y ventana.
        /// </summary>
        /// <param name="apoyos">Apoyos con su coordenada y ancho a lo largo de los cortes.</param>
        /// <param name="fraccionLuz">Fraccion de la luz adjunta que se prolonga el baston
        /// a cada lado del apoyo.</param>
        /// <param name="extMin">Prolongacion minima (pies) a cada lado.</param>
        /// <param name="extMax">Prolongacion maxima (pies) a cada lado.</param>
        /// <param name="sueltas">Posiciones manuales de las lineas, o null para el reparto
        /// automatico.</param>
        /// <param name="desfase">Offset de arranque EN PIES del reparto automatico
        /// (sueltas == null).</param>
        public static List<Tramo> Bastones(ContornoLosa c, IReadOnlyList<Apoyo> apoyos, bool corridaEnU, double paso, double recubre, double fraccionLuz, double extMin, double extMax, IReadOnlyList<double> sueltas, double desfase = 0.0)
        {
            var tramos = new List<Tramo>();
            if (apoyos == null || apoyos.Count == 0) return tramos;
            // Windows lie along the cut direction, the opposite extent from the one used to place
            // the lines.
            double lo = (corridaEnU ? c.MinU : c.MinV) + recubre;
            double hi = (corridaEnU ? c.MaxU : c.MaxV) - recubre;
            var ordered = apoyos.OrderBy(a => a.Coord).ToList();
            // Ventana por apoyo: medio ancho mas la prolongacion de cada lado, acotada
            // a [extMin, extMax]; en los apoyos extremos la luz llega hasta el borde.
            var ventanas = new List<(double S, double E)>();
            for (int i = 0; i < ordered.Count; i++)
            {
                double coord = ordered[i].Coord;
                // A negative width counts as zero.
                double mitadAncho = Math.Max(0.0, ordered[i].Ancho) / 2.0;
                // The outer supports measure their span to the cover-inset edge. With lo 0.1,
                // supports at 5 and 15 of width 1, hi 19.9, fraccionLuz 0.25 and limits 1 to 3,
                // the first window is (3.275, 8) and the second is (12, 16.725).
                double luzIzq = i == 0 ? coord - lo : coord - ordered[i - 1].Coord;
                double luzDer = i == ordered.Count - 1
                    ? hi - coord
                    : ordered[i + 1].Coord - coord;
                // A negative span, from a support past the edge, counts as zero, so extMin still
                // applies.
                double extIzq = Acotar(fraccionLuz * Math.Max(0.0, luzIzq), extMin, extMax);
                double extDer = Acotar(fraccionLuz * Math.Max(0.0, luzDer), extMin, extMax);
                ventanas.Add((coord - mitadAncho - extIzq, coord + mitadAncho + extDer));
            }
            // Merging overlapping windows lets close supports yield one bar per line instead of
            // two stacked bars.
            ventanas = Fundir(ventanas);
            // Mismo reparto que el mallazo, con el offset de arranque solo en modo
            // automatico.
            double arranqueLo = (corridaEnU ? c.MinV : c.MinU) + recubre;
            double arranqueHi = (corridaEnU ? c.MaxV : c.MaxU) - recubre;
            // The offset moves only the first automatic line, and only when lines still fit;
            // Reparto then respaces the lines up to arranqueHi.
            if (sueltas == null && desfase > TolFt
                && arranqueLo + desfase < arranqueHi) arranqueLo += desfase;
            foreach (double v in Reparto(arranqueLo, arranqueHi, paso, sueltas))
                foreach (var (vs, ve) in Cortes(c, v, corridaEnU, recubre))
                    foreach (var (ws, we) in ventanas)
                    {
                        // The bar is the overlap of the inside segment and the window, so windows
                        // that reach past the outline or into holes are trimmed by the cut.
                        double s = Math.Max(vs, ws);
                        double e = Math.Min(ve, we);
                        if (e - s >= MinTramoFt) tramos.Add(new Tramo(v, s, e));
                    }
            return tramos;
        }

        #endregion

        #region Fusion de ventanas

        /// <summary>
        /// Ventanas fusionadas: las que se solapan se unen en una sola franja, asi
        /// cada corte emite un tramo por franja y no dos barras encimadas.
        /// </summary>
        public static List<(double S, double E)> Fundir(List<(double S, double E)> ventanas)
        {
            var fund = new List<(double S, double E)>();
            if (ventanas == null || ventanas.Count == 0) return fund;
            // After sorting by start, each window only needs comparing with the current merged
            // strip. For (0,3), (2,5) and (7,9) the result is (0,5) and (7,9).
            var order = ventanas.OrderBy(x => x.S).ToList();
            var cur = order[0];
            for (int i = 1; i < order.Count; i++)
                if (order[i].S <= cur.E + TolFt) cur = (cur.S, Math.Max(cur.E, order[i].E));
                else { fund.Add(cur); cur = order[i]; }
            fund.Add(cur);
            return fund;
        }

        #endregion
    }
}
