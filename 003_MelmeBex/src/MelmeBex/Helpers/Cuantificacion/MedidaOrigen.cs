using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Trazabilidad de una medida: cantidades obtenidas y procedencia de las mismas.
    /// </summary>
    public sealed class MedidaOrigen
    {
        /// <summary>Piezas/unidades contadas, o null si la medida no cuenta unidades.</summary>
        public int? Piezas { get; set; }

        /// <summary>Longitud en pies internos de Revit, o null si no aplica.</summary>
        public double? LongitudPies { get; set; }

        /// <summary>Área en pies^2 internos de Revit, o null si no aplica.</summary>
        public double? AreaPies2 { get; set; }

        /// <summary>Volumen en pies^3 internos de Revit, o null si no aplica.</summary>
        public double? VolumenPies3 { get; set; }

        /// <summary>
        /// Peso en kg. null si la medida no es de peso.
        /// </summary>
        public double? PesoKg { get; set; }

        /// <summary>
        /// Origen de procedencia de la medida.
        /// </summary>
        public string Origen { get; set; } = string.Empty;

        /// <summary>
        /// Descripción legible del origen.
        /// </summary>
        public string Descripcion { get; set; } = string.Empty;
    }
}
