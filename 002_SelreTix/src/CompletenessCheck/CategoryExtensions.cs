/*
 * Gets a category's BuiltInCategory by casting its id value, and a null category gives INVALID.
 */
using Autodesk.Revit.DB;

namespace CompletenessCheck
{
    static class CategoryExtensions
    {
        public static BuiltInCategory GetBuiltInCategory(this Category cat)
        {
            return cat == null ? BuiltInCategory.INVALID : (BuiltInCategory)cat.Id.IntegerValue;
        }
    }
}
