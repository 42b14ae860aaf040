/*
 * Plain row for the elements grid and element combo box: id, label, type, end-node labels, length,
 * section and material, all settable for binding, with strings starting empty rather than null.
 */
using System;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Fila para el DataGrid de elementos del Tab 1
    /// y el CmbElements del Tab 4.
    /// Vista propia sobre <see cref="RalnoVan.Models.IngEstruc.StructuralElement"/>.
    /// </summary>
    public sealed class ElementGridRow
    {
        public int    Id           { get; set; }
        public string Label        { get; set; } = "";
        public string Type         { get; set; } = "";
        /// <summary>
        /// End nodes are held here as labels, not as node ids.
        /// </summary>
        public string NodeILabel   { get; set; } = "";
        public string NodeJLabel   { get; set; } = "";
        public double LengthM      { get; set; }
        public string SectionName  { get; set; } = "";
        /// <summary>Nombre del material (string libre).</summary>
        public string MaterialName { get; set; } = "";
    }
}
