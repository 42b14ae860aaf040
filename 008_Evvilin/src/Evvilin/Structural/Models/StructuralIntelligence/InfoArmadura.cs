/*
 * One rebar entry with its host, size, length and count; its weight is computed each time it is
 * read.
 */
using System;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Información de barra de armadura con peso calculado
    /// </summary>
    public sealed class InfoArmadura
    {
        public long ElementoId { get; set; }

        public string NombreHost { get; set; } = string.Empty;

        public string CategoriaHost { get; set; } = string.Empty;

        public string? NivelHost { get; set; }

        public double DiametroMm { get; set; }

        public double LongitudM { get; set; }

        /// <summary>
        /// Defaults to one bar, so the weight is not zero when the count is never set.
        /// </summary>
        public int Cantidad { get; set; } = 1;

        public string? Forma { get; set; }

        public string? Espaciamiento { get; set; }

        public double PesoTotalKg
        {
            get
            {
                // Tabla de pesos estándar por diámetro
                if (SIConstants.PesoAceroPorDiametro.TryGetValue(DiametroMm, out double pesoPorMetro))
                {
                    // The table path needs an exact key: 12 mm, 10 m and 3 bars give 0.888 × 10 ×
                    // 3 = 26.64 kg.
                    return pesoPorMetro * LongitudM * Cantidad;
                }

                // Fórmula general: Peso = π/4 * d² * ρ * L_total
                // d en metros, ρ = 7850 kg/m³
                double diametroM = DiametroMm * SIConstants.MmAMetros;
                // Other sizes use the steel cross-section: 12.7 mm gives π/4 × 0.0127² × 7850 ≈
                // 0.994 kg per metre, times length and count.
                return (Math.PI / 4.0) * diametroM * diametroM * 7850.0 * LongitudM * Cantidad;
            }
        }

        /// <summary>
        /// Rounds to whole millimetres, so 12.7 shows as "ø13mm".
        /// </summary>
        public string DiametroTexto => $"ø{DiametroMm:F0}mm";
    }
}
