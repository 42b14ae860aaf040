/*
 * Records one door, window, closet or furniture item by unit count, nominal size in metres and
 * material labels, with no logic of its own.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Carpintería — puertas, ventanas, closets, mueble.
    /// Medición básica: cantidad de unidades, dimensiones nominales.
    /// </summary>
    public class ElementoCarpinteria : ElementoBase
    {
        public double Ancho  { get; set; }  // m (para ventana/puerta)
        public double Alto   { get; set; }  // m
        public double Area   { get; set; }  // m²
        public double Espesor { get; set; } // espesor hoja (m)

        public string TipoCarpinteria { get; set; } = string.Empty;  // Puerta | Ventana | Closet | Mueble Cocina | etc.
        public string Material        { get; set; } = string.Empty;  // Madera | Aluminio | PVC | Vidrio | Acero
        public string TipoMadera      { get; set; } = string.Empty;  // T6
        public string Acabado         { get; set; }
        /// <summary>
        /// Defaults to 1, so a record built without setting a count still stands for one unit
        /// rather than zero.
        /// </summary>
        public int    Cantidad        { get; set; } = 1;
    }
}
