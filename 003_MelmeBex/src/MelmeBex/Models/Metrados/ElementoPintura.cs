/*
 * Holds one paint takeoff line as a plain settable record: room and source labels, measured
 * dimensions, the derived area, volume and gallon figures, and the paint description with its coat
 * count and coverage defaults. No member computes anything, so the derived fields hold whatever
 * the code filling the record stores.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Pintura — medición basada en:
    ///   Área = Perímetro × Altura     (interiores / exteriores)
    ///   Volumen = Área × Espesor
    ///   Galones ≈ Área / Rendimiento × Manos
    ///
    /// Galones asume rendimiento del fabricante (40 m²/gal estándar látex interior).
    /// El contratista ajusta en Excel según marca real usada en obra.
    /// </summary>
    public class ElementoPintura : ElementoBase
    {
        public string Ambiente           { get; set; }
        public string Origen             { get; set; }

        public double EspesorCm          { get; set; }   // típico 0.03–0.05 cm
        public double Largo              { get; set; }
        public double Alto               { get; set; }
        public double Perimetro          { get; set; }
        public double Volumen            { get; set; }
        public double Area               { get; set; }
        /// <summary>
        /// Stored here, not computed. With the defaults, an 80 m² wall gives 80 / 40 × 2 = 4
        /// gallons by the summary's formula.
        /// </summary>
        public double CantidadGalones    { get; set; }   // T11 — galones estimados

        public string TipoPintura        { get; set; } = "Látex";
        public string Superficie         { get; set; } = string.Empty;  // Pared | Techo | Cielorraso | Exterior
        public string Color              { get; set; } = string.Empty;
        public string TipoRevit          { get; set; } = string.Empty;  // T5
        public int    NumeroManos        { get; set; } = 2;             // T10 — default 2 manos
        public double RendimientoM2Galon { get; set; } = 40.0;          // T10 — m²/galón del fabricante
    }
}
