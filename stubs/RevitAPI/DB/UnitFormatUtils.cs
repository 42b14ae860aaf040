// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: values are written in internal units (feet), without the project's format.</summary>
    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
