// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A linked model placed in this one; the stand-in links none.</summary>
    public class RevitLinkInstance : Element
    {
        public Document GetLinkDocument() => null;
        public Transform GetTotalTransform() => Transform.Identity;
    }
}
