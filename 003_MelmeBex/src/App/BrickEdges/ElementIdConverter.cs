/*
 * Converts between Revit element ids and plain numbers; a long is narrowed to int before the id is
 * built, and ids are read back through IntegerValue.
 */
namespace App.BrickEdges
{
    internal static class ElementIdConverter
    {
        public static Autodesk.Revit.DB.ElementId ToElementId(long a)
        {
            return new Autodesk.Revit.DB.ElementId((int)a);
        }
        public static Autodesk.Revit.DB.ElementId ToElementId(int a)
        {
            return new Autodesk.Revit.DB.ElementId(a);
        }
        public static long ToLong(Autodesk.Revit.DB.ElementId a)
        {
            // A null id maps to -1 instead of throwing.
            if (a == null)
                return -1;
            return a.IntegerValue;
        }
    }
}
