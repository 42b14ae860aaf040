/*
 * Cover spacers (dados) of a ribbed slab: where they go along a positive bar, which lines and
 * crossings get one at a given spacing, the height of the spacer under the temperature mesh, and
 * a spacer's volume. Lengths in metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Ladrillo
{
    public static class DadoRecubrimiento
    {
        /// <summary>Volume of a square spacer of side lado and height alto.</summary>
        public static double Volumen(double lado, double alto) => Math.Max(0, lado) * Math.Max(0, lado) * Math.Max(0, alto);

        /// <summary>
        /// Positions along a bar from desde to hasta: each clear span (or the whole range when no
        /// span is given) clipped to the bar gets as many spacers as the spacing fits, at least
        /// one, spread evenly with half a step at each end.
        /// </summary>
        public static List<double> Posiciones(IEnumerable<(double, double)> luces, double desde, double hasta, double separacion)
        {
            var posiciones = new List<double>();
            if (hasta <= desde) return posiciones;
            var tramos = (luces ?? Enumerable.Empty<(double, double)>())
                .Select(l => (Math.Max(desde, Math.Min(l.Item1, l.Item2)), Math.Min(hasta, Math.Max(l.Item1, l.Item2))))
                .Where(l => l.Item2 > l.Item1).OrderBy(l => l.Item1).ToList();
            if (tramos.Count == 0) tramos.Add((desde, hasta));
            foreach (var (ini, fin) in tramos)
            {
                double largo = fin - ini;
                int n = separacion > 0 ? Math.Max(1, (int)Math.Floor(largo / separacion + 1e-9)) : 1;
                for (int k = 0; k < n; k++) posiciones.Add(ini + (k + 0.5) * largo / n);
            }
            return posiciones;
        }

        /// <summary>
        /// Indices of the sorted values kept at the spacing: the first, then each one at least
        /// separacion past the last kept.
        /// </summary>
        public static List<int> Elegir(IReadOnlyList<double> valores, double separacion)
        {
            var elegidos = new List<int>();
            double? ultimo = null;
            for (int i = 0; i < (valores?.Count ?? 0); i++)
            {
                if (ultimo.HasValue && valores[i] - ultimo.Value < separacion - 1e-9) continue;
                elegidos.Add(i);
                ultimo = valores[i];
            }
            return elegidos;
        }

        /// <summary>
        /// Height of the spacer between the top of the bricks and the temperature bars, which lie
        /// under the negative bars: topping (slab less brick) less top cover and both diameters.
        /// Negative when the topping is too thin.
        /// </summary>
        public static double AltoBajoTemperatura(double espesorLosa, double altoLadrillo, double recubrimiento,
            double dbNegativo, double dbTemperatura) =>
            espesorLosa - altoLadrillo - recubrimiento - dbNegativo - dbTemperatura;
    }
}
