/*
 * A column source that also plans the lap splices of a stack; only such a source gets the lap
 * guides in the column preview.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Models
{
    public interface IColumnLapSource
    {
        ColumnSplicePlan? LeerTraslapes(List<Element> stack);
    }
}
