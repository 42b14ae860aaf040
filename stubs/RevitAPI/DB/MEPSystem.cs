// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A piping, duct or electrical system the elements belong to.</summary>
    public class MEPSystem : Element
    {
    }
}
