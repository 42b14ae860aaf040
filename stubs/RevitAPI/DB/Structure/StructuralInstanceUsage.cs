// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralInstanceUsage { Undefined = 0, Column = 4, Girder = 5, Joist = 6, Purlin = 7, Brace = 8, HorizontalBracing = 9, KickerBracing = 10, Other = 11 }
}
