/*
 * Collects the rebar sets a numbering, schedule or export works on: the selected elements (rebar
 * only), the rebar visible in the active view, or every rebar of the model.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public sealed class RebarNumbering
    {
        private readonly Document _doc;

        public RebarNumbering(Document doc) { _doc = doc; }

        public List<Rebar> CollectTakeoffElements(NumberingScope scope, ICollection<ElementId> selection, View activeView)
        {
            switch (scope)
            {
                case NumberingScope.Selection:
                    return (selection ?? new List<ElementId>())
                        .Select(id => _doc.GetElement(id)).OfType<Rebar>().ToList();
                case NumberingScope.ActiveView when activeView != null:
                    return new FilteredElementCollector(_doc, activeView.Id)
                        .OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
                default:
                    return new FilteredElementCollector(_doc)
                        .OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
            }
        }
    }
}
