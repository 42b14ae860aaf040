/*
 * Describes one plumbing pipe, fitting, accessory or fixture as a plain record: length in metres
 * for pipe, a unit count for the rest, and system, material and diameter as free text.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Sanitario (plomería) — tuberías, conexiones, accesorios.
    /// Métrica principal: metro lineal (ML) de tubería.
    /// </summary>
    public class ElementoSanitario : ElementoBase
    {
        public double Longitud { get; set; }  // metros

        public string Marca  { get; set; }
        public string Modelo { get; set; }

        public string TipoElemento { get; set; } = string.Empty;  // Tubería | Conexión | Accesorio | Aparato
        public string Sistema      { get; set; } = string.Empty;  // Agua Fría | Agua Caliente | Sanitario | Pluvial | Gas
        public string Material     { get; set; } = string.Empty;  // PVC | CPVC | PPR | Cobre | Hierro | Acero | GW
        /// <summary>
        /// Kept as free text, so fractional inch sizes are stored exactly as written and never
        /// parsed.
        /// </summary>
        public string Diametro     { get; set; } = string.Empty;  // ej: "Ø½"", "Ø1-1/4""
        public int    Cantidad     { get; set; } = 1;
    }
}
