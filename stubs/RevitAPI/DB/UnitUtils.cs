// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Conversions through the host's internal units (feet, square and cubic feet, kilograms).</summary>
    public static class UnitUtils
    {
        private static readonly Dictionary<string, double> FeetPerUnit = new Dictionary<string, double>
        {
            { UnitTypeId.Feet.TypeId, 1.0 },
            { UnitTypeId.Meters.TypeId, 1.0 / 0.3048 },
            { UnitTypeId.Centimeters.TypeId, 1.0 / 30.48 },
            { UnitTypeId.Millimeters.TypeId, 1.0 / 304.8 },
            // Areas and volumes: internal square and cubic feet; masses: internal kilograms.
            { UnitTypeId.SquareMeters.TypeId, 1.0 / (0.3048 * 0.3048) },
            { UnitTypeId.CubicMeters.TypeId, 1.0 / (0.3048 * 0.3048 * 0.3048) },
            { UnitTypeId.Kilograms.TypeId, 1.0 },
            // Stress: internal kg/(ft·s²); 1 MPa = 1e6 kg/(m·s²).
            { UnitTypeId.Megapascals.TypeId, 1e6 * 0.3048 },
            { UnitTypeId.KilogramsPerMeter.TypeId, 0.3048 },
            { UnitTypeId.KilogramsPerSquareMeter.TypeId, 0.3048 * 0.3048 },
        };
    
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * FeetPerUnit[unitTypeId.TypeId];
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / FeetPerUnit[unitTypeId.TypeId];
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
        /// <summary>Stand-in: a spec is measurable when it names one; the host checks its unit tables.</summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId != null && !string.IsNullOrEmpty(specTypeId.TypeId);
        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) => IsMeasurableSpec(specTypeId) && unitTypeId != null;
        /// <summary>The older API's form: display units map to their unit type ids.</summary>
        public static double Convert(double value, DisplayUnitType currentDisplayUnit, DisplayUnitType desiredDisplayUnit) =>
            Convert(value, UnitOf(currentDisplayUnit), UnitOf(desiredDisplayUnit));
        private static ForgeTypeId UnitOf(DisplayUnitType unit) => unit == DisplayUnitType.DUT_METERS ? UnitTypeId.Meters : UnitTypeId.Feet;
        public static System.Collections.Generic.IList<ForgeTypeId> GetAllUnits() => new System.Collections.Generic.List<ForgeTypeId>();
    }
}
