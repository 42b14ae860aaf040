/*
 * The project's levels from the lowest to the highest.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public static class LevelCollector
    {
        public static List<Level> Sorted(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
    }
}
