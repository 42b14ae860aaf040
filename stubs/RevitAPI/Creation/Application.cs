// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>The host's factory of application-level objects.</summary>
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding { Categories = categorySet };
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding { Categories = categorySet };
        public CurveLoopsProfile NewCurveLoopsProfile(CurveArrArray profile) => new CurveLoopsProfile { Profile = profile };
    }
}
