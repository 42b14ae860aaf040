/*
 * Maps a category to its built-in category enum by casting its integer id; a null category yields
 * -1.
 */
using Autodesk.Revit.DB;

namespace App.BrickEdges
{
    internal static class CategoryExtensions
    {
        public static BuiltInCategory GetBuiltInCategory(this Category a)
        {
            if (a == null)
                return (BuiltInCategory)(-1);
            return (BuiltInCategory)a.Id.IntegerValue;
        }
    }
}
