/*
 * Take-off totals for one bar diameter: bar count, total length in metres and total weight in
 * kilograms, with ready-made display strings.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Resumen de armadura por diámetro
    /// </summary>
    public sealed class ResumenArmaduraDto
    {
        public double DiametroMm { get; set; }
        public int CantidadBarras { get; set; }
        public double LongitudTotalM { get; set; }
        public double PesoTotalKg { get; set; }

        public string DiametroTexto { get; set; } = string.Empty;
        public double PesoPorMetro { get; set; }

        // Propiedades calculadas para UI
        public string LongitudTexto => $"{LongitudTotalM:F2} m";
        /// <summary>
        /// Both texts round to two decimals in the current culture, so 3.5 shows as "3.50 kg".
        /// </summary>
        public string PesoTexto => $"{PesoTotalKg:F2} kg";
    }
}
