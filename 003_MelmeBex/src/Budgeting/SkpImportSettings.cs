/*
 * The shared context ElementExporter.CreateContext builds for one export: the document, the linked
 * 3D view and scope, whether steel goes along, the geometry options, the phase (InvalidElementId
 * when none) and the level tables (representative levels by elevation, every level's name by id).
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Excavation;

namespace Budgeting
{
    internal sealed class SkpImportSettings
    {
        public Document Doc = null!;
        public View3D? Vista;
        public ExportScope Alcance;
        public bool Acero;
        public Options Opciones = null!;
        public ElementId Fase = ElementId.InvalidElementId;
        public List<LevelInfo> Niveles = new List<LevelInfo>();
        public Dictionary<ElementId, string> NombreNivel = new Dictionary<ElementId, string>();
    }
}
