// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyDistance : AssetProperty
    {
        public double Value { get; set; }
        public ForgeTypeId UnitTypeId { get; set; } = Autodesk.Revit.DB.UnitTypeId.Feet;
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
        public DisplayUnitType DisplayUnitType { get; set; } = DisplayUnitType.DUT_METERS;
        public bool IsValidValue(double value) => value >= 0;
    }
}
