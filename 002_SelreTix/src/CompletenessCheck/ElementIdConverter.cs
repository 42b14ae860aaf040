/*
 * Converts between ElementId and number values. A null id maps to -1, and a long input is cast to
 * int, so only values within int range round-trip.
 */
namespace CompletenessCheck
{
    static class ElementIdConverter
    {
        public static Autodesk.Revit.DB.ElementId ToElementId(long value)
        {
            return new Autodesk.Revit.DB.ElementId((int)value);
        }
        public static Autodesk.Revit.DB.ElementId ToElementIdFromInt(int value)
        {
            return new Autodesk.Revit.DB.ElementId(value);
        }
        public static long ToLongId(Autodesk.Revit.DB.ElementId id)
        {
            return id == null ? -1 : id.IntegerValue;
        }
    }
}
