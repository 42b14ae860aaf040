/*
 * Plain row for the nodes grid: an id, three coordinates and a readable support text, all settable
 * for binding, with the text starting empty rather than null.
 */
namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Fila para el DataGrid de nodos del Tab 1.
    /// Vista propia sobre <see cref="RalnoVan.Models.IngEstruc.StructuralNode"/>.
    /// </summary>
    public sealed class NodeGridRow
    {
        /// <summary>
        /// Id is a plain int, and nothing here checks that it is unique.
        /// </summary>
        public int    Id   { get; set; }
        /// <summary>Coordenada X en metros.</summary>
        public double Xm   { get; set; }
        /// <summary>Coordenada Y en metros.</summary>
        public double Ym   { get; set; }
        /// <summary>Coordenada Z en metros.</summary>
        public double Zm   { get; set; }
        /// <summary>
        /// Descripción de apoyo legible.
        /// </summary>
        public string SupportDescription { get; set; } = "";
    }
}
