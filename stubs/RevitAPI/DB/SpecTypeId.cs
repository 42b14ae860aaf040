// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    
        public static class Reference
        {
            public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }
    
        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec.bool:yesno-1.0.0");
        }
    }
}
