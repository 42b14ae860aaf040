// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Length conversions through feet, the host's internal unit.</summary>
    public static class UnitUtils
    {
        private static readonly Dictionary<string, double> FeetPerUnit = new Dictionary<string, double>
        {
            { UnitTypeId.Feet.TypeId, 1.0 },
            { UnitTypeId.Meters.TypeId, 1.0 / 0.3048 },
            { UnitTypeId.Centimeters.TypeId, 1.0 / 30.48 },
            { UnitTypeId.Millimeters.TypeId, 1.0 / 304.8 },
        };
    
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * FeetPerUnit[unitTypeId.TypeId];
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / FeetPerUnit[unitTypeId.TypeId];
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
    }
}
