/*
 * Carries one installation element as a flat record: its id, classification, system, material,
 * size, length and count, together with the level, the specification code, where the quantity came
 * from, and any data-quality note.
 */
namespace MelmeBex.UI.Views
{
    public class InstalacionItemDto
    {
        public long ElementId { get; set; }
        public string Tipo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Sistema { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string Diametro { get; set; } = string.Empty;
        public double Longitud { get; set; } // en metros
        public int Cantidad { get; set; } = 1;
        // Nivel del edificio en que se hallo el elemento (en vinculados,
        // igualado por la elevacion del host). Vacio si no se determina.
        public string Nivel { get; set; } = string.Empty;
        // Codigo de Especificaciones Tecnicas (S10) mapeado al elemento
        // (packs de mapeo). Vacio si no hay regla que aplique.
        public string CodigoS10 { get; set; } = string.Empty;
        // "Modelo" | "Vinculado" | "Excel"
        public string FuenteCantidad { get; set; } = "Modelo";
        // Aviso/discrepancia de calidad de los datos de longitud (link ignorado,
        // sin conectividad, BoundingBox ambiguo, tubo paralelo...). null si esta limpio.
        public string? NotaCalidad { get; set; }

        /// <summary>
        /// A zero-length Tubería, Cable or Ducto still counts as linear; the Tipo comparison is
        /// exact and case-sensitive.
        /// </summary>
        public bool EsLineal => Longitud > 0 || Tipo == "Tubería" || Tipo == "Cable" || Tipo == "Ducto";
    }
}
