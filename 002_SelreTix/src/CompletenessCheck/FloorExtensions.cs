/*
 * Exposes a floor's SlabShapeEditor, which edits slab points and creases, as an extension method.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace CompletenessCheck
{
    static class FloorExtensions
    {
        public static Autodesk.Revit.DB.SlabShapeEditor GetSlabShapeEditor(this Autodesk.Revit.DB.Floor floor)
        {
            return floor.SlabShapeEditor;
        }
    }
}
