// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        /// <summary>Openings and inserts the element hosts; the stand-in finds the family instances whose Host it is.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            new FilteredElementCollector(Document).OfClass(typeof(FamilyInstance)).Where(e => ((FamilyInstance)e).Host == this).Select(e => e.Id).ToList();
    }
}
