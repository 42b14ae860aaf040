// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Visual
{
    /// <summary>Property names of the generic appearance schema.</summary>
    public static class Generic
    {
        public static string GenericDiffuse => "generic_diffuse";
        public static string GenericBumpAmount => "generic_bump_amount";
        public static string GenericBumpMap => "generic_bump_map";
        public static string GenericGlossiness => "generic_glossiness";
        public static string GenericReflectivityAt0deg => "generic_reflectivity_at_0deg";
        public static string GenericReflectivityAt90deg => "generic_reflectivity_at_90deg";
    }
}
