// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        PointOnElement = 2,
        Edge = 3,
        Face = 4,
        LinkedElement = 5,
        Subelement = 6,
    }
}
