/*
 * Gives the weight per metre of steel rebar, either computed from the diameter or looked up by bar
 * designation.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Pesos del acero de refuerzo: el peso lineal calculado desde el diámetro y una tabla
    /// nominal por designación de barra.
    /// </summary>
    public static class PesosAcero
    {
        /// <summary>π·d²·ρ/4 en kg por metro de varilla (diámetro en mm, ρ = 7850 kg/m³).</summary>
        public static double PesoLinealKgM(double diametroMm)
        {
            // A zero or negative diameter gives zero weight.
            if (diametroMm <= 0) return 0;
            const double acero = 7850.0;
            // Dividing by 2000 turns a diameter in millimetres into a radius in metres. For 12 mm,
            // r = 0.006 and π·0.006²·7850 ≈ 0.888 kg/m, which is the value listed for "12mm".
            var r = diametroMm / 2000.0;
            return System.Math.PI * r * r * acero;
        }

        /// <summary>Peso nominal en kg/m por designación de barra.</summary>
        public static readonly Dictionary<string, double> PorDiametro =
            new Dictionary<string, double>
        {
            { "1/4\"", 0.248 },
            { "6mm", 0.222 },
            { "8mm", 0.395 },
            { "3/8\"", 0.560 },
            { "10mm", 0.617 },
            { "1/2\"", 0.994 },
            { "12mm", 0.888 },
            { "5/8\"", 1.552 },
            { "16mm", 1.578 },
            { "3/4\"", 2.235 },
            { "19mm", 2.226 },
            { "7/8\"", 3.042 },
            { "1\"", 3.973 },
            { "25mm", 3.853 },
            { "1 1/8\"", 5.060 },
            { "1 1/4\"", 6.404 },
            { "1 3/8\"", 7.907 }
        };
    }
}
