// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lists only a few of the many units that Revit's UnitTypeId offers.
    /// </summary>
    public static class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId CubicYards => new ForgeTypeId("autodesk.unit.unit:cubicYards-1.0.1");
        public static ForgeTypeId Fixed => new ForgeTypeId("autodesk.unit.unit:fixed-1.0.1");
        public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId PoundsMass => new ForgeTypeId("autodesk.unit.unit:poundsMass-1.0.1");
        public static ForgeTypeId SquareFeet => new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId VoltAmperes => new ForgeTypeId("autodesk.unit.unit:voltAmperes-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Kilopascals => new ForgeTypeId("autodesk.unit.unit:kilopascals-1.0.1");
        public static ForgeTypeId KilogramsPerCubicMeter => new ForgeTypeId("autodesk.unit.unit:kilogramsPerCubicMeter-1.0.1");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet => new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters => new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Kilograms => new ForgeTypeId("autodesk.unit.unit:kilograms-1.0.1");
        public static ForgeTypeId Megapascals => new ForgeTypeId("autodesk.unit.unit:megapascals-1.0.1");
        public static ForgeTypeId KilogramsPerMeter => new ForgeTypeId("autodesk.unit.unit:kilogramsPerMeter-1.0.1");
        public static ForgeTypeId KilogramsPerSquareMeter => new ForgeTypeId("autodesk.unit.unit:kilogramsPerSquareMeter-1.0.1");
    }
}
