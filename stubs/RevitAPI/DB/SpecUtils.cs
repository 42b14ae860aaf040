// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class SpecUtils
    {
        public static System.Collections.Generic.IList<ForgeTypeId> GetAllSpecs() => new System.Collections.Generic.List<ForgeTypeId>
        {
            SpecTypeId.Length, SpecTypeId.Area, SpecTypeId.Volume, SpecTypeId.Angle, SpecTypeId.Number, SpecTypeId.Mass,
            SpecTypeId.String.Text, SpecTypeId.Int.Integer, SpecTypeId.Boolean.YesNo,
        };
        public static bool IsSpec(ForgeTypeId typeId) => typeId?.TypeId?.StartsWith("autodesk.spec") == true;
    }
}
