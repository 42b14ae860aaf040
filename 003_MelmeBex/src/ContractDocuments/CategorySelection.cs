/*
 * One row BuildEntries offers for recoloring: the category info and the Revit ids it covers (the
 * category first, then its subcategories; for a filter, the filter's own id).
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.ColorVistas;

namespace ContractDocuments
{
    internal sealed class CategorySelection
    {
        public InfoCategoria Info { get; set; }
        public List<ElementId> Ids { get; set; } = new List<ElementId>();
    }
}
