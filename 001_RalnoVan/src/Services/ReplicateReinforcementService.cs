/*
 * Finds the twins of a reinforced element, the elements the replicate window offers as targets:
 * same category and same type as the source, not the source itself, looked for in the active
 * view, on the source's level, or in the whole model. Each candidate carries the bars it already
 * has, so the window can warn before they are replaced.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;

namespace RalnoVan.Services
{
    public static class ReplicateReinforcementService
    {
        public enum Alcance { Vista, Nivel, Modelo }

        public sealed class GemeloCandidato
        {
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public bool Marcado { get; set; }
            public string Aviso { get; set; } = "";
            public int BarrasActuales { get; set; }
        }

        public static List<GemeloCandidato> BuscarGemelos(Document doc, Element origen, Alcance alcance)
        {
            IEnumerable<Element> candidatos = alcance == Alcance.Vista && doc.ActiveView != null
                ? new FilteredElementCollector(doc, doc.ActiveView.Id).WhereElementIsNotElementType()
                : new FilteredElementCollector(doc).WhereElementIsNotElementType();
            return candidatos
                .Where(e => e.Id != origen.Id
                    && e.Category?.Id == origen.Category?.Id
                    && e.GetTypeId() == origen.GetTypeId()
                    && (alcance != Alcance.Nivel || e.LevelId == origen.LevelId))
                .Select(e => new GemeloCandidato { Id = e.Id, BarrasActuales = BranchingDescriptions.ForHost(e).Count })
                .ToList();
        }
    }
}
