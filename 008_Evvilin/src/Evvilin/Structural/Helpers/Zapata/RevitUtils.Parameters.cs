/*
 * Reads a length parameter of the footing by name: null when the element has no such parameter
 * or it holds no number, otherwise its value in feet, Revit's internal unit.
 */
using Autodesk.Revit.DB;

namespace Evvilin.Structural.Helpers.Zapata
{
    public static partial class RevitUtils
    {
        private static double? GetParameterValueInFeet(Element element, string nombre)
        {
            Parameter p = element.LookupParameter(nombre);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
            return p.AsDouble();
        }
    }
}
