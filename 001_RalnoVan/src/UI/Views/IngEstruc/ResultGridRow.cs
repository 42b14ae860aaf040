/*
 * Plain row for the results grid: label, type, a free-text design status and five numeric result
 * values, all settable so the grid can bind to them.
 */
using System;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Fila para el DataGrid de resultados del Tab 4.
    /// Vista propia sobre <see cref="RalnoVan.Models.IngEstruc.StructuralElement"/>.
    /// </summary>
    public sealed class ResultGridRow
    {
        /// <summary>
        /// Strings start empty rather than null, so an unset cell shows blank.
        /// </summary>
        public string Label            { get; set; } = "";
        public string Type             { get; set; } = "";
        /// <summary>
        /// Estado de diseño (solo UI), como string libre.
        /// </summary>
        public string DesignStatus     { get; set; } = "";
        public double AxialForce       { get; set; }
        public double ShearY           { get; set; }
        public double MomentZ_I        { get; set; }
        public double MomentZ_J        { get; set; }
        public double UtilizationRatio { get; set; }
    }
}
