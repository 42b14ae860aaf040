/*
 * Splits a straight length into standard panel sizes plus a trailing filler piece, and places
 * evenly spaced points along a span. Repartir turns the length and each panel size into whole 5 mm
 * steps and fills a table with the fewest panels that exactly cover each step count. It then picks
 * a covered length whose remainder fits within the allowed filler, preferring remainders of zero
 * or at least 50 mm. Completo cuts a length into equal pieces no longer than a maximum, and
 * Separados spreads positions between two ends after setting back a border.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.EncofraMetal
{
    /// <summary>
    /// Reparto de un largo en tableros modulares con compensador final.
    /// Las medidas se trabajan en pasos de 5 mm.
    /// </summary>
    public static class RepartoModular
    {
        /// <summary>
        /// Every measure is rounded to whole multiples of this step, in metres, so lengths and
        /// panel sizes become integers for the table below.
        /// </summary>
        public const double PASO = 0.005;
        /// <summary>
        /// Smallest filler the first search pass accepts; a remainder between zero and this size is
        /// avoided whenever another fit exists.
        /// </summary>
        public const double COMPENSADOR_MIN = 0.05;

        /// <summary>
        /// Cubre el largo con el menor número de tableros de las medidas dadas; lo que
        /// sobra (hasta compensadorMax) queda como compensador al final.
        /// </summary>
        public static List<Tramo> Repartir(double largo, IReadOnlyList<double> medidas, double compensadorMax)
        {
            var tramos = new List<Tramo>();
            // Lengths of half a step or less, and NaN, give no pieces, because the negated
            // comparison is true for both.
            if (!(largo > 0.0025)) return tramos;

            // The epsilon stops floating error from dropping a step: 1.23 / 0.005 gives 246, not
            // 245.
            int pasos = (int)Math.Floor(largo / PASO + 1e-06);
            // Sizes of one step or less are dropped, and duplicates after rounding are merged. The
            // rest are sorted largest first, which the fallback below relies on.
            int[] modulos = (medidas ?? Array.Empty<double>())
                .Where(m => m > PASO)
                .Select(m => (int)Math.Round(m / PASO))
                .Distinct()
                .OrderByDescending(x => x)
                .ToArray();
            // Maximum filler in steps; a negative limit becomes zero, so only exact covers
            // qualify.
            int holgura = Math.Max(0, (int)Math.Floor(compensadorMax / PASO + 1e-06));

            if (modulos.Length == 0)
            {
                // Without usable panel sizes the whole length becomes one piece with the filler
                // flag set.
                tramos.Add(new Tramo(0d, largo, true));
                return tramos;
            }

            // menor cantidad de tableros que cubre exactamente cada número de pasos
            var cantidad = new int[pasos + 1];
            // ultimo records the last panel used for each step count, so the chosen combination
            // can be rebuilt by walking back through it.
            var ultimo = new int[pasos + 1];
            // Unreachable counts hold int.MaxValue, which the loop treats as no solution; index 0
            // stays 0 as the empty fill.
            for (int p = 1; p <= pasos; p++) cantidad[p] = int.MaxValue;
            for (int p = 1; p <= pasos; p++)
            {
                foreach (int modulo in modulos)
                {
                    if (modulo > p || cantidad[p - modulo] == int.MaxValue) continue;
                    int total = cantidad[p - modulo] + 1;
                    // Among combinations with equal panel counts, the larger closing panel wins,
                    // which makes the rebuild deterministic.
                    if (total < cantidad[p] || (total == cantidad[p] && modulo > ultimo[p]))
                    {
                        cantidad[p] = total;
                        ultimo[p] = modulo;
                    }
                }
            }

            int minimoCompensador = (int)Math.Round(COMPENSADOR_MIN / PASO);
            int mejor = -1;
            foreach (bool exigirMinimo in new[] { true, false })
            {
                // Covered lengths are scanned from the full length down by at most the filler
                // limit, and a strict comparison keeps the longest cover among ties. Example: 1.23
                // m with 0.6 and 0.3 m panels and a 0.1 m filler scans 246 down to 226. Only 240
                // is reachable there, with 2 panels. Its 6-step remainder fails the 10-step
                // minimum in the first pass, so the second pass takes it and leaves a 0.03 m
                // filler.
                for (int cubierto = pasos; cubierto >= Math.Max(1, pasos - holgura); cubierto--)
                {
                    if (cantidad[cubierto] == int.MaxValue) continue;
                    int resto = pasos - cubierto;
                    if (exigirMinimo && resto > 0 && resto < minimoCompensador) continue;
                    if (mejor < 0 || cantidad[cubierto] < cantidad[mejor]) mejor = cubierto;
                }
                if (mejor >= 0) break;
                // When a pass finds nothing and the length is no more than the filler limit plus
                // the smallest panel, the whole length is returned as a single filler.
                if (largo <= compensadorMax + modulos.Min() * PASO + 1e-09)
                {
                    tramos.Add(new Tramo(0d, largo, true));
                    return tramos;
                }
            }

            if (mejor < 0)
            {
                // No cover fits within the limit: the largest panel not longer than the length
                // goes first and everything after it is filler. If every panel is longer, primero
                // is 0 and the whole length is filler.
                int primero = modulos.FirstOrDefault(t => t <= pasos);
                if (primero <= 0)
                {
                    tramos.Add(new Tramo(0d, largo, true));
                }
                else
                {
                    tramos.Add(new Tramo(0d, primero * PASO, false));
                    tramos.Add(new Tramo(primero * PASO, largo, true));
                }
                return tramos;
            }

            var piezas = new List<int>();
            // Walks back from the chosen step count, collecting one panel per jump until zero.
            for (int p = mejor; p > 0; p -= ultimo[p]) piezas.Add(ultimo[p]);
            piezas.Sort((a, b) => b.CompareTo(a));

            double posicion = 0d;
            foreach (int pieza in piezas)
            {
                tramos.Add(new Tramo(posicion, posicion + pieza * PASO, false));
                posicion += pieza * PASO;
            }

            // A remainder of at least one step, within tolerance, becomes the closing filler.
            // Anything smaller is absorbed by stretching the last panel to the exact end.
            if (largo - posicion >= 0.004999999)
                tramos.Add(new Tramo(posicion, largo, true));
            else if (tramos.Count > 0)
                tramos[tramos.Count - 1] = new Tramo(tramos[tramos.Count - 1].Desde, largo, false);

            return tramos;
        }

        /// <summary>
        /// Divide el largo en piezas iguales (redondeadas al paso) sin superar el máximo.
        /// </summary>
        public static List<Tramo> Completo(double largo, double maximo)
        {
            var tramos = new List<Tramo>();
            if (!(largo > 0.0025)) return tramos;

            // Piece count is the ceiling of length over maximum, and the epsilon stops an exact
            // multiple from gaining a piece. A maximum of one step or less gives a single piece.
            // Example: 2.5 m with a 1.2 m maximum gives 3 pieces of 0.835 m.
            int piezas = maximo > PASO ? Math.Max(1, (int)Math.Ceiling(largo / maximo - 1e-09)) : 1;
            double medida = Math.Round(largo / piezas / PASO) * PASO;
            double desde = 0d;
            for (int i = 0; i < piezas; i++)
            {
                // The last piece ends exactly at the length, so rounding error lands there: in the
                // example it runs from 1.67 to 2.5, which is 0.83 m.
                double hasta = i == piezas - 1 ? largo : desde + medida;
                tramos.Add(new Tramo(desde, hasta, false));
                desde = hasta;
            }
            return tramos;
        }

        /// <summary>
        /// Posiciones repartidas entre a y b dejando un borde en cada extremo,
        /// separadas como máximo separacionMax.
        /// </summary>
        public static List<double> Separados(double a, double b, double borde, double separacionMax)
        {
            var posiciones = new List<double>();
            double desde = a + borde;
            double hasta = b - borde;
            if (hasta < desde)
            {
                // When the borders overlap, the single position returned is the midpoint of a and
                // b.
                posiciones.Add((a + b) / 2d);
                return posiciones;
            }

            // The gap count is the smallest one that keeps each gap within separacionMax, and gaps
            // plus one positions are returned. Example: a 0, b 3, border 0.1 and maximum 1 give a
            // 2.8 span, 3 gaps and points 0.1, 1.033, 1.967 and 2.9.
            int vanos = separacionMax > 1e-06 ? Math.Max(1, (int)Math.Ceiling((hasta - desde) / separacionMax - 1e-09)) : 1;
            // A span of practically zero collapses to one position at desde.
            if (hasta - desde < 1e-06) vanos = 0;
            for (int i = 0; i <= vanos; i++)
                posiciones.Add(vanos == 0 ? desde : desde + (hasta - desde) * i / vanos);
            return posiciones;
        }
    }
}
