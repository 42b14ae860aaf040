// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum FillPatternHostOrientation { ToView = 0, ToHost = 1, AlignToView = 2, AsText = 3 }
}
