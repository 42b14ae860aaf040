/*
 * Turns reinforcement data into drawing text. Diameters become commercial labels, lengths are
 * shown in metres with two decimals, and weights are given in kg per metre. Imperial supplies the
 * diameter part of TextoZona, TextoZonasColumna and ResumirEstribos. SeparacionMm and
 * FusionarZonas prepare the zone values that those texts print, and ClaveDeTramos builds a
 * grouping key from a list of spans. The class keeps no mutable state, and every number is
 * formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalnoVan.Helpers.Despieces
{
    /// <summary>
    /// Notación oficial de los planos de despiece de armadura (heredada de
    /// VerEstribadoGrafico y VerArmaduraGrafico): diámetro en fracciones
    /// imperiales ("Ø 1/2\""), longitudes en metros con 2 decimales y pesos en
    /// kg/m. Motor compartido por el svg de vigas y por planos.svg.cs: pintar un
    /// estribo o una barra con esta notación es lo que convierte el "3D en 2D".
    /// Todo es Core puro (checklist §7.2): cálculo y formato con CultureInfo
    /// invariante, sin Revit.
    /// </summary>
    public static class NotacionDespiece
    {
        /// <summary>
        /// With the invariant culture the decimal separator is always a dot, whatever the machine
        /// locale, so 2.5 formatted as "0.00" gives "2.50".
        /// </summary>
        public static readonly CultureInfo Plano = CultureInfo.InvariantCulture;

        /// <summary>Tablas comerciales mm -> "Ø ..." (VerArmaduraGrafico).</summary>
        private static readonly (double mm, string etiqueta)[] Comerciales =
        {
            (6.4, "1/4\""), (8, "8mm"), (9.5, "3/8\""), (12, "12mm"), (12.7, "1/2\""),
            (15.9, "5/8\""), (19.1, "3/4\""), (22.2, "7/8\""), (25.4, "1\""),
            (28.7, "1 1/8\""), (32.3, "1 1/4\""), (35.8, "1 3/8\"")
        };

        /// <summary>
        /// This table is separate from Comerciales: a 6 mm bar has a weight here but no commercial
        /// label, so Imperial prints it as "Ø 6mm".
        /// </summary>
        private static readonly (double mm, double kgPorM)[] Pesos =
        {
            (6, 0.222), (6.4, 0.250), (8, 0.395), (9.5, 0.560), (12, 0.888),
            (12.7, 0.994), (15.9, 1.552), (19.1, 2.235), (22.2, 3.042), (25.4, 3.973),
            (28.7, 5.060), (32.3, 6.404), (35.8, 7.907)
        };

        /// <summary>
        /// Labels tolerate up to 1.6 mm of difference. For 13 mm the nearest entry is 12.7, which
        /// is 0.3 away, so the label is "1/2"".
        /// </summary>
        private const double ToleranciaDiametroMm = 1.6;
        /// <summary>
        /// Weights use a narrower window than labels, so a diameter can get a commercial label and
        /// still have its weight extrapolated.
        /// </summary>
        private const double ToleranciaPesoMm = 0.6;
        /// <summary>
        /// Kilograms per metre per mm² of diameter. A 40 mm bar gives 0.00617 × 1600 = 9.872 kg/m.
        /// </summary>
        private const double AceroKgPorMm2M = 0.00617;

        public static string Metros(double metros) => metros.ToString("0.00", Plano);
        public static string Milimetros(double mm) => mm.ToString("0", Plano);
        public static string Kilos(double kg) => kg.ToString("0.00", Plano);

        /// <summary>Diámetro en mm -> etiqueta comercial ("Ø 1/2\"", "Ø 12mm").</summary>
        public static string Imperial(double diaMm)
        {
            if (diaMm <= 0)
                return "Ø?";

            // OrderBy is stable, so when two entries are equally distant the one listed first
            // wins. For 8.75 mm, both 8 and 9.5 are 0.75 away, and the result is "Ø 8mm".
            var cercano = Comerciales.OrderBy(t => System.Math.Abs(t.mm - diaMm)).First();
            // Outside the tolerance the millimetres are printed instead. For 50 mm the nearest
            // entry is 35.8, which is 14.2 away, so the result is "Ø 50mm".
            return System.Math.Abs(cercano.mm - diaMm) <= ToleranciaDiametroMm
                ? $"Ø {cercano.etiqueta}"
                : $"Ø {Milimetros(diaMm)}mm";
        }

        /// <summary>Peso kg/m: tabla comercial o extrapolación volumétrica.</summary>
        public static double PesoKgPorMetro(double diaMm)
        {
            if (diaMm <= 0)
                return 0;

            // For 10 mm the nearest entry is 9.5, which is within 0.6, so the weight is 0.560. For
            // 11 mm the nearest entry is 12, which is 1.0 away, so the weight is round(0.00617 ×
            // 121, 3) = 0.747.
            var cercano = Pesos.OrderBy(p => System.Math.Abs(p.mm - diaMm)).First();
            return System.Math.Abs(cercano.mm - diaMm) <= ToleranciaPesoMm
                ? cercano.kgPorM
                : System.Math.Round(AceroKgPorMm2M * diaMm * diaMm, 3);
        }

        /// <summary>
        /// Clave canónica de una lista de tramos: la secuencia o su espejo, la
        /// que sea menor. Así tramos 80 / 60 - 60 / 80 agrupan como "80-60-60-80".
        /// </summary>
        public static string ClaveDeTramos(IReadOnlyList<double> tramosM)
        {
            // A null or empty list gives an empty key, so every such list falls into the same
            // group.
            if (tramosM == null || tramosM.Count == 0)
                return "";

            // En centímetros enteros: evita que la resta de tramos deje colar
            // flotantes (0,8200000000001) en la clave del despiece.
            var ida = tramosM.Select(t => (int)System.Math.Round(t * 100.0, MidpointRounding.AwayFromZero)).ToList();
            // The two sequences are compared element by element, and only the first position where
            // they differ decides. Spans [0.6, 0.6, 0.8] keep their order, while [0.8, 0.6, 0.6]
            // switch to their reverse. Both therefore give the key "60-60-80".
            var vuelta = ida.AsEnumerable().Reverse().ToList();
            for (int i = 0; i < ida.Count; i++)
            {
                if (ida[i] == vuelta[i])
                    continue;
                if (vuelta[i] < ida[i])
                    ida = vuelta;
                // Stops at the first difference; a palindrome never reaches this line and keeps
                // its own order.
                break;
            }

            return string.Join("-", ida.Select(c => c.ToString(Plano)));
        }

        /// <summary>
        /// Separación de una zona de barras a partir de las posiciones (mm) de
        /// sus puntos dentro de la barra: mediana de los paso a paso, así punta
        /// y centro se reparten solos. 0 si la zona solo tiene un punto.
        /// </summary>
        public static double SeparacionMm(IReadOnlyList<double> posicionesMm)
        {
            // At least two positions are needed to form one step.
            if (posicionesMm == null || posicionesMm.Count < 2)
                return 0;

            var pasos = new List<double>();
            for (int i = 1; i < posicionesMm.Count; i++)
                pasos.Add(System.Math.Abs(posicionesMm[i] - posicionesMm[i - 1]));
            // Sorting puts the median in the middle. For positions 0, 50, 250, 450, 650, 700 the
            // steps are 50, 200, 200, 200, 50, and the median is 200. The short end steps
            // therefore do not change the spacing.
            pasos.Sort();

            int mitad = pasos.Count / 2;
            // An even number of steps averages the two middle ones. Steps 100, 200, 300, 400 give
            // 250.
            return pasos.Count % 2 == 1 ? pasos[mitad] : (pasos[mitad - 1] + pasos[mitad]) / 2.0;
        }

        /// <summary>
        /// Línea de zona con notación de planos: "4Ø1/2"@02.38". Con una sola
        /// barra esa única barra lleva su distancia a la cara:
        /// "1Ø1\"@03.17" es la barra central y "1Ø1\"@00.06" la de esquina.
        /// </summary>
        public static string TextoZona(int cantidad, double separacionMm, double diaMm, double distanciaCaraMm)
        {
            // Removes the space after the symbol, so "Ø 1/2"" becomes "Ø1/2"".
            var dia = Imperial(diaMm).Replace("Ø ", "Ø");
            // A single bar shows its distance to the face, with negative values raised to 0. A
            // count of zero or less is still printed as 1. For 4 bars, 238 mm spacing and a 12.7
            // mm diameter the text is "4Ø1/2"@0.24".
            double mm = cantidad <= 1 ? System.Math.Max(distanciaCaraMm, 0) : separacionMm;
            return $"{System.Math.Max(cantidad, 1)}{dia}@{Metros(mm / 1000.0)}";
        }

        /// <summary>
        /// Zonas consecutivas del MISMO grupo que solo se distinguen porque en
        /// la hoja se pintan en columnas distintas: se funden en una zona de más
        /// cantidad manteniendo la separación (vigas B25 C y D, cauces que
        /// caben enteros tras el zigzag).
        /// </summary>
        public static List<(int cantidad, double separacionMm, double distanciaCaraMm)> FusionarZonas(
            IEnumerable<(int cantidad, double separacionMm, double distanciaCaraMm)> zonas)
        {
            var fundidas = new List<(int, double, double)>();
            foreach (var zona in zonas)
            {
                if (fundidas.Count > 0)
                {
                    var anterior = fundidas[fundidas.Count - 1];
                    // Two zones merge only when both have more than one bar and their spacings
                    // differ by less than 5 mm. The merged zone keeps the earlier zone's spacing
                    // and face distance, and it can absorb the next zone too. For example, (3,
                    // 200) followed by (4, 203) becomes (7, 200).
                    if (anterior.Item1 > 1 && zona.Item1 > 1 && System.Math.Abs(anterior.Item2 - zona.Item2) < 5)
                    {
                        fundidas[fundidas.Count - 1] = (anterior.Item1 + zona.Item1, anterior.Item2, anterior.Item3);
                        continue;
                    }
                }
                fundidas.Add(zona);
            }
            return fundidas;
        }

        /// <summary>
        /// Despiece de armadura de columna en notación de planos, por zonas a lo
        /// largo de la columna (h en mm): "□ Ø1/2": 5@04.76. Si una barra se
        /// dobla (varía su longitud) hay zonas separadas en la misma línea;
        /// formato heredado de IngenieroNavegadorColumnas.TextoZonasColumna.
        /// </summary>
        public static string TextoZonasColumna(
            IEnumerable<(int cantidad, double separacionMm, double distanciaCaraMm)> zonas,
            double diaMm)
        {
            var dia = Imperial(diaMm).Replace("Ø ", "Ø");
            // A single-bar zone prints "1@" with its face distance; any other zone prints its
            // count and its spacing in metres.
            var partes = zonas.Select(z => z.cantidad <= 1
                ? "1@" + Metros(System.Math.Max(z.distanciaCaraMm, 0) / 1000.0)
                : $"{z.cantidad}@{Metros(z.separacionMm / 1000.0)}").ToList();

            // With no zones, only the symbol and the diameter are printed, without a colon.
            return partes.Count == 0 ? $"□ {dia}" : $"□ {dia}: " + string.Join(", ", partes);
        }

        /// <summary>
        /// Estribos repetidos por tramos: exteriores -> [cantidad, separación],
        /// "R" marca el tramo central cuando la distribución es simétrica.
        /// posicionesMm: posición mm de cada estribo, primero en la punta
        /// (en columna: de arriba abajo).
        /// </summary>
        public static string ResumirEstribos(IReadOnlyList<double> posicionesMm, double diaEstriboMm)
        {
            if (posicionesMm == null)
                return "□ Ø?";

            // Imperial also returns "Ø?" for a diameter of zero or less, so a missing diameter is
            // marked the same way whether or not there are positions.
            var diaTexto = posicionesMm.Count > 0 || diaEstriboMm > 0 ? Imperial(diaEstriboMm).Replace("Ø ", "Ø") : "Ø?";
            // Two stirrups make only one gap, which is too few to find a middle span and its two
            // sides.
            if (posicionesMm.Count < 3)
                return $"□ {diaTexto}";

            // Tramos de extremo a extremo en cm.
            var tramos = new List<(int reps, int cm)>();
            for (int i = 1; i < posicionesMm.Count; i++)
            {
                // Gaps are rounded to whole centimetres, halves away from zero, and runs of equal
                // gaps are counted together. Gaps of 49.6 and 50.4 mm both become 5 cm and count
                // as one run of 2.
                int cm = (int)System.Math.Round((posicionesMm[i] - posicionesMm[i - 1]) / 10.0, MidpointRounding.AwayFromZero);
                if (tramos.Count > 0 && tramos[tramos.Count - 1].cm == cm)
                    tramos[tramos.Count - 1] = (tramos[tramos.Count - 1].reps + 1, cm);
                else
                    tramos.Add((1, cm));
            }

            // Eje de la simetría: el tramo que queda justo en medio.
            int destro = (posicionesMm.Count - 2) / 2;
            int acum = 0, iEje = 0;
            for (int i = 0; i < tramos.Count; i++)
            {
                // Finds the run that holds the middle gap by adding up run lengths until that
                // index is passed.
                if (destro < acum + tramos[i].reps) { iEje = i; break; }
                acum += tramos[i].reps;
            }

            var exteriores = tramos.Take(iEje).ToList();
            var exterioresInversos = tramos.Skip(iEje + 1).Reverse().ToList();

            var partes = new List<string>();
            if (exteriores.SequenceEqual(exterioresInversos))
            {
                partes.AddRange(exteriores.Select(t => $"{t.reps}@{Metros(t.cm / 100.0)}"));
                partes.Add($"R@{Metros(tramos[iEje].cm / 100.0)}");
            }
            else
            {
                // Without symmetry every run is listed in order and no "R" is printed.
                partes.AddRange(tramos.Select(t => $"{t.reps}@{Metros(t.cm / 100.0)}"));
            }

            return $"□ {diaTexto}; " + string.Join("; ", partes) + ";";
        }
    }
}
