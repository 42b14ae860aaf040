// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left = 0, Right = 1, Center = 2 }
}
