/*
 * Row types for takeoff output: an aggregated line with chapter, code, description, unit,
 * quantity, level and element count, and a per-type element count within a chapter.
 */
using App.Resources;
using Autodesk.Revit.DB;

namespace Excavation
{
    /// <summary>
    /// Fila de metrado agregada por partida.
    /// </summary>
    public sealed class TakeoffItem
    {
        /// <summary>
        /// Text properties start as the shared default text from StringTable, so a row never holds
        /// null unless a caller sets it; numeric fields start at zero.
        /// </summary>
        public string Capitulo { get; set; } = StringTable.DecodedString195();
        public string Codigo { get; set; } = StringTable.DecodedString195();
        public string Descripcion { get; set; } = StringTable.DecodedString195();
        public string Unidad { get; set; } = StringTable.DecodedString195();
        public double Metrado { get; set; }
        public string Nivel { get; set; } = StringTable.DecodedString195();
        public int Elementos { get; set; }
    }

    /// <summary>
    /// Contador por tipo de elemento Revit dentro de un capítulo.
    /// </summary>
    public sealed class ChapterSummary
    {
        public string Capitulo { get; set; } = StringTable.DecodedString195();
        public string Tipo { get; set; } = StringTable.DecodedString195();
        public int Elementos { get; set; }
    }
}
