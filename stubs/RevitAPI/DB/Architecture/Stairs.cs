// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        public ICollection<ElementId> StairsRuns { get; } = new List<ElementId>();
        public ICollection<ElementId> StairsLandings { get; } = new List<ElementId>();
        public ICollection<ElementId> GetStairsRuns() => StairsRuns;
        public ICollection<ElementId> GetStairsLandings() => StairsLandings;
    }
}
