/*
 * Collects the tallies, detail lines and created element ids of one template and view creation
 * run. Counters start at zero and are set by callers. The two lists are created once and have no
 * setter, so callers add to them rather than replace them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.BrickEdges
{
    /// <summary>Estadisticas de una ejecucion de creacion de plantillas y vistas.</summary>
    public sealed class TemplateRunStats
    {
        public int PlantillasCreadas { get; set; }
        public int PlantillasActualizadas { get; set; }
        public int VistasCreadas { get; set; }
        public int VistasAsignadas { get; set; }
        public int Errores { get; set; }

        /// <summary>Lineas de detalle de la ejecucion.</summary>
        public List<string> Detalle { get; } = new List<string>();

        /// <summary>Ids de los elementos creados.</summary>
        public List<ElementId> Creados { get; } = new List<ElementId>();
    }
}
