/*
 * Works out from plain elevations which diaphragm each support belongs to. CotasDeLosas collects
 * one elevation per group of horizontal slabs, NombreDiafragmaSap names each elevation, and EnCota
 * picks the points lying within 1 cm of a given elevation. CotaBase gives the lowest valid
 * elevation, ignoring NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvilin.Bridge
{
    /// <summary>
    /// Los apoyos del puente se cuelgan del diafragma de la losa que los soporta: un diafragma
    /// por cota de losa horizontal, con las cotas tal como vienen (no se suman ni se restan).
    ///
    /// Esta clase es PURA (sin COM): recibe cotas y devuelve que diafragma le toca a cada apoyo.
    /// Dos cotas que difieren menos de 1 cm (<see cref="ToleranciaM"/>) se consideran la misma.
    /// </summary>
    public static class ApoyosDiafragmas
    {
        /// <summary>Holgura en metros para decidir que una cota de un apoyo es la de una losa: 1 cm.</summary>
        public const double ToleranciaM = 0.01;

        /// <summary>Nombre del diafragma de piso del modelo ETABS.</summary>
        public const string DiafragmaEtabs = "D1";

        /// <summary>La cota mas baja que no sea <c>NaN</c>, o <c>NaN</c> si no hay ninguna.</summary>
        public static double CotaBase(IEnumerable<double> cotas)
        {
            // NaN is both the start value and the result for an empty or all-NaN input. Passing
            // that straight to EnCota returns an empty list.
            double cota = double.NaN;
            foreach (double c in cotas)
                if (!double.IsNaN(c) && (double.IsNaN(cota) || c < cota)) cota = c;
            return cota;
        }

        /// <summary>Ids de los puntos del piso que cae a esa cota, en orden.</summary>
        public static List<string> EnCota(IEnumerable<(string Id, double Z)> puntos, double cota)
        {
            if (double.IsNaN(cota)) return new List<string>();
            // The 1 cm band is inclusive, and Distinct drops repeated IDs while keeping first-seen
            // order.
            return puntos.Where(p => Math.Abs(p.Z - cota) <= ToleranciaM)
                         .Select(p => p.Id).Distinct().ToList();
        }

        /// <summary>Una losa trabaja en planta: al menos tres puntos y toda su z dentro de la
        /// tolerancia. Las losetas verticales no cuentan.</summary>
        public static bool EsHorizontal(IReadOnlyList<double> z)
            => z != null && z.Count >= 3 && z.Max() - z.Min() <= ToleranciaM;

        /// <summary>Las cotas de las losas horizontales, sin repetir y en orden ascendente: cada una
        /// habra de llevar su diafragma. Las de las losetas verticales no, y tampoco las de solo
        /// dos puntos.</summary>
        public static List<double> CotasDeLosas(IEnumerable<IReadOnlyList<double>> losas)
        {
            var cotas = new List<double>();
            foreach (IReadOnlyList<double> b in losas)
            {
                if (!EsHorizontal(b)) continue;
                // A slab's elevation is the mean of its z values, which all lie within 1 cm of
                // each other.
                double c = b.Average();
                // Example: slabs averaging 8.350 and 8.356 share one entry, 8.350. Each new
                // average is compared with the stored values, and the first one seen is kept.
                if (!cotas.Any(x => Math.Abs(x - c) <= ToleranciaM)) cotas.Add(c);
            }
            // Sorting happens only after grouping, so which average stands for a group depends on
            // input order.
            cotas.Sort();
            return cotas;
        }

        /// <summary>Nombre del diafragma ETABS de una cota, ej. <c>DIAF_N8_35</c> (2 decimales: 1 cm). El diafragma de piso del bridge es <c>D1</c>, asi que el prefijo propio evita cualquier choque.</summary>
        public static string NombreDiafragmaSap(double cota)
            => "DIAF_" + Math.Round(cota, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                                            .Replace('-', 'N').Replace('.', '_');
    }
}
