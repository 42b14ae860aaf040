/*
 * Converts int and long values to Revit element ids and back.
 */
using Autodesk.Revit.DB;

namespace Core
{
    internal static class ElementIdConversions
    {
        public static global::Autodesk.Revit.DB.ElementId LongToElementId(long value)
        {
            return new global::Autodesk.Revit.DB.ElementId(value);
        }

        public static global::Autodesk.Revit.DB.ElementId IntToElementId(int value)
        {
            return new global::Autodesk.Revit.DB.ElementId((long)value);
        }

        public static long ElementIdToLongValue(global::Autodesk.Revit.DB.ElementId id)
        {
            // A null id maps to -1 instead of throwing, the same value an id built from -1 would
            // give.
            return (id == null) ? -1L : id.Value;
        }
    }
}
