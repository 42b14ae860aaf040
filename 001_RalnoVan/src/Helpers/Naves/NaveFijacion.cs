/*
 * Picks the commercial self-drilling screw length for a required length, names it in inches, and
 * builds its solid parts for drawing. Lengths come in and go out in feet but are compared in
 * inches against a fixed table. Any requirement beyond the table gets its largest size. The
 * drawing stacks rubber, steel washer and hex head outward from the support point, runs the shank
 * inward, and tags each prism with its finish.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Tornillería de fijación de chapas: autoperforante #12-14 con arandela de EPDM,
    /// en largos comerciales de 3/4 a 6".
    /// </summary>
    public static class NaveFijacion
    {
        /// <summary>Largos comerciales del tornillo, en pulgadas: 3/4, 1, 1½, 2, 2½, 3, 4, 5 y 6".</summary>
        static readonly double[] LargosPulgada = { 0.75, 1, 1.5, 2, 2.5, 3, 4, 5, 6 };
        /// <summary>
        /// Feet per millimetre. Multiplying millimetres by it gives feet, and dividing feet by it
        /// gives millimetres.
        /// </summary>
        private const double Mm = 0.0032808398950131233;   // pies en un milímetro

        /// <summary>Espesor de la goma, en pies (2 mm).</summary>
        public const double GomaFt = 0.006561679790026247;
        /// <summary>Espesor de la arandela de acero, en pies (1 mm).</summary>
        public const double ArandelaFt = 0.0032808398950131233;
        /// <summary>Rosca mínima, en pies (10 mm).</summary>
        public const double RoscaMinimaFt = 0.03280839895013123;

        /// <summary>Largo comercial inmediatamente superior al que pide la cubierta.</summary>
        public static double LargoComercialFt(double requeridoFt)
        {
            // Example: a required 0.1 ft is about 30.5 mm, or 1.2 in, which the loop raises to 1.5
            // in.
            double reqPulg = requeridoFt / Mm / 25.4;
            // The tolerance keeps an exact table length that drifted slightly in floating point
            // from jumping to the next size.
            foreach (double cm in LargosPulgada)
                if (cm + 1e-6 >= reqPulg) return cm * 25.4 * Mm;
            // A need above 6 in still returns 6 in, so the result can be shorter than requested.
            return LargosPulgada[LargosPulgada.Length - 1] * 25.4 * Mm;
        }

        /// <summary>Designa el tornillo como lo nombra el fabricante (largo redondeado a 1/4").</summary>
        public static string Descripcion(double largoFt)
            => "Autoperforante #12-14 x " + Pulgadas(largoFt) + "\" c/arandela EPDM";

        static string Pulgadas(double largoFt)
        {
            double pulg = largoFt / Mm / 25.4;
            // The tolerance keeps a value like 1.9999999 from flooring to 1.
            int entero = (int)Math.Floor(pulg + 1e-6);
            double frac = pulg - entero;
            // The remainder snaps to quarters, so 1.5 in prints "1 1/2" and 0.75 in prints "3/4"
            // with no whole part.
            string fraccion = frac < 0.1 ? "" : frac < 0.3 ? "1/4" : frac < 0.6 ? "1/2" : "3/4";
            if (entero == 0) return fraccion;
            return fraccion.Length == 0 ? entero.ToString() : entero + " " + fraccion;
        }

        /// <summary>Dibuja un punto: goma, arandela de acero, cabeza y cuerpo hacia dentro del apoyo.</summary>
        public static void Agregar(List<(Solid S, NaveAcabado A)> partes, XYZ apoyo,
                                   XYZ haciaDentro, XYZ referencia, double largoFt)
        {
            // Normalizing accepts any non-zero direction; the outward direction is its opposite.
            var dentro = haciaDentro.Normalize();
            var fuera  = dentro.Negate();
            // Each part starts where the previous one ends: rubber at the support, steel washer 2
            // mm out, head 3 mm out. The shank runs inward for the length less 3 mm, never under 2
            // mm.
            double arandela = 8 * Mm;                    // arandela de 8 mm
            double cabeza   = 8 * Mm / Math.Sqrt(3);     // cabeza hexagonal
            double cabezaH  = 5.5 * Mm;                  // alto de la cabeza
            double cuerpoD  = 2.75 * Mm;                 // cuerpo del tornillo

            // Goma por fuera, pegada al apoyo.
            partes.Add((NaveGeometria.Prisma(apoyo, fuera, referencia, arandela, 12,
                                             GomaFt, 0), NaveAcabado.Goma));
            // Arandela de acero sobre la goma.
            partes.Add((NaveGeometria.Prisma(apoyo + fuera * GomaFt, fuera, referencia,
                                             arandela, 12, ArandelaFt, 0), NaveAcabado.Galvanizado));
            // Cabeza hexagonal sobre la arandela.
            partes.Add((NaveGeometria.Prisma(apoyo + fuera * (GomaFt + ArandelaFt), fuera, referencia,
                                             cabeza, 6, cabezaH, Math.PI / 6), NaveAcabado.Galvanizado));
            // Cuerpo: desde el apoyo hacia dentro, el largo menos la goma y la arandela.
            partes.Add((NaveGeometria.Prisma(apoyo, dentro, referencia, cuerpoD, 8,
                                             Math.Max(largoFt - GomaFt - ArandelaFt, GomaFt), 0),
                        NaveAcabado.Galvanizado));
        }
    }
}
