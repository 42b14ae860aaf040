/*
 * Finds the base elevation, the horizontal slab elevations and the stories lying at a given
 * elevation, and names diaphragms by elevation, all with a 0.01 m tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvilin.Bridge
{
    public static class ApoyosDiafragmas
    {
        public const double ToleranciaM = 0.01;

        public const string DiafragmaEtabs = "D1";

        /// <summary>
        /// Returns the lowest non-NaN value, or NaN when the input is empty or all NaN.
        /// </summary>
        public static double CotaBase(IEnumerable<double> cotas)
        {
            double num = double.NaN;
            foreach (double cota in cotas)
            {
                if (!double.IsNaN(cota) && (double.IsNaN(num) || cota < num))
                {
                    num = cota;
                }
            }
            return num;
        }

        public static List<string> EnCota(IEnumerable<(string NombrePiso, double CotaM)> puntos, double cota)
        {
            if (double.IsNaN(cota))
            {
                return new List<string>();
            }
            return (from p in puntos
                    where Math.Abs(p.CotaM - cota) <= 0.01
                    select p.NombrePiso).Distinct().ToList();
        }

        public static bool EsHorizontal(IReadOnlyList<double> z)
        {
            return z != null && z.Count >= 3 && z.Max() - z.Min() <= 0.01;
        }

        /// <summary>
        /// A slab with at least three points whose heights spread no more than 0.01 is reduced to
        /// its mean height; a mean within 0.01 of one already kept is dropped, so 3.000 and 3.005
        /// give one entry.
        /// </summary>
        public static List<double> CotasDeLosas(IEnumerable<IReadOnlyList<double>> losas)
        {
            List<double> list = new List<double>();
            foreach (IReadOnlyList<double> loswa in losas)
            {
                if (EsHorizontal(loswa))
                {
                    double v = loswa.Average();
                    if (!list.Any((double x) => Math.Abs(x - v) <= 0.01))
                    {
                        list.Add(v);
                    }
                }
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Example: -1.5 gives DIAF_N1_50 and 3.456 gives DIAF_3_46.
        /// </summary>
        public static string NombreDiafragmaSap(double cota)
        {
            return "DIAF_" + Math.Round(cota, 2).ToString("0.00", CultureInfo.InvariantCulture).Replace('-', 'N')
                .Replace('.', '_');
        }
    }
}
