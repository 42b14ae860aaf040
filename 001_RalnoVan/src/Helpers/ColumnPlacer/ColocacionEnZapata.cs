/*
 * Handles where and at what angle a column goes on a footing, without Revit. Proponer snaps a copy
 * of the template with AnchorZoneDetector, then checks and corrects the fit with PlantaColumnas.
 * Centrada aligns the outline's centroid with the footing's centre. GiroImantado snaps a rotation
 * to the footing axes or to 15° steps, and Normalizar and Grados0a360 are its angle helpers. Every
 * placement works on a Copia, so the template passed in is never changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer
{
    /// <summary>
    /// Logica de sitio del colocador, separada de la ventana para que se
    /// pueda probar sin Revit. Aqui viven el imantado de esquinas y ladoss,
    /// el centrado bajo una zapata y el giro imantado.
    /// </summary>
    public static class ColocacionEnZapata
    {
        private const double Grado = Math.PI / 180.0;

        /// <summary>
        /// Coloca una copia de la plantilla en la zapata. Si cae junto a una
        /// esquina o una arista se pega a ella con la separación pedida; si cae
        /// en el interior queda centrada en el punto pedido. Si no cabe se
        /// ajusta dentro del recinto; null si no hay sitio para ella.
        /// </summary>
        public static ColumnaDiseno Proponer(Poly2 zapata, ColumnaDiseno plantilla, Pt2 punto, double separacion)
        {
            if (zapata == null) throw new ArgumentNullException(nameof(zapata));
            if (plantilla == null) throw new ArgumentNullException(nameof(plantilla));

            // An outline with fewer than three points is not a polygon, so nothing can be placed.
            if (plantilla.ContornoLocal().Count < 3)
                return null;

            var nueva = plantilla.Copia();
            var hit = AnchorZoneDetector.Detect(zapata, punto);

            // An interior click keeps the requested point; a corner or edge click uses the snap
            // point. The gap is applied only at corners and edges, and a negative gap counts as 0.
            nueva.Centro = hit.Zone == AnchorZone.Interior ? punto : hit.SnapPoint;
            double sep = hit.Zone == AnchorZone.Interior ? 0 : Math.Max(0, separacion);

            // Only an interior placement that already fits is returned as it is. A column centred
            // on a corner or an edge always goes through AjustarDentro, which applies the gap.
            if (hit.Zone == AnchorZone.Interior && PlantaColumnas.Cabe(zapata, nueva.ContornoMundo(), 0))
                return nueva;

            var ajuste = PlantaColumnas.AjustarDentro(zapata, nueva, sep);
            if (!ajuste.HasValue)
                return null;

            nueva.Centro = ajuste.Value;
            return nueva;
        }

        /// <summary>
        /// Centro que deja el centroide del contorno sobre el centro de la
        /// zapata; si así no cabe, se ajusta dentro del recinto.
        /// </summary>
        public static Pt2? Centrada(Poly2 zapata, Pt2 centroZapata, ColumnaDiseno plantilla)
        {
            var nueva = plantilla.Copia();
            var deLocal = PlantaColumnas.Centroide(nueva.ContornoLocal());
            // The centroid offset is turned into world coordinates with the column's axes and then
            // subtracted, so the centroid lands on centroZapata. With EjeU = (1, 0) and a local
            // centroid of (0.1, 0), Centro becomes centroZapata − (0.1, 0).
            nueva.Centro = centroZapata - (nueva.EjeU * deLocal.X + nueva.EjeV * deLocal.Y);

            if (PlantaColumnas.Cabe(zapata, nueva.ContornoMundo(), 0))
                return nueva.Centro;

            return PlantaColumnas.AjustarDentro(zapata, nueva, 0);
        }

        /// <summary>
        /// Giro final imantado: el ángulo resultante se imanta a los ejes de la
        /// zapata, a sus perpendiculares o a múltiplos de 15° (tolerancia de 2°);
        /// si no queda cerca de ninguno se redondea a 1°. `deltaCrudo` es el giro
        /// pedido; `ejes` son los ángulos de imantación de la zapata; `libre`
        /// desactiva el imantado y redondea a 0,1°.
        /// </summary>
        public static double GiroImantado(double anguloInicial, double deltaCrudo, IEnumerable<double> ejes, bool libre)
        {
            double toleranciaRad = 2.0 * Grado;

            // In free mode the starting angle is ignored, and only the delta is rounded to 0.1°. A
            // delta of 30.006° returns 30.0°.
            if (libre)
                return Math.Round(deltaCrudo / Grado * 10) * 0.1 * Grado;

            double objetivo = anguloInicial + deltaCrudo;
            double mejorDif = double.MaxValue;
            double destino = objetivo;

            // The candidates are the footing's axes plus every 15° from 0° to 345°. Each candidate
            // is also tried turned by 90°, 180° and 270°.
            foreach (double eje in ejes.Concat(Enumerable.Range(0, 24).Select(i => i * 15 * Grado)))
            {
                for (int k = 0; k < 4; k++)
                {
                    double imantado = eje + k * Math.PI / 2;
                    // Normalizar gives the shortest signed difference, so 359° against 0° counts
                    // as 1°, not 359°.
                    double dif = Math.Abs(Normalizar(objetivo - imantado));

                    if (dif < mejorDif)
                    {
                        mejorDif = dif;
                        // The target is stored as the objective minus the wrapped difference. This
                        // keeps it next to the objective instead of a full turn away.
                        destino = objetivo - Normalizar(objetivo - imantado);
                    }
                }
            }

            // Starting at 10° with a delta of 21° gives an objective of 31°. That is 1° from 30°,
            // within tolerance, so the result is 20°. With a delta of 23.4° the objective is
            // 33.4°, which is 3.4° from 30°. If no footing axis is near, the delta is rounded to
            // 23°.
            return mejorDif <= toleranciaRad ? destino - anguloInicial : Math.Round(deltaCrudo / Grado) * Grado;
        }

        /// <summary>
        /// The result lies in (−π, π]. An input of exactly −π becomes π.
        /// </summary>
        public static double Normalizar(double rad)
        {
            while (rad > Math.PI) rad -= 2.0 * Math.PI;
            while (rad <= -Math.PI) rad += 2.0 * Math.PI;
            return rad;
        }

        /// <summary>
        /// Ángulo en grados en notación de planos (0° - 360°).
        /// </summary>
        public static double Grados0a360(double rad)
        {
            // The % operator keeps the sign, so negative angles are lifted by 360. A value that
            // rounds to 360.00, such as −0.001°, is reported as 0.
            double g = rad / Grado % 360;
            if (g < 0) g += 360;
            return Math.Round(g, 2) >= 360 ? 0 : g;
        }
    }
}
