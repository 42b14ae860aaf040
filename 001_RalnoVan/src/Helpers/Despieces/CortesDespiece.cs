/*
 * Finds dimension positions along a bar in its own scale from 0 to the bar length. Candidatos and
 * Vanos both pass the supports through Fusionar, which clips, sorts and merges them, and then walk
 * the gaps between merged supports. Candidatos places a midpoint and edge-offset points in each
 * gap, while Vanos returns gaps of at least a minimum length in absolute coordinates. MuroEsApoyo
 * and Letra are separate pure helpers, and no state is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.Despieces
{
    /// <summary>
    /// Motor geometrico del despiece por cortes: posiciones candidatas de cota a lo
    /// largo de una barra segun sus apoyos, vanos libres entre apoyos, criterio de
    /// apoyo de un muro y rotulos de boceto.
    /// </summary>
    public static class CortesDespiece
    {
        private const double Tol = 1e-6;
        // Umbral de paralelismo plano-muro: por debajo el muro cuenta como apoyo.
        private const double ParaleloMuro = 0.7;

        /// <summary>
        /// Bordes candidatos a cota, ordenados por posicion. La barra se divide en las
        /// regiones libres entre apoyos; en cada region va un candidato al medio y,
        /// en cada extremo que toca un apoyo (o un extremo cubierto), otro a un margen
        /// de max(minimoBorde, largo/6). Regiones menores de 3 margenes solo llevan el
        /// del medio. Sin apoyos, si ningun extremo esta cubierto se marcan ambos.
        /// </summary>
        /// <param name="largo">Extension a lo largo de la barra (ft).</param>
        /// <param name="apoyos">Intervalos [s,e] en la misma escala.</param>
        /// <param name="holguraExtremo">Holgura con la que un apoyo mas alla del extremo
        /// aun lo cubre.</param>
        public static List<double> Candidatos(double largo, IEnumerable<(double S, double E)> apoyos, double minimoBorde, double holguraExtremo = 0.0)
        {
            var cand = new List<double>();
            if (largo <= Tol) return cand;
            // Reversed intervals are flipped to S ≤ E. The end-cover tests use these unclipped
            // intervals, so a support lying past an end still counts.
            var norm = (apoyos ?? Array.Empty<(double S, double E)>())
                .Select(a => (S: Math.Min(a.S, a.E), E: Math.Max(a.S, a.E))).ToList();
            // Extremo CUBIERTO: un apoyo arranca en o antes del extremo y llega a el
            // dentro de la holgura.
            bool inicioCubierto = norm.Any(a => a.S <= Tol && a.E >= -holguraExtremo - Tol);
            // For largo 10 and holgura 0.2, a support (10.1, 12) covers the end because it reaches
            // past 10 and starts by 10.2.
            bool finCubierto = norm.Any(a => a.E >= largo - Tol && a.S <= largo + holguraExtremo + Tol);
            // A support that lies wholly outside [0, largo] is clipped away here, yet may still
            // cover an end.
            var fus = Fusionar(largo, norm);
            var regiones = new List<(double S, double E, bool Inicio, bool Fin)>();
            if (fus.Count == 0)
            {
                // Sin apoyo dentro de la barra: si ningun extremo esta cubierto se
                // marcan ambos bordes.
                bool cortarLibre = !inicioCubierto && !finCubierto;
                // If only one end is covered, only that end is marked; a fully free bar marks
                // both.
                regiones.Add((0.0, largo, inicioCubierto || cortarLibre, finCubierto || cortarLibre));
            }
            else
            {
                // A region's edge that touches an inner support is always marked; an outer edge is
                // marked only when that end is covered.
                if (fus[0].S > Tol)
                    regiones.Add((0.0, fus[0].S, inicioCubierto, true));
                for (int i = 0; i + 1 < fus.Count; i++)
                    regiones.Add((fus[i].E, fus[i + 1].S, true, true));
                if (fus[fus.Count - 1].E < largo - Tol)
                    regiones.Add((fus[fus.Count - 1].E, largo, true, finCubierto));
            }
            foreach (var (S, E, Inicio, Fin) in regiones)
            {
                double regLen = E - S;
                if (regLen <= Tol) continue;
                // For a 12 ft region with minimoBorde 1, margen is 2 and the points are 2, 6 and
                // 10. A 2.5 ft region gets margen 1 and, being under 3, only its midpoint 1.25.
                double margen = Math.Max(minimoBorde, regLen / 6.0);
                double medio = (S + E) / 2.0;
                // Region corta: solo el candidato al medio.
                if (regLen < 3.0 * margen) { cand.Add(medio); continue; }
                if (Inicio) cand.Add(S + margen);
                cand.Add(medio);
                if (Fin) cand.Add(E - margen);
            }
            // Points from all regions are sorted together, and duplicates are kept.
            cand = cand.OrderBy(x => x).ToList();
            return cand;
        }

        /// <summary>
        /// Vanos libres entre apoyos dentro de [inicio, fin]: los huecos entre apoyos
        /// fusionados (y hasta el fin) de al menos <paramref name="minimo"/> de largo.
        /// </summary>
        /// <returns>Vanos [S, E] en la misma escala, ascendentes.</returns>
        public static List<(double S, double E)> Vanos(double inicio, double fin, IEnumerable<(double S, double E)> apoyos, double minimo)
        {
            var vanos = new List<(double S, double E)>();
            double largo = fin - inicio;
            if (largo <= Tol) return vanos;
            double cursor = 0.0;   // inicio del siguiente vano, local (0 = inicio).
            // Supports are moved into the local scale first, because Fusionar clips to [0, largo].
            foreach (var (s, e) in Fusionar(largo,
                (apoyos ?? Array.Empty<(double S, double E)>()).Select(a => (a.S - inicio, a.E - inicio))))
            {
                // For inicio 10, fin 20, supports (12,13) and (15,16) and minimo 1, the spans are
                // (10,12), (13,15) and (16,20).
                if (s - cursor >= minimo) vanos.Add((inicio + cursor, inicio + s));
                cursor = Math.Max(cursor, e);
            }
            // The gap from the last support to fin is checked separately.
            if (largo - cursor >= minimo) vanos.Add((inicio + cursor, fin));
            return vanos;
        }

        /// <summary>
        /// Un muro es apoyo solo si es estructural y, ademas, su paralelismo con el
        /// plano queda bajo el umbral o el centro cae fuera de [inicio, fin].
        /// </summary>
        public static bool MuroEsApoyo(bool estructural, double paralelismo, double centro, double inicio, double fin)
            => estructural && (paralelismo < ParaleloMuro || centro <= inicio || centro >= fin);

        /// <summary>
        /// Rotulo de boceto: indice 0 = A, 25 = Z, 26 = AA, 27 = AB... Base 26
        /// biyectiva; indices negativos dan "?".
        /// </summary>
        public static string Letra(int indice)
        {
            if (indice < 0) return "?";
            var letras = new List<char>();
            int i = indice;
            do
            {
                // Subtracting 1 after dividing makes the numbering bijective. For 27: 27 % 26
                // gives B, then 27/26 − 1 = 0 gives A, then −1 ends the loop, giving "AB".
                letras.Insert(0, (char)('A' + i % 26));
                i = i / 26 - 1;
            } while (i >= 0);
            return new string(letras.ToArray());
        }

        // Intervalos en la escala de la barra, clipados a [0, largo], ordenados y
        // fusionados cuando se tocan o solapan.
        private static List<(double S, double E)> Fusionar(double largo, IEnumerable<(double S, double E)> apoyos)
        {
            // Intervals no longer than Tol after clipping, including those wholly outside the bar,
            // are dropped.
            var ord = apoyos
                .Select(a => (S: Math.Max(0.0, Math.Min(a.S, a.E)), E: Math.Min(largo, Math.Max(a.S, a.E))))
                .Where(a => a.E - a.S > Tol).OrderBy(a => a.S).ToList();
            var fus = new List<(double S, double E)>();
            foreach (var a in ord)
            {
                // Intervals that touch within Tol or overlap grow the last merged one, so the
                // result is ascending and never overlaps.
                if (fus.Count > 0 && a.S <= fus[fus.Count - 1].E + Tol)
                    fus[fus.Count - 1] = (fus[fus.Count - 1].S, Math.Max(fus[fus.Count - 1].E, a.E));
                else fus.Add(a);
            }
            return fus;
        }
    }
}
