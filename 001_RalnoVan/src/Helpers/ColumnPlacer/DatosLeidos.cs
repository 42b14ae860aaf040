/*
 * Data records read from the Revit document before placement: editable walls as plan contours and
 * existing columns filtered for the task. Each column keeps its design data, its real family and
 * type when known, and the id of its top level.
 */
using System.Collections.Generic;

namespace RalnoVan.Helpers.ColumnPlacer
{
    // =================================================================
    // Datos de entrada leídos del documento.
    // =================================================================

    /// <summary>Muro editable en su estado actual del documento.</summary>
    public sealed class MuroPlanta
    {
        /// <summary>
        /// Each inner list is one closed contour of the wall in plan, as Pt2 points; the outer list
        /// starts empty and is filled by the reader.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> Contornos { get; } = new System.Collections.Generic.List<System.Collections.Generic.List<Pt2>>();
        /// <summary>Marca la propiedad real de Revit.</summary>
        public bool Estructural { get; set; }
        public string Nombre { get; set; } = string.Empty;
    }

    /// <summary>Columna existente leída de Revit, tras el filtro de la tarea.</summary>
    public sealed class ColumnaLeida
    {
        /// <summary>
        /// The symbol may be null when the family and type could not be resolved; the level id is
        /// stored as the canonical Int64 of the ElementId.
        /// </summary>
        public ColumnaLeida(ColumnaDiseno columna, ColumnSymbolInfo? simbolo, long nivelSuperiorId)
        {
            Columna = columna;
            Simbolo = simbolo;
            NivelSuperiorId = nivelSuperiorId;
        }

        public ColumnaDiseno Columna { get; }

        /// <summary>
        /// Familia y tipo reales de la columna.
        /// </summary>
        public ColumnSymbolInfo? Simbolo { get; }

        /// <summary>Id del nivel superior de la columna.</summary>
        public long NivelSuperiorId { get; }
    }
}
