/*
 * Holds one electrical takeoff item (conduit, cable, accessory or panel) as a plain record of
 * linear length, informative wattage, circuit, gauge and diameter labels, and a unit count.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Eléctrico — tuberías, cables, conduits, accesorios.
    /// Métrica principal: metro lineal (ML).
    /// </summary>
    public class ElementoElectrico : ElementoBase
    {
        public double Longitud { get; set; }   // metros
        public double Potencia { get; set; }   // watts — informativo, no se suma al ML

        public string Circuito { get; set; }

        public string TipoElemento    { get; set; } = string.Empty;  // Tubería | Cable | Conduit | Accesorio | Panel/Tablero
        public string Sistema         { get; set; } = string.Empty;  // BT | MT | AT | Telecomunicaciones | Datos
        public string Calibre         { get; set; } = string.Empty;  // ej: "4 AWG", "1/0 AWG"
        public string DiametroTuberia { get; set; } = string.Empty;  // ej: "¾""
        /// <summary>
        /// Sits beside DiametroTuberia with no rule linking the two; both are plain text and
        /// neither is filled from the other here.
        /// </summary>
        public string Diametro        { get; set; } = string.Empty;
        public string Material        { get; set; } = string.Empty;  // Cobre | Aluminio
        public int    Cantidad        { get; set; } = 1;
    }
}
