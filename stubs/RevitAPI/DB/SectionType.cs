// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }
}
