// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only a few of Revit's specs, and each read builds a new ForgeTypeId.
    /// </summary>
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Slope => new ForgeTypeId("autodesk.spec.aec:slope-2.0.0");
    
        public static class Reference
        {
            public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }
    
        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec.bool:yesno-1.0.0");
        }
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Mass => new ForgeTypeId("autodesk.spec.aec.structural:mass-2.0.0");
        public static class String
        {
        public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        public static ForgeTypeId Url => new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        public static ForgeTypeId MultilineText => new ForgeTypeId("autodesk.spec.string:multilineText-2.0.0");
        }
        public static class Int
        {
        public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        public static ForgeTypeId NumberOfPoles => new ForgeTypeId("autodesk.spec.aec.electrical:numberOfPoles-2.0.0");
        }
    }
}
