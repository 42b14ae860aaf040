/*
 * The numeric value of an element id, read one way for every host version the add-in targets.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public static class IdCompat
    {
        public static long Valor(this ElementId id) => id.Value;
        public static ElementId ParaId(this long id) => new ElementId(id);
    }
}
