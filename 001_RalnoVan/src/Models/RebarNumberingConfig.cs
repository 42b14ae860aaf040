/*
 * Settings for rebar numbering: the mark prefix and start number, scope and sort order, which bar
 * properties split sequences, and which parameter receives the result. The default target is Mark,
 * and existing marks are renumbered.
 */
namespace RalnoVan.Models
{
    /// <summary>
    /// Configuración de la numeración de barras.
    /// </summary>
    public class RebarNumberingConfig
    {
        public string  Prefix            { get; set; } = "";   // p.ej. "V01-"
        public int     StartNumber       { get; set; } = 1;
        public int     PadWidth          { get; set; } = 0;    // 0 = sin relleno

        /// <summary>
        /// Defaults to the active view, sorted by diameter.
        /// </summary>
        public NumberingScope Scope      { get; set; } = NumberingScope.ActiveView;
        public NumberingSort  Sort       { get; set; } = NumberingSort.ByDiameter;

        /// <summary>`false` = una sola secuencia por ámbito.</summary>
        public bool    GroupByShape      { get; set; } = true;
        /// <summary>
        /// Shape, diameter and length grouping default to on, and host grouping to off.
        /// </summary>
        public bool    GroupByDiameter   { get; set; } = true;
        /// <summary>
        /// Agrupar por desarrollo, con la holgura LengthToleranceMm.
        /// </summary>
        public bool    GroupByLength     { get; set; } = true;
        /// <summary>`false` = no separar por anfitrión.</summary>
        public bool    GroupByHost       { get; set; } = false;
        /// <summary>Holgura de desarrollo en mm.</summary>
        public double  LengthToleranceMm { get; set; } = 10;

        public string  TargetParameter   { get; set; } = "Mark";
        /// <summary>`false` = sólo rellenar Marks vacíos.</summary>
        public bool    RenumberExisting  { get; set; } = true;
        /// <summary>Recomenzar la secuencia por cada Partición de vaciado.</summary>
        public bool    RestartPerPartition { get; set; } = false;

        /// <summary>
        /// Escribir además el consecutivo completo en Comentarios.
        /// </summary>
        public bool    AlsoWriteComments { get; set; } = false;
    }
}
