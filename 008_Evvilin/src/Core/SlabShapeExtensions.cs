/*
 * Instance methods outrank extension methods, so the inner call reaches the floor's own
 * GetSlabShapeEditor, not this method.
 */
using Autodesk.Revit.DB;

namespace Core
{
    internal static class SlabShapeExtensions
    {
        public static global::Autodesk.Revit.DB.SlabShapeEditor GetSlabShapeEditor(this global::Autodesk.Revit.DB.Floor floor)
        {
            return floor.GetSlabShapeEditor();
        }
    }
}
