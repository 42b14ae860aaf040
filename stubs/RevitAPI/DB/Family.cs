// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Collects the document's symbols pointing here; a family without document gets none.
    /// </summary>
    public class Family : Element
    {
        public bool IsInPlace { get; set; }
        public bool IsEditable { get; set; } = true;
        public Category FamilyCategory { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document == null ? Enumerable.Empty<ElementId>() :
                new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(s => s.Family == this).Select(s => s.Id));
    }
}
