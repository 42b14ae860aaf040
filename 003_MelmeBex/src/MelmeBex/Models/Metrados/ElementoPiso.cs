/*
 * Carries one floor, tile or cladding takeoff line as a plain record of dimensions, area and waste
 * figures, and descriptive labels; nothing in it derives one value from another.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Piso / cerámica / revestimiento — medición basada en:
    ///   Área = Largo × Ancho (con espesor)
    ///   Perímetro (para zocalo / remate)
    ///   Volumen = Área × Espesor
    /// </summary>
    public class ElementoPiso : ElementoBase
    {
        public double Area      { get; set; }
        public double Perimetro { get; set; }

        /// <summary>
        /// This value is not recalculated when Area or PorcentajeDesperdicio change. With the 5 %
        /// default, 20 m² corresponds to 20 × 1.05 = 21 m² if the filler applies that percentage.
        /// </summary>
        public double AreaConDesperdicio { get; set; }
        public string TipoPiso           { get; set; } = string.Empty;
        public string Material           { get; set; } = string.Empty;
        public string Formato            { get; set; } = string.Empty;
        public double PorcentajeDesperdicio { get; set; } = 5.0;
        public string Ambiente           { get; set; }

        public double EspesorCm { get; set; }
        public string Superficie { get; set; } = "Piso";   // Piso | Pared | Techo
        public string TipoRevit  { get; set; } = string.Empty; // T5
        public string Origen     { get; set; } // T7
        public double Largo      { get; set; }
        public double Alto       { get; set; }
        public double Volumen    { get; set; }
    }
}
