// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ExtrusionRoof : RoofBase
    {
        public ModelCurveArray Profile { get; } = new ModelCurveArray();
        public ModelCurveArray GetProfile() => Profile;
    }
}
