/*
 * Computes wall reinforcement geometry without touching Revit: heights for the distributed
 * horizontal bars, the side a hook bends toward, how many bar diameters a hook may extend, and a
 * spacing label built from millimetres. Every method is static and keeps no state.
 * ProlongacionQueCabe starts from ProlongacionDeGancho and caps that value to the room the
 * geometry leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalnoVan.Helpers.Muros
{
    /// <summary>
    /// Geometría pura del armado de muros (sin API Revit): alturas del
    /// repartido, orientación de la pata del gancho y su prolongación.
    /// Se separa aquí para poder probarla sin tomar el documento.
    /// </summary>
    public static class MuroGeometria
    {
        /// <summary>
        /// Alturas absolutas de cada barra del repartido: desde un recubrimiento sobre
        /// la cara inferior hasta uno bajo la superior. Se saltan las que
        /// coinciden con barras ya colocadas (<paramref name="quitadas"/>).
        /// Devuelve lista vacía si no cabe nada.
        /// </summary>
        public static List<double> AlturasHorizontales(
            double zBottom, double zTop, double upZ, double cover, double spacing,
            IReadOnlyList<double> quitadas)
        {
            var alturas = new List<double>();
            // A zero or negative spacing would make the loop below never end, so tiny spacings
            // yield no bars.
            if (spacing < 0.01) return alturas;

            // When upZ is nearly zero it is replaced by 1 so the division below stays finite.
            double escala = Math.Abs(upZ) > 1e-6 ? upZ : 1.0;

            // Longitud medida a lo largo del eje escalado por upZ, descontado el recubrimiento superior.
            double disponible = (zTop - zBottom) / escala - cover;
            // If the usable span is shorter than the bottom cover, not even the first bar fits.
            if (disponible < cover) return alturas;

            // The 1e-9 slack keeps the last bar when repeated additions drift just past the limit.
            // Example: zBottom 0, zTop 3, upZ 1, cover 0.05, spacing 0.2 gives a limit of 2.95 and
            // 15 heights, 0.05 through 2.85.
            for (double a = cover; a <= disponible + 1e-9; a += spacing)
            {
                double z = zBottom + a * escala;
                // Si la altura coincide (casi) con una ya colocada, se salta.
                if (quitadas.Any(q => Math.Abs(q - z) < 1e-6)) continue;

                alturas.Add(z);
            }
            return alturas;
        }

        /// <summary>
        /// ¿El codo del gancho queda hacia la izquierda? Se decide con el signo del
        /// producto mixto (p × d) · h: no negativo → izquierda.
        /// </summary>
        public static bool GanchoALaIzquierda(
            double px, double py, double pz, double dx, double dy, double dz,
            double hx, double hy, double hz)
        {
            double cx = py * dz - pz * dy;      // producto cruz p × d
            double cy = pz * dx - px * dz;
            double cz = px * dy - py * dx;
            // A zero product means p, d and h lie in one plane, and that case counts as left.
            return cx * hx + cy * hy + cz * hz >= 0;
        }

        /// <summary>
        /// Prolongación del gancho, en diámetros, para un doblez de <paramref name="grados"/>:
        /// 180° o más → 4, 135° o más → 8, menos → 12.
        /// </summary>
        public static double ProlongacionDeGancho(double grados)
            => grados >= 180.0 ? 4.0 : grados >= 135.0 ? 8.0 : 12.0;

        /// <summary>
        /// Prolongación en diámetros acotada a lo que permite la geometría: a
        /// <paramref name="disponible"/> se le descuenta la flecha del doblez
        /// (<paramref name="radioDoblez"/>·(1−cos θ)) y lo que queda se divide por sen θ
        /// y por el diámetro. Devuelve 0 si no queda altura o si caben menos de 4
        /// diámetros; con diámetro no positivo devuelve la prolongación solicitada.
        /// </summary>
        public static double ProlongacionQueCabe(
            double grados, double diametro, double disponible, double radioDoblez)
        {
            double solicitada = ProlongacionDeGancho(grados);
            // Without a usable diameter there is no way to convert lengths to diameters, so the
            // table value is returned unchanged.
            if (diametro <= 0) return solicitada;

            double theta = grados * Math.PI / 180.0;

            // Altura que queda tras descontar la flecha del doblez.
            double altura = disponible - radioDoblez * (1.0 - Math.Cos(theta));
            // Example: 135°, diameter 0.012, disponible 0.2, radius 0.05 gives a bend rise of
            // 0.05·1.7071 ≈ 0.0854 and a remaining height of ≈ 0.1146.
            if (altura <= 0) return 0;

            // La pendiente se acota para no dividir por cero.
            double pendiente = Math.Max(Math.Abs(Math.Sin(theta)), 1e-6);
            // Continuing the example, 0.1146 / 0.7071 / 0.012 ≈ 13.5 diameters. At 180° the sine
            // is clamped to 1e-6, so any positive height allows the full requested value.
            double alcanceMax = altura / pendiente / diametro;

            // Por debajo de 4 diámetros el gancho no cabe.
            if (alcanceMax < 4.0) return 0;

            // In the example the result is min(8, 13.5) = 8 diameters.
            return Math.Min(solicitada, alcanceMax);
        }

        /// <summary>
        /// Patrón "R@&lt;metros&gt;" a partir de una medida en milímetros.
        /// Por debajo de 50 mm devuelve cadena vacía.
        /// </summary>
        public static string PatronDesdeMm(double milimetros)
        {
            if (milimetros < 50) return "";

            string m = (milimetros / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
            return $"R@{m}";
        }
    }
}
