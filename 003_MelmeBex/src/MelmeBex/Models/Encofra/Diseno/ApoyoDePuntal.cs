/*
 * Sizes the sill under a prop: the footprint grows as the prop's axis leans away from vertical,
 * and the sill is centred on the prop foot.
 */
using System;

namespace MelmeBex.Models.Encofra.Diseno
{
    public readonly struct DurmientePuntal
    {
        public DurmientePuntal(double huella, double largo, double desde)
        {
            Huella = huella;
            Largo = largo;
            Desde = desde;
        }

        public double Huella { get; }

        public double Largo { get; }

        public double Desde { get; }

        public double Hasta => Desde + Largo;

        public bool Cubre(double desdePie, double hastaPie)
            => desdePie >= Desde - 1e-9 && hastaPie <= Hasta + 1e-9;
    }

    public static class ApoyoDePuntal
    {
        public const double HUELLA_MAXIMA = 12.0;

        /// <summary>
        /// Returns the width divided by the axis's vertical component, capped at twelve widths. For
        /// example, width 0.1 and component 0.5 give 0.2, and a component near zero gives the 1.2
        /// cap. A non-positive width gives 0.
        /// </summary>
        public static double Huella(double anchoPuntal, double componenteVerticalEje)
        {
            double a = Sano(anchoPuntal);
            if (a <= 0.0)
                return 0.0;

            double c = Math.Abs(Sano(componenteVerticalEje));
            if (c <= 1e-6)
                return a * HUELLA_MAXIMA;

            return Math.Min(a / c, a * HUELLA_MAXIMA);
        }

        public static DurmientePuntal Calcular(
            double anchoPuntal,
            double componenteVerticalEje,
            double espesorPuntal,
            double margen = 0.0)
        {
            double huella = Huella(anchoPuntal, componenteVerticalEje);
            double m = Math.Max(0.0, Sano(margen));
            // The length adds the margin on both sides but is never shorter than the prop
            // thickness. Desde is minus half the length, which centres the sill on zero.
            double largo = Math.Max(huella + 2.0 * m, Math.Max(0.0, Sano(espesorPuntal)));
            return new DurmientePuntal(huella, largo, -largo / 2.0);
        }

        private static double Sano(double v)
            => double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v;
    }
}
