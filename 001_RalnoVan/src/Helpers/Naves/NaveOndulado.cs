/*
 * Builds the cross-section of corrugated sheeting as a closed polygon in feet. The cover overload
 * chooses a nominal pitch from the cover name, and Nervios turns it into a whole number of ribs
 * that fill the width exactly. The numeric Perfil traces the outer face rib by rib, then returns
 * along the same face raised by the sheet thickness.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// La onda de la chapa: nervios y valles sobre el plano del panel, como contorno cerrado de la lámina
    /// con su espesor.
    /// </summary>
    public static class NaveOndulado
    {
        /// <summary>Espesor de la chapa en PIES (1,2 mm).</summary>
        public const double EspesorChapaFt = 0.003937007874015748;

        /// <summary>Perfil de la cobertura, en pies, con su alto, su paso nominal y el espesor de la chapa.</summary>
        public static List<(double x, double y)> Perfil(NaveCobertura material, double anchoFt)
        {
            return Perfil(anchoFt, material.EspesorFt, PasoNominal(material), EspesorChapaFt);
        }

        /// <summary>
        /// Paso nominal en pies: 177 mm para las coberturas de onda o de teja, 262,5 mm para las demás.
        /// </summary>
        public static double PasoNominal(NaveCobertura material)
        {
            // The name test ignores case; 177 mm becomes 0.581 ft and 262.5 mm becomes 0.861 ft.
            return (material.Nombre.IndexOf("Onda", StringComparison.OrdinalIgnoreCase) >= 0
                   || material.Nombre.IndexOf("Teja", StringComparison.OrdinalIgnoreCase) >= 0
                ? 177 : 262.5) * 0.0032808398950131233;   // mm → pies
        }

        /// <summary>Nervios enteros del ancho, con las crestas repartidas por igual: ningún recorte.</summary>
        public static (int nervios, double paso) Nervios(double anchoFt, double pasoNominalFt)
        {
            // Rounds to the nearest whole rib and stretches the pitch to fit. A 3 ft width with a
            // 0.581 ft nominal pitch gives 5.17, so 5 ribs of 0.6 ft. At least one rib is kept
            // even when the ratio rounds to zero.
            int nervios = Math.Max(1, (int)Math.Round(anchoFt / pasoNominalFt));
            return (nervios, anchoFt / nervios);
        }

        /// <summary>El 60 % del paso.</summary>
        public static double Valle(double paso) => paso * 0.6;
        public static List<(double x, double y)> Perfil(double anchoFt, double altoFt, double pasoNominalFt, double espesorFt)
        {
            (int nervios, double paso) = Nervios(anchoFt, pasoNominalFt);
            // Each pitch splits into a low stretch of cresta/2, a rising flank, a raised flat of
            // width valle, a falling flank and a second low cresta/2. With a 0.6 ft pitch that is
            // 0.084 raised, 0.078 per flank and 0.36 low in total.
            double valle = 0.14 * paso, flanco = 0.13 * paso;
            double cresta = paso - valle - 2 * flanco;
            var exterior = new List<(double x, double y)>();
            for (int i = 0; i < nervios; i++)
            {
                double x0 = i * paso;
                exterior.Add((x0, 0));
                exterior.Add((x0 + cresta / 2, 0));                      // valle izquierdo
                exterior.Add((x0 + cresta / 2 + flanco, altoFt));
                exterior.Add((x0 + cresta / 2 + flanco + valle, altoFt));
                exterior.Add((x0 + cresta / 2 + 2 * flanco + valle, 0));     // valle derecho
            }
            // The final point lies at the full width, which is where the last pitch ends, since
            // paso × nervios equals anchoFt.
            exterior.Add((anchoFt, 0));
            // Contorno cerrado: la misma lámina subida un espesor y recorrida al revés.
            var interior = new List<(double x, double y)>(exterior);
            // The copy keeps the outer points in order and appends them backwards at y +
            // espesorFt. The list thus runs out along the bottom face and back along the top, with
            // 5 × nervios + 1 points on each side.
            for (int i = exterior.Count - 1; i >= 0; i--) interior.Add((exterior[i].x, exterior[i].y + espesorFt));
            return interior;
        }
    }
}
