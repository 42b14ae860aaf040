/*
 * Returns INVALID for a null category instead of throwing; otherwise it returns the category's own
 * built-in value.
 */
using Autodesk.Revit.DB;

namespace Core
{
    internal static class CategoryExtensions
    {
        public static global::Autodesk.Revit.DB.BuiltInCategory ToBuiltInCategory(this global::Autodesk.Revit.DB.Category category)
        {
            return (category == null) ? global::Autodesk.Revit.DB.BuiltInCategory.INVALID : category.BuiltInCategory;
        }
    }
}
