/*
 * Restricts an interactive pick to elements in the structural foundations category. An element
 * with no category never matches, and AllowReference always refuses, so only whole elements in the
 * active model can be picked.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Selection filter for Structural Foundations only.
    /// Used by comandoEstribosFooting to allow picking pad footings.
    /// </summary>
    public class FootingSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_StructuralFoundation);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
