/*
 * Two pick filters for wall-related hosts: one limited to the walls category, and one widened to
 * the elements a retaining wall is built from. Both refuse references, so only whole elements in
 * the active model can be picked.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Selection filter for walls only.
    /// </summary>
    public class WallSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_Walls);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for retaining wall candidates:
    /// walls, wall foundations, structural foundation elements and floors.
    /// </summary>
    public class MuroContencionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Type tests come first, so walls and wall foundations pass without consulting the
            // category.
            if (elem is Wall || elem is Autodesk.Revit.DB.WallFoundation) return true;
            var cat = elem.Category?.Id;
            return cat == new ElementId(BuiltInCategory.OST_StructuralFoundation)
                || cat == new ElementId(BuiltInCategory.OST_Floors);
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
