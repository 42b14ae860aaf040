// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class ParameterFilterUtilities
    {
        // Host-only list: the stand-in knows no filterable categories.
        public static ICollection<ElementId> GetAllFilterableCategories() => new List<ElementId>();
    }
}
