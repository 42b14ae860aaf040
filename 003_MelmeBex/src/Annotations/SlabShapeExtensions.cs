/*
 * Exposes a floor's slab shape editor, returning whatever that property holds.
 */
using Autodesk.Revit.DB;

namespace Annotations
{
    internal static class SlabShapeExtensions
    {
        public static SlabShapeEditor? GetSlabShapeEditor(this Floor a)
        {
            return a.SlabShapeEditor;
        }
    }
}
