/*
 * Admits floors and structural foundations by comparing raw category id values, after first
 * rejecting any element without a category. References are never admitted. Since only the category
 * is checked, pad and strip foundations pass as well as slabs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Selection filter for floors and structural foundation slabs.
    /// Used by comandoEstribosSlab.
    /// </summary>
    public class SlabSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem?.Category == null) return false;
            long cat = elem.Category.Id.Value;
            return cat == (long)BuiltInCategory.OST_Floors ||
                   cat == (long)BuiltInCategory.OST_StructuralFoundation;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
