/*
 * Computes height lists along a wall. Repartir places tie levels at equal steps from a start to an
 * end height, including both ends. Alturas places brace levels at equal steps above the ground up
 * to the wall top, capped at a maximum count.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Distribuye yugos sobre un muro entre una cota de inicio y una de fin:
    /// primer yugo en la cota de inicio, último en la cota final,
    /// entre medio a separación igual para no dejar uno pegado al final.
    /// </summary>
    public static class NivelesYugo
    {
        public static List<double> Repartir(double zInicio, double zTope, double espaciado, double separacionMinima)
        {
            var niveles = new List<double>();
            if (double.IsNaN(zInicio) || double.IsNaN(zTope)) return niveles;
            if (zTope < zInicio) zTope = zInicio;

            double total = zTope - zInicio;
            if (total <= 1e-9 || espaciado <= 1e-9) { niveles.Add(zTope); return niveles; }   // un solo yugo

            // The 1e-9 stops an exact multiple from rounding up, so 2.0/0.5 gives 4 steps, not 5.
            // With total 2.0, spacing 0.6 and minimum 0.6, ceil(3.33)=4 steps of 0.5 are too
            // close. The loop then drops to 3 steps of 0.667, giving 4 levels.
            int n = Math.Max(1, (int)Math.Ceiling(total / espaciado - 1e-9));
            while (n > 1 && total / n < separacionMinima) n--;        // evita yugos muy juntos
            // A span shorter than the minimum returns only the top level, with no level at
            // zInicio.
            if (total < separacionMinima) { niveles.Add(zTope); return niveles; }             // un único tramo corto

            double paso = total / n;
            for (int i = 0; i <= n; i++) niveles.Add(zInicio + paso * i);
            niveles[niveles.Count - 1] = zTope;                        // fija el último exacto
            return niveles;
        }
    }

    /// <summary>
    /// Reparte niveles de puntal entre el terreno y el tope del muro: el menor número
    /// de tramos iguales cuya separación no supera la máxima, limitado al máximo dado.
    /// </summary>
    public static class NivelesPuntal
    {
        public const int MAXIMO = 6;

        /// <summary>
        /// Alturas de los niveles medidas desde el terreno; el último coincide con el tope
        /// del muro. Número de tramos = max(1, min(maximo, ceil(altura/separacionMaxima))),
        /// separación = altura/tramos.
        /// </summary>
        public static List<double> Alturas(double alturaMuro, double separacionMaxima, int maximo = MAXIMO)
        {
            var alturas = new List<double>();
            if (double.IsNaN(alturaMuro) || double.IsInfinity(alturaMuro) || alturaMuro <= 1e-9) return alturas;
            double sep = separacionMaxima > 1e-9 && !double.IsNaN(separacionMaxima)
                && !double.IsInfinity(separacionMaxima)
                ? separacionMaxima : alturaMuro;             // sin separación: un único nivel
            int tope = Math.Max(1, maximo);
            int gaps = Math.Max(1, (int)Math.Ceiling(alturaMuro / sep - 1e-9));
            gaps = Math.Min(gaps, tope);
            // The ground is not included, and dividing by gaps at each level puts the last one
            // exactly at the wall top. Height 3.0 with spacing 1.2 gives ceil(2.5)=3 gaps at 1.0,
            // 2.0 and 3.0. Height 10 with spacing 1 is capped at 6 gaps of 1.667, above the
            // requested spacing.
            for (int i = 1; i <= gaps; i++) alturas.Add(alturaMuro * i / gaps);
            return alturas;
        }
    }
}
